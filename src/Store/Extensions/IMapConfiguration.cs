/*
 * Exposes a read-only pairing of a destination member with a source lambda expression.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Galtelix.Auth.Storage.Datastore.Store.Extensions
{
    public interface IMapConfiguration
    {
        MemberInfo DestinationMember { get; }

        LambdaExpression SourceExpression { get; }
    }
}
