using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.Store.Extensions {
    public interface IAncestor<TDomainModel> where TDomainModel : class, IDomainModel {
        /// <summary>
        /// Returns the same interface so descendant kinds can be chained; keySelector takes the
        /// ancestor key from the parent model.
        /// </summary>
        IAncestor<TDomainModel> IncludeDescendants<TDescendant>(Func<TDomainModel, IKey> keySelector, TDescendant filterBy = null) where TDescendant : class, IDomainModel;

        Dictionary<Type, Task<IEnumerable<IDomainModel>>> DescendantTasks { get; set; }
        Dictionary<Type, IEnumerable<IDomainModel>> Descendants { get; set; }
        Task<TModel> ToModelAsync<TModel>(Func<TDomainModel, TModel> mapperFunc, Action<MapBuilder<TModel>> builderExpression);
    }
}
