/*
 * Reads and writes identity-server configuration in the Datastore namespace named by the
 * StoreNamespace option. Lookups fetch parent entities by key, or by a query on lowercased scope
 * records. They then load each parent's Property, Secret and ScopeString children through the
 * ancestor helpers and map everything into IdentityServer4 models. Seeding maps incoming models to
 * entities and writes the parent before each child collection keyed under it. Client
 * reconciliation also reads the stored client to keep its timestamps and a manual disable, upserts
 * wanted children before deleting unwanted stored ones, and keeps a stored secret that the
 * caller's predicate still accepts.
 */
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
using Galtelix.Auth.Storage.Datastore.Data.Models;
using Galtelix.Auth.Storage.Datastore.Extension;
using Galtelix.Auth.Storage.Datastore.Store.Extensions;
using Galtelix.Orm.Datastore;
using Galtelix.Orm.Datastore.Repository;
using ApiResource = IdentityServer4.Models.ApiResource;
using ApiScope = IdentityServer4.Models.ApiScope;
using IdentityResource = IdentityServer4.Models.IdentityResource;
using ClientClaim = Galtelix.Auth.Storage.Datastore.Data.Models.ClientClaim;
using Secret = Galtelix.Auth.Storage.Datastore.Data.Models.Secret;

namespace Galtelix.Auth.Storage.Datastore.Store
{
    /// <summary>
    /// Serves IdentityServer4's read-side resource lookups and the seeding writes from one class,
    /// so both sides share the same repository, mapper and namespace.
    /// </summary>
    public class CustomResourceStore : IResourceStore, ISeedResourceStore
    {
        protected readonly ILogger<CustomResourceStore> Logger;
        private readonly IDatastoreRepository _repository;
        private readonly IMapper _mapper;
        private readonly IOptions<StorageConfigurationOptions> _options;
        /// <summary>
        /// Built once in the constructor and shared by every AsAncestor call, so child records are
        /// loaded from the same repository and namespace as their parents.
        /// </summary>
        private readonly AncestorOptions _ancestorOptions;

        public CustomResourceStore(IDatastoreRepository repository, IMapper mapper,
            ILogger<CustomResourceStore> logger, IOptions<StorageConfigurationOptions> options)
        {
            _repository = repository;
            _mapper = mapper;
            Logger = logger;
            _options = options;
            // Only the repository and namespace are carried here; the mapping of children onto
            // models is supplied per call through ToModelAsync builders.
            _ancestorOptions = new AncestorOptions
            {
                Repository = _repository,
                StoreNamespace = options.Value.StoreNamespace
            };
        }

        /// <summary>
        /// Finds the identity scope by name asynchronous
        /// </summary>
        /// <param name="scopeNames">The scope names.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">scopeNames</exception>
        public async Task<IEnumerable<IdentityResource>> FindIdentityResourcesByScopeNameAsync(
            IEnumerable<string> scopeNames)
        {
            // ThrowIfNull raises ArgumentNullException with the parameter name before any store
            // access.
            scopeNames.ThrowIfNull(nameof(scopeNames));
            // Materialised once so the caller's sequence is enumerated a single time even if it is
            // lazy.
            var scopeNamesArray = scopeNames.ToArray();
            // Each scope name becomes a string key, so identity resources are looked up directly
            // by key rather than by query.
            var identityResources = await _repository.GetByIdAsync<Data.Models.IdentityResource>(
                scopeNamesArray.Select(StringKey.Get),
                _options.Value.StoreNamespace);

            // The array cast avoids copying when the repository already returned an array. Each
            // entity then loads its Property children in its own task, and WhenAll returns the
            // models in the same order as the entities.
            var result =
                await Task.WhenAll(from resourceEntity in identityResources as Data.Models.IdentityResource[] ??
                                                          identityResources.ToArray()
                                   select
                                       resourceEntity.AsAncestor(_ancestorOptions)
                                           .IncludeDescendants<Property>(x => x.Name)
                                           .ToModelAsync<IdentityResource>(_mapper.Map<IdentityResource>,
                                               builder =>
                                               {
                                                   // Turns Property children into the model's
                                                   // Properties dictionary, for example children (k1,
                                                   // v1) and (k2, v2) give {k1: v1, k2: v2}.
                                                   // ToDictionary throws ArgumentException if two
                                                   // children share a Key.
                                                   builder.ForMember<Dictionary<string, string>>(
                                                       (r, v) => r.Properties = v,
                                                       d => d[typeof(Property)].Cast<Property>().ToDictionary(
                                                           x => x.Key,
                                                           x => x.Value));
                                               }));
            // Logs the names actually found, which can be fewer than the names requested.
            Logger.LogDebug("Found {Scopes} identity scopes in database", result.Select(x => x.Name));

            return result;
        }

