/*
 * Keeps (long key, value position) pairs sorted by key in leaf records of at most nodeSize
 * entries. The tree's own record holds only each leaf's first key and position, in order. A search
 * binary-searches the first keys to pick a leaf, then binary-searches inside the loaded leaf. An
 * insert goes into one leaf, which splits in half when it overflows, and changed leaves and the
 * directory are queued with WriteLater until FlushCache. Cursors and enumeration address entries
 * by leaf and index, reloading leaves through GetItem at each step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MISAZO.ObjectDB
{
	/// <summary>
	/// longキーの順に並んだ(キー, オブジェクト)の列。同じキーも追加できる(後から足したものが後ろ)。
	/// 自身のレコードは葉の目録(各葉の先頭キーと位置)、葉は別レコードで最大 nodeSize 件。
	/// </summary>
	public sealed class OdbSearchTreeLongKey<T> : IOdbItem, IEnumerable<OdbSearchTreeLongKeyNode<T>> where T : IOdbItem, new()
	{
		public const ushort FormatVersion = 1;
		private const int _DefaultNodeSize = 256;
		private const int _Padding = 64;

		private OdbItemHandle _DBHandle;
		/// <summary>
		/// Named trees created fresh keep this default of 256; loaded trees read theirs from the
		/// record.
		/// </summary>
		private int _NodeSize = _DefaultNodeSize;
		/// <summary>
		/// Parallel lists: _FirstKeys[i] is the smallest key in the leaf at _Leaves[i], and both
		/// stay in ascending order.
		/// </summary>
		private List<long> _FirstKeys = new List<long>();
		private List<long> _Leaves = new List<long>();

		public OdbSearchTreeLongKey()
		{
		}

		public OdbSearchTreeLongKey(OdbDB db)
			: this(db, _DefaultNodeSize)
		{
		}

		/// <param name="nodeSize">1つの葉に入れる件数</param>
		public OdbSearchTreeLongKey(OdbDB db, int nodeSize)
		{
			// nodeSize 0 becomes 2, so a leaf splits on its third entry.
			_NodeSize = Math.Max(2, nodeSize);
			// Padding 64 leaves room for four more 16-byte directory entries before the record
			// moves.
			db.Store(this, _Padding);
		}

		/// <summary>
		/// 名前つきオブジェクトとして開く(なければ作る)
		/// </summary>
		public OdbSearchTreeLongKey(OdbDB db, string name)
		{
			lock (db.SyncRoot)
			{
				if (!db.BindNamedItem(name, this))
				{
					db.AddNamedItem(name, this, _Padding);
				}
			}
		}

		internal OdbDB DB
		{
			get { return _DBHandle.DB; }
		}

		internal int LeafCount
		{
			get { return _Leaves.Count; }
		}

		internal OdbSearchTreeLeaf GetLeaf(int index)
		{
			return DB.GetItem<OdbSearchTreeLeaf>(_Leaves[index]);
		}

		#region 検索

		/// <summary>
		/// キーが limit 以下(strict なら未満)の最後の葉(なければ0)
		/// </summary>
		private int LeafBefore(long key, bool strict)
		{
			// Returns the last leaf whose first key is < key (strict) or <= key, or leaf 0 if
			// none. With first keys [10, 20, 30], key 20 gives leaf 1 non-strict but leaf 0
			// strict, so a search for the first 20 begins where earlier duplicates of 20 may sit.
			int lo = 0, hi = _FirstKeys.Count;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (strict ? _FirstKeys[mid] < key : _FirstKeys[mid] <= key)
				{
					lo = mid + 1;
				}
				else
				{
					hi = mid;
				}
			}
			return Math.Max(0, lo - 1);
		}

		/// <summary>
		/// Lower bound when upper is false (first keys[i] &gt;= key), upper bound when true (first
		/// keys[i] &gt; key). [5,7,7,9] with key 7 gives 1 and 3.
		/// </summary>
		private static int Bound(List<long> keys, long key, bool upper)
		{
			int lo = 0, hi = keys.Count;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (upper ? keys[mid] <= key : keys[mid] < key)
				{
					lo = mid + 1;
				}
				else
				{
					hi = mid;
				}
			}
			return lo;
		}

		/// <summary>
		/// key以上で最初の要素(なければfalse)
		/// </summary>
		private bool FindFirst(long key, out int leafIndex, out int index)
		{
			leafIndex = 0;
			index = 0;
			if (_Leaves.Count == 0)
			{
				return false;
			}
			leafIndex = LeafBefore(key, true);
			index = Bound(GetLeaf(leafIndex).Keys, key, false);
			// Every key in this leaf is below key, so the answer is index 0 of the next leaf,
			// whose first key is at least key.
			if (index == GetLeaf(leafIndex).Keys.Count)
			{
				if (leafIndex + 1 == _Leaves.Count)
				{
					return false;
				}
				leafIndex++;
				index = 0;
			}
			return true;
		}

		private bool FindExact(long key, out int leafIndex, out int index)
		{
			// The short-circuit keeps the indexer off a missing slot when nothing >= key exists.
			return FindFirst(key, out leafIndex, out index) && GetLeaf(leafIndex).Keys[index] == key;
		}

		public bool Contains(long key)
		{
			lock (DB.SyncRoot)
			{
				int leafIndex, index;
				return FindExact(key, out leafIndex, out index);
			}
		}

		/// <summary>
		/// Near: keyがあればその先頭、なければ直前(なければ直後)の要素にカーソルを置く
		/// </summary>
		public bool TryGetCursor(long key, out OdbSearchTreeLongKeyCursor<T> cursor, OdbSearchTreeGetMode mode)
		{
			lock (DB.SyncRoot)
			{
				cursor = null;
				if (_Leaves.Count == 0)
				{
					return false;
				}
				int leafIndex, index;
				// Nothing >= key: the cursor goes to the last element.
				if (!FindFirst(key, out leafIndex, out index))
				{
					leafIndex = _Leaves.Count - 1;
					index = GetLeaf(leafIndex).Keys.Count - 1;
				}
				else if (GetLeaf(leafIndex).Keys[index] != key)
				{
					if (index > 0)
					{
						index--;
					}
					else if (leafIndex > 0)
					{
						leafIndex--;
						index = GetLeaf(leafIndex).Keys.Count - 1;
					}
				}
				cursor = new OdbSearchTreeLongKeyCursor<T>(this, leafIndex, index);
				return true;
			}
		}

		#endregion

		#region 追加

		/// <summary>
		/// 追加する(同じキーがあってもその後ろに足す)。値がまだ格納されていなければ格納する。
		/// </summary>
		public void Add(long key, T value)
		{
			lock (DB.SyncRoot)
			{
				long position = 0;
				if (value != null)
				{
					DB.Store(value, 0);
					position = value.DBHandle.Position;
				}
				if (_Leaves.Count == 0)
				{
					OdbSearchTreeLeaf first = new OdbSearchTreeLeaf();
					first.Keys.Add(key);
					first.Values.Add(position);
					DB.Store(first, _Padding);
					_Leaves.Add(first.DBHandle.Position);
					_FirstKeys.Add(key);
					_DBHandle.WriteLater();
					return;
				}
				// The non-strict leaf choice and the upper bound put equal keys after existing
				// ones: adding 7 to leaf [5,7,9] inserts at index 2.
				int leafIndex = LeafBefore(key, false);
				OdbSearchTreeLeaf leaf = GetLeaf(leafIndex);
				int index = Bound(leaf.Keys, key, true);
				leaf.Keys.Insert(index, key);
				leaf.Values.Insert(index, position);
				// Index 0 occurs only in leaf 0, for a key below all others, so that leaf's
				// directory key changes.
				if (index == 0)
				{
					_FirstKeys[leafIndex] = key;
					_DBHandle.WriteLater();
				}
				if (leaf.Keys.Count > _NodeSize)
				{
					//半分を新しい葉へ
					int half = leaf.Keys.Count / 2;
					OdbSearchTreeLeaf next = new OdbSearchTreeLeaf();
					next.Keys.AddRange(leaf.Keys.GetRange(half, leaf.Keys.Count - half));
					next.Values.AddRange(leaf.Values.GetRange(half, leaf.Values.Count - half));
					leaf.Keys.RemoveRange(half, leaf.Keys.Count - half);
					leaf.Values.RemoveRange(half, leaf.Values.Count - half);
					// The new leaf is stored at once; the shrunk leaf and the directory are
					// queued.
					DB.Store(next, _Padding);
					_Leaves.Insert(leafIndex + 1, next.DBHandle.Position);
					_FirstKeys.Insert(leafIndex + 1, next.Keys[0]);
					_DBHandle.WriteLater();
				}
				leaf.DBHandle.WriteLater();
			}
		}

		/// <summary>
		/// keyがあれば(先頭の要素で) found を呼び(置き換えられたら保存)、なければ create したものを追加する。
		/// </summary>
		/// <returns>既にあったらtrue</returns>
		public bool GetOrAdd(long key, RefAction<T> found, Func<T> create)
		{
			lock (DB.SyncRoot)
			{
				int leafIndex, index;
				if (FindExact(key, out leafIndex, out index))
				{
					if (found != null)
					{
						OdbSearchTreeLeaf leaf = GetLeaf(leafIndex);
						// Only the first of several equal keys is passed to found.
						T value = DB.GetItem<T>(leaf.Values[index]);
						T before = value;
						found(ref value);
						if (!ReferenceEquals(before, value))
						{
							long position = 0;
							if (value != null)
							{
								DB.Store(value, 0);
								position = value.DBHandle.Position;
							}
							// The replacement's position goes into the leaf slot, and a null
							// replacement stores 0.
							leaf.Values[index] = position;
							leaf.DBHandle.WriteLater();
						}
					}
					return true;
				}
				Add(key, create());
				return false;
			}
		}

		#endregion

		#region 列挙

		/// <summary>
		/// キーの順に列挙する(列挙する間ずっとロックを持つ)
		/// </summary>
		public IEnumerator<OdbSearchTreeLongKeyNode<T>> GetEnumerator()
		{
			// The lock is held across yields. Nodes carry only positions, so Value loads the
			// object when read.
			lock (DB.SyncRoot)
			{
				for (int i = 0; i < _Leaves.Count; i++)
				{
					OdbSearchTreeLeaf leaf = GetLeaf(i);
					for (int j = 0; j < leaf.Keys.Count; j++)
					{
						yield return new OdbSearchTreeLongKeyNode<T>(DB, leaf.Keys[j], leaf.Values[j]);
					}
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region IOdbItem

		public OdbItemHandle DBHandle
		{
			get { return _DBHandle; }
			set { _DBHandle = value; }
		}

		public void DBAdd()
		{
		}

		public void DBRemove()
		{
		}

		public void DBWrite(BinaryWriter writer)
		{
			writer.Write(FormatVersion);
			writer.Write(_NodeSize);
			writer.Write(_Leaves.Count);
			for (int i = 0; i < _Leaves.Count; i++)
			{
				writer.Write(_FirstKeys[i]);
				writer.Write(_Leaves[i]);
			}
		}

		public void DBRead(BinaryReader reader)
		{
			ushort version = reader.ReadUInt16();
			_NodeSize = reader.ReadInt32();
			int count = reader.ReadInt32();
			_FirstKeys = new List<long>(count);
			_Leaves = new List<long>(count);
			for (int i = 0; i < count; i++)
			{
				_FirstKeys.Add(reader.ReadInt64());
				_Leaves.Add(reader.ReadInt64());
			}
		}

		#endregion
	}

	/// <summary>
	/// 木の1要素
	/// </summary>
	public sealed class OdbSearchTreeLongKeyNode<T> where T : IOdbItem, new()
	{
		private OdbDB _DB;
		private long _Key;
		private long _ValuePosition;

		internal OdbSearchTreeLongKeyNode(OdbDB db, long key, long valuePosition)
		{
			_DB = db;
			_Key = key;
			_ValuePosition = valuePosition;
		}

		public long Key
		{
			get { return _Key; }
		}

		/// <summary>
		/// 値(nullで追加されたものはnull)
		/// </summary>
		public T Value
		{
			// Position 0 gives default(T) through GetItem.
			get { return _DB.GetItem<T>(_ValuePosition); }
		}
	}

	/// <summary>
	/// 木の中を前後に動くカーソル
	/// </summary>
	public sealed class OdbSearchTreeLongKeyCursor<T> : IDisposable where T : IOdbItem, new()
	{
		private OdbSearchTreeLongKey<T> _Tree;
		/// <summary>
		/// The cursor addresses by leaf number and index, not key, so a later insert or split
		/// shifts what it points to.
		/// </summary>
		private int _Leaf;
		private int _Index;

		internal OdbSearchTreeLongKeyCursor(OdbSearchTreeLongKey<T> tree, int leaf, int index)
		{
			_Tree = tree;
			_Leaf = leaf;
			_Index = index;
		}

		public OdbSearchTreeLongKeyNode<T> Current
		{
			get
			{
				lock (_Tree.DB.SyncRoot)
				{
					OdbSearchTreeLeaf leaf = _Tree.GetLeaf(_Leaf);
					return new OdbSearchTreeLongKeyNode<T>(_Tree.DB, leaf.Keys[_Index], leaf.Values[_Index]);
				}
			}
		}

		public bool MoveNext()
		{
			lock (_Tree.DB.SyncRoot)
			{
				// Steps within the leaf, then to index 0 of the next leaf. At the last element it
				// returns false and stays put.
				if (_Index + 1 < _Tree.GetLeaf(_Leaf).Keys.Count)
				{
					_Index++;
					return true;
				}
				if (_Leaf + 1 < _Tree.LeafCount)
				{
					_Leaf++;
					_Index = 0;
					return true;
				}
				return false;
			}
		}

		public bool MovePrev()
		{
			lock (_Tree.DB.SyncRoot)
			{
				if (_Index > 0)
				{
					_Index--;
					return true;
				}
				// At index 0 it moves to the last element of the previous leaf.
				if (_Leaf > 0)
				{
					_Leaf--;
					_Index = _Tree.GetLeaf(_Leaf).Keys.Count - 1;
					return true;
				}
				return false;
			}
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// 木の葉(キーと値の位置の組を順に)
	/// </summary>
	internal sealed class OdbSearchTreeLeaf : IOdbItem
	{
		public List<long> Keys = new List<long>();
		public List<long> Values = new List<long>();
		private OdbItemHandle _DBHandle;

		public OdbItemHandle DBHandle
		{
			get { return _DBHandle; }
			set { _DBHandle = value; }
		}

		public void DBAdd()
		{
		}

		public void DBRemove()
		{
		}

		/// <summary>
		/// Leaf record: count (4), then 16-byte key/position pairs, so a full 256-entry leaf takes
		/// 4100 bytes.
		/// </summary>
		public void DBWrite(BinaryWriter writer)
		{
			writer.Write(Keys.Count);
			for (int i = 0; i < Keys.Count; i++)
			{
				writer.Write(Keys[i]);
				writer.Write(Values[i]);
			}
		}

		public void DBRead(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			Keys = new List<long>(count);
			Values = new List<long>(count);
			for (int i = 0; i < count; i++)
			{
				Keys.Add(reader.ReadInt64());
				Values.Add(reader.ReadInt64());
			}
		}
	}
}
