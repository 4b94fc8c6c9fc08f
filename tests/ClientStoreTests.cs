/*
 * Tests the client store and the resource store's client seeding against the in-memory repository,
 * with a fresh set of stores for each test. Clients are built by the Stores.Client helper, whose
 * second argument turns up as the "type" claim in the first test. Each test seeds through the
 * resource store with UpsertClientAsync or ReconcileSeedClientAsync. It then changes and reads the
 * client through the client store, reading it again after every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.Models;
using Xunit;

namespace Galtelix.Auth.Storage.Datastore.Tests;

public class ClientStoreTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each [Fact], so every test starts with empty
    /// stores and can reuse the id "web".
    /// </summary>
    private readonly Stores _stores = new();

    [Fact]
    public async Task FindClientById_ReturnsSeededClientWithChildren_AndNullWhenUnknown()
    {
        var seeded = Stores.Client("web", "spa", "openid", "orders.read");
        seeded.Claims.Add(new ClientClaim { Type = "tenant_id", Value = "t1" });
        seeded.Claims.Add(new ClientClaim { Type = "role", Value = "admin" });
        seeded.Claims.Add(new ClientClaim { Type = "role", Value = "user" });
        seeded.ClientSecrets.Add(new Secret("s1"));
        seeded.RedirectUris.Add("https://web.example/callback");
        seeded.PostLogoutRedirectUris.Add("https://web.example/bye");
        seeded.AllowedCorsOrigins.Add("https://web.example");
        seeded.Properties["theme"] = "dark";
        // Seeding goes through the resource store and reading through the client store, so the
        // test checks that scopes, claims, secrets, URIs, origins and properties all come back as
        // written.
        await _stores.Resources.UpsertClientAsync(seeded);

        var client = await _stores.Clients.FindClientByIdAsync("web");
        Assert.Equal(new[] { "openid", "orders.read" }, client.AllowedScopes.OrderBy(x => x));
        // Sorted before comparing because the order of the returned collections isn't fixed. The
        // two "role" claims check that claims of the same type are both kept.
        Assert.Equal(new[] { "role=admin", "role=user", "tenant_id=t1", "type=spa" }, client.Claims.Select(x => $"{x.Type}={x.Value}").OrderBy(x => x));
        Assert.Equal(new[] { "s1" }, client.ClientSecrets.Select(x => x.Value));
        Assert.Equal(new[] { "https://web.example/callback" }, client.RedirectUris);
        Assert.Equal(new[] { "https://web.example/bye" }, client.PostLogoutRedirectUris);
        Assert.Equal(new[] { "https://web.example" }, client.AllowedCorsOrigins);
        Assert.Equal("dark", client.Properties["theme"]);
        var custom = await _stores.Clients.FindCustomClientByIdAsync("web");
        // The custom view takes Type from the "type" claim ("spa") and TenantId from the
        // "tenant_id" claim ("t1").
        Assert.Equal(("spa", "t1"), (custom.Type, custom.TenantId));
        Assert.Null(await _stores.Clients.FindClientByIdAsync("unknown"));
    }

    [Fact]
    public async Task InsertClient_RefusesExistingIdAndMissingTypeClaim()
    {
        await _stores.Clients.InsertClientAsync(Stores.Client("web"));
        // A second insert with the same id has to fail. ThrowsAnyAsync accepts any exception type
        // here, unlike the ArgumentException required on the next line.
        await Assert.ThrowsAnyAsync<Exception>(() => _stores.Clients.InsertClientAsync(Stores.Client("web")));
        await Assert.ThrowsAsync<ArgumentException>(() => _stores.Clients.InsertClientAsync(Stores.Client("notype", null)));
        // A refused insert must leave nothing stored under that id.
        Assert.Null(await _stores.Clients.FindClientByIdAsync("notype"));
    }

    [Fact]
    public async Task EnableDisableMarkAndLastUsed_ChangeTheStoredClient()
    {
        await _stores.Resources.UpsertClientAsync(Stores.Client("web"));
        await _stores.Clients.DisableClientAsync("web");
        Assert.False((await _stores.Clients.FindCustomClientByIdAsync("web")).Enabled);

        await _stores.Clients.EnableClientAsync("web");
        await _stores.Clients.MarkClientForDeletionAsync("web");
        var marked = await _stores.Clients.FindCustomClientByIdAsync("web");
        Assert.False(marked.Enabled);
        // Marking a client for deletion also disables it and sets ExpiresAt seven days after
        // MarkedForDeletionAt.
        Assert.Equal(marked.MarkedForDeletionAt.Value.AddDays(7), marked.ExpiresAt);
        await _stores.Clients.MarkClientForDeletionAsync("web");
        // Marking it a second time must not move ExpiresAt on.
        Assert.Equal(marked.ExpiresAt, (await _stores.Clients.FindCustomClientByIdAsync("web")).ExpiresAt);

        await _stores.Clients.EnableClientAsync("web");
        var enabled = await _stores.Clients.FindCustomClientByIdAsync("web");
        Assert.True(enabled.Enabled);
        // Enabling a marked client clears its expiry.
        Assert.Null(enabled.ExpiresAt);

        await _stores.Clients.DisableClientAsync("web");
        await _stores.Clients.EnableClientAsync("web", "fresh");
        var withSecret = await _stores.Clients.FindCustomClientByIdAsync("web");
        Assert.True(withSecret.Enabled);
        // Enabling with a secret leaves exactly that one secret on the client.
        Assert.Equal(new[] { "fresh" }, withSecret.ClientSecrets.Select(x => x.Value));

        var lastUsed = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        await Assert.ThrowsAsync<ArgumentException>(() =>
            _stores.Clients.UpdateClientLastUsedAsync("web", DateTime.SpecifyKind(lastUsed, DateTimeKind.Local)));
        await _stores.Clients.UpdateClientLastUsedAsync("web", lastUsed);
        Assert.Equal(lastUsed, (await _stores.Clients.FindCustomClientByIdAsync("web")).LastUsedAt);

        // Every mutating call on an unknown client id must throw ArgumentException.
        foreach (var call in new List<Func<Task>>
                 {
                     () => _stores.Clients.EnableClientAsync("unknown"),
                     () => _stores.Clients.EnableClientAsync("unknown", "fresh"),
                     () => _stores.Clients.DisableClientAsync("unknown"),
                     () => _stores.Clients.MarkClientForDeletionAsync("unknown"),
                     () => _stores.Clients.UpdateClientLastUsedAsync("unknown", lastUsed)
                 })
            await Assert.ThrowsAsync<ArgumentException>(call);
    }

    [Fact]
    public async Task FindByRegistrationCode_WithoutTenantOnlyDisabled_WithTenantMatchingTenant()
    {
        var pending = Stores.Client("pending");
        (pending.RegistrationCode, pending.Enabled) = (1111, false);
        var active = Stores.Client("active");
        active.RegistrationCode = 2222;
        active.Claims.Add(new ClientClaim { Type = "tenant_id", Value = "t2" });
        await _stores.Resources.UpsertClientAsync(pending);
        await _stores.Resources.UpsertClientAsync(active);

        // Without a tenant, only the disabled client is found by its code, so 2222 (enabled) gives
        // null.
        Assert.Equal("pending", (await _stores.Clients.FindCustomClientByRegistrationCodeAsync(1111)).ClientId);
        Assert.Null(await _stores.Clients.FindCustomClientByRegistrationCodeAsync(2222));
        Assert.Equal("active", (await _stores.Clients.FindCustomClientByRegistrationCodeAsync(2222, "t2")).ClientId);
        // With a tenant given, the client's "tenant_id" claim must match: "t2" finds it, "t1" does
        // not.
        Assert.Null(await _stores.Clients.FindCustomClientByRegistrationCodeAsync(2222, "t1"));
    }

    [Fact]
    public async Task ReconcileSeedClient_KeepsStoreStateAndCurrentSecret_DeletesDroppedChildren()
    {
        var seeded = Stores.Client("web", "spa", "a", "b");
        seeded.ClientSecrets.Add(new Secret("old"));
        await _stores.Resources.UpsertClientAsync(seeded);
        var lastUsed = DateTime.UtcNow;
        await _stores.Clients.UpdateClientLastUsedAsync("web", lastUsed);
        await _stores.Clients.DisableClientAsync("web");
        var createdAt = (await _stores.Clients.FindCustomClientByIdAsync("web")).CreatedAt;

        var seed = Stores.Client("web", "spa", "a");
        seed.ClientSecrets.Add(new Secret("new"));
        // The seed drops scope "b" and brings secret "new". The predicate is true for the stored
        // "old" secret, and the test expects that secret to stay.
        await _stores.Resources.ReconcileSeedClientAsync(seed, value => value == "old");
        var kept = await _stores.Clients.FindCustomClientByIdAsync("web");
        // CreatedAt, LastUsedAt and Enabled=false set in the store must survive reconciling with a
        // seed.
        Assert.Equal((createdAt, lastUsed, false), (kept.CreatedAt, kept.LastUsedAt.Value, kept.Enabled));
        Assert.Equal(new[] { "a" }, kept.AllowedScopes);
        Assert.Equal(new[] { "old" }, kept.ClientSecrets.Select(x => x.Value));

        // With the predicate false for every secret, the seed's "new" secret replaces the stored
        // one.
        await _stores.Resources.ReconcileSeedClientAsync(seed, _ => false);
        Assert.Equal(new[] { "new" }, (await _stores.Clients.FindClientByIdAsync("web")).ClientSecrets.Select(x => x.Value));
        var noType = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _stores.Resources.ReconcileSeedClientAsync(Stores.Client("web", null), _ => true));
        // A seed without a "type" claim fails with an InvalidOperationException that wraps the
        // ArgumentException.
        Assert.IsType<ArgumentException>(noType.InnerException);
    }
}