        /// <summary>
        /// Finds the scopes by name asynchronous
        /// </summary>
        /// <param name="scopeNames">The scope names.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">scopeNames</exception> 
        public async Task<IEnumerable<ApiScope>> FindApiScopesByNameAsync(IEnumerable<string> scopeNames)
        {
            // Same contract as the identity-resource lookup: a null name list throws before the
            // store is touched.
            scopeNames.ThrowIfNull(nameof(scopeNames));
            var scopeNamesArray = scopeNames.ToArray();
            // API scopes are stored under their name as the key, so a direct key lookup is enough
            // here.
            var scopes = await _repository.GetByIdAsync<Data.Models.ApiScope>(
                scopeNamesArray.Select(StringKey.Get),
                _options.Value.StoreNamespace);
            // Only Property children are attached to API scopes; they have no secrets or scope
            // records.
            var result =
                await Task.WhenAll(from resourceEntity in scopes as Data.Models.ApiScope[] ??
                                                          scopes.ToArray()
                                   select
                                       resourceEntity.AsAncestor(_ancestorOptions)
                                           .IncludeDescendants<Property>(x => x.Name)
                                           .ToModelAsync<ApiScope>(_mapper.Map<ApiScope>,
                                               builder =>
                                               {
                                                   // Duplicate property keys under one scope make
                                                   // ToDictionary throw, failing the whole lookup.
                                                   builder.ForMember<Dictionary<string, string>>(
                                                       (r, v) => r.Properties = v,
                                                       d => d[typeof(Property)].Cast<Property>().ToDictionary(
                                                           x => x.Key,
                                                           x => x.Value));
                                               }));
            Logger.LogDebug("Found {Scopes} scopes in database", result.Select(x => x.Name));

            return result;
        }

        /// <summary>
        /// Finds the API resource by scope name
        /// </summary>
        /// <param name="scopeNames">The scope names.</param>
        /// <returns></returns>
        public async Task<IEnumerable<ApiResource>> FindApiResourcesByScopeNameAsync(IEnumerable<string> scopeNames)
        {
            // A null scope list throws ArgumentNullException before any query is built.
            scopeNames.ThrowIfNull(nameof(scopeNames));
            var scopeNamesArray = scopeNames.ToArray();

            // Builds one filter per requested scope and runs them together. ParentKind keeps only
            // ScopeString records owned by API resources, because clients store ScopeString
            // records of their own. The request is lowercased to compare against ScopeLowercase,
            // so "Orders.Read" and "orders.read" select the same records.
            var scopeStrings = (await _repository.QueryAsync<ScopeString>(
                scopeNamesArray.Select(scope =>
                    _repository.CreateFilterBuilder<ScopeString>(_options.Value.StoreNamespace)
                        .BuildFilterByObject(new
                        {
                            ParentKind = DatastoreObjectBuilder.GetKind<Data.Models.ApiResource>(),
                            ScopeLowercase = scope.ToLower()
                        }, false)), null, _options.Value.StoreNamespace))
                .ToArray();
            
            // The first ancestor of a scope record is its owning resource's key. Grouping by it
            // fetches each resource once, for example requested scopes "a" and "b" both under
            // "api1" yield a single key.
            var apis = await _repository.GetByIdAsync<Data.Models.ApiResource>(
                scopeStrings.GroupBy(x => x.Id.AncestorPath.First()).Select(x => x.Key),
                _options.Value.StoreNamespace);
            var result =
                await Task.WhenAll((apis as Data.Models.ApiResource[] ?? apis.ToArray()).Select(
                    async resourceEntity =>
                    {
                        // Only Property and Secret children are loaded here; Scopes is filled
                        // below from the query results instead of from the resource's own
                        // children.
                        var api = await resourceEntity.AsAncestor(_ancestorOptions)
                            .IncludeDescendants<Property>(x => x.Name)
                            .IncludeDescendants<Secret>(x => x.Name)
                            .ToModelAsync<ApiResource>(_mapper.Map<ApiResource>,
                                builder =>
                                {
                                    // Duplicate property keys under one resource make ToDictionary
                                    // throw.
                                    builder.ForMember<Dictionary<string, string>>(
                                        (r, v) => r.Properties = v,
                                        d => d[typeof(Property)].Cast<Property>().ToDictionary(
                                            x => x.Key,
                                            x => x.Value));
                                    // Each stored Secret is mapped back to an IdentityServer4
                                    // secret through AutoMapper.
                                    builder.ForMember<IdentityServer4.Models.Secret[]>((r, v) => r.ApiSecrets = v,
                                        d => d[typeof(Secret)].Cast<Secret>().Select(
                                            x => _mapper.Map<IdentityServer4.Models.Secret>(x)).ToArray());
                                });
                        // Scopes holds only the matched records belonging to this resource, not
                        // all of its scopes. If api1 owns a, b and c and only "a" was requested,
                        // Scopes is ["a"], using the stored Scope value rather than the lowercased
                        // form.
                        api.Scopes = scopeStrings
                            .Where(x => Equals(x.Id.AncestorPath.First(), resourceEntity.Name))
                            .Select(x => x.Scope).ToArray();
                        return api;
                    }));
            Logger.LogDebug("Found {Apis} API resources in database", result.Select(x => x.Name));

            return result;
        }

