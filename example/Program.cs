// Does an IdentityServer host's part: builds the stores over the in-memory Datastore stand-in, seeds
// one of each thing and prints what the stores give back.
using System;
using System.Linq;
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

// All four stores share this one repository, so what the resource store's seed methods write is
// what the client, grant and CORS stores read.
var repository = new InMemoryDatastoreRepository();
// AddMaps registers every profile in the assembly that holds ClientMapperProfile,
// ResourceMapperProfile included.
var mapper = new MapperConfiguration(cfg => cfg.AddMaps(typeof(ClientMapperProfile).Assembly)).CreateMapper();
var options = Options.Create(new StorageConfigurationOptions { StoreNamespace = "example" });
var resourceStore = new CustomResourceStore(repository, mapper, NullLogger<CustomResourceStore>.Instance, options);
// The client store takes the resource store as well as the repository.
var clientStore = new CustomClientStore(repository, resourceStore, mapper, NullLogger<CustomClientStore>.Instance, options);
var grantStore = new CustomPersistedGrantStore(repository, mapper, NullLogger<CustomPersistedGrantStore>.Instance, options);
var corsPolicy = new CustomCorsPolicyService(repository, NullLogger<CustomCorsPolicyService>.Instance, options);

// The seed methods are reached through ISeedResourceStore, which the resource store implements.
ISeedResourceStore seed = resourceStore;
// The "type" claim matters: ClientStoreTests expect the stores to read a client's type from it and
// to refuse an insert without it.
await seed.UpsertClientAsync(new CustomClient
{
    ClientId = "web",
    Claims = { new ClientClaim { Type = "type", Value = "spa" } },
    AllowedScopes = { "openid", "orders.read" },
    ClientSecrets = { new Secret("s3cret") },
    RedirectUris = { "https://web.example/callback" },
    AllowedCorsOrigins = { "https://web.example" }
});
await seed.UpsertIdentityResourceAsync(new IdentityResource { Name = "openid", DisplayName = "Your user id" });
await seed.UpsertApiScopeAsync(new ApiScope("orders.read", "Read orders"));
// The API resource names scope "orders.read", which is seeded on its own as an ApiScope on the
// line before.
await seed.UpsertApiResourceAsync(new ApiResource { Name = "orders", Scopes = { "orders.read" } });

var client = await clientStore.FindClientByIdAsync("web");
// Single() throws unless exactly one claim, redirect URI and origin come back, so printing also
// checks that the round trip added no duplicates.
Console.WriteLine($"client {client.ClientId}: scopes {string.Join(", ", client.AllowedScopes)}; " +
                  $"claim {client.Claims.Single().Type}={client.Claims.Single().Value}; " +
                  $"{client.ClientSecrets.Count} secret; redirect {client.RedirectUris.Single()}; " +
                  $"origin {client.AllowedCorsOrigins.Single()}");
// GetAllResourcesAsync returns all three kinds in one Resources object, and each Single() below
// checks that one of each came back.
var resources = await resourceStore.GetAllResourcesAsync();
Console.WriteLine($"identity resource {resources.IdentityResources.Single().Name}");
Console.WriteLine($"API scope {resources.ApiScopes.Single().Name}");
Console.WriteLine($"API resource {resources.ApiResources.Single().Name}: scopes {string.Join(", ", resources.ApiResources.Single().Scopes)}");

await grantStore.StoreAsync(new PersistedGrant
{
    Key = "grant-1", Type = "refresh_token", ClientId = "web", SubjectId = "alice", CreationTime = DateTime.UtcNow
});
// The grant is written straight through the grant store and read back by its Key.
var grant = await grantStore.GetAsync("grant-1");
Console.WriteLine($"grant {grant.Key}: {grant.Type} of {grant.SubjectId} for {grant.ClientId}");
// This origin is the one seeded in AllowedCorsOrigins of client "web".
Console.WriteLine($"origin https://web.example allowed: {await corsPolicy.IsOriginAllowedAsync("https://web.example")}");
