/*
 * Declares client store operations on CustomClient: lookup by id or by registration code,
 * insertion, enabling with or without a new secret, disabling, marking for deletion and recording
 * last use.
 */
using System;
using System.Threading.Tasks;
using Galtelix.Auth.Storage.Datastore.Data.IdentityServer4.Models;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.Store {
    public interface IExtendedClientStore {

        Task<CustomClient> FindCustomClientByIdAsync(string clientId);
        Task InsertClientAsync(CustomClient client);

        Task EnableClientAsync(string clientId);
        Task EnableClientAsync(string clientId, string newSecret);
        Task DisableClientAsync(string clientId);
        Task MarkClientForDeletionAsync(string clientId);
        Task UpdateClientLastUsedAsync(string clientId, DateTime lastUsedUtc);
        /// <summary>
        /// tenantId defaults to null, so callers can search without naming a tenant.
        /// </summary>
        Task<CustomClient> FindCustomClientByRegistrationCodeAsync(int registrationCode, string tenantId = null);

    }
}
