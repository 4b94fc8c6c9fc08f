/*
 * Collects, through chained ForMember calls, actions that each read the loaded descendants
 * dictionary with a source function and set the value on the model; Ancestor.ToModelAsync runs
 * them in the order added.
 */
using System;
using System.Collections.Generic;

namespace Galtelix.Auth.Storage.Datastore.Store.Extensions
{
    // Inside the namespace, so that Orm is not taken for the namespace Galtelix.Orm.
    using Orm = Galtelix.Orm.Datastore;

    public class MapBuilder<TModel>
    {
        public List<Action<TModel, Dictionary<Type, IEnumerable<Orm.IDomainModel>>>> MapActions { get; } = new List<Action<TModel, Dictionary<Type, IEnumerable<Orm.IDomainModel>>>>();

        public MapBuilder<TModel> ForMember<TMember>(Action<TModel, TMember> setter, Func<Dictionary<Type, IEnumerable<Orm.IDomainModel>>, TMember> source)
        {
            MapActions.Add((model, descendants) => setter(model, source(descendants)));
            return this;
        }
    }
}
