/*
 * Converts a LongKey to its long value, yielding 0 when the key or its inner Key is null.
 */
using AutoMapper;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class LongKeyToLongConverter : ITypeConverter<LongKey, long>
    {
        public long Convert(LongKey source, long destination,
            ResolutionContext context)
        {
            return ((BaseKey) source)?.Key != null ? (long) source : 0;
        }
    }
}
