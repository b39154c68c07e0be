/*
 * Keeps downloaded images in a database-backed dictionary keyed by URL, storing the raw encoded
 * bytes rather than decoded bitmaps. GetCache only reads that dictionary. GetWeb downloads,
 * optionally rewrites the bytes, checks that they decode, stores them and raises ItemAdded.
 * GetCacheOrWeb tries the first and then the second. Each Bitmap handed out is a fresh copy
 * decoded by ToBitmap, so the caller owns and disposes it, while OdbBitmap serializes the bytes as
 * a length-prefixed block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;

namespace MISAZO.ObjectDB
{
	/// <summary>
	/// Web上の画像をURLごとにデータベースへ保存しておくキャッシュ
	/// </summary>
	public sealed class OdbWebImageCache
	{
		/// <summary>
		/// 画像のバイト列
		/// </summary>
		public sealed class OdbBitmap : IOdbItem
		{
			public byte[] Data;
			private OdbItemHandle _DBHandle;

			public OdbBitmap()
			{
			}

			public OdbBitmap(byte[] data)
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

			/// <summary>
			/// Writes a 32-bit length and then the bytes, so a 3-byte image takes 7 bytes; DBRead
			/// reads them back in the same order.
			/// </summary>
			public void DBWrite(BinaryWriter writer)
			{
				writer.Write(Data.Length);
				writer.Write(Data);
			}

			public void DBRead(BinaryReader reader)
			{
				Data = reader.ReadBytes(reader.ReadInt32());
			}
		}

		public sealed class ItemAddedEventArgs : EventArgs
		{
			private string _Url;

			public ItemAddedEventArgs(string url)
			{
				_Url = url;
			}

			public string Url
			{
				get { return _Url; }
			}
		}

		public delegate void ItemAddedEventHandler(object sender, ItemAddedEventArgs args);

		private OdbDictionaryStringKey<OdbBitmap> _Images;
		private string _UserAgent;

		/// <summary>
		/// 新しく取得した画像を保存したとき
		/// </summary>
		public event ItemAddedEventHandler ItemAdded;

		/// <param name="name">データベース内の名前</param>
		/// <param name="valuePadding">画像レコードの余白</param>
		/// <param name="hashSize">URLのハッシュ表の大きさ</param>
		public OdbWebImageCache(OdbDB db, string name, int valuePadding, int hashSize)
		{
			_Images = new OdbDictionaryStringKey<OdbBitmap>(db, name, hashSize);
			_Images.ValuePadding = valuePadding;
		}

		public string UserAgent
		{
			get { return _UserAgent; }
			set { _UserAgent = value; }
		}

		public IEnumerable<KeyValuePair<string, OdbBitmap>> Images
		{
			get { return _Images; }
		}

		/// <summary>
		/// 保存済みの画像(なければnull、通信しない)。呼び出し側でDisposeする。
		/// </summary>
		public Bitmap GetCache(string url)
		{
			OdbBitmap item;
			// A stored entry whose item is null is treated the same as a missing one.
			if (!_Images.TryGetValue(url, out item) || item == null)
			{
				return null;
			}
			return ToBitmap(item.Data);
		}

		/// <summary>
		/// ダウンロードして保存する(transformで保存前にバイト列を書き換えられる)。失敗したらnull。
		/// </summary>
		public Bitmap GetWeb(string url, RefAction<byte[]> transform)
		{
			byte[] data;
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
				req.UserAgent = _UserAgent;
				req.Timeout = 20000;
				req.ReadWriteTimeout = 30000;
				using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
				using (Stream stream = res.GetResponseStream())
				using (MemoryStream ms = new MemoryStream())
				{
					stream.CopyTo(ms);
					data = ms.ToArray();
				}
			}
			catch (WebException)
			{
				return null;
			}
			catch (IOException)
			{
				return null;
			}
			catch (UriFormatException)
			{
				return null;
			}
			catch (NotSupportedException)
			{
				return null;
			}
			// The transform runs before decoding and storing, so the cache holds the rewritten
			// bytes and later GetCache calls return them without running it again.
			if (transform != null)
			{
				transform(ref data);
			}
			Bitmap bitmap = ToBitmap(data);
			// Bytes that do not decode as an image are neither stored nor announced.
			if (bitmap == null)
			{
				return null;
			}
			// Both delegates wrap the same downloaded bytes in a new OdbBitmap; ItemAdded is
			// raised only when GetOrAdd returns false.
			bool added = !_Images.GetOrAdd(url, delegate(ref OdbBitmap item) { item = new OdbBitmap(data); }, delegate() { return new OdbBitmap(data); });
			if (added && ItemAdded != null)
			{
				ItemAdded(this, new ItemAddedEventArgs(url));
			}
			return bitmap;
		}

		/// <summary>
		/// 保存済みならそれを、なければダウンロードして返す。失敗したらnull。
		/// </summary>
		public Bitmap GetCacheOrWeb(string url, RefAction<byte[]> transform)
		{
			Bitmap bitmap = GetCache(url);
			if (bitmap == null)
			{
				bitmap = GetWeb(url, transform);
			}
			return bitmap;
		}

		private static Bitmap ToBitmap(byte[] data)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream(data))
				using (Image image = Image.FromStream(ms))
				{
					// Copying into a new Bitmap lets the stream and the source image be disposed
					// here, since an image from Image.FromStream needs its stream to stay open.
					return new Bitmap(image);
				}
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
	}
}
