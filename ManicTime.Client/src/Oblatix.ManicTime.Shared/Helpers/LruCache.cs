/*
 * A dictionary points into a linked list ordered from most to least recently used. Setting a key,
 * or a successful TryGet, moves it to the front, and setting past capacity drops the last node.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
	/// <summary>
	/// Keeps at most the given number of entries; adding past it drops the least recently used.
	/// </summary>
	public class LruCache<TKey, TValue>
	{
		private readonly int _capacity;
		private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _nodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
		private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new LinkedList<KeyValuePair<TKey, TValue>>();

		public LruCache(int capacity)
		{
			_capacity = capacity;
		}

		public TValue this[TKey key]
		{
			set
			{
				// Removing first means a key that is set again replaces its old node instead of
				// leaving a stale one in the list.
				Remove(key);
				_nodes[key] = _order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
				// With capacity 2, setting A, B, C leaves C, B, A, and A is dropped. With capacity
				// 0 the key just added is dropped at once.
				if (_nodes.Count > _capacity)
					Remove(_order.Last.Value.Key);
			}
		}

		public bool TryGet(TKey key, out TValue value)
		{
			if (_nodes.TryGetValue(key, out var node))
			{
				_order.Remove(node);
				_order.AddFirst(node);
				value = node.Value.Value;
				return true;
			}
			value = default;
			return false;
		}

		public bool Remove(TKey key)
		{
			if (!_nodes.Remove(key, out var node))
				return false;
			_order.Remove(node);
			return true;
		}

		/// <summary>
		/// Returns a copy, most recent first. Enumerating it does not change the order.
		/// </summary>
		public IEnumerable<KeyValuePair<TKey, TValue>> GetAll() => _order.ToArray();
	}
}
