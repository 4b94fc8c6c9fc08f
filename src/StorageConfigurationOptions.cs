/*
 * Plain mutable settings holder, where no value is validated, defaulted or decoded.
 */
namespace Galtelix.Auth.Storage.Datastore
{
    public class StorageConfigurationOptions
    {
        /// <summary>
        /// Each property stays null until assigned.
        /// </summary>
        public string StoreNamespace { get; set; }

        public string GoogleAuthJsonKeyAsBase64 { get; set; }

        public string GoogleProjectId { get; set; }
    }
}