        /// <summary>
        /// Finds the API resources by name
        /// </summary>
        /// <param name="apiResourceNames">The API resource names.</param>
        /// <returns></returns>
        public async Task<IEnumerable<ApiResource>> FindApiResourcesByNameAsync(
            IEnumerable<string> apiResourceNames)
        {
            // A null name list throws ArgumentNullException before any lookup.
            apiResourceNames.ThrowIfNull(nameof(apiResourceNames));
            var apiResourceNamesArray = apiResourceNames.ToArray();
            // Resources are keyed by name, so this is a direct key lookup like the scope lookups
            // above.
            var apis = await _repository.GetByIdAsync<Data.Models.ApiResource>(
                apiResourceNamesArray.Select(StringKey.Get),
                _options.Value.StoreNamespace);
            // Unlike the by-scope lookup, all three child kinds are loaded, so Scopes lists every
            // scope the resource owns.
            var result =
                await Task.WhenAll(from resourceEntity in apis as Data.Models.ApiResource[] ?? apis.ToArray()
                                   select
                                       resourceEntity.AsAncestor(_ancestorOptions)
                                           .IncludeDescendants<Property>(x => x.Name)
                                           .IncludeDescendants<Secret>(x => x.Name)
                                           .IncludeDescendants<ScopeString>(x => x.Name)
                                           .ToModelAsync<ApiResource>(_mapper.Map<ApiResource>,
                                               builder =>
                                               {
                                                   // Scopes come from the resource's ScopeString
                                                   // children, keeping their stored spelling.
                                                   builder.ForMember<string[]>((r, v) => r.Scopes = v,
                                                       d => d[typeof(ScopeString)].Cast<ScopeString>().Select(
                                                           x => x.Scope).ToArray());
                                                   builder.ForMember<Dictionary<string, string>>(
                                                       (r, v) => r.Properties = v,
                                                       d => d[typeof(Property)].Cast<Property>().ToDictionary(
                                                           x => x.Key,
                                                           x => x.Value));
                                                   // Secrets are mapped one by one into IdentityServer4
                                                   // secrets, giving an empty array when a resource has
                                                   // none.
                                                   builder.ForMember<IdentityServer4.Models.Secret[]>(
                                                       (r, v) => r.ApiSecrets = v,
                                                       d => d[typeof(Secret)].Cast<Secret>().Select(
                                                           x => _mapper.Map<IdentityServer4.Models.Secret>(x))
                                                           .ToArray());
                                               }));
            // When nothing was found, the requested names are logged so a miss can be traced.
            if (result.Any())
                Logger.LogDebug("Found {Apis} API resource in database", result.Select(x => x.Name));
            else
                Logger.LogDebug("Did not find {Apis} API resource in database", apiResourceNames);

            return result;
        }

        /// <summary>
        /// Gets all resources.
        /// </summary>
        /// <returns>
        /// All resources
        /// </returns>
        public async Task<Resources> GetAllResourcesAsync()
        {
            // All three queries are started before any await, so they run concurrently rather than
            // one after another.
            var identityResourcesTask = GetAllIdentityResources();
            var apiResourcesTask = GetAllApiResources();
            var apiScopesTask = GetAllApiScopes();
            await Task.WhenAll(identityResourcesTask, apiResourcesTask, apiScopesTask);
            // Reading Result here does not block, because WhenAll above has already completed all
            // three tasks.
            var resources = new Resources(identityResourcesTask.Result,
                apiResourcesTask.Result, apiScopesTask.Result);
            // Union merges identity-resource and API-scope names for the log entry and removes
            // names that appear in both.
            Logger.LogDebug("Found {Scopes} as all scopes, and {Apis} as API resources",
                resources.IdentityResources.Select(x => x.Name).Union(resources.ApiScopes.Select(x => x.Name)),
                resources.ApiResources.Select(x => x.Name));
            return resources;
        }

