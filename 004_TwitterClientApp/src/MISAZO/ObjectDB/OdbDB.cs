/*
 * Implements a one-file object store. Each object serializes itself into a record (capacity,
 * length, data) appended at the file end, and is addressed for good by the position of its first
 * record. An object that outgrows its capacity is copied to a new record, and its first record
 * becomes a forwarding pointer, so saved references stay valid. Reads go through a weak-reference
 * map, so one position yields one live instance, and an LRU list keeps recent objects strongly
 * referenced up to a byte budget. Writes happen at once (Write) or are queued by position until
 * FlushCache or Dispose, and a header flag records whether the last session closed cleanly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace MISAZO.ObjectDB
{
	/// <summary>
	/// データベースに格納できるオブジェクト。中身の読み書きはオブジェクト自身が行う。
	/// DBReadの前にDBHandleが設定される(参照先の解決に DBHandle.DB を使えるように)。
	/// </summary>
	public interface IOdbItem
	{
		/// <summary>
		/// The database sets this in Store and before DBRead in Load. Store treats an item with a
		/// non-null handle as already stored.
		/// </summary>
		OdbItemHandle DBHandle { get; set; }
		void DBAdd();
		void DBRemove();
		void DBWrite(BinaryWriter writer);
		void DBRead(BinaryReader reader);
	}

	public delegate void RefAction<T>(ref T value);

	public enum AutoKeySetting
	{
		/// <summary>
		/// 1から順に
		/// </summary>
		Normal,
	}

	public enum OdbSearchTreeGetMode
	{
		/// <summary>
		/// 同じキーがあればその先頭、なければ直前(無ければ直後)の要素
		/// </summary>
		Near,
	}

	/// <summary>
	/// キャッシュファイルの破損
	/// </summary>
	public class OdbBrokenException : Exception
	{
		public OdbBrokenException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// 格納済みオブジェクトの位置と書き込み口
	/// </summary>
	public sealed class OdbItemHandle
	{
		private OdbDB _DB;
		private long _Position;

		internal IOdbItem _Item;
		internal long _Location;	//実データのあるレコード(移動していなければ_Positionと同じ)
		/// <summary>
		/// _Capacity is the data space at _Location, _Length the last serialized size, and _Padding
		/// the least spare space given when the record has to move.
		/// </summary>
		internal int _Capacity;
		internal int _Length;
		internal int _Padding;

		internal OdbItemHandle(OdbDB db, long position, IOdbItem item)
		{
			_DB = db;
			_Position = position;
			_Location = position;
			_Item = item;
		}

		/// <summary>
		/// ファイル内の位置(変わらない。参照はこの値で保存する)
		/// </summary>
		public long Position
		{
			get { return _Position; }
		}

		public OdbDB DB
		{
			get { return _DB; }
		}

		/// <summary>
		/// すぐに書き込む
		/// </summary>
		public void Write()
		{
			_DB.Write(this);
		}

		/// <summary>
		/// FlushCacheで書き込む
		/// </summary>
		public void WriteLater()
		{
			_DB.WriteLater(this);
		}

		/// <summary>
		/// FlushCacheで書き込む。大きくなって移動するときは padding バイトの余白を取る。
		/// </summary>
		public void WriteLater(int padding)
		{
			// Padding only grows: a smaller request keeps the larger earlier value.
			lock (_DB.SyncRoot)
			{
				if (_Padding < padding)
				{
					_Padding = padding;
				}
			}
			_DB.WriteLater(this);
		}
	}

	/// <summary>
	/// オブジェクトデータベース(1ファイル)
	/// ヘッダ: マジック(8) 異常終了回数(4) 使用中フラグ(4) 名前表の位置(8)
	/// レコード: 容量(4) 長さ(4) データ(容量分)。長さ-1は移動済みで、続く8バイトが移動先。
	/// </summary>
	public sealed class OdbDB : IDisposable
	{
		private static readonly byte[] _Magic = Encoding.ASCII.GetBytes("MZODB\0\0\x01");
		private const int _HeaderSize = 64;
		/// <summary>
		/// No record gets fewer than 8 data bytes, so a moved record always has room for its 8-byte
		/// forwarding target.
		/// </summary>
		private const int _MinCapacity = 8;

		private readonly object _SyncRoot = new object();
		private string _FileName;
		private FileStream _Stream;
		private long _End;
		private int _AbortCount;
		private bool _Disposed;

		private OdbNameTable _Names;

		//同じ位置は同じオブジェクトに(弱参照)
		private Dictionary<long, WeakReference> _WeakCache = new Dictionary<long, WeakReference>();
		/// <summary>
		/// Sweep threshold for dead weak references. After a sweep it becomes twice the surviving
		/// count, but at least 1024; 1500 survivors put the next sweep at 3000 entries.
		/// </summary>
		private int _WeakPurgeAt = 1024;
		//最近使ったものを容量分だけ強参照で保持
		private int _CacheBytes;
		/// <summary>
		/// Sum of the sizes (data length + 8) of the handles in _Lru. Touch trims it back under
		/// _CacheBytes.
		/// </summary>
		private long _LruBytes;
		private LinkedList<KeyValuePair<OdbItemHandle, int>> _Lru = new LinkedList<KeyValuePair<OdbItemHandle, int>>();
		private Dictionary<long, LinkedListNode<KeyValuePair<OdbItemHandle, int>>> _LruNodes = new Dictionary<long, LinkedListNode<KeyValuePair<OdbItemHandle, int>>>();
		//WriteLaterの予約
		private Dictionary<long, OdbItemHandle> _WriteLater = new Dictionary<long, OdbItemHandle>();

		private byte[] _Buffer8 = new byte[8];

		/// <param name="fileName">ファイル(なければ作成)</param>
		/// <param name="flags">常に0(他の値は使われていない)</param>
		/// <param name="cacheBytes">強参照で保持しておくオブジェクトの合計バイト数</param>
		public OdbDB(string fileName, int flags, int cacheBytes)
		{
			_FileName = fileName;
			_CacheBytes = cacheBytes;
			// FileShare.Read lets a read-only stream, such as the one Prefetch opens, use the file
			// while this stream holds write access.
			_Stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096);
			// A new file: the header area is reserved, and the name table becomes the first
			// record, at position 64. It must be stored before WriteHeader, which reads its
			// position. AbortCount -1 marks the new file, though the header stores 0.
			if (_Stream.Length == 0)
			{
				_AbortCount = -1;
				_End = _HeaderSize;
				_Stream.SetLength(_End);
				_Names = new OdbNameTable();
				Store(_Names, 64);
				WriteHeader(0, 1);
			}
			else
			{
				byte[] head = new byte[_HeaderSize];
				ReadAt(0, head, _HeaderSize);
				for (int i = 0; i < _Magic.Length; i++)
				{
					if (head[i] != _Magic[i])
					{
						throw new IOException("オブジェクトデータベースのファイルではありません。" + fileName);
					}
				}
				_End = _Stream.Length;
				_AbortCount = BitConverter.ToInt32(head, 8);
				// The in-use flag at offset 12 is still 1 when the previous session never reached
				// Dispose, which writes 0.
				if (BitConverter.ToInt32(head, 12) != 0)
				{
					//前回Disposeされずに終わった
					_AbortCount++;
				}
				else
				{
					//前回は正常に終わった
					_AbortCount = 0;
				}
				_Names = GetItem<OdbNameTable>(BitConverter.ToInt64(head, 16));
				// The in-use flag is set at once, so a crash before Dispose is counted at the next
				// open.
				WriteHeader(_AbortCount, 1);
			}
			_Stream.Flush();
		}

		/// <summary>
		/// 作成直後は-1、以降は続けてDisposeされずに終わった回数(前回が正常終了なら0)
		/// </summary>
		public int AbortCount
		{
			get { return _AbortCount; }
		}

		public object SyncRoot
		{
			get { return _SyncRoot; }
		}

		/// <summary>
		/// メモリ上に残っているオブジェクトの数
		/// </summary>
		public int WeakCacheCount
		{
			get
			{
				lock (_SyncRoot)
				{
					PurgeWeakCache();
					return _WeakCache.Count;
				}
			}
		}

		#region 名前つきオブジェクト

		/// <summary>
		/// 名前で登録したオブジェクト(なければnull)
		/// </summary>
		public T GetNamedItem<T>(string name) where T : IOdbItem, new()
		{
			lock (_SyncRoot)
			{
				long position;
				if (!_Names.Names.TryGetValue(name, out position))
				{
					return default(T);
				}
				return GetItem<T>(position);
			}
		}

		public void AddNamedItem(string name, IOdbItem item, int padding)
		{
			lock (_SyncRoot)
			{
				Store(item, padding);
				// Using a name again overwrites its old position. The name table is written at
				// once, not queued.
				_Names.Names[name] = item.DBHandle.Position;
				Write(_Names.DBHandle);
			}
		}

		/// <summary>
		/// 名前のオブジェクトがあれば item にその中身を読み込んで結びつける
		/// </summary>
		internal bool BindNamedItem(string name, IOdbItem item)
		{
			lock (_SyncRoot)
			{
				long position;
				if (!_Names.Names.TryGetValue(name, out position))
				{
					return false;
				}
				// Load fills the caller's own instance, so dictionary and tree constructors can
				// bind themselves to their stored record.
				Load(position, item);
				return true;
			}
		}

		#endregion

		#region オブジェクトの読み書き

		/// <summary>
		/// 位置のオブジェクト(読み込み済みなら同じインスタンス)
		/// </summary>
		public T GetItem<T>(long position) where T : IOdbItem, new()
		{
			// Position 0 lies inside the header and serves as the null reference throughout.
			if (position == 0)
			{
				return default(T);
			}
			lock (_SyncRoot)
			{
				WeakReference wr;
				if (_WeakCache.TryGetValue(position, out wr))
				{
					// A collected target falls through to a fresh Load, which replaces the map
					// entry.
					object target = wr.Target;
					if (target != null)
					{
						T item = (T)target;
						Touch(item.DBHandle);
						return item;
					}
				}
				T ret = new T();
				Load(position, ret);
				return ret;
			}
		}

		private void Load(long position, IOdbItem item)
		{
			long location = position;
			int capacity, length;
			ReadRecordHead(location, out capacity, out length);
			// Length -1 marks a moved record. The forward is followed once; the handle keeps the
			// original position while _Location points at the new record.
			if (length == -1)
			{
				location = ReadLong(location + 8);
				ReadRecordHead(location, out capacity, out length);
			}
			byte[] data = new byte[length];
			ReadAt(location + 8, data, length);

			OdbItemHandle handle = new OdbItemHandle(this, position, item);
			handle._Location = location;
			handle._Capacity = capacity;
			handle._Length = length;
			item.DBHandle = handle;
			//循環参照のため、読む前に登録する
			RegisterWeak(position, item);
			// If DBRead fails, the half-read instance leaves the weak map, so a later GetItem
			// loads it again.
			try
			{
				using (BinaryReader reader = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8))
				{
					item.DBRead(reader);
				}
			}
			catch
			{
				_WeakCache.Remove(position);
				throw;
			}
			Touch(handle);
		}

		private void ReadRecordHead(long location, out int capacity, out int length)
		{
			ReadAt(location, _Buffer8, 8);
			capacity = BitConverter.ToInt32(_Buffer8, 0);
			length = BitConverter.ToInt32(_Buffer8, 4);
			// Capacity 100 at location 900 with _End 1000 fails, because 900+8+100 > 1000.
			if (capacity < 0 || length < -1 || length > capacity || location + 8 + capacity > _End)
			{
				throw new IOException("キャッシュファイルのレコードが壊れています。位置:" + location);
			}
		}

		private static byte[] Serialize(IOdbItem item)
		{
			MemoryStream ms = new MemoryStream();
			using (BinaryWriter writer = new BinaryWriter(ms, Encoding.UTF8))
			{
				item.DBWrite(writer);
			}
			return ms.ToArray();
		}

		/// <summary>
		/// まだ格納されていなければ格納する(格納済みならそのまま)
		/// </summary>
		internal void Store(IOdbItem item, int padding)
		{
			lock (_SyncRoot)
			{
				if (item.DBHandle != null)
				{
					return;
				}
				byte[] data = Serialize(item);
				// 20 bytes of data with padding 32 reserve 52 bytes; 3 bytes with no padding still
				// reserve 8.
				int capacity = Math.Max(_MinCapacity, data.Length + padding);
				long position = AllocRecord(capacity);
				WriteRecord(position, capacity, data);

				OdbItemHandle handle = new OdbItemHandle(this, position, item);
				handle._Capacity = capacity;
				handle._Length = data.Length;
				handle._Padding = padding;
				item.DBHandle = handle;
				RegisterWeak(position, item);
				Touch(handle);
				// DBAdd runs after the handle and caches are set, so it can already use DBHandle.
				item.DBAdd();
			}
		}

		internal void Write(OdbItemHandle handle)
		{
			lock (_SyncRoot)
			{
				// Taken off the queue first, so FlushCache does not write this handle a second
				// time.
				_WriteLater.Remove(handle.Position);
				byte[] data = Serialize(handle._Item);
				if (data.Length > handle._Capacity)
				{
					//入りきらないので末尾へ移動し、元の位置に移動先を書く
					int capacity = data.Length + Math.Max(handle._Padding, data.Length / 2);
					long location = AllocRecord(capacity);
					WriteRecord(location, capacity, data);
					byte[] forward = new byte[8];
					BitConverter.GetBytes(-1).CopyTo(forward, 0);
					WriteAt(handle.Position + 4, forward, 4);
					BitConverter.GetBytes(location).CopyTo(forward, 0);
					WriteAt(handle.Position + 8, forward, 8);
					handle._Location = location;
					handle._Capacity = capacity;
				}
				else
				{
					// The data fits, so it is rewritten in place and the head's length updated.
					WriteRecord(handle._Location, handle._Capacity, data);
				}
				handle._Length = data.Length;
			}
		}

		internal void WriteLater(OdbItemHandle handle)
		{
			lock (_SyncRoot)
			{
				_WriteLater[handle.Position] = handle;
			}
		}

		/// <summary>
		/// WriteLaterされたものを書き込む
		/// </summary>
		public void FlushCache()
		{
			lock (_SyncRoot)
			{
				// Copied first, because Write removes each handle from _WriteLater.
				List<OdbItemHandle> list = new List<OdbItemHandle>(_WriteLater.Values);
				foreach (OdbItemHandle handle in list)
				{
					Write(handle);
				}
				// This flushes the FileStream buffer only; FlushStream and Dispose also flush to
				// disk.
				_Stream.Flush();
			}
		}

		/// <summary>
		/// ファイルの内容をディスクへ書き出す
		/// </summary>
		public void FlushStream()
		{
			lock (_SyncRoot)
			{
				_Stream.Flush(true);
			}
		}

		/// <summary>
		/// ファイルを別スレッドで先読みし(OSのキャッシュに載せる)、終わったら callback を呼ぶ
		/// </summary>
		public void Prefetch(Action callback)
		{
			// A separate FileStream is used, never _Stream or the lock. I/O errors are ignored,
			// and the callback runs in finally in every case.
			Thread thread = new Thread(delegate()
			{
				try
				{
					using (FileStream fs = new FileStream(_FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
					{
						byte[] buf = new byte[1048576];
						while (fs.Read(buf, 0, buf.Length) > 0)
						{
						}
					}
				}
				catch (IOException)
				{
				}
				finally
				{
					if (callback != null)
					{
						callback();
					}
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		#endregion

		#region キャッシュ

		private void RegisterWeak(long position, IOdbItem item)
		{
			// Any earlier entry for the position is replaced by this instance.
			_WeakCache[position] = new WeakReference(item);
			if (_WeakCache.Count > _WeakPurgeAt)
			{
				PurgeWeakCache();
				_WeakPurgeAt = Math.Max(1024, _WeakCache.Count * 2);
			}
		}

		private void PurgeWeakCache()
		{
			List<long> dead = new List<long>();
			foreach (KeyValuePair<long, WeakReference> pair in _WeakCache)
			{
				if (!pair.Value.IsAlive)
				{
					dead.Add(pair.Key);
				}
			}
			foreach (long position in dead)
			{
				_WeakCache.Remove(position);
			}
		}

		private void Touch(OdbItemHandle handle)
		{
			LinkedListNode<KeyValuePair<OdbItemHandle, int>> node;
			if (_LruNodes.TryGetValue(handle.Position, out node))
			{
				if (node != _Lru.First)
				{
					_Lru.Remove(node);
					_Lru.AddFirst(node);
				}
				return;
			}
			// A node already in the list just moves to the front and keeps the size it was added
			// with.
			int size = handle._Length + 8;
			_LruNodes.Add(handle.Position, _Lru.AddFirst(new KeyValuePair<OdbItemHandle, int>(handle, size)));
			_LruBytes += size;
			// Evicts from the oldest end but keeps the newest entry, so one object over the budget
			// still stays. Eviction drops only the strong reference; the weak map still finds the
			// object while it is alive.
			while (_LruBytes > _CacheBytes && _Lru.Count > 1)
			{
				KeyValuePair<OdbItemHandle, int> last = _Lru.Last.Value;
				_Lru.RemoveLast();
				_LruNodes.Remove(last.Key.Position);
				_LruBytes -= last.Value;
			}
		}

		#endregion

		#region ファイル操作

		private long AllocRecord(int capacity)
		{
			// Records are only appended; space left by moved records is not reused.
			long position = _End;
			_End += 8 + capacity;
			_Stream.SetLength(_End);
			return position;
		}

		/// <summary>
		/// 0で埋めた領域を確保する
		/// </summary>
		internal long AllocRaw(long size)
		{
			// Callers rely on the new bytes reading as zero, meaning "no entry".
			lock (_SyncRoot)
			{
				long position = _End;
				_End += size;
				_Stream.SetLength(_End);
				return position;
			}
		}

		private void WriteRecord(long location, int capacity, byte[] data)
		{
			// Only the 8-byte head plus data is written, not the full capacity; 10 data bytes make
			// an 18-byte write.
			byte[] buf = new byte[8 + data.Length];
			BitConverter.GetBytes(capacity).CopyTo(buf, 0);
			BitConverter.GetBytes(data.Length).CopyTo(buf, 4);
			data.CopyTo(buf, 8);
			WriteAt(location, buf, buf.Length);
		}

		private void WriteHeader(int abortCount, int opened)
		{
			byte[] head = new byte[_HeaderSize];
			_Magic.CopyTo(head, 0);
			BitConverter.GetBytes(abortCount < 0 ? 0 : abortCount).CopyTo(head, 8);
			BitConverter.GetBytes(opened).CopyTo(head, 12);
			BitConverter.GetBytes(_Names.DBHandle.Position).CopyTo(head, 16);
			WriteAt(0, head, _HeaderSize);
		}

		internal void ReadAt(long position, byte[] buffer, int count)
		{
			lock (_SyncRoot)
			{
				// Loops because Read may return fewer bytes than asked; reaching end of file first
				// throws.
				_Stream.Position = position;
				int offset = 0;
				while (offset < count)
				{
					int n = _Stream.Read(buffer, offset, count - offset);
					if (n <= 0)
					{
						throw new EndOfStreamException("キャッシュファイルが途中で終わっています。位置:" + position);
					}
					offset += n;
				}
			}
		}

		internal void WriteAt(long position, byte[] buffer, int count)
		{
			lock (_SyncRoot)
			{
				_Stream.Position = position;
				_Stream.Write(buffer, 0, count);
			}
		}

		internal long ReadLong(long position)
		{
			lock (_SyncRoot)
			{
				ReadAt(position, _Buffer8, 8);
				return BitConverter.ToInt64(_Buffer8, 0);
			}
		}

		internal void WriteLong(long position, long value)
		{
			WriteAt(position, BitConverter.GetBytes(value), 8);
		}

		#endregion

		public void Dispose()
		{
			lock (_SyncRoot)
			{
				if (_Disposed)
				{
					return;
				}
				// Queued writes go out before the header clears the in-use flag.
				FlushCache();
				WriteHeader(_AbortCount, 0);
				_Stream.Flush(true);
				_Stream.Close();
				_Disposed = true;
			}
		}
	}

	/// <summary>
	/// 名前つきオブジェクトの表(名前→位置)
	/// </summary>
	internal sealed class OdbNameTable : IOdbItem
	{
		public Dictionary<string, long> Names = new Dictionary<string, long>();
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

		public void DBWrite(BinaryWriter writer)
		{
			writer.Write(Names.Count);
			foreach (KeyValuePair<string, long> pair in Names)
			{
				writer.Write(pair.Key);
				writer.Write(pair.Value);
			}
		}

		public void DBRead(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string name = reader.ReadString();
				Names[name] = reader.ReadInt64();
			}
		}
	}
}
