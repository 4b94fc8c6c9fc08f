/*
 * Lets any domain entity be wrapped as an Ancestor, starting the chain of IncludeDescendants and
 * ToModelAsync calls.
 */
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.Store.Extensions
{
    public static class DomainModelExtensions
    {
        public static IAncestor<TDomainModel> AsAncestor<TDomainModel>(this TDomainModel entity, AncestorOptions options) where TDomainModel : class, IDomainModel
        {
            return new Ancestor<TDomainModel>(entity, options);
        }
    }
}