        /// <summary>
        /// Gets all identity resources.
        /// </summary>
        /// <returns>
        /// Gets all identity resources.
        /// </returns>
        private async Task<IdentityServer4.Models.IdentityResource[]> GetAllIdentityResources()
        {
            // Queries every identity resource in the namespace, then loads each one's Property
            // children concurrently.
            return await Task.WhenAll(from resourceEntity in await _repository.QueryAsync<Data.Models.IdentityResource>(
                        _options.Value.StoreNamespace)
                                      select
                                          resourceEntity.AsAncestor(_ancestorOptions)
                                              .IncludeDescendants<Property>(x => x.Name)
                                              .ToModelAsync<IdentityServer4.Models.IdentityResource>(
                                                  _mapper.Map<IdentityServer4.Models.IdentityResource>,
                                                  builder =>
                                                  {
                                                      builder.ForMember<Dictionary<string, string>>(
                                                          (r, v) => r.Properties = v,
                                                          d => d[typeof(Property)].Cast<Property>().ToDictionary(
                                                              x => x.Key,
                                                              x => x.Value));
                                                  }));
        }

        /// <summary>
        /// Gets all API resources.
        /// </summary>
        /// <returns>
        /// All API resources.
        /// </returns>
        private async Task<ApiResource[]> GetAllApiResources()
        {
            // Loads every API resource with all three child kinds, so the models match those of
            // the by-name lookup.
            return await Task.WhenAll(from resourceEntity in await _repository.QueryAsync<Data.Models.ApiResource>(
                        _options.Value.StoreNamespace)
                                      select
                                          resourceEntity.AsAncestor(_ancestorOptions)
                                              .IncludeDescendants<Property>(x => x.Name)
                                              .IncludeDescendants<Secret>(x => x.Name)
                                              .IncludeDescendants<ScopeString>(x => x.Name)
                                              .ToModelAsync<ApiResource>(_mapper.Map<ApiResource>,
                                                  builder =>
                                                  {
                                                      builder.ForMember<string[]>((r, v) => r.Scopes = v,
                                                          d => d[typeof(ScopeString)].Cast<ScopeString>().Select(
                                                              x => x.Scope).ToArray());
                                                      builder.ForMember<Dictionary<string, string>>(
                                                          (r, v) => r.Properties = v,
                                                          d => d[typeof(Property)].Cast<Property>().ToDictionary(
                                                              x => x.Key,
                                                              x => x.Value));
                                                      builder.ForMember<IdentityServer4.Models.Secret[]>(
                                                          (r, v) => r.ApiSecrets = v,
                                                          d => d[typeof(Secret)].Cast<Secret>().Select(
                                                              x => _mapper.Map<IdentityServer4.Models.Secret>(x))
                                                              .ToArray());
                                                  }));
        }

        /// <summary>
        /// Gets all API scopes.
        /// </summary>
        /// <returns></returns>
        private async Task<ApiScope[]> GetAllApiScopes()
        {
            // Loads every API scope with its Property children; the mapping mirrors
            // FindApiScopesByNameAsync.
            return await Task.WhenAll(from resourceEntity in await _repository.QueryAsync<Data.Models.ApiScope>(
                        _options.Value.StoreNamespace)
                                      select
                                          resourceEntity.AsAncestor(_ancestorOptions)
                                              .IncludeDescendants<Property>(x => x.Name)
                                              .ToModelAsync<ApiScope>(_mapper.Map<ApiScope>,
                                                  builder =>
                                                  {
                                                      builder.ForMember<Dictionary<string, string>>(
                                                          (r, v) => r.Properties = v,
                                                          d => d[typeof(Property)].Cast<Property>().ToDictionary(
                                                              x => x.Key,
                                                              x => x.Value));
                                                  }));
        }

