/*
 * Turns a long into a LongKey, treating 0 as no key and returning null, the inverse of
 * LongKeyToLongConverter.
 */
using AutoMapper;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class LongToLongKeyConverter : ITypeConverter<long, LongKey>
    {
        public LongKey Convert(long source, LongKey destination,
            ResolutionContext context)
        {
            return source != 0 ? (LongKey) source : null;
        }
    }
}
