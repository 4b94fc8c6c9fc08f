/*
 * Wires the resource, client, grant and CORS stores over one new in-memory repository as the
 * tests' shared fixture. Clients is built on Resources, and xUnit makes a new test-class instance,
 * hence a new Stores and an empty repository, for every test.
 */
using AutoMapper;
using Galtelix.Auth.Storage.Datastore;
using Galtelix.Auth.Storage.Datastore.Data.IdentityServer4.Models;
using Galtelix.Auth.Storage.Datastore.MapperProfiles;
using Galtelix.Auth.Storage.Datastore.Services;
using Galtelix.Auth.Storage.Datastore.Store;
using Galtelix.Orm.Datastore.Repository;
using IdentityServer4.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Galtelix.Auth.Storage.Datastore.Tests;

/// <summary>The library's classes joined as a host joins them, over one in-memory Datastore.</summary>
public class Stores
{
    public readonly CustomResourceStore Resources;
    public readonly CustomClientStore Clients;
    public readonly CustomPersistedGrantStore Grants;
    public readonly CustomCorsPolicyService Cors;

    public Stores()
    {
        var repository = new InMemoryDatastoreRepository();
        // Registers every AutoMapper profile in the assembly holding ClientMapperProfile.
        var mapper = new MapperConfiguration(cfg => cfg.AddMaps(typeof(ClientMapperProfile).Assembly)).CreateMapper();
        // All four stores get this same options object, so they share one StoreNamespace.
        var options = Options.Create(new StorageConfigurationOptions { StoreNamespace = "tests" });
        Resources = new CustomResourceStore(repository, mapper, NullLogger<CustomResourceStore>.Instance, options);
        Clients = new CustomClientStore(repository, Resources, mapper, NullLogger<CustomClientStore>.Instance, options);
        Grants = new CustomPersistedGrantStore(repository, mapper, NullLogger<CustomPersistedGrantStore>.Instance, options);
        Cors = new CustomCorsPolicyService(repository, NullLogger<CustomCorsPolicyService>.Instance, options);
    }

    /// <summary>
    /// Builds a client whose type travels as a claim named type; a null type adds no claim, and
    /// passing no scopes leaves AllowedScopes empty.
    /// </summary>
    public static CustomClient Client(string clientId, string type = "spa", params string[] scopes)
    {
        var client = new CustomClient { ClientId = clientId, AllowedScopes = scopes };
        if (type != null)
            client.Claims.Add(new ClientClaim { Type = "type", Value = type });
        return client;
    }
}
