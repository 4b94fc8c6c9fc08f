/*
 * Declares write operations for seeding configuration: upsert or insert of CustomClient records,
 * and upserts of IdentityServer4 API scopes, API resources and identity resources.
 */
using IdentityServer4.Models;
using System.Threading.Tasks;
using Galtelix.Auth.Storage.Datastore.Data.IdentityServer4.Models;

namespace Galtelix.Auth.Storage.Datastore.Store {
    public interface ISeedResourceStore {

        Task UpsertClientAsync(CustomClient client);
        Task InsertClientAsync(CustomClient client);

        Task UpsertApiScopeAsync(IdentityServer4.Models.ApiScope apiScope);
        Task UpsertApiResourceAsync(IdentityServer4.Models.ApiResource apiResource);
        Task UpsertIdentityResourceAsync(IdentityServer4.Models.IdentityResource identityResource);
    }
}
