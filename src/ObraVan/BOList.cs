/*
 * Keeps items and keys in two parallel lists sharing an index, so every add, insert and remove
 * changes both, while an id map points ints at keys rather than positions. Key lookups ignore case
 * and return the first match, so duplicate keys can be added but only the first is reachable by
 * key. Ids resolve through their key at lookup time, which keeps them valid when inserts and
 * removals shift indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ObraVan
{
    /// <summary>
    /// An ordered collection that can also be reached by a string key and by an integer id
    /// (Add(key, item, id)), the base of the business-object lists.
    /// </summary>
    [Serializable]
    public class BOList<T> : IEnumerable<T>
    {
        protected readonly List<T> m_items = new List<T>();
        protected readonly List<string> m_keys = new List<string>();
        /// <summary>
        /// Several ids may point at one key; RemoveAt drops every id whose key equals the removed
        /// key exactly.
        /// </summary>
        private readonly Dictionary<int, string> m_ids = new Dictionary<int, string>();
        protected ESErrInfo m_err = new ESErrInfo();

        public ESErrInfo ErrInfo => m_err;
        public int Count => m_items.Count;
        [System.Runtime.CompilerServices.IndexerName("At")]
        public T this[int index] => m_items[index];

        /// <summary>
        /// A fresh 32-hex-digit GUID key keeps keyless items distinct and removable by key.
        /// </summary>
        public void Add(T item) => Add(Guid.NewGuid().ToString("N"), item);

        public void Add(string key, T item)
        {
            m_items.Add(item);
            // A null key is stored as "", so IndexOf never compares against null.
            m_keys.Add(key ?? "");
        }

        /// <summary>Keyed by key and by id, so callers can use ContainsId and ItemById.</summary>
        public void Add(string key, T item, int id)
        {
            Add(key, item);
            m_ids[id] = key ?? "";
        }

        public void Insert(int index, T item, string key)
        {
            m_items.Insert(index, item);
            m_keys.Insert(index, key ?? "");
        }

        /// <summary>Registers an id for an item already held under key.</summary>
        public void AddId(int id, string key) => m_ids[id] = key;

        private int IndexOf(string key) => m_keys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

        public T Item(int index) => m_items[index];
        public T Item(string key)
        {
            int i = IndexOf(key);
            // An unknown key yields default(T), null for reference types, instead of throwing.
            return i < 0 ? default(T) : m_items[i];
        }

        public bool ContainsKey(string key) => IndexOf(key) >= 0;
        /// <summary>
        /// The key must still be held, so an id registered by AddId before its item is added
        /// reports false.
        /// </summary>
        public bool ContainsId(int id) => m_ids.ContainsKey(id) && ContainsKey(m_ids[id]);
        public T ItemById(int id) => m_ids.TryGetValue(id, out string key) ? Item(key) : default(T);

        public void Remove(string key)
        {
            int i = IndexOf(key);
            if (i >= 0) RemoveAt(i);
        }

        public void RemoveAt(int index)
        {
            string key = m_keys[index];
            m_items.RemoveAt(index);
            m_keys.RemoveAt(index);
            // ToList snapshots the matching ids first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (int id in m_ids.Where(kv => kv.Value == key).Select(kv => kv.Key).ToList()) m_ids.Remove(id);
        }

        public void RemoveById(int id)
        {
            if (m_ids.TryGetValue(id, out string key)) Remove(key);
        }

        public void Clear()
        {
            m_items.Clear();
            m_keys.Clear();
            m_ids.Clear();
        }

        public T Find(Predicate<T> match) => m_items.Find(match);

        public string GetErrMsg(int code, params string[] args) => BaseDBOperator.MsgKey(code, args);

        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();
    }
}
