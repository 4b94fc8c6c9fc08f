/*
 * Wraps a string in a StringKey and passes null through as null, serving both whole-type maps and
 * per-member value conversions.
 */
using AutoMapper;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class StringToStringKeyConverter : ITypeConverter<string, StringKey>, IValueConverter<string, StringKey>
    {
        public StringKey Convert(string source, StringKey destination,
            ResolutionContext context)
        {
            return source != null ? (StringKey) source : null;
        }

        /// <summary>
        /// Delegates to the type-converter overload, which ignores its destination argument, so
        /// null is passed.
        /// </summary>
        public StringKey  Convert(string sourceMember, ResolutionContext context)
        {
            return Convert(sourceMember, null, context);
        }
    }
}
