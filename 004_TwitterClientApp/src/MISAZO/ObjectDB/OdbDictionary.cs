/*
 * Keeps a hash table directly in the database file. The dictionary's record holds only the bucket
 * count, the bucket-array position and the auto-key counter. Buckets and chained entries live in
 * raw areas written at once through WriteAt. Subclasses turn keys into bytes; the hash is taken
 * over those bytes, and a lookup reads the bucket slot, then walks its chain comparing key bytes.
 * Values are separate records referenced by position, with 0 for null, and entries are only added
 * or repointed, never unlinked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MISAZO.ObjectDB
{
	/// <summary>
	/// ファイル上のハッシュ表(キー→オブジェクトの位置)
	/// 自身のレコード: 版(2) バケット数(4) バケット配列の位置(8) 自動キー(8)
	/// バケット配列: バケット数×8バイト(先頭エントリの位置)
	/// エントリ: 次のエントリ(8) 値の位置(8) キー長(4) キー
	/// </summary>
	public abstract class OdbDictionary<TKey, T> : IOdbItem, IEnumerable<KeyValuePair<TKey, T>> where T : IOdbItem, new()
	{
		public const ushort FormatVersion = 1;
		/// <summary>
		/// Enumeration reads 8192 bucket slots (64 KiB) per ReadAt.
		/// </summary>
		private const int _ChunkBuckets = 8192;

		private OdbItemHandle _DBHandle;
		private int _HashSize;
		private long _Buckets;
		private long _AutoKey;
		private int _ValuePadding;

		protected OdbDictionary()
		{
		}

		/// <summary>
		/// 名前つきオブジェクトとして開く(なければ作る)
		/// </summary>
		protected OdbDictionary(OdbDB db, string name, int hashSize)
		{
			lock (db.SyncRoot)
			{
				if (!db.BindNamedItem(name, this))
				{
					// The bucket count is fixed at creation; an existing dictionary ignores
					// hashSize and uses the stored count.
					_HashSize = Math.Max(1, hashSize);
					_Buckets = db.AllocRaw(_HashSize * 8L);
					// AddNamedItem stores the record and writes the name table, so the
					// bucket-array position is saved before the constructor returns.
					db.AddNamedItem(name, this, 0);
				}
			}
		}

		protected abstract byte[] KeyToBytes(TKey key);
		protected abstract TKey BytesToKey(byte[] bytes);

		/// <summary>
		/// 新しく格納する値に取っておく余白(バイト)
		/// </summary>
		public int ValuePadding
		{
			get { return _ValuePadding; }
			set { _ValuePadding = value; }
		}

		private OdbDB DB
		{
			get { return _DBHandle.DB; }
		}

		#region 検索と追加

		private long BucketOf(byte[] key)
		{
			//FNV-1a(実行環境によらず同じ値になるように)
			uint hash = 2166136261;
			foreach (byte b in key)
			{
				hash = (hash ^ b) * 16777619;
			}
			// The multiply wraps in uint. Hash 10 with 4 buckets gives slot 2, at _Buckets+16.
			return _Buckets + (hash % (uint)_HashSize) * 8L;
		}

		private static bool KeyEquals(byte[] a, byte[] b)
		{
			if (a.Length != b.Length)
			{
				return false;
			}
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
				{
					return false;
				}
			}
			return true;
		}

		private void ReadEntry(long entry, out long next, out long value, out byte[] key)
		{
			byte[] head = new byte[20];
			DB.ReadAt(entry, head, 20);
			next = BitConverter.ToInt64(head, 0);
			value = BitConverter.ToInt64(head, 8);
			int length = BitConverter.ToInt32(head, 16);
			// A negative key length or one over 65536 counts as corruption.
			if (length < 0 || length > 65536)
			{
				throw new IOException("キャッシュファイルの辞書が壊れています。位置:" + entry);
			}
			key = new byte[length];
			DB.ReadAt(entry + 20, key, length);
		}

		/// <summary>
		/// キーのエントリの位置(なければ0)
		/// </summary>
		private long FindEntry(byte[] key, out long value)
		{
			// The slot holds the head of a singly linked chain that ends at 0.
			long entry = DB.ReadLong(BucketOf(key));
			while (entry != 0)
			{
				long next;
				byte[] entryKey;
				ReadEntry(entry, out next, out value, out entryKey);
				if (KeyEquals(key, entryKey))
				{
					return entry;
				}
				entry = next;
			}
			value = 0;
			return 0;
		}

		public bool TryGetValue(TKey key, out T value)
		{
			lock (DB.SyncRoot)
			{
				long position;
				if (FindEntry(KeyToBytes(key), out position) == 0)
				{
					value = default(T);
					return false;
				}
				value = DB.GetItem<T>(position);
				return true;
			}
		}

		public T this[TKey key]
		{
			get
			{
				T value;
				if (!TryGetValue(key, out value))
				{
					throw new KeyNotFoundException(key.ToString());
				}
				return value;
			}
		}

		public bool Contains(TKey key)
		{
			lock (DB.SyncRoot)
			{
				long position;
				return FindEntry(KeyToBytes(key), out position) != 0;
			}
		}

		/// <summary>
		/// 追加する(同じキーがあれば値を置き換える)。値がまだ格納されていなければ格納する。
		/// </summary>
		public void Add(TKey key, T value)
		{
			lock (DB.SyncRoot)
			{
				long position = 0;
				if (value != null)
				{
					DB.Store(value, _ValuePadding);
					position = value.DBHandle.Position;
				}
				byte[] keyBytes = KeyToBytes(key);
				long old;
				long entry = FindEntry(keyBytes, out old);
				// An existing key only has its value pointer overwritten; the old value record
				// stays in the file.
				if (entry != 0)
				{
					DB.WriteLong(entry + 8, position);
					return;
				}
				long bucket = BucketOf(keyBytes);
				byte[] buf = new byte[20 + keyBytes.Length];
				// New entries go at the head of the chain. The entry stores the old head as its
				// next and is written before the slot is repointed to it.
				BitConverter.GetBytes(DB.ReadLong(bucket)).CopyTo(buf, 0);
				BitConverter.GetBytes(position).CopyTo(buf, 8);
				BitConverter.GetBytes(keyBytes.Length).CopyTo(buf, 16);
				keyBytes.CopyTo(buf, 20);
				entry = DB.AllocRaw(buf.Length);
				DB.WriteAt(entry, buf, buf.Length);
				DB.WriteLong(bucket, entry);
			}
		}

		/// <summary>
		/// 自動キー(1から順に)で追加してキーを返す
		/// </summary>
		protected long AddAutoKey(T value, Func<long, TKey> toKey)
		{
			lock (DB.SyncRoot)
			{
				long key;
				do
				{
					// Keys in use are skipped: with _AutoKey 4 and key 5 taken, the call returns
					// 6.
					key = ++_AutoKey;
				}
				while (Contains(toKey(key)));
				// The counter is written to the record at once, before the value is added.
				_DBHandle.Write();
				Add(toKey(key), value);
				return key;
			}
		}

		/// <summary>
		/// キーがあれば found を呼び(置き換えられたら保存)、なければ create したものを追加する。
		/// </summary>
		/// <returns>既にあったらtrue</returns>
		public bool GetOrAdd(TKey key, RefAction<T> found, Func<T> create)
		{
			lock (DB.SyncRoot)
			{
				T value;
				if (TryGetValue(key, out value))
				{
					if (found != null)
					{
						T before = value;
						found(ref value);
						// Only a replaced instance triggers Add; an instance changed in place
						// needs its own write.
						if (!ReferenceEquals(before, value))
						{
							Add(key, value);
						}
					}
					return true;
				}
				//createの中から同じ辞書に追加されることもあるので、追加はcreateの後で探し直す
				Add(key, create());
				return false;
			}
		}

		#endregion

		#region 列挙

		/// <summary>
		/// 列挙する間ずっとロックを持つ
		/// </summary>
		public IEnumerator<KeyValuePair<TKey, T>> GetEnumerator()
		{
			lock (DB.SyncRoot)
			{
				// Entries come in bucket order, not insertion or key order. The lock is held
				// across yields until the enumerator ends or is disposed.
				for (int first = 0; first < _HashSize; first += _ChunkBuckets)
				{
					foreach (KeyValuePair<byte[], long> pair in ReadChunk(first))
					{
						yield return new KeyValuePair<TKey, T>(BytesToKey(pair.Key), DB.GetItem<T>(pair.Value));
					}
				}
			}
		}

		/// <summary>
		/// 1件ごとにだけロックを取って列挙する(長く止めたくない別スレッド用)
		/// </summary>
		public IEnumerator<KeyValuePair<TKey, T>> GetEnumeratorShortLock()
		{
			for (int first = 0; first < _HashSize; first += _ChunkBuckets)
			{
				List<KeyValuePair<byte[], long>> chunk;
				// Each chunk is a snapshot: entries added later appear only if their bucket lies
				// in a chunk not yet read.
				lock (DB.SyncRoot)
				{
					chunk = ReadChunk(first);
				}
				foreach (KeyValuePair<byte[], long> pair in chunk)
				{
					T value;
					lock (DB.SyncRoot)
					{
						value = DB.GetItem<T>(pair.Value);
					}
					yield return new KeyValuePair<TKey, T>(BytesToKey(pair.Key), value);
				}
			}
		}

		/// <summary>
		/// first番目から_ChunkBuckets個のバケットにあるエントリ(キー, 値の位置)
		/// </summary>
		private List<KeyValuePair<byte[], long>> ReadChunk(int first)
		{
			List<KeyValuePair<byte[], long>> ret = new List<KeyValuePair<byte[], long>>();
			// The last chunk may be partial: 10000 buckets are read as 8192, then 1808.
			int count = Math.Min(_ChunkBuckets, _HashSize - first);
			byte[] buckets = new byte[count * 8];
			DB.ReadAt(_Buckets + first * 8L, buckets, buckets.Length);
			for (int i = 0; i < count; i++)
			{
				long entry = BitConverter.ToInt64(buckets, i * 8);
				while (entry != 0)
				{
					long next, value;
					byte[] key;
					ReadEntry(entry, out next, out value, out key);
					ret.Add(new KeyValuePair<byte[], long>(key, value));
					entry = next;
				}
			}
			return ret;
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

		/// <summary>
		/// Only these header fields are serialized; buckets and entries live outside the record.
		/// </summary>
		public void DBWrite(BinaryWriter writer)
		{
			writer.Write(FormatVersion);
			writer.Write(_HashSize);
			writer.Write(_Buckets);
			writer.Write(_AutoKey);
		}

		public void DBRead(BinaryReader reader)
		{
			ushort version = reader.ReadUInt16();
			_HashSize = reader.ReadInt32();
			_Buckets = reader.ReadInt64();
			_AutoKey = reader.ReadInt64();
		}

		#endregion
	}

	public class OdbDictionaryLongKey<T> : OdbDictionary<long, T> where T : IOdbItem, new()
	{
		public OdbDictionaryLongKey()
		{
		}

		public OdbDictionaryLongKey(OdbDB db, string name, int hashSize)
			: base(db, name, hashSize)
		{
		}

		/// <summary>
		/// autoKeySetting が Normal なら Add(T) は1から順にキーを振る(使われているキーは飛ばす)
		/// </summary>
		public OdbDictionaryLongKey(OdbDB db, string name, int hashSize, AutoKeySetting autoKeySetting)
			: base(db, name, hashSize)
		{
		}

		/// <summary>
		/// 自動キーで追加してキーを返す
		/// </summary>
		public long Add(T value)
		{
			return AddAutoKey(value, delegate(long key) { return key; });
		}

		protected override byte[] KeyToBytes(long key)
		{
			// BitConverter uses machine byte order, so stored key bytes and hashes follow it.
			return BitConverter.GetBytes(key);
		}

		protected override long BytesToKey(byte[] bytes)
		{
			return BitConverter.ToInt64(bytes, 0);
		}
	}

	public class OdbDictionaryStringKey<T> : OdbDictionary<string, T> where T : IOdbItem, new()
	{
		public OdbDictionaryStringKey()
		{
		}

		public OdbDictionaryStringKey(OdbDB db, string name, int hashSize)
			: base(db, name, hashSize)
		{
		}

		protected override byte[] KeyToBytes(string key)
		{
			return Encoding.UTF8.GetBytes(key);
		}

		protected override string BytesToKey(byte[] bytes)
		{
			return Encoding.UTF8.GetString(bytes);
		}
	}
}
