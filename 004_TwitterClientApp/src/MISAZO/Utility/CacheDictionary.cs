/*
 * Bounded dictionary that evicts in insertion order: a dictionary maps each key to its node in a
 * linked list ordered oldest first, so lookup and eviction of the oldest entry are both direct.
 * Each mutating method collects evicted or replaced pairs under the lock and passes them to the
 * removed callback after releasing it.
 */
using System;
using System.Collections.Generic;

namespace MISAZO.Utility
{
	/// <summary>
	/// 件数に上限のある辞書。上限を超えると古く追加したものから捨てる。
	/// 捨てた(削除した)値は指定があれば removed に渡す。スレッドセーフ
	/// </summary>
	public class CacheDictionary<TKey, TValue>
	{
		private int _Capacity;
		private Action<TKey, TValue> _Removed;
		private Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _Dic = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
		//先頭が古い
		private LinkedList<KeyValuePair<TKey, TValue>> _Order = new LinkedList<KeyValuePair<TKey, TValue>>();

		public CacheDictionary(int capacity)
			: this(capacity, null)
		{
		}

		public CacheDictionary(int capacity, Action<TKey, TValue> removed)
		{
			_Capacity = capacity;
			_Removed = removed;
		}

		public int Count
		{
			get { lock (_Dic) { return _Dic.Count; } }
		}

		/// <summary>
		/// 追加する。既にあるキーは値を置き換えて新しい扱いにする
		/// </summary>
		public void Add(TKey key, TValue value)
		{
			List<KeyValuePair<TKey, TValue>> removes = new List<KeyValuePair<TKey, TValue>>();
			lock (_Dic)
			{
				LinkedListNode<KeyValuePair<TKey, TValue>> node;
				if (_Dic.TryGetValue(key, out node))
				{
					_Order.Remove(node);
					_Dic.Remove(key);
					// Re-adding a key moves it to the newest position; the old value is reported
					// as removed only when it differs from the new one.
					if (!object.Equals(node.Value.Value, value))
					{
						removes.Add(node.Value);
					}
				}
				_Dic.Add(key, _Order.AddLast(new KeyValuePair<TKey, TValue>(key, value)));
				// With capacity 2, adding A, B and then C evicts A; with capacity 0 or less the
				// item just added is evicted at once and reported.
				while (_Dic.Count > _Capacity)
				{
					KeyValuePair<TKey, TValue> oldest = _Order.First.Value;
					_Order.RemoveFirst();
					_Dic.Remove(oldest.Key);
					removes.Add(oldest);
				}
			}
			OnRemoved(removes);
		}

		public bool Contains(TKey key)
		{
			lock (_Dic)
			{
				return _Dic.ContainsKey(key);
			}
		}

		/// <summary>
		/// Reads do not move the entry, so eviction follows when a key was added, not when it was
		/// last read.
		/// </summary>
		public bool TryGetValue(TKey key, out TValue value)
		{
			lock (_Dic)
			{
				LinkedListNode<KeyValuePair<TKey, TValue>> node;
				if (_Dic.TryGetValue(key, out node))
				{
					value = node.Value.Value;
					return true;
				}
				value = default(TValue);
				return false;
			}
		}

		public bool Remove(TKey key)
		{
			List<KeyValuePair<TKey, TValue>> removes = new List<KeyValuePair<TKey, TValue>>();
			lock (_Dic)
			{
				LinkedListNode<KeyValuePair<TKey, TValue>> node;
				if (!_Dic.TryGetValue(key, out node))
				{
					return false;
				}
				_Order.Remove(node);
				_Dic.Remove(key);
				removes.Add(node.Value);
			}
			OnRemoved(removes);
			return true;
		}

		public void Clear()
		{
			List<KeyValuePair<TKey, TValue>> removes;
			lock (_Dic)
			{
				// The copy is taken oldest first, so callbacks run from oldest to newest.
				removes = new List<KeyValuePair<TKey, TValue>>(_Order);
				_Order.Clear();
				_Dic.Clear();
			}
			OnRemoved(removes);
		}

		//ロックの外で通知する
		private void OnRemoved(List<KeyValuePair<TKey, TValue>> removes)
		{
			if (_Removed != null)
			{
				foreach (KeyValuePair<TKey, TValue> kv in removes)
				{
					_Removed(kv.Key, kv.Value);
				}
			}
		}
	}
}
