/*
 * Registers the key converters as type converters for the whole configuration, so any map in it
 * turns StringKey and LongKey into string and long and back.
 */
using AutoMapper;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class GenericProfile: Profile
    {
        public GenericProfile()
        {
            CreateMap<StringKey, string>()
                .ConvertUsing (new StringKeyToStringConverter());
            CreateMap<string, StringKey>()
                .ConvertUsing (new StringToStringKeyConverter());
            
            CreateMap<LongKey, long>()
                .ConvertUsing (new LongKeyToLongConverter());
            CreateMap<long, LongKey>()
                .ConvertUsing (new LongToLongKeyConverter());
        }
    }
}
