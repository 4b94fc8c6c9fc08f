/*
 * Reads, creates and changes IdentityServer clients kept in a datastore under the configured store
 * namespace. A lookup loads a client entity by its string key. It then loads six kinds of child
 * records stored beneath it and maps everything onto an IdentityServer4 Client or a CustomClient.
 * The lifecycle methods (enable, disable, mark for deletion, record last use) each read the
 * entity, change flags or timestamps, and write it back with UpdateAsync. They throw
 * ArgumentException when the id is unknown. Inserting a new client is handed to the seed resource
 * store.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Google.Apis.Util;
using IdentityServer4.Models;
using IdentityServer4.Stores;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Galtelix.Auth.Storage.Datastore.Data.IdentityServer4.Models;
using Galtelix.Auth.Storage.Datastore.Data.Models;
using Galtelix.Auth.Storage.Datastore.Store.Extensions;
using Galtelix.Orm.Datastore;
using Galtelix.Orm.Datastore.Repository;
using Client = Galtelix.Auth.Storage.Datastore.Data.Models.Client;
using ClientClaim = Galtelix.Auth.Storage.Datastore.Data.Models.ClientClaim;

#endregion

namespace Galtelix.Auth.Storage.Datastore.Store;

public partial class CustomClientStore : IClientStore, IExtendedClientStore
{
	private ILogger<CustomClientStore> Logger { get; }
	private readonly IDatastoreRepository _repository;
	private readonly ISeedResourceStore _seedResourceStore;
	private readonly IMapper _mapper;
	private readonly IOptions<StorageConfigurationOptions> _options;
	/// <summary>
	/// Gap between MarkedForDeletionAt and ExpiresAt; a client marked at 10:00 UTC on day 1 gets an
	/// ExpiresAt of 10:00 UTC on day 8.
	/// </summary>
	private const int EXPIRE_IN_DAYS_AFTER_MARKING_FOR_DELETION = 7;
	/// <summary>
	/// Built once from the repository and store namespace, so descendant loads in
	/// ClientEntityToClient read from the same namespace as the client lookups.
	/// </summary>
	private AncestorOptions _ancestorOptions;

	public CustomClientStore(IDatastoreRepository repository, ISeedResourceStore seedResourceStore, IMapper mapper,
		ILogger<CustomClientStore> logger, IOptions<StorageConfigurationOptions> options)
	{
		Logger = logger;
		_repository = repository;
		_seedResourceStore = seedResourceStore;
		_mapper = mapper;
		_options = options;
		_ancestorOptions = new AncestorOptions { Repository = _repository, StoreNamespace = options.Value.StoreNamespace };
	}

	#region IExtendedClientStore Implementation

	/// <summary>
	/// Rejects a null or empty id before querying. With raiseExceptionIfNotFound false, a missing
	/// client returns null instead of throwing; FindClientByIdAsync depends on that to report "not
	/// found" as null.
	/// </summary>
	private async Task<Client> FindDataModelClientByIdAsync(string clientId, bool raiseExceptionIfNotFound = true)
	{
		Utilities.ThrowIfNullOrEmpty(clientId, nameof(clientId));
		var clientEntity = await _repository.GetByIdAsync<Client>(StringKey.Get(clientId), _options.Value.StoreNamespace);
		if (clientEntity == null && raiseExceptionIfNotFound)
			throw new ArgumentException($"Client with id `{clientId}` does not exist.", nameof(clientId));
		return clientEntity;
	}

	/// <summary>
	/// Shared by both public finders, which differ only in T; an unknown id yields null rather than
	/// an exception.
	/// </summary>
	private async Task<T> FindClientByIdAsync<T>(string clientId) where T : IdentityServer4.Models.Client
	{
		var clientEntity = await FindDataModelClientByIdAsync(clientId, false);
		if (clientEntity == null)
			return null;

		var client = await ClientEntityToClient<T>(clientEntity);
		// The found flag is always true here, because this line is reached only after a non-null
		// entity.
		Logger.LogDebug("{clientId} found in datastore: {clientIdFound}", clientId, true);

		return client;
	}

	public Task<IdentityServer4.Models.Client> FindClientByIdAsync(string clientId)
	{
		return FindClientByIdAsync<IdentityServer4.Models.Client>(clientId);
	}

	public Task<CustomClient> FindCustomClientByIdAsync(string clientId)
	{
		return FindClientByIdAsync<CustomClient>(clientId);
	}

	/// <summary>
	/// Maps the stored client and the six child kinds stored under it into the sign-in model.
	/// </summary>
	private Task<T> ClientEntityToClient<T>(Client entity) where T : IdentityServer4.Models.Client
	{
		return entity.AsAncestor(_ancestorOptions)
			.IncludeDescendants<CorsOrigin>(x => x.ClientId)
			.IncludeDescendants<ScopeString>(x => x.ClientId)
			.IncludeDescendants<ClientClaim>(x => x.ClientId)
			.IncludeDescendants<Data.Models.Secret>(x => x.ClientId)
			.IncludeDescendants<RedirectUris>(x => x.ClientId)
			.IncludeDescendants<Data.Models.Property>(x => x.ClientId)
			.ToModelAsync<T>(_mapper.Map<T>, MapClient);
	}

	/// <summary>
	/// Each ForMember pairs a setter on the result with a selector over the loaded children, keyed
	/// by child type. The RedirectUris records feed two properties, split by their Type. Properties
	/// uses ToDictionary, so two Property records with the same Key on one client make the mapping
	/// throw.
	/// </summary>
	private void MapClient<TClient>(MapBuilder<TClient> builder) where TClient : IdentityServer4.Models.Client
	{
		builder.ForMember((r, v) => r.AllowedCorsOrigins = v,
			d => d[typeof(CorsOrigin)].Cast<CorsOrigin>().Select(x => x.Origin)
				.ToArray());
		builder.ForMember((r, v) => r.AllowedScopes = v,
			d => d[typeof(ScopeString)].Cast<ScopeString>().Select(x => x.Scope)
				.ToArray());
		// Claims and secrets go through AutoMapper into the IdentityServer4 types, whereas
		// origins, scopes and URIs are copied as plain strings.
		builder.ForMember((r, v) => r.Claims = v,
			d => d[typeof(ClientClaim)].Cast<ClientClaim>().Select(x => _mapper.Map<IdentityServer4.Models.ClientClaim>(x))
				.ToArray());
		builder.ForMember((r, v) => r.ClientSecrets = v,
			d => d[typeof(Data.Models.Secret)].Cast<Data.Models.Secret>().Select(x => _mapper.Map<IdentityServer4.Models.Secret>(x))
				.ToArray());
		builder.ForMember((r, v) => r.RedirectUris = v,
			d => d[typeof(RedirectUris)].Cast<RedirectUris>().Where(x => x.Type == RedirectUriType.RedirectUri)
				.Select(x => x.RedirectUri)
				.ToArray());
		builder.ForMember((r, v) => r.PostLogoutRedirectUris = v,
			d => d[typeof(RedirectUris)].Cast<RedirectUris>()
				.Where(x => x.Type == RedirectUriType.PostLogoutRedirectUri)
				.Select(x => x.RedirectUri)
				.ToArray());
		builder.ForMember((r, v) => r.Properties = v,
			d => d[typeof(Data.Models.Property)].Cast<Data.Models.Property>().ToDictionary(ks => ks.Key, vs => vs.Value));
	}

	public Task InsertClientAsync(CustomClient client)
	{
		return _seedResourceStore.InsertClientAsync(client);
	}

	/// <summary>
	/// Clearing ExpiresAt cancels the expiry set by MarkClientForDeletionAsync. MarkedForDeletionAt
	/// is left in place, but the "already marked" check also requires the client to be disabled, so
	/// it no longer counts as marked.
	/// </summary>
	public async Task EnableClientAsync(string clientId)
	{
		var clientEntity = await FindDataModelClientByIdAsync(clientId);
		clientEntity.Enabled = true;
		clientEntity.ExpiresAt = null;
		await _repository.UpdateAsync(clientEntity, _options.Value.StoreNamespace);
		Logger.LogDebug($"Enabled client `{clientId}`.");
	}

	public async Task EnableClientAsync(string clientId, string newSecret)
	{
		var clientEntity = await FindDataModelClientByIdAsync(clientId);
		clientEntity.Enabled = true;
		clientEntity.ExpiresAt = null;
		// The plain value is wrapped as an IdentityServer4 Secret, mapped to the stored secret
		// type, and tied to this client through CreateAndSetId.
		var newSecrets = new List<IdentityServer4.Models.Secret> { new IdentityServer4.Models.Secret(newSecret) };
		var clientSecrets = _mapper.Map<ICollection<IdentityServer4.Models.Secret>, ICollection<Data.Models.Secret>>(newSecrets)
			?.Select(x => x.CreateAndSetId(clientEntity.ClientId));
		await _repository.UpdateAsync(clientEntity, _options.Value.StoreNamespace);
		await _repository.UpsertAsync(clientSecrets, _options.Value.StoreNamespace);
		Logger.LogDebug($"Enabled client `{clientId}` and updated secrets.");
	}

	public async Task DisableClientAsync(string clientId)
	{
		// Only Enabled changes here; the timestamps stay as they are, so disabling does not
		// schedule deletion.
		Utilities.ThrowIfNullOrEmpty(clientId, nameof(clientId));
		var clientEntity = await _repository.GetByIdAsync<Client>(StringKey.Get(clientId),
			_options.Value.StoreNamespace);
		if (clientEntity == null)
			throw new ArgumentException($"Client with id `{clientId}` does not exist.", nameof(clientId));
		clientEntity.Enabled = false;
		await _repository.UpdateAsync(clientEntity, _options.Value.StoreNamespace);
		Logger.LogDebug($"Disabled client `{clientId}`.");
	}

	public async Task MarkClientForDeletionAsync(string clientId)
	{
		Utilities.ThrowIfNullOrEmpty(clientId, nameof(clientId));
		var clientEntity = await _repository.GetByIdAsync<Client>(StringKey.Get(clientId),
			_options.Value.StoreNamespace);
		if (clientEntity == null)
			throw new ArgumentException($"Client with id `{clientId}` does not exist.", nameof(clientId));
		// A client counts as already marked only when it is disabled and both timestamps are set.
		// A client that was re-enabled and then marked again gets a fresh timestamp, which
		// restarts the seven-day window.
		if (!clientEntity.Enabled && clientEntity.MarkedForDeletionAt != null && clientEntity.ExpiresAt != null)
		{
			Logger.LogDebug($"Client `{clientId}` is already marked for deletion.");
			return;
		}

		clientEntity.Enabled = false;
		clientEntity.MarkedForDeletionAt = DateTime.UtcNow;
		clientEntity.ExpiresAt = clientEntity.MarkedForDeletionAt.Value.AddDays(EXPIRE_IN_DAYS_AFTER_MARKING_FOR_DELETION);
		await _repository.UpdateAsync(clientEntity, _options.Value.StoreNamespace);
		Logger.LogDebug($"Marked client `{clientId}` for deletion.");
	}

	public async Task UpdateClientLastUsedAsync(string clientId, DateTime lastUsedUtc)
	{
		Utilities.ThrowIfNullOrEmpty(clientId, nameof(clientId));
		// A Local or Unspecified DateTime is rejected rather than converted.
		if (lastUsedUtc.Kind != DateTimeKind.Utc)
			throw new ArgumentException("DateTime must be UTC.", nameof(lastUsedUtc));
		var clientEntity = await _repository.GetByIdAsync<Client>(StringKey.Get(clientId),
			_options.Value.StoreNamespace);
		if (clientEntity == null)
			throw new ArgumentException($"Client with id `{clientId}` does not exist.", nameof(clientId));
		clientEntity.LastUsedAt = lastUsedUtc;
		await _repository.UpdateAsync(clientEntity, _options.Value.StoreNamespace);
	}

	/// <summary>
	/// Returns null when no client matches; otherwise returns the mapped CustomClient with its
	/// children loaded.
	/// </summary>
	public async Task<CustomClient> FindCustomClientByRegistrationCodeAsync(int registrationCode, string tenantId = null)
	{
		var builder = _repository.CreateFilterBuilder<Client>(_options.Value.StoreNamespace);
		// Without a tenant, the filter matches only disabled clients with this registration code.
		// With a tenant, the filter ignores Enabled, and the tenant is then checked in memory.
		var filter = tenantId == null ? builder.BuildFilterByObject(new
		{
			RegistrationCode = registrationCode,
			Enabled = false
		}, false) : builder.BuildFilterByObject(new
		{
			RegistrationCode = registrationCode,
		}, false);
		// Only the first entity that passes the tenant check is used; any further matches are
		// ignored.
		var findEntity = (await _repository.QueryAsync<Client>(filter, null, null, null,
				_options.Value.StoreNamespace)).Data
			.FirstOrDefault(entity => tenantId == null || entity.TenantId == tenantId);
		if (findEntity == null)
			return null;
		return await ClientEntityToClient<CustomClient>(findEntity);
	}

	#endregion
}
