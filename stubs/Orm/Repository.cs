// Stand-in for the repository of the ORM Galtelix.Orm.Datastore (not served by any registry), with an
// in-memory Datastore in place of Google Cloud Datastore: entities are kept per namespace and kind,
// and queries are answered from what was stored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Galtelix.Orm.Datastore.Repository
{
    /// <summary>Member name to value; an entity matches when each named member equals its value.</summary>
    public class Filter
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        internal bool Matches(object entity) =>
            Values.All(x => Equals(entity.GetType().GetProperty(x.Key)?.GetValue(entity), x.Value));
    }

    public class FilterBuilder<T>
    {
        /// <summary>A filter on the object's members; with ignoreDefaultValues, null and default values are left out.</summary>
        public Filter BuildFilterByObject(object obj, bool ignoreDefaultValues)
        {
            var filter = new Filter();
            foreach (var property in obj.GetType().GetProperties())
            {
                var value = property.GetValue(obj);
                if (!ignoreDefaultValues || !InMemoryDatastoreRepository.IsDefault(value))
                    filter.Values[property.Name] = value;
            }
            return filter;
        }
    }

    public interface IDatastoreRepository
    {
        Task<T> GetByIdAsync<T>(IKey key, string ns) where T : class, IDomainModel;
        Task<IEnumerable<T>> GetByIdAsync<T>(IEnumerable<IKey> keys, string ns) where T : class, IDomainModel;
        Task<IEnumerable<T>> QueryAsync<T>(string ns) where T : class, IDomainModel;
        Task<IEnumerable<T>> QueryAsync<T>(T example, string ns) where T : class, IDomainModel;
        Task<QueryResult<T>> QueryAsync<T>(T example, int? limit, QueryResult<T> previousResult, string ns) where T : class, IDomainModel;
        Task<QueryResult<T>> QueryAsync<T>(Filter filter, int? limit, QueryResult<T> previousResult, string orderBy, string ns) where T : class, IDomainModel;
        Task<IEnumerable<T>> QueryAsync<T>(IEnumerable<Filter> filters, int? limit, string ns) where T : class, IDomainModel;
        Task<IEnumerable<IKey>> QueryKeysOnlyAsync<T>(T example, string ns) where T : class, IDomainModel;
        Task<QueryResult<T>> QueryByAncestorAsync<T>(IKey ancestorKey, T filterBy, int? limit, QueryResult<T> previousResult, string ns) where T : class, IDomainModel;
        Task<QueryResult<T>> QueryByAncestorAsync<T>(IKey ancestorKey, int? limit, QueryResult<T> previousResult, string ns) where T : class, IDomainModel;
        Task DeleteByIdAsync<T>(IKey key, string ns) where T : class, IDomainModel;
        Task DeleteByIdAsync<T>(IEnumerable<IKey> keys, string ns) where T : class, IDomainModel;
        Task InsertAsync<T>(T entity, string ns) where T : class, IDomainModel;
        Task UpdateAsync<T>(T entity, string ns) where T : class, IDomainModel;
        Task UpsertAsync<T>(T entity, string ns) where T : class, IDomainModel;
        Task UpsertAsync<T>(IEnumerable<T> entities, string ns) where T : class, IDomainModel;
        FilterBuilder<T> CreateFilterBuilder<T>(string ns) where T : class, IDomainModel;
    }

    /// <summary>
    /// Keeps copies of the entities, so a caller's later changes reach the store only through a write.
    /// A key is stored and read back in its entity's kind.
    /// </summary>
    public class InMemoryDatastoreRepository : IDatastoreRepository
    {
        private readonly Dictionary<(string Ns, string Kind), Dictionary<IKey, object>> _kinds = new();

        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool IsDefault(object value) =>
            value == null || (value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType())));

        private Dictionary<IKey, object> Kind<T>(string ns)
        {
            var id = (ns ?? "", DatastoreObjectBuilder.GetKind<T>());
            if (!_kinds.TryGetValue(id, out var entities))
                _kinds[id] = entities = new Dictionary<IKey, object>();
            return entities;
        }

        private static IKey KeyOf<T>(IKey key) => key?.WithKind(DatastoreObjectBuilder.GetKind<T>());

        private static PropertyInfo KeyProperty<T>() => DatastoreObjectBuilder.GetKeyProperty(typeof(T));

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so a stored entity shares its lists and other
        /// reference members with the object written or read. An entity written to Datastore and
        /// read back shares nothing.
        /// </summary>
        private static T Copy<T>(T entity) => (T)CloneMethod.Invoke(entity, null);

        private IEnumerable<T> All<T>(string ns)
        {
            // Results come in the dictionary's enumeration order. Cloud Datastore returns a query
            // with no sort order in key order.
            lock (_kinds)
                return Kind<T>(ns).Values.Cast<T>().Select(Copy).ToList();
        }

        /// <summary>True when each member the example has set, key aside, equals the entity's.</summary>
        private static bool Like<T>(T entity, T example)
        {
            if (example == null)
                return true;
            var key = KeyProperty<T>();
            return typeof(T).GetProperties().Where(x => x != key && x.CanRead).All(x =>
            {
                var value = x.GetValue(example);
                return IsDefault(value) || Equals(value, x.GetValue(entity));
            });
        }

        private static QueryResult<T> Page<T>(IEnumerable<T> matches, int? limit, QueryResult<T> previousResult)
        {
            var all = matches.ToList();
            // The cursor here is the decimal offset of the next item. For example, limit 2 over 5
            // matches gives cursor "2", then "4", then null once the end reaches 5. Datastore
            // cursors are opaque.
            var offset = previousResult?.StartCursor != null ? int.Parse(previousResult.StartCursor) : 0;
            var end = limit.HasValue ? Math.Min(all.Count, offset + limit.Value) : all.Count;
            return new QueryResult<T>
            {
                Data = all.Skip(offset).Take(end - offset).ToList(),
                StartCursor = end < all.Count ? end.ToString() : null
            };
        }

        private void Write<T>(T entity, string ns, bool? exists)
        {
            var property = KeyProperty<T>();
            var key = KeyOf<T>((IKey)property.GetValue(entity)) ??
                      throw new ArgumentException($"{typeof(T).Name} has no key.", nameof(entity));
            var copy = Copy(entity);
            property.SetValue(copy, key);
            lock (_kinds)
            {
                var entities = Kind<T>(ns);
                if (exists.HasValue && entities.ContainsKey(key) != exists.Value)
                    throw new InvalidOperationException(exists.Value
                        ? $"{typeof(T).Name} `{key}` does not exist."
                        : $"{typeof(T).Name} `{key}` already exists.");
                entities[key] = copy;
            }
        }

        public Task<T> GetByIdAsync<T>(IKey key, string ns) where T : class, IDomainModel
        {
            lock (_kinds)
                return Task.FromResult(Kind<T>(ns).TryGetValue(KeyOf<T>(key), out var entity) ? Copy((T)entity) : null);
        }

        public async Task<IEnumerable<T>> GetByIdAsync<T>(IEnumerable<IKey> keys, string ns) where T : class, IDomainModel
        {
            var found = new List<T>();
            foreach (var key in keys)
                if (await GetByIdAsync<T>(key, ns) is { } entity)
                    found.Add(entity);
            return found;
        }

        public Task<IEnumerable<T>> QueryAsync<T>(string ns) where T : class, IDomainModel =>
            Task.FromResult(All<T>(ns));

        public Task<IEnumerable<T>> QueryAsync<T>(T example, string ns) where T : class, IDomainModel =>
            Task.FromResult<IEnumerable<T>>(All<T>(ns).Where(x => Like(x, example)).ToList());

        public Task<QueryResult<T>> QueryAsync<T>(T example, int? limit, QueryResult<T> previousResult, string ns)
            where T : class, IDomainModel =>
            Task.FromResult(Page(All<T>(ns).Where(x => Like(x, example)), limit, previousResult));

        public Task<QueryResult<T>> QueryAsync<T>(Filter filter, int? limit, QueryResult<T> previousResult,
            string orderBy, string ns) where T : class, IDomainModel
        {
            var matches = All<T>(ns).Where(filter.Matches);
            if (orderBy != null)
                matches = matches.OrderBy(x => typeof(T).GetProperty(orderBy)?.GetValue(x));
            return Task.FromResult(Page(matches, limit, previousResult));
        }

        public Task<IEnumerable<T>> QueryAsync<T>(IEnumerable<Filter> filters, int? limit, string ns)
            where T : class, IDomainModel
        {
            var list = filters.ToList();
            var matches = All<T>(ns).Where(x => list.Any(f => f.Matches(x)));
            return Task.FromResult<IEnumerable<T>>((limit.HasValue ? matches.Take(limit.Value) : matches).ToList());
        }

        public async Task<IEnumerable<IKey>> QueryKeysOnlyAsync<T>(T example, string ns) where T : class, IDomainModel =>
            (await QueryAsync(example, ns)).Select(x => (IKey)KeyProperty<T>().GetValue(x)).ToList();

        public Task<QueryResult<T>> QueryByAncestorAsync<T>(IKey ancestorKey, T filterBy, int? limit,
            QueryResult<T> previousResult, string ns) where T : class, IDomainModel =>
            Task.FromResult(Page(All<T>(ns).Where(x =>
                    ((IKey)KeyProperty<T>().GetValue(x)).AncestorPath.Contains(ancestorKey) && Like(x, filterBy)),
                limit, previousResult));

        public Task<QueryResult<T>> QueryByAncestorAsync<T>(IKey ancestorKey, int? limit, QueryResult<T> previousResult,
            string ns) where T : class, IDomainModel =>
            QueryByAncestorAsync(ancestorKey, null, limit, previousResult, ns);

        public Task DeleteByIdAsync<T>(IKey key, string ns) where T : class, IDomainModel =>
            DeleteByIdAsync<T>(new[] { key }, ns);

        public Task DeleteByIdAsync<T>(IEnumerable<IKey> keys, string ns) where T : class, IDomainModel
        {
            lock (_kinds)
                foreach (var key in keys)
                    Kind<T>(ns).Remove(KeyOf<T>(key));
            return Task.CompletedTask;
        }

        public Task InsertAsync<T>(T entity, string ns) where T : class, IDomainModel
        {
            Write(entity, ns, false);
            return Task.CompletedTask;
        }

        public Task UpdateAsync<T>(T entity, string ns) where T : class, IDomainModel
        {
            Write(entity, ns, true);
            return Task.CompletedTask;
        }

        public Task UpsertAsync<T>(T entity, string ns) where T : class, IDomainModel
        {
            Write(entity, ns, null);
            return Task.CompletedTask;
        }

        public Task UpsertAsync<T>(IEnumerable<T> entities, string ns) where T : class, IDomainModel
        {
            foreach (var entity in entities ?? Enumerable.Empty<T>())
                Write(entity, ns, null);
            return Task.CompletedTask;
        }

        public FilterBuilder<T> CreateFilterBuilder<T>(string ns) where T : class, IDomainModel => new FilterBuilder<T>();
    }
}