        /// <summary>
        /// Upsert client and all children in datastore, will overwrite and update all
        /// properties and relations if they already exist.
        /// </summary>
        /// <returns>Upserted client</returns>
        /// <exception cref="ArgumentException">If client type claim is missing</exception>
        private async Task InsertOrUpsertClientAsync(Data.IdentityServer4.Models.CustomClient client, bool upsert)
        {
            try
            {
                // The whole custom client is mapped onto the stored entity first; child
                // collections are built separately below.
                var clientEntity = _mapper.Map<Data.Models.Client>(client);
                // CreatedAt is set to the current time on every call, so an upsert overwrites the
                // stored creation time. ReconcileSeedClientAsync keeps it instead.
                clientEntity.CreatedAt = DateTime.UtcNow;
                
                // Throws ArgumentException when the type claim is missing, before anything is
                // written; the catch below logs and rethrows it.
                ApplyTenantAndType(client, clientEntity);
                // Every child below is keyed under this client key, which ties the child records
                // to their client in ancestor queries.
                var parentKey = StringKey.Get(client.ClientId, DatastoreObjectBuilder.GetKind<Data.Models.Client>());

                // These projections are lazy, so the child entities and their ids are created only
                // when UpsertAsync enumerates them, after the parent write.
                var allowedCorsOrigins = client.AllowedCorsOrigins.Select(x =>
                    new CorsOrigin
                    {
                        Origin = x
                    }.CreateAndSetId(parentKey));

                // The Client kind argument marks these scope records as client-owned, which keeps
                // them out of the API-resource scope query.
                var allowedScopes = client.AllowedScopes.Select(x => new ScopeString {Scope = x}
                    .CreateAndSetId<Data.Models.Client>(parentKey));

                // When the mapping yields null, the null-conditional leaves claims null rather
                // than an empty sequence.
                var claims = _mapper.Map<ICollection<IdentityServer4.Models.ClientClaim>, ICollection<ClientClaim>>(
                    client.Claims)?.Select(x =>
                    x.CreateAndSetId(parentKey));

                var clientSecrets = _mapper.Map<ICollection<IdentityServer4.Models.Secret>, ICollection<Secret>>(
                    client.ClientSecrets)?.Select(x =>
                    x.CreateAndSetId(parentKey));

                // Post-logout and sign-in redirect URIs share the RedirectUris kind and differ
                // only by their Type value.
                var postLogoutRedirectUris = client.PostLogoutRedirectUris?.Select(uri => new RedirectUris
                        {RedirectUri = uri, Type = RedirectUriType.PostLogoutRedirectUri}
                    .CreateAndSetId(parentKey));

                var redirectUris = client.RedirectUris?.Select(uri => new RedirectUris
                        {RedirectUri = uri, Type = RedirectUriType.RedirectUri}
                    .CreateAndSetId(parentKey));

                var properties = client.Properties.Select(x =>
                    new Property {Key = x.Key, Value = x.Value}
                        .CreateAndSetId(parentKey));

                // The choice of insert or upsert applies only to the client entity; children are
                // upserted in both modes.
                if (upsert)
                {
                    Logger.LogDebug("Starting upsert for client with id {ClientId}", client.ClientId);
                    await _repository.UpsertAsync(clientEntity, _options.Value.StoreNamespace);
                }
                else
                {
                    Logger.LogDebug("Starting insert for client with id {ClientId}", client.ClientId);
                    await _repository.InsertAsync(clientEntity, _options.Value.StoreNamespace);
                }

                Logger.LogDebug(
                    "Upserting CorsOrigins, Scopes, Claims, Secrets, RedirectUris and Properties for client with id {ClientId}",
                    client.ClientId);
                // Children are only added or overwritten here. Stored children that are no longer
                // in the client stay in the store, unlike with ReconcileSeedClientAsync.
                await _repository.UpsertAsync(allowedCorsOrigins, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(allowedScopes, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(claims, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(clientSecrets, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(postLogoutRedirectUris, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(redirectUris, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(properties, _options.Value.StoreNamespace);
                var upsertOrInsert = upsert ? "Upserted" : "Inserted";
                Logger.LogDebug("Seeding: {UpsertOrInsert} client with id {ClientId}", upsertOrInsert, client.ClientId);
            }
            catch (Exception e)
            {
                // The failure is logged and then rethrown with its original stack trace; partial
                // writes made before it are not undone.
                Logger.LogError(e, "Seeding: Failed to seed client");
                throw;
            }
        }

        public Task UpsertClientAsync(Data.IdentityServer4.Models.CustomClient client)
        {
            // Upsert mode overwrites an existing client entity and its matching children.
            return InsertOrUpsertClientAsync(client, true);
        }

        /// <summary>
        /// Reconciles a single client idempotently. Unlike <see cref="UpsertClientAsync"/>,
        /// creation and last-use timestamps, a still-current stored secret and a disable
        /// made in the store are preserved, and children removed from the seed are deleted.
        /// </summary>
        public async Task ReconcileSeedClientAsync(Data.IdentityServer4.Models.CustomClient client,
            Func<string, bool> isCurrentSecret)
        {
            // Both arguments are checked before the try block, so these ArgumentNullExceptions
            // reach the caller unwrapped.
            client.ThrowIfNull(nameof(client));
            isCurrentSecret.ThrowIfNull(nameof(isCurrentSecret));

            var storeNamespace = _options.Value.StoreNamespace;

            try
            {
                var clientEntity = _mapper.Map<Data.Models.Client>(client);
                // A missing type claim throws inside the try block and therefore surfaces wrapped
                // in the InvalidOperationException below.
                ApplyTenantAndType(client, clientEntity);

                // creation/last-use metadata and the enabled flag belong to the store
                var existing = await _repository.GetByIdAsync<Data.Models.Client>(
                    StringKey.Get(client.ClientId), storeNamespace);
                // A stored client keeps its original creation time; a new one gets the current
                // time, and LastUsedAt stays null until the store sets it.
                clientEntity.CreatedAt = existing?.CreatedAt ?? DateTime.UtcNow;
                clientEntity.LastUsedAt = existing?.LastUsedAt;

                // The seed can only lose against a store-side disable. Stored disabled plus seed
                // enabled stays disabled, while stored enabled plus seed disabled becomes
                // disabled.
                if (existing != null && !existing.Enabled && clientEntity.Enabled)
                {
                    // keep a manual disable
                    clientEntity.Enabled = false;
                    Logger.LogWarning("Seeding: client {ClientId} is disabled in the store and stays disabled",
                        client.ClientId);
                }

                // The parent is written before any child, so children never exist under a client
                // that failed to save.
                await _repository.UpsertAsync(clientEntity, storeNamespace);

                var parentKey = StringKey.Get(client.ClientId, DatastoreObjectBuilder.GetKind<Data.Models.Client>());

                // ToList materialises each child set once, so the ids that are written and the ids
                // compared for deletion come from the same objects.
                await ReconcileDescendantsAsync(client.ClientId, parentKey,
                    client.AllowedScopes.Select(x => new ScopeString {Scope = x}
                        .CreateAndSetId<Data.Models.Client>(parentKey)).ToList(),
                    x => x.Id, x => x.Scope);

                // A null claim mapping becomes an empty list, which deletes every stored claim of
                // this client.
                await ReconcileDescendantsAsync(client.ClientId, parentKey,
                    (_mapper.Map<ICollection<IdentityServer4.Models.ClientClaim>, ICollection<ClientClaim>>(
                         client.Claims) ?? new List<ClientClaim>())
                    .Select(x => x.CreateAndSetId(parentKey)).ToList(),
                    x => x.Id, x => x.Type);

                await ReconcileDescendantsAsync(client.ClientId, parentKey,
                    client.AllowedCorsOrigins.Select(x => new CorsOrigin {Origin = x}.CreateAndSetId(parentKey))
                        .ToList(),
                    x => x.Id, x => x.Origin);

                // Both URI types share the RedirectUris kind under the same client. Reconciling
                // them as one set prevents one type's pass from deleting the other type's records.
                await ReconcileDescendantsAsync(client.ClientId, parentKey,
                    (client.PostLogoutRedirectUris ?? Enumerable.Empty<string>()).Select(uri =>
                        new RedirectUris
                            {RedirectUri = uri, Type = RedirectUriType.PostLogoutRedirectUri}
                            .CreateAndSetId(parentKey))
                    .Concat((client.RedirectUris ?? Enumerable.Empty<string>()).Select(uri => new RedirectUris
                            {RedirectUri = uri, Type = RedirectUriType.RedirectUri}
                        .CreateAndSetId(parentKey))).ToList(),
                    x => x.Id, x => x.RedirectUri);

                // Properties are described by their Key in the removal log.
                await ReconcileDescendantsAsync(client.ClientId, parentKey,
                    client.Properties.Select(x => new Property {Key = x.Key, Value = x.Value}
                        .CreateAndSetId(parentKey)).ToList(),
                    x => x.Id, x => x.Key);

                // Secrets run last and follow their own rule, because a still-current stored
                // secret should win over the seeded one.
                await ReconcileSecretsAsync(client, parentKey, isCurrentSecret);

                Logger.LogInformation("Seeding: reconciled client {ClientId}", client.ClientId);
            }
            catch (Exception e)
            {
                // Any failure is rethrown with the client id in its message and the original
                // exception as its inner exception. Children already reconciled before the failure
                // stay written.
                throw new InvalidOperationException(
                    $"Seeding: failed to reconcile client `{client.ClientId}`", e);
            }
        }

        /// <summary>
        /// Upserts every seeded child and deletes the descendants removed from
        /// the seed file. Nothing is deleted when writing a child fails, so a
        /// client is never left without required children.
        /// </summary>
        private async Task ReconcileDescendantsAsync<TDescendant>(string clientId, IKey parentKey,
            IList<TDescendant> desired, Func<TDescendant, StringKey> idSelector, Func<TDescendant, string> describe)
            where TDescendant : class, IDomainModel
        {
            // All reads, writes and deletes for this child kind go to the same namespace.
            var storeNamespace = _options.Value.StoreNamespace;

            // The write is skipped when the seed has no children of this kind; the deletion pass
            // below still runs.
            if (desired.Any())
                await _repository.UpsertAsync(desired, storeNamespace);

            // Ids are compared by their string key, so a stored child survives only if the seed
            // produced a child with the same key.
            var desiredIds = new HashSet<string>(desired.Select(x => KeyOf(idSelector(x))));
            // Reads every stored child of this kind under the client, including the ones just
            // written. A null page is treated as no children.
            var stored = (await _repository.QueryByAncestorAsync<TDescendant>(parentKey, null, null, storeNamespace))
                ?.Data ?? Enumerable.Empty<TDescendant>();

            // A stored child is obsolete when its key is missing from the desired set, for example
            // stored {x, y, z} against desired {x, y} leaves only z.
            var obsolete = stored.Where(x => !desiredIds.Contains(KeyOf(idSelector(x)))).ToList();
            if (!obsolete.Any())
                return;

            // Obsolete children are deleted in one call by their full keys, and each removal is
            // then logged with its kind and value.
            await _repository.DeleteByIdAsync<TDescendant>(obsolete.Select(idSelector).ToList(), storeNamespace);
            foreach (var removed in obsolete)
            {
                Logger.LogInformation("Seeding: removed {Kind} `{Value}` from client {ClientId}",
                    typeof(TDescendant).Name, describe(removed), clientId);
            }
        }

        /// <summary>
        /// Keeps the first stored secret that is still current and removes all other
        /// stored secrets. When no stored secret is current, the seeded secrets are
        /// written and the stored ones removed.
        /// </summary>
        private async Task ReconcileSecretsAsync(Data.IdentityServer4.Models.CustomClient client, IKey parentKey,
            Func<string, bool> isCurrentSecret)
        {
            var storeNamespace = _options.Value.StoreNamespace;
            // Read once and materialised, because the list is scanned both for a kept secret and
            // for the deletion set.
            var stored = ((await _repository.QueryByAncestorAsync<Secret>(parentKey, null, null, storeNamespace))
                ?.Data ?? Enumerable.Empty<Secret>()).ToList();

            // The predicate receives the stored secret value. Empty values are skipped before it
            // is called, and only the first accepted secret in store order is kept.
            var keep = stored.FirstOrDefault(x => !string.IsNullOrEmpty(x.Value) && isCurrentSecret(x.Value));
            // The seeded secrets are written only when no stored secret is current; when one is
            // kept, the seed's secrets are ignored.
            if (keep == null)
            {
                // A null mapping becomes an empty list, so the client can end up with no secrets
                // if none was current and the seed has none.
                var newSecrets = (_mapper.Map<ICollection<IdentityServer4.Models.Secret>, ICollection<Secret>>(
                                      client.ClientSecrets) ?? new List<Secret>())
                    .Select(x => x.CreateAndSetId(parentKey)).ToList();
                await _repository.UpsertAsync(newSecrets, storeNamespace);
                foreach (var secret in newSecrets)
                    Logger.LogInformation("Seeding: added secret {SecretId} to client {ClientId}", KeyOf(secret.Id),
                        client.ClientId);
            }

            // With no kept secret every stored secret is listed; otherwise all but the kept one.
            // For example, stored s1 expired, s2 current and s3 current keeps s2 and deletes s1
            // and s3.
            var obsolete = stored
                .Where(x => keep == null || KeyOf(x.Id) != KeyOf(keep.Id))
                .ToList();
            if (!obsolete.Any())
                return;

            await _repository.DeleteByIdAsync<Secret>(obsolete.Select(x => x.Id).ToList(), storeNamespace);
            foreach (var removed in obsolete)
            {
                Logger.LogInformation("Seeding: removed secret {SecretId} from client {ClientId}", KeyOf(removed.Id),
                    client.ClientId);
            }
        }

        /// <summary>
        /// Returns the string form of a key. A null key, or a key whose value is not a string,
        /// gives null.
        /// </summary>
        private static string KeyOf(StringKey key) => key?.Key as string;

        /// <summary>
        /// Extracts the required <c>type</c> and optional <c>tenant_id</c>
        /// domain claims. <c>type</c> cannot be omitted.
        /// </summary>
        /// <param name="client">Client models-client</param>
        /// <param name="clientEntity">Client entity</param>
        private static void ApplyTenantAndType(Data.IdentityServer4.Models.CustomClient client,
            Data.Models.Client clientEntity)
        {
            // tenant_id is optional; without it TenantId keeps whatever value the mapper set.
            if (client.Claims.TryGetByType("tenant_id", out var tenantId))
                clientEntity.TenantId = tenantId;

            // The type claim is required. Its absence throws ArgumentException, and both callers
            // run this check before writing the client.
            if (client.Claims.TryGetByType("type", out var type))
            {
                clientEntity.Type = type;
            }
            else
                throw new ArgumentException(
                    "Missing claim `type` for CustomClient. This claim can't be omitted.");
        }

        public Task InsertClientAsync(Data.IdentityServer4.Models.CustomClient client)
        {
            // Insert mode uses the repository's insert for the client entity; children are still
            // upserted.
            return InsertOrUpsertClientAsync(client, false);
        }

        public async Task UpsertApiScopeAsync(ApiScope apiScope)
        {
            try
            {
                var apiScopeEntity = _mapper.Map<Data.Models.ApiScope>(apiScope);
                // The API scope's name becomes the parent key, so properties land under the same
                // key that FindApiScopesByNameAsync looks up.
                var parentKey = StringKey.Get((string) apiScopeEntity.Name, DatastoreObjectBuilder.GetKind<Data.Models.ApiScope>());

                var properties = apiScope.Properties.Select(x =>
                    new Property {Key = x.Key, Value = x.Value}
                        .CreateAndSetId(parentKey));

                // The parent is written before its properties. Stored properties no longer in the
                // model are not removed.
                await _repository.UpsertAsync(apiScopeEntity, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(properties, _options.Value.StoreNamespace);

                Logger.LogDebug("Seeding: Upserted api scope with id {ApiScopeName}", apiScope.Name);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Seeding: Failed to Upsert api scope");
                throw;
            }
        }

        public async Task UpsertApiResourceAsync(ApiResource apiResource)
        {
            try
            {
                var apiResourceEntity = _mapper.Map<Data.Models.ApiResource>(apiResource);
                // The resource name is the parent key used by both lookups and by the ancestor
                // path in the scope query.
                var parentKey = StringKey.Get((string) apiResourceEntity.Name, DatastoreObjectBuilder.GetKind<Data.Models.ApiResource>());
                // The ApiResource kind marks these scope records as resource-owned, which is what
                // the ParentKind filter in FindApiResourcesByScopeNameAsync matches.
                var scopes = apiResource.Scopes.Select(x =>
                    new ScopeString {Scope = x}
                        .CreateAndSetId<Data.Models.ApiResource>(parentKey));

                var properties = apiResource.Properties.Select(x =>
                    new Property {Key = x.Key, Value = x.Value}
                        .CreateAndSetId(parentKey));

                // Secrets stay null when the mapping yields null, unlike properties and scopes,
                // which are always sequences.
                var secrets =
                    _mapper.Map<ICollection<IdentityServer4.Models.Secret>, ICollection<Secret>>(apiResource.ApiSecrets)
                        ?.Select(x => x.CreateAndSetId(parentKey));

                // The parent is written first, then its properties, scopes and secrets; existing
                // children not in the model remain.
                await _repository.UpsertAsync(apiResourceEntity, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(properties, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(scopes, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(secrets, _options.Value.StoreNamespace);
                Logger.LogDebug("Seeding: Upserted api resource with id {ApiResourceName}", apiResource.Name);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Seeding: Failed to Upsert api resource");
                throw;
            }
        }

        public async Task UpsertIdentityResourceAsync(IdentityServer4.Models.IdentityResource identityResource)
        {
            try
            {
                var identityResourceEntity = _mapper.Map<Data.Models.IdentityResource>(identityResource);
                // The identity resource's name becomes the key used by
                // FindIdentityResourcesByScopeNameAsync.
                var parentKey = StringKey.Get((string) identityResourceEntity.Name,
                    DatastoreObjectBuilder.GetKind<Data.Models.IdentityResource>());

                var properties = identityResource.Properties.Select(x =>
                    new Property {Key = x.Key, Value = x.Value}
                        .CreateAndSetId(parentKey));

                // The entity is written before its properties, and old properties missing from the
                // model are kept.
                await _repository.UpsertAsync(identityResourceEntity, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(properties, _options.Value.StoreNamespace);
                Logger.LogDebug("Seeding: Upserted api resource with id {IdentityResourceName}",
                    identityResource.Name);
            }
            catch (Exception e)
            {
                // Logs the failure and rethrows it unchanged to the seeding caller.
                Logger.LogError(e, "Seeding: Failed to Upsert resource");
                throw;
            }
        }
    }
}
