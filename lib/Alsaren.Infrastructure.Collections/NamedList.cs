/*
 * Keeps each item both in a list, for order and index access, and in a dictionary keyed by its
 * Name. Add writes to both and the class has no removal, so the two hold the same items.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Alsaren.Infrastructure.Collections
{
    /// <summary>
    /// Items kept in the order added and indexed by their names; a name may appear once.
    /// </summary>
    public class NamedList<TKey, TValue> : INamedList<TKey, TValue> where TValue : INamedObject<TKey>
    {
        private readonly List<TValue> _items;
        /// <summary>
        /// Lookup by name; its comparer decides when two names clash.
        /// </summary>
        private readonly Dictionary<TKey, TValue> _byName;

        /// <summary>
        /// Default comparer and no preset capacity.
        /// </summary>
        public NamedList()
            : this(null, 0)
        {
        }

        /// <summary>
        /// A null comparer makes the dictionary use the key type's default equality.
        /// </summary>
        public NamedList(IEqualityComparer<TKey> comparer, int capacity)
        {
            _items = new List<TValue>(capacity);
            _byName = new Dictionary<TKey, TValue>(capacity, comparer);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public TValue this[int index]
        {
            get { return _items[index]; }
        }

        public TValue this[TKey key]
        {
            // Throws KeyNotFoundException for an unknown name.
            get { return _byName[key]; }
        }

        /// <summary>
        /// Throws ArgumentException when an item of the same name is in the list.
        /// </summary>
        public void Add(TValue item)
        {
            if (item == null) throw new ArgumentNullException("item");
            // The dictionary is written first, so a duplicate name throws here before the list
            // changes and the two stay in step. A null Name also throws here, because Dictionary
            // rejects null keys.
            _byName.Add(item.Name, item);
            _items.Add(item);
        }

        public bool ContainsKey(TKey key)
        {
            return _byName.ContainsKey(key);
        }

        public TValue TryGetItem(TKey key)
        {
            TValue item;
            // On a miss, TryGetValue sets item to default, and that value is returned.
            _byName.TryGetValue(key, out item);
            return item;
        }

        public bool Contains(TValue item)
        {
            // Compares items with their own equality, not by name.
            return _items.Contains(item);
        }

        public int IndexOf(TValue item)
        {
            return _items.IndexOf(item);
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
