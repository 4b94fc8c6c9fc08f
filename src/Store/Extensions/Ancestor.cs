/*
 * Loads the child records of one datastore entity and folds them into a model mapped from it.
 * IncludeDescendants starts an ancestor-key query right away, stores its task under the child type
 * and returns this object so calls chain. ToModelAsync then awaits those tasks, copies their data
 * into Descendants, maps the entity and runs each MapBuilder action on the new model. Since
 * Dictionary.Add throws on a repeated key, each child type can be included once, and a second
 * ToModelAsync call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galtelix.Auth.Storage.Datastore.Store.Extensions;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.Store.Extensions
{
    public class Ancestor<TDomainModel> : IAncestor<TDomainModel> where TDomainModel : class, IDomainModel
    {
        private readonly AncestorOptions _options;
        private readonly TDomainModel _entity;

        public Dictionary<Type, Task<IEnumerable<IDomainModel>>> DescendantTasks { get; set; } = new Dictionary<Type, Task<IEnumerable<IDomainModel>>>();

        public Dictionary<Type, IEnumerable<IDomainModel>> Descendants { get; set; } = new Dictionary<Type, IEnumerable<IDomainModel>>();

        public Ancestor(TDomainModel entity, AncestorOptions options)
        {
            _entity = entity;
            _options = options;
        }

        private async Task<IEnumerable<IDomainModel>> FetchDescendantsAsync<TDescendant>(IKey ancestorKey, TDescendant filterBy) where TDescendant : class, IDomainModel
        {
            var result = await _options.Repository.QueryByAncestorAsync(ancestorKey, filterBy, null, null, _options.StoreNamespace);
            return result.Data;
        }

        private async Task CompleteDescendantsAsync()
        {
            // Wait for all child entities to be fetched
            await Task.WhenAll(DescendantTasks.Select(x => x.Value));

            foreach (var descendantTask in DescendantTasks)
            {
                // Result does not block here, as WhenAll above has already finished every task; a
                // failed query would have thrown from that await.
                Descendants.Add(descendantTask.Key, descendantTask.Value.Result);
            }
        }

        public IAncestor<TDomainModel> IncludeDescendants<TDescendant>(Func<TDomainModel, IKey> keySelector,
                                                                        TDescendant filterBy = null) where TDescendant : class, IDomainModel
        {
            var key = keySelector(_entity);
            // The query starts now, not in ToModelAsync, and a null filterBy is passed on as is.
            var task = FetchDescendantsAsync(key, filterBy);

            DescendantTasks.Add(typeof(TDescendant), task);
            return this;
        }

        public async Task<TModel> ToModelAsync<TModel>(Func<TDomainModel, TModel> mapperFunc, Action<MapBuilder<TModel>> builderExpression)
        {
            // Complete all descendant downloads
            await CompleteDescendantsAsync();

            var mapBuilder = new MapBuilder<TModel>();
            builderExpression(mapBuilder);

            var model = mapperFunc(_entity);

            foreach (Action<TModel, Dictionary<Type, IEnumerable<IDomainModel>>> mapAction in mapBuilder.MapActions)
            {
                mapAction(model, Descendants);
            }

            return model;
        }
    }
}
