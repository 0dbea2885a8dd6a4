/*
 * Wraps a dictionary whose key is a value tuple of two keys. Callers pass the two parts
 * separately, and a pair matches only when each part is equal by its type's default equality.
 */
using System.Collections;
using System.Collections.Generic;

namespace CG.Commons.Collections
{
    /// <summary>
    /// A dictionary keyed by a pair of keys.
    /// </summary>
    public class CompositeKeyMap<TKey1, TKey2, TValue> : IEnumerable<KeyValuePair<(TKey1 Item1, TKey2 Item2), TValue>>
    {
        private readonly Dictionary<(TKey1, TKey2), TValue> _items = new Dictionary<(TKey1, TKey2), TValue>();

        public TValue this[TKey1 key1, TKey2 key2]
        {
            // Throws KeyNotFoundException when the pair is absent, so call ContainsKey first if
            // the pair may be missing.
            get => _items[(key1, key2)];
            set => _items[(key1, key2)] = value;
        }

        public void Add(TKey1 key1, TKey2 key2, TValue value)
        {
            // Throws ArgumentException when the pair is already present, whereas the indexer
            // setter replaces the value.
            _items.Add((key1, key2), value);
        }

        public bool ContainsKey(TKey1 key1, TKey2 key2)
        {
            return _items.ContainsKey((key1, key2));
        }

        public void Clear()
        {
            _items.Clear();
        }

        public IEnumerator<KeyValuePair<(TKey1 Item1, TKey2 Item2), TValue>> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
