/*
 * Converts a StringKey to its string form, returning null when the key or its inner Key is null.
 */
using AutoMapper;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class StringKeyToStringConverter : ITypeConverter<StringKey, string>, IValueConverter<StringKey, string>
    {
        public string Convert(StringKey source, string destination,
            ResolutionContext context)
        {
            return ((BaseKey) source)?.Key != null ? (string) source : null;
        }

        /// <summary>
        /// IValueConverter entry point for per-member use; it delegates with a null destination,
        /// which the conversion ignores.
        /// </summary>
        public string Convert(StringKey sourceMember, ResolutionContext context)
        {
            return Convert(sourceMember, null, context);
        }
    }
}
