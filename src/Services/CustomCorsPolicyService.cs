/*
 * Answers whether a browser origin may make cross-origin calls by looking it up as a CorsOrigin
 * record in the datastore, in the namespace set in the storage options. The origin is lowercased
 * before the query, and pages are read until one holds any match or the result has no start
 * cursor.
 */
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Galtelix.Orm.Datastore.Repository;

namespace Galtelix.Auth.Storage.Datastore.Services
{
    // Inside the namespace, so that Orm is not taken for the namespace Galtelix.Orm.
    using Orm = Galtelix.Orm.Datastore;

    public class CustomCorsPolicyService : ICorsPolicyService
    {
        private readonly IDatastoreRepository _repository;
        private readonly ILogger<CustomCorsPolicyService> _logger;
        private readonly IOptions<StorageConfigurationOptions> _options;
        /// <summary>
        /// Page size passed to each query in IsOriginAllowedAsync.
        /// </summary>
        protected readonly int DefaultLimit = 100;
        public CustomCorsPolicyService(IDatastoreRepository repository,
                                    ILogger<CustomCorsPolicyService> logger,
                                    IOptions<StorageConfigurationOptions> options)
        {
            _repository = repository;
            _logger = logger;
            _options = options;
        }

        public async Task<bool> IsOriginAllowedAsync(string origin)
        {
            Orm.QueryResult<Data.Models.CorsOrigin> results = null;

            do
            {
                // The previous result goes back to QueryAsync on each pass, null on the first.
                results = await _repository.QueryAsync(new Data.Models.CorsOrigin()
                {
                    Origin = origin.ToLower()
                }, DefaultLimit, results, _options.Value.StoreNamespace);
                if (results.Data.Any()) return true;
            } while (results.StartCursor != null);

            return false;
        }
    }
}
