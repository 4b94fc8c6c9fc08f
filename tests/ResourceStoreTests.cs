/*
 * Seeds one of each resource kind plus a client, then checks that the resource store's finders
 * return them with their scopes, secrets and properties, and that a second upsert replaces rather
 * than adds. Each test calls SeedAsync first on its own Stores, so the two tests do not see each
 * other's data.
 */
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.Models;
using Xunit;

namespace Galtelix.Auth.Storage.Datastore.Tests;

public class ResourceStoreTests
{
    private readonly Stores _stores = new();

    private async Task SeedAsync()
    {
        var identity = new IdentityResource { Name = "openid", Required = true };
        identity.Properties["p"] = "identity";
        await _stores.Resources.UpsertIdentityResourceAsync(identity);
        var scope = new ApiScope("orders.read", "Read orders");
        scope.Properties["p"] = "scope";
        await _stores.Resources.UpsertApiScopeAsync(scope);
        // The API resource's scope names differ in case from the stored ApiScope, which the
        // by-scope lookup below depends on.
        var api = new ApiResource { Name = "orders", Scopes = { "Orders.Read", "orders.write" }, ApiSecrets = { new Secret("s1") } };
        api.Properties["p"] = "api";
        await _stores.Resources.UpsertApiResourceAsync(api);
        // A client named like the API resource, whose own scope must not select the resource.
        await _stores.Resources.UpsertClientAsync(Stores.Client("orders", "spa", "billing"));
    }

    [Fact]
    public async Task Finders_ReturnStoredResourcesWithTheirChildren()
    {
        await SeedAsync();

        // An unknown name in the request is skipped, leaving one result.
        var identity = Assert.Single(await _stores.Resources.FindIdentityResourcesByScopeNameAsync(new[] { "openid", "unknown" }));
        Assert.Equal(("openid", true, "identity"), (identity.Name, identity.Required, identity.Properties["p"]));
        var scope = Assert.Single(await _stores.Resources.FindApiScopesByNameAsync(new[] { "orders.read" }));
        Assert.Equal(("Read orders", "scope"), (scope.DisplayName, scope.Properties["p"]));
        var byName = Assert.Single(await _stores.Resources.FindApiResourcesByNameAsync(new[] { "orders" }));
        Assert.Equal(new[] { "Orders.Read", "orders.write" }, byName.Scopes.OrderBy(x => x));
        Assert.Equal(("s1", "api"), (byName.ApiSecrets.Single().Value, byName.Properties["p"]));

        // Searching upper-case ORDERS.READ still finds the resource, but the returned copy lists
        // only the matching scope, Orders.Read, while the by-name lookup above and
        // GetAllResourcesAsync return both scopes.
        var byScope = Assert.Single(await _stores.Resources.FindApiResourcesByScopeNameAsync(new[] { "ORDERS.READ" }));
        Assert.Equal(new[] { "Orders.Read" }, byScope.Scopes);
        Assert.Equal(("s1", "api"), (byScope.ApiSecrets.Single().Value, byScope.Properties["p"]));
        // billing is only the client's scope, so the resource that shares that client's name is
        // not picked up through it.
        Assert.Empty(await _stores.Resources.FindApiResourcesByScopeNameAsync(new[] { "billing" }));

        var all = await _stores.Resources.GetAllResourcesAsync();
        Assert.Equal(("openid", "orders.read", "orders"),
            (all.IdentityResources.Single().Name, all.ApiScopes.Single().Name, all.ApiResources.Single().Name));
        Assert.Equal(2, all.ApiResources.Single().Scopes.Count);
    }

    [Fact]
    public async Task SecondUpsert_ReplacesTheStoredOne()
    {
        await SeedAsync();
        // Each replacement carries none of the seeded extras; Single() below would fail if an
        // upsert added a second record instead of replacing.
        await _stores.Resources.UpsertIdentityResourceAsync(new IdentityResource { Name = "openid", DisplayName = "v2" });
        await _stores.Resources.UpsertApiScopeAsync(new ApiScope("orders.read", "v2"));
        await _stores.Resources.UpsertApiResourceAsync(new ApiResource { Name = "orders", DisplayName = "v2" });
        await _stores.Resources.UpsertClientAsync(Stores.Client("orders", "service"));

        var all = await _stores.Resources.GetAllResourcesAsync();
        Assert.Equal(new[] { "v2", "v2", "v2" }, new[]
        {
            all.IdentityResources.Single().DisplayName, all.ApiScopes.Single().DisplayName, all.ApiResources.Single().DisplayName
        });
        // The type given to Stores.Client is stored as a claim, and the client read back reports
        // it as its Type.
        Assert.Equal("service", (await _stores.Clients.FindCustomClientByIdAsync("orders")).Type);
    }
}
