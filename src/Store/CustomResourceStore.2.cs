/*
 * Reads and writes IdentityServer resource and client configuration held as Datastore entities in
 * one configured namespace. The lookup methods fetch parent entities by key or by query, then
 * enrich each result concurrently, attaching child entities stored under the parent's key. The
 * seeding methods map each domain object to a parent entity and derive a key from its name or
 * client id. Child rows such as properties, secrets, scopes and redirect URIs get ids beneath that
 * key, so later ancestor lookups can find them. Every write and read passes the namespace from the
 * options.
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
using Galtelix.Auth.Storage.Datastore.Extension;
using Galtelix.Auth.Storage.Datastore.Store.Extensions;
using Galtelix.Orm.Datastore;
using Galtelix.Orm.Datastore.Repository;

namespace Galtelix.Auth.Storage.Datastore.Store
{
    public partial class CustomResourceStore : IResourceStore, ISeedResourceStore
    {
        /// <summary>
        /// Exposed as protected so code in other parts of this partial class or in subclasses can
        /// log under the same category.
        /// </summary>
        protected readonly ILogger<CustomResourceStore> Logger;

        private readonly IDatastoreRepository _repository;
        private readonly IMapper _mapper;
        private readonly IOptions<StorageConfigurationOptions> _options;
        /// <summary>
        /// Holds the repository and store namespace together for code that needs both when working
        /// with ancestor-keyed entities.
        /// </summary>
        private readonly AncestorOptions _ancestorOptions;

        public CustomResourceStore(IDatastoreRepository repository,
            IMapper mapper,
            ILogger<CustomResourceStore> logger,
            IOptions<StorageConfigurationOptions> options)
        {
            _repository = repository;
            _mapper = mapper;
            Logger = logger;
            _options = options;
            // Reads options.Value once here, while the other members read _options.Value at call
            // time.
            _ancestorOptions = new AncestorOptions {Repository = _repository, StoreNamespace = options.Value.StoreNamespace};
        }

        public async Task<IEnumerable<IdentityResource>> FindIdentityResourcesByScopeNameAsync(
            IEnumerable<string> scopeNames)
        {
            // Throws ArgumentNullException for a null sequence. The array keeps later steps from
            // enumerating the caller's sequence again.
            scopeNames.ThrowIfNull(nameof(scopeNames));
            var scopeNamesArray = scopeNames.ToArray();

            // Each scope name becomes a string key, so the names are looked up in one batch by
            // entity id rather than by a query on a name property.
            var identityResourcesQuery = await _repository.GetByIdAsync<Data.Models.IdentityResource>(
                scopeNamesArray.Select(StringKey.Get),
                _options.Value.StoreNamespace);
            // Enrichment runs for all fetched entities at once. The result array keeps the order
            // in which the repository returned them.
            var identityResources = await Task.WhenAll(
                identityResourcesQuery.Select(EnrichIdentityResourceWithGenericResourceData));

            Logger.LogDebug("Found {Scopes} identity scopes in database",
                identityResources.Select(x => x.Name));

            return identityResources;
        }

        /// <summary>
        /// Same shape as the identity lookup, but it reads ApiScope entities and enriches them with
        /// the ApiScope helper.
        /// </summary>
        public async Task<IEnumerable<ApiScope>> FindApiScopesByNameAsync(IEnumerable<string> scopeNames)
        {
            scopeNames.ThrowIfNull(nameof(scopeNames));
            var scopeNamesArray = scopeNames.ToArray();

            var scopesQuery =
                await _repository.GetByIdAsync<Data.Models.ApiScope>(scopeNamesArray.Select(StringKey.Get),
                    _options.Value.StoreNamespace);
            var scopes = await Task.WhenAll(scopesQuery.Select(EnrichApiScopeWithGenericResourceData));

            Logger.LogDebug("Found {Scopes} scopes in database",
                scopes.Select(x => x.Name));

            return scopes;
        }

        public async Task<IEnumerable<ApiResource>> FindApiResourcesByScopeNameAsync(IEnumerable<string> scopeNames)
        {
            // Unlike the other finders, this one reaches resources through their scope strings:
            // child entities first, then their parents.
            scopeNames.ThrowIfNull(nameof(scopeNames));

            var scopeNamesArray = scopeNames.ToArray();

            // Builds one filter per requested scope from the ApiResource kind and the lowercased
            // scope name, so "Read" and "read" produce the same filter. The Select is lazy, so the
            // filters are built when QueryAsync enumerates them.
            var filters = scopeNamesArray.Select(scope =>
                _repository.CreateFilterBuilder<Data.Models.ScopeString>(_options.Value.StoreNamespace)
                    .BuildFilterByObject(
                        new ParentByIdObject<string, string>(
                            DatastoreObjectBuilder.GetKind<Data.Models.ApiResource>(),
                            scope.ToLower()
                        ))
            );
            var scopeStrings = await _repository.QueryAsync<Data.Models.ScopeString>(filters, null,
                _options.Value.StoreNamespace);
            // Materializes the query result once, because it is enumerated again below: by the
            // GroupBy and by the Where inside each resource's enrichment.
            scopeStrings = scopeStrings as Data.Models.ScopeString[] ?? scopeStrings.ToArray();
            // The first ancestor path element of each matched scope string is its parent resource.
            // Grouping removes duplicates, so if "read" and "write" both belong to resource api1,
            // api1 is fetched once.
            var apiResourcesQuery = await _repository.GetByIdAsync<Data.Models.ApiResource>(
                scopeStrings
                    .GroupBy(x => x.Id.AncestorPath.First())
                    .Select(x => x.Key),
                _options.Value.StoreNamespace);
            var apiResources =
                await Task.WhenAll(apiResourcesQuery.Select(async resourceEntity =>
                {
                    // This mapping fills only Properties and ApiSecrets. Scopes are set by hand
                    // below from the scope strings already loaded. ToDictionary throws
                    // ArgumentException if two Property rows share a key.
                    var apiResource = await EnrichResourceWithGenericResourceData(resourceEntity, builder =>
                    {
                        builder.ForMember<Dictionary<string, string>>((r, v) => r.Properties = v,
                            d => d[typeof(Data.Models.Property)].Cast<Data.Models.Property>()
                                .ToDictionary(x => x.Key, x => x.Value));
                        builder.ForMember<Secret[]>((r, v) => r.ApiSecrets = v,
                            d => d[typeof(Data.Models.Secret)].Cast<Data.Models.Secret>()
                                .Select(x => _mapper.Map<Secret>(x)).ToArray());
                    });

                    // Scopes receives only the matched scope strings whose first ancestor equals
                    // this resource's Name, not every scope the resource owns. If the request is
                    // ["read"] and api1 owns read and write, the result is ["read"].
                    apiResource.Scopes = scopeStrings.Where(x => Equals(x.Id.AncestorPath.First(), resourceEntity.Name))
                        .Select(x => x.Scope)
                        .ToArray();
                    return apiResource;
                }));

            Logger.LogDebug("Found {Apis} API resources in database",
                apiResources.Select(x => x.Name));

            return apiResources;
        }

        public async Task<IEnumerable<ApiResource>> FindApiResourcesByNameAsync(IEnumerable<string> apiResourceNames)
        {
            // Looks resources up directly by name as string keys, the same way the scope finders
            // do.
            apiResourceNames.ThrowIfNull(nameof(apiResourceNames));
            var apiResourceNamesArray = apiResourceNames.ToArray();

            var apiResourcesQuery = await _repository.GetByIdAsync<Data.Models.ApiResource>(
                apiResourceNamesArray.Select(StringKey.Get),
                _options.Value.StoreNamespace);
            var apiResources = await Task.WhenAll(
                apiResourcesQuery.Select(EnrichApiResourceWithGenericResourceData));

            // When the lookup finds nothing, the requested names are logged instead of the result,
            // which would be empty.
            if (apiResources.Any())
            {
                Logger.LogDebug("Found {Apis} API resource in database",
                    apiResources.Select(x => x.Name));
            }
            else
            {
                Logger.LogDebug("Did not find {Apis} API resource in database",
                    apiResourceNames);
            }

            return apiResources;
        }

        public async Task<Resources> GetAllResourcesAsync()
        {
            // All three tasks are started before any is awaited, so the three kind-wide queries
            // and their enrichment run concurrently.
            var identityResourcesTask = GetAllIdentityResources();
            var apiResourcesTask = GetAllApiResources();
            var apiScopesTask = GetAllScopes();

            await Task.WhenAll(identityResourcesTask, apiResourcesTask, apiScopesTask);

            // Reading .Result here does not block, because Task.WhenAll has already awaited all
            // three tasks. If any of them faulted, WhenAll threw first.
            var resources = new Resources(identityResourcesTask.Result, apiResourcesTask.Result, apiScopesTask.Result);

            // Union removes names that appear both as an identity resource and as an API scope, so
            // each one is logged once.
            Logger.LogDebug("Found {Scopes} as all scopes, and {Apis} as API resources",
                resources.IdentityResources.Select(x => x.Name).Union(resources.ApiScopes.Select(x => x.Name)),
                resources.ApiResources.Select(x => x.Name));

            return resources;
        }

        /// <summary>
        /// Inserts or upserts a client with all its dependent objects.
        /// </summary>
        /// <param name="client">client as domain object</param>
        private async Task InsertOrUpsertClientAsync(
            Data.IdentityServer4.Models.CustomClient client, bool upsert)
        {
            // Any failure, including the missing type claim below, is logged and rethrown with the
            // original stack.
            try
            {
                var clientEntity = _mapper.Map<Data.Models.Client>(client);
                // The timestamp is set on both paths. An upsert of an existing client therefore
                // replaces its CreatedAt with the current time.
                clientEntity.CreatedAt = DateTime.UtcNow;
                // tenant_id is optional and is copied only when a matching claim exists.
                if (client.Claims.TryGetByType("tenant_id", out var tenantId))
                {
                    clientEntity.TenantId = tenantId;
                }

                // The type claim is required. Without it an ArgumentException is thrown before
                // anything is written.
                if (client.Claims.TryGetByType("type", out var clientType))
                {
                    clientEntity.Type = clientType;
                }
                else
                {
                    throw new ArgumentException(
                        "Missing claim `type` for CustomClient. This claim can't be omitted.");
                }

                // Every child entity gets its id beneath this key, built from ClientId and the
                // Client kind, which ties the children to this client.
                var parentKey = StringKey.Get(client.ClientId,
                    DatastoreObjectBuilder.GetKind<Data.Models.Client>());
                var allowedCorsOrigins = client.AllowedCorsOrigins.Select(x => new Data.Models.CorsOrigin {Origin = x}
                    .CreateAndSetId(parentKey));
                // The Client type argument marks these scope strings as owned by a client. API
                // resource scopes use the ApiResource kind instead, and that is the kind the scope
                // lookup filters on.
                var allowedScopes =
                    client.AllowedScopes.Select(x => new Data.Models.ScopeString {Scope = x}
                        .CreateAndSetId<Data.Models.Client>(parentKey));

                // The mapped collections are accessed through ?., so claims, secrets and both
                // redirect URI lists may be null when they reach UpsertAsync. The CORS origins,
                // scopes and properties are not null-guarded.
                var claims = _mapper.Map<ICollection<ClientClaim>, ICollection<Data.Models.ClientClaim>>(
                        client.Claims)
                    ?.Select(x => x.CreateAndSetId(parentKey));
                var clientSecrets = _mapper.Map<ICollection<Secret>, ICollection<Data.Models.Secret>>(
                        client.ClientSecrets)
                    ?.Select(x => x.CreateAndSetId(parentKey));
                var postLogoutRedirectUris = client.PostLogoutRedirectUris?.Select(uri =>
                    new Data.Models.RedirectUris
                    {
                        RedirectUri = uri,
                        Type = Data.Models.RedirectUriType.PostLogoutRedirectUri
                    }.CreateAndSetId(parentKey));
                var redirectUris = client.RedirectUris?.Select(uri => new Data.Models.RedirectUris
                {
                    RedirectUri = uri,
                    Type = Data.Models.RedirectUriType.RedirectUri
                }.CreateAndSetId(parentKey));
                var properties = client.Properties
                    .Select(x =>
                        new Data.Models.Property {Key = x.Key, Value = x.Value}
                            .CreateAndSetId(parentKey));

                // Only the parent entity differs between the two paths: InsertAsync or
                // UpsertAsync.
                if (upsert)
                {
                    Logger.LogDebug("Starting upsert for client with id {ClientId}",
                        client.ClientId);
                    await _repository.UpsertAsync(clientEntity, _options.Value.StoreNamespace);
                }
                else
                {
                    Logger.LogDebug("Starting insert for client with id {ClientId}",
                        client.ClientId);
                    // The parent is written before any child. The child Select sequences are lazy
                    // and are enumerated by the repository calls that follow.
                    await _repository.InsertAsync(clientEntity, _options.Value.StoreNamespace);
                }

                Logger.LogDebug(
                    "Upserting CorsOrigins, Scopes, Claims, Secrets, RedirectUris and Properties for client with id {ClientId}",
                    client.ClientId);

                // Children are always upserted, even on the insert path, and each write is awaited
                // before the next begins.
                await _repository.UpsertAsync(allowedCorsOrigins, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(allowedScopes, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(claims, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(clientSecrets, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(postLogoutRedirectUris, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(redirectUris, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(properties, _options.Value.StoreNamespace);

                var status = upsert ? "Upserted" : "Inserted";
                Logger.LogDebug("Seeding: {UpsertOrInsert} client with id {ClientId}", status,
                    client.ClientId);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Seeding: Failed to seed client");
                throw;
            }
        }

        /// <summary>
        /// Public entry point that overwrites an existing client with the same id.
        /// </summary>
        public Task UpsertClientAsync(Data.IdentityServer4.Models.CustomClient client)
        {
            return InsertOrUpsertClientAsync(client, true);
        }

        /// <summary>
        /// Public entry point that uses InsertAsync for the client entity itself. Its children are
        /// still upserted.
        /// </summary>
        public Task InsertClientAsync(Data.IdentityServer4.Models.CustomClient client)
        {
            return InsertOrUpsertClientAsync(client, false);
        }

        public async Task UpsertApiScopeAsync(ApiScope apiScope)
        {
            try
            {
                var scopeEntity = _mapper.Map<Data.Models.ApiScope>(apiScope);
                // The key comes from the mapped entity's Name, not from apiScope.Name, so it
                // depends on how the mapper copies the name.
                var parentKey = StringKey.Get(scopeEntity.Name,
                    DatastoreObjectBuilder.GetKind<Data.Models.ApiScope>());
                var properties = apiScope.Properties
                    .Select(x =>
                        new Data.Models.Property {Key = x.Key, Value = x.Value}.CreateAndSetId(parentKey));

                // The scope is written first and its properties second, and the properties carry
                // ids under the scope's key.
                await _repository.UpsertAsync(scopeEntity, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(properties, _options.Value.StoreNamespace);

                Logger.LogDebug("Seeding: Upserted api scope with id {ApiScopeName}"
                    , apiScope.Name);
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
                var parentKey = StringKey.Get(apiResourceEntity.Name,
                    DatastoreObjectBuilder.GetKind<Data.Models.ApiResource>());
                var properties = apiResource.Properties
                    .Select(x =>
                        new Data.Models.Property {Key = x.Key, Value = x.Value}.CreateAndSetId(parentKey));
                // ApiSecrets is accessed through ?., so a null mapping result reaches UpsertAsync
                // as null.
                var secrets = _mapper
                        .Map<ICollection<Secret>, ICollection<Data.Models.Secret>>(apiResource.ApiSecrets)
                    ?.Select(x => x.CreateAndSetId(parentKey));
                // These scope strings are created under the ApiResource kind. These are the
                // entities that FindApiResourcesByScopeNameAsync later matches by filter and
                // groups back to their parent resource.
                var scopes = apiResource.Scopes.Select(x =>
                    new Data.Models.ScopeString {Scope = x}.CreateAndSetId<Data.Models.ApiResource>(parentKey));

                // The parent resource is written first, then its properties, scopes and secrets,
                // each awaited in turn.
                await _repository.UpsertAsync(apiResourceEntity, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(properties, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(scopes, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(secrets, _options.Value.StoreNamespace);

                Logger.LogDebug("Seeding: Upserted api resource with id {ApiResourceName}"
                    , apiResource.Name);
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
                var identityResourceEntity =
                    _mapper.Map<Data.Models.IdentityResource>(
                        identityResource);
                // Identity resources store only properties as children. The key is built from the
                // mapped name and the IdentityResource kind.
                var parentKey = StringKey.Get(identityResourceEntity.Name,
                    DatastoreObjectBuilder.GetKind<Data.Models.IdentityResource>());
                var properties = identityResource.Properties
                    .Select(x =>
                        new Data.Models.Property {Key = x.Key, Value = x.Value}.CreateAndSetId(parentKey));

                await _repository.UpsertAsync(identityResourceEntity, _options.Value.StoreNamespace);
                await _repository.UpsertAsync(properties, _options.Value.StoreNamespace);

                Logger.LogDebug("Seeding: Upserted api resource with id {IdentityResourceName}"
                    , identityResource.Name);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Seeding: Failed to Upsert resource");
                throw;
            }
        }

        /// <summary>
        /// Maps the child entities loaded with a resource, grouped by entity type in d, onto its
        /// Scopes, Properties and ApiSecrets. Secrets pass through the mapper, and duplicate
        /// property keys make ToDictionary throw.
        /// </summary>
        private void SetAncestorMappingForApiResource(MapBuilder<ApiResource> builder)
        {
            builder.ForMember<string[]>((r, v) => r.Scopes = v,
                d => d[typeof(Data.Models.ScopeString)].Cast<Data.Models.ScopeString>()
                    .Select(x => x.Scope).ToArray());
            builder.ForMember<Dictionary<string, string>>((r, v) => r.Properties = v,
                d => d[typeof(Data.Models.Property)].Cast<Data.Models.Property>()
                    .ToDictionary(x => x.Key, x => x.Value));
            builder.ForMember<Secret[]>((r, v) => r.ApiSecrets = v,
                d => d[typeof(Data.Models.Secret)].Cast<Data.Models.Secret>()
                    .Select(x => _mapper.Map<Secret>(x)).ToArray());
        }

        /// <summary>
        /// Queries every IdentityResource entity in the namespace, with no filter, then enriches
        /// all of them concurrently.
        /// </summary>
        private async Task<IdentityResource[]> GetAllIdentityResources()
        {
            var data = await _repository.QueryAsync<Data.Models.IdentityResource>(
                _options.Value.StoreNamespace);

            return await Task.WhenAll(data.Select(EnrichIdentityResourceWithGenericResourceData));
        }

        /// <summary>
        /// Returns each API resource in the namespace with the full enrichment, unlike the scope
        /// finder, which overwrites Scopes with only the matched subset.
        /// </summary>
        private async Task<ApiResource[]> GetAllApiResources()
        {
            var data =
                await _repository.QueryAsync<Data.Models.ApiResource>(
                    _options.Value.StoreNamespace);

            return await Task.WhenAll(data.Select(EnrichApiResourceWithGenericResourceData));
        }

        /// <summary>
        /// Builds the same three member mappings as SetAncestorMappingForApiResource: scopes,
        /// properties and secrets from the entity's child rows.
        /// </summary>
        private void SetAncestorMappingForAllApiResources(MapBuilder<ApiResource> builder)
        {
            builder.ForMember<string[]>((r, v) => r.Scopes = v,
                d => d[typeof(Data.Models.ScopeString)].Cast<Data.Models.ScopeString>()
                    .Select(x => x.Scope).ToArray());
            builder.ForMember<Dictionary<string, string>>((r, v) => r.Properties = v,
                d => d[typeof(Data.Models.Property)].Cast<Data.Models.Property>()
                    .ToDictionary(x => x.Key, x => x.Value));
            builder.ForMember<Secret[]>((r, v) => r.ApiSecrets = v,
                d => d[typeof(Data.Models.Secret)].Cast<Data.Models.Secret>()
                    .Select(x => _mapper.Map<Secret>(x)).ToArray());
        }

        /// <summary>
        /// Loads every ApiScope entity in the namespace and enriches each one. GetAllResourcesAsync
        /// runs this alongside the other two kind-wide queries.
        /// </summary>
        private async Task<ApiScope[]> GetAllScopes()
        {
            var data =
                await _repository.QueryAsync<Data.Models.ApiScope>(
                    _options.Value.StoreNamespace);

            return await Task.WhenAll(data.Select(EnrichApiScopeWithGenericResourceData));
        }
    }
}
