namespace Galtelix.Auth.Storage.Datastore;

/// <summary>
/// Settings for the Datastore-backed stores; StoreNamespace selects the Datastore namespace every
/// read and write here uses.
/// </summary>
public class StorageConfigurationOptions
{
	public string StoreNamespace { get; set; }
	public string GoogleAuthJsonKeyAsBase64 { get; set; }
	public string GoogleProjectId { get; set; }
}
