// Stand-in for the keys of the ORM Galtelix.Orm.Datastore (not served by any registry): a key is a
// name or id, the kind it belongs to and the key of the entity it is stored under.
using System;
using System.Collections.Generic;

namespace Galtelix.Orm.Datastore
{
    public interface IKey
    {
        object Key { get; }
        string Kind { get; }
        /// <summary>The keys this one is stored under, nearest first.</summary>
        IEnumerable<IKey> AncestorPath { get; }
        /// <summary>The same key in another kind; the store uses it to give keys their entity's kind.</summary>
        IKey WithKind(string kind);
    }

    public abstract class BaseKey : IKey
    {
        public object Key { get; protected set; }
        public string Kind { get; protected set; }
        public IKey Parent { get; protected set; }

        public IEnumerable<IKey> AncestorPath
        {
            get
            {
                for (var parent = Parent; parent != null; parent = (parent as BaseKey)?.Parent)
                    yield return parent;
            }
        }

        public abstract IKey WithKind(string kind);

        public override bool Equals(object obj) =>
            obj is BaseKey other && other.GetType() == GetType() && Equals(Key, other.Key) &&
            Kind == other.Kind && Equals(Parent, other.Parent);

        public override int GetHashCode() => HashCode.Combine(Key, Kind, Parent);

        public override string ToString() => $"{Parent}/{Kind}:{Key}";
    }

    public class StringKey : BaseKey
    {
        public StringKey(string name, string kind = null, IKey parentKey = null)
        {
            Key = name;
            Kind = kind;
            Parent = parentKey;
        }

        public static StringKey Get(string name) => new StringKey(name);
        public static StringKey Get(string name, string kind) => new StringKey(name, kind);
        public static StringKey Get(string name, IKey parentKey) => new StringKey(name, null, parentKey);

        public override IKey WithKind(string kind) => new StringKey((string)Key, kind, Parent);

        public static explicit operator string(StringKey key) => (string)key.Key;
        public static explicit operator StringKey(string name) => new StringKey(name);
    }

    public class LongKey : BaseKey
    {
        public LongKey(long id, string kind = null, IKey parentKey = null)
        {
            Key = id;
            Kind = kind;
            Parent = parentKey;
        }

        public override IKey WithKind(string kind) => new LongKey((long)Key, kind, Parent);

        public static explicit operator long(LongKey key) => (long)key.Key;
        public static explicit operator LongKey(long id) => new LongKey(id);
    }
}
