/*
 * Thin wrapper over HashSet<T> that exposes add, lookup, removal, counting, copying and
 * enumeration, each delegated directly to the inner set.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MISAZO.Utility
{
	/// <summary>
	/// 重複しない値の集合
	/// </summary>
	public class HashSetEx<T> : IEnumerable<T>
	{
		private HashSet<T> _Items;

		public HashSetEx()
		{
			_Items = new HashSet<T>();
		}

		public HashSetEx(IEnumerable<T> collection)
		{
			// Duplicates in the source collection are collapsed, so Count can be smaller than the
			// input's length.
			_Items = new HashSet<T>(collection);
		}

		/// <summary>
		/// 追加する(既にあればfalse)
		/// </summary>
		public bool Add(T item)
		{
			return _Items.Add(item);
		}

		public bool Contains(T item)
		{
			return _Items.Contains(item);
		}

		public bool Remove(T item)
		{
			return _Items.Remove(item);
		}

		public void Clear()
		{
			_Items.Clear();
		}

		public int Count
		{
			get { return _Items.Count; }
		}

		/// <summary>
		/// Throws if the array from arrayIndex onward has room for fewer than Count items, as
		/// HashSet.CopyTo does.
		/// </summary>
		public void CopyTo(T[] array, int arrayIndex)
		{
			_Items.CopyTo(array, arrayIndex);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _Items.GetEnumerator();
		}
	}
}
