/*
 * Exercises the persisted-grant store, the CORS origin check and the Scope-to-ApiScope extension,
 * each test on its own Stores. Each test writes through one store and reads back through the same
 * or a sibling store, so the shared in-memory repository is what links them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galtelix.Auth.Contracts;
using Galtelix.Auth.Storage.Datastore.Extension;
using IdentityServer4.Models;
using Xunit;

namespace Galtelix.Auth.Storage.Datastore.Tests;

public class GrantAndCorsTests
{
    private readonly Stores _stores = new();

    /// <summary>
    /// Builds a grant with a fixed UTC creation time, session and data, so only key, subject,
    /// client and type vary between the three grants below.
    /// </summary>
    private static PersistedGrant Grant(string key, string subjectId, string clientId, string type) => new()
    {
        Key = key, SubjectId = subjectId, ClientId = clientId, Type = type, SessionId = "session",
        CreationTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), Data = "{}"
    };

    [Fact]
    public async Task PersistedGrantStore_StoresFindsAndRemoves()
    {
        await _stores.Grants.StoreAsync(Grant("g1", "alice", "web", "refresh_token"));
        await _stores.Grants.StoreAsync(Grant("g2", "alice", "web", "authorization_code"));
        await _stores.Grants.StoreAsync(Grant("g3", "bob", "other", "refresh_token"));

        var g1 = await _stores.Grants.GetAsync("g1");
        Assert.Equal(("alice", "web", "refresh_token", "{}"), (g1.SubjectId, g1.ClientId, g1.Type, g1.Data));
        Assert.Equal(new[] { "g1", "g2" },
            (await _stores.Grants.GetAllAsync(new PersistedGrantFilter { SubjectId = "alice" })).Select(x => x.Key).OrderBy(x => x));
        Assert.Equal("g3", (await _stores.Grants.GetAllAsync(new PersistedGrantFilter { ClientId = "other" })).Single().Key);

        // Both filter fields must match: only g2 (alice, authorization_code) goes, while g1, also
        // alice's, stays until it is removed by key.
        await _stores.Grants.RemoveAllAsync(new PersistedGrantFilter { SubjectId = "alice", Type = "authorization_code" });
        Assert.Null(await _stores.Grants.GetAsync("g2"));
        await _stores.Grants.RemoveAsync("g1");
        Assert.Null(await _stores.Grants.GetAsync("g1"));
        Assert.NotNull(await _stores.Grants.GetAsync("g3"));
    }

    [Fact]
    public async Task CorsPolicy_AllowsStoredOriginsOnly()
    {
        var client = Stores.Client("web");
        // Stores 150 origins, app0 to app149; checking app149 means a lookup that stopped partway
        // through the list would fail.
        client.AllowedCorsOrigins = Enumerable.Range(0, 150).Select(i => $"https://app{i}.example").ToArray();
        await _stores.Resources.UpsertClientAsync(client);

        Assert.True(await _stores.Cors.IsOriginAllowedAsync("https://app149.example"));
        // The stored origin is lower case, so this asserts that the match ignores case in the
        // host.
        Assert.True(await _stores.Cors.IsOriginAllowedAsync("https://APP7.example"));
        Assert.False(await _stores.Cors.IsOriginAllowedAsync("https://unknown.example"));
    }

    [Fact]
    public void ToApiScope_CarriesNameDisplayNameAndUserClaims()
    {
        var contract = new Scope { Name = "orders.read", DisplayName = "Read orders" };
        var plain = contract.ToApiScope();
        Assert.Equal(("orders.read", "Read orders"), (plain.Name, plain.DisplayName));
        // Without a claims argument the converted scope has an empty, not null, claim list.
        Assert.Empty(plain.UserClaims);
        Assert.Equal(new[] { "email" }, contract.ToApiScope(new[] { "email" }).UserClaims);
    }
}
