/*
 * Fixed-capacity cache that evicts the least recently used entry. A linked list holds the entries
 * newest first, and a dictionary maps each key to its list node, so lookup, moving to the front
 * and removal need no scan. Both structures must always change together.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared
{
    public class LruCache<TKey, TValue>
    {
        private readonly int _capacity;
        // Newest first.
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _entries = new LinkedList<KeyValuePair<TKey, TValue>>();
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _nodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

        public LruCache(int capacity)
        {
            _capacity = capacity;
        }

        public TValue this[TKey key]
        {
            get
            {
                return GetValueOrDefault(key);
            }
            set
            {
                // Removing first keeps one node per key, so overwriting a key never grows the
                // count.
                Remove(key);
                _nodes[key] = _entries.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
                // Evicts the tail. With capacity 2, setting a, b, c drops a, but reading a before
                // setting c drops b. With capacity 0 the new entry itself is dropped.
                if (_nodes.Count > _capacity)
                {
                    Remove(_entries.Last.Value.Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (!_nodes.TryGetValue(key, out node))
            {
                return default(TValue);
            }

            // A hit moves to the front, so the indexer getter also refreshes recency. A miss
            // returns default, which looks the same as a stored default.
            _entries.Remove(node);
            _entries.AddFirst(node);
            return node.Value.Value;
        }

        public void Remove(TKey key)
        {
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (_nodes.TryGetValue(key, out node))
            {
                _entries.Remove(node);
                _nodes.Remove(key);
            }
        }

        public void Clear()
        {
            _entries.Clear();
            _nodes.Clear();
        }

        public IEnumerable<KeyValuePair<TKey, TValue>> GetAll()
        {
            // A new list, in newest-first order.
            return _entries.ToList();
        }
    }
}
