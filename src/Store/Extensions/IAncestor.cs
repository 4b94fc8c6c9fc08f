using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galtelix.Auth.Storage.Datastore.Store.Extensions
{
    // Inside the namespace, so that Orm is not taken for the namespace Galtelix.Orm.
    using Orm = Galtelix.Orm.Datastore;

    /// <summary>
    /// Fetches related entities of a particular ancestor
    /// </summary>
    /// <typeparam name="TDomainModel">Store domain entity</typeparam>
    public interface IAncestor<TDomainModel> where TDomainModel : class, Orm.IDomainModel
    {
        /// <summary>
        /// Descendant download tasks
        /// </summary>
        Dictionary<Type, Task<IEnumerable<Orm.IDomainModel>>> DescendantTasks { get; set; }

        /// <summary>
        /// Indicates the child models that have been fetched
        /// </summary>
        Dictionary<Type, IEnumerable<Orm.IDomainModel>> Descendants { get; set; }

        /// <summary>
        /// Includes specified descendants.
        /// </summary>
        /// <typeparam name="TDescendant">Descendant store entity</typeparam>
        /// <param name="keySelector">Returns the ancestor key for the descendant</param>
        /// <param name="filterBy">
        /// Optionally filter descendants by a sample model
        /// Ignores ID and non-set properties when filtering
        /// </param>
        /// <returns>IAncestor</returns>
        IAncestor<TDomainModel> IncludeDescendants<TDescendant>(Func<TDomainModel, Orm.IKey> keySelector, TDescendant filterBy = null)
                                                                  where TDescendant : class, Orm.IDomainModel;

        /// <summary>
        /// Generates mapped transactional model of the ancestor
        /// </summary>
        /// <typeparam name="TModel">An entity in the transactional model of the context</typeparam>
        /// <param name="mapperFunc">Function that maps a StoreModel (from a repository) to a transaction model (from the Model namespace)</param>
        /// <param name="builderExpression">Map all properties and map members (if any) not mapped already in MapperFunc</param>
        /// <returns>TModel</returns>
        Task<TModel> ToModelAsync<TModel>(Func<TDomainModel, TModel> mapperFunc, Action<MapBuilder<TModel>> builderExpression);
    }

    /// <summary>
    /// Shared by every descendant query of one Ancestor. Repository must be set before
    /// IncludeDescendants is called, because each call starts its query at once.
    /// </summary>
    public class AncestorOptions
    {
        public Orm.Repository.IDatastoreRepository Repository { get; set; }
        /// <summary>
        /// Passed to every descendant query, so all children are read from this one namespace.
        /// </summary>
        public string StoreNamespace { get; set; }
    }
}
