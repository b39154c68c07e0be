/*
 * Keeps an insertion-ordered list of stored objects. It saves only each object's record position
 * and turns positions back into instances when enumerated. A plain string record type sits
 * alongside it. Add stores the item if it is not yet stored, appends its position and queues the
 * collection's own record for the next FlushCache, so the file sees the new list only when the
 * database flushes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MISAZO.ObjectDB
{
	/// <summary>
	/// オブジェクトの並び(追加した順)。レコードには各オブジェクトの位置を持つ。
	/// </summary>
	public sealed class OdbCollection<T> : IOdbItem, IEnumerable<T> where T : IOdbItem, new()
	{
		public const ushort FormatVersion = 1;
		private const int _Padding = 32;

		private OdbItemHandle _DBHandle;
		private List<long> _Items = new List<long>();

		public OdbCollection()
		{
		}

		/// <summary>
		/// The record starts with 32 spare bytes, room for four more 8-byte positions before Write
		/// must move it.
		/// </summary>
		public OdbCollection(OdbDB db)
		{
			db.Store(this, _Padding);
		}

		/// <summary>
		/// 追加する。まだ格納されていなければ格納する。
		/// </summary>
		public void Add(T item)
		{
			lock (_DBHandle.DB.SyncRoot)
			{
				_DBHandle.DB.Store(item, 0);
				_Items.Add(item.DBHandle.Position);
				_DBHandle.WriteLater();
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			// The lock stays held across every yield until the enumerator finishes or is disposed.
			OdbDB db = _DBHandle.DB;
			lock (db.SyncRoot)
			{
				for (int i = 0; i < _Items.Count; i++)
				{
					yield return db.GetItem<T>(_Items[i]);
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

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
		/// Record layout: version (2), count (4), then 8 bytes per position. Three items serialize
		/// to 2+4+24 = 30 bytes.
		/// </summary>
		public void DBWrite(BinaryWriter writer)
		{
			writer.Write(FormatVersion);
			writer.Write(_Items.Count);
			foreach (long position in _Items)
			{
				writer.Write(position);
			}
		}

		public void DBRead(BinaryReader reader)
		{
			ushort version = reader.ReadUInt16();
			int count = reader.ReadInt32();
			_Items = new List<long>(count);
			for (int i = 0; i < count; i++)
			{
				_Items.Add(reader.ReadInt64());
			}
		}

		#endregion
	}

	/// <summary>
	/// 文字列1つ
	/// </summary>
	public sealed class OdbString : IOdbItem
	{
		public string Data;
		private OdbItemHandle _DBHandle;

		public OdbString()
		{
		}

		public OdbString(string data)
		{
			Data = data;
		}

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
			writer.Write(Data == null ? string.Empty : Data);
		}

		public void DBRead(BinaryReader reader)
		{
			Data = reader.ReadString();
		}
	}
}
