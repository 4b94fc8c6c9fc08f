/*
 * Implements IdentityServer4's persisted grant store on top of a datastore repository. Grants are
 * mapped with AutoMapper between IdentityServer's model and the datastore model. Every read,
 * query, delete and upsert is sent to the namespace named by StoreNamespace in the injected
 * options. The filter-based methods turn the filter into an example object, turning the client id
 * into a key of the client kind.
 */
using AutoMapper;
using IdentityServer4.Models;
using IdentityServer4.Stores;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galtelix.Orm.Datastore;
using Galtelix.Orm.Datastore.Repository;
using DatastorePersistedGrant = Galtelix.Auth.Storage.Datastore.Data.Models.PersistedGrant;
using DatastoreClient = Galtelix.Auth.Storage.Datastore.Data.Models.Client;

namespace Galtelix.Auth.Storage.Datastore.Store
{
    public class CustomPersistedGrantStore : IPersistedGrantStore
    {
        private readonly IDatastoreRepository _repository;
        private readonly IMapper _mapper;
        private readonly ILogger<CustomPersistedGrantStore> _logger;
        /// <summary>
        /// StoreNamespace is read through this on each repository call.
        /// </summary>
        private readonly IOptions<StorageConfigurationOptions> _options;
        public CustomPersistedGrantStore(
            IDatastoreRepository repository,
            IMapper mapper,
            ILogger<CustomPersistedGrantStore> logger,
            IOptions<StorageConfigurationOptions> options)
        {
            _repository = repository;
            _mapper = mapper;
            _logger = logger;
            _options = options;
        }

        public async Task<PersistedGrant> GetAsync(string key)
        {
            // The plain string key is cast to StringKey, and the stored entity is then mapped back
            // to IdentityServer's model.
            var result = await _repository.GetByIdAsync<DatastorePersistedGrant>((StringKey)key, _options.Value.StoreNamespace);
            return _mapper.Map<PersistedGrant>(result);
        }

        public async Task<IEnumerable<PersistedGrant>> GetAllAsync(PersistedGrantFilter filter)
        {
            // The filter becomes an example entity. ClientId is built as a key of the client kind
            // so it matches how a grant refers to its client; a null ClientId stays null instead
            // of being turned into a key.
            var result = await _repository.QueryAsync(new DatastorePersistedGrant
            {
                SubjectId = filter.SubjectId,
                ClientId = filter.ClientId != null ? StringKey.Get(filter.ClientId, DatastoreObjectBuilder.GetKind<DatastoreClient>()) : null,
                SessionId = filter.SessionId,
                Type = filter.Type
            }, _options.Value.StoreNamespace);
            return _mapper.Map<IEnumerable<PersistedGrant>>(result);
        }

        public async Task RemoveAllAsync(PersistedGrantFilter filter)
        {
            // Only keys are fetched, so no grant bodies are loaded. They are then deleted in one
            // call.
            var keys = await _repository.QueryKeysOnlyAsync(new DatastorePersistedGrant
            {
                SubjectId = filter.SubjectId,
                ClientId = filter.ClientId != null ? StringKey.Get(filter.ClientId, DatastoreObjectBuilder.GetKind<DatastoreClient>()) : null,
                SessionId = filter.SessionId,
                Type = filter.Type
            }, _options.Value.StoreNamespace);
            await _repository.DeleteByIdAsync<DatastorePersistedGrant>(keys, _options.Value.StoreNamespace);
        }

        public Task RemoveAsync(string key)
        {
            // Deletes by key directly, without reading the grant first.
            return _repository.DeleteByIdAsync<DatastorePersistedGrant>((StringKey)key, _options.Value.StoreNamespace);
        }

        public Task StoreAsync(PersistedGrant grant)
        {
            // Upsert inserts a new grant or overwrites one already stored under the same key.
            return _repository.UpsertAsync(_mapper.Map<DatastorePersistedGrant>(grant), _options.Value.StoreNamespace);
        }
    }
}
