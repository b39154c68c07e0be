/*
 * Exercises the OdbDB store and the containers built on it: long- and string-keyed dictionaries,
 * the long-keyed search tree with cursors, named items and the web image cache. Most tests write
 * through one OdbDB, dispose it, reopen the same file and check that objects, cross-references and
 * key order come back. Item is the stored type. DBWrite stores its Name and the file positions of
 * the objects it references, and DBRead turns those positions back into objects through its
 * handle's DB. Each test instance works in its own temp folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MISAZO.ObjectDB;
using Xunit;

namespace Tests
{
	public class ObjectDBTests : IDisposable
	{
		// An item like the program's own: it writes the positions of the items it references.
		class Item : IOdbItem
		{
			public string Name;
			public Item Other;
			public OdbSearchTreeLongKey<Item> List;
			public OdbItemHandle DBHandle { get; set; }
			public void DBAdd() { }
			public void DBRemove() { }
			/// <summary>
			/// DBRead must read the same three fields in the same order: the name, then Other's
			/// position, then List's position.
			/// </summary>
			public void DBWrite(BinaryWriter w)
			{
				w.Write(Name ?? "");
				// An Other that has no DBHandle yet has not been stored, so 0 is written in place
				// of a position.
				w.Write(Other == null || Other.DBHandle == null ? 0L : Other.DBHandle.Position);
				w.Write(List == null ? 0L : List.DBHandle.Position);
			}
			public void DBRead(BinaryReader r)
			{
				Name = r.ReadString();
				// Resolving a position through the DB is what lets the test below expect the very
				// same instance, for example a.Other.Other being a.
				Other = DBHandle.DB.GetItem<Item>(r.ReadInt64());
				List = DBHandle.DB.GetItem<OdbSearchTreeLongKey<Item>>(r.ReadInt64());
			}
		}

		readonly string _Dir = Path.Combine(Path.GetTempPath(), "odbtest-" + Guid.NewGuid().ToString("N"));

		public ObjectDBTests() { Directory.CreateDirectory(_Dir); }
		/// <summary>
		/// An IOException during deletion is swallowed, so a file still held open cannot fail the
		/// test.
		/// </summary>
		public void Dispose() { try { Directory.Delete(_Dir, true); } catch (IOException) { } }

		[Fact]
		public void EverythingWrittenComesBackAfterReopen()
		{
			string file = Path.Combine(_Dir, "Tweet.db");
			using (var db = new OdbDB(file, 0, 4096))
			{
				var dic = new OdbDictionaryLongKey<Item>(db, "Dic", 3);
				var names = new OdbDictionaryStringKey<Item>(db, "Names", 3);
				// The list starts with null-valued entries at long.MinValue and long.MaxValue. The
				// cursor walks below stop at these two end keys.
				var a = new Item { Name = "a", List = new OdbSearchTreeLongKey<Item>(db, 4) { { long.MinValue, null }, { long.MaxValue, null } } };
				var b = new Item { Name = "b", Other = a };
				dic.Add(1, a);
				dic.Add(2, b);
				// a was stored while b had no handle, so its record lacked this link until a is
				// written again.
				a.Other = b;                 // a cycle, written by Dispose's flush
				a.DBHandle.WriteLater();
				names.Add("b", b);           // already stored: referenced, not copied
				for (int i = 0; i < 20; i++)
				{
					// i * 7 % 20 visits each of 0–19 once, because 7 and 20 share no factor. The
					// keys 0..190 by tens therefore arrive out of order: 0, 70, 140, 10 and so on.
					long k = i * 7 % 20 * 10;
					a.List.Add(k, new Item { Name = "n" + k });
				}
				// A second entry with key 50. The tree keeps both, the newer after the older, as
				// the key list and the backward walk below show.
				a.List.Add(50, new Item { Name = "n50bis" });
				db.AddNamedItem("Root", new Item { Name = "root", Other = a }, 0);
				for (int i = 0; i < 5; i++) dic.Add(10 + i, new Item { Name = "c" + i });
				// After reopen, dic, names and a.Other all read the 2000-character value, so every
				// reference still reaches b's latest record.
				b.Name = new string('x', 300);   // outgrows its record twice
				b.DBHandle.Write();
				b.Name = new string('y', 2000);
				b.DBHandle.Write();
			}
			using (var db = new OdbDB(file, 0, 4096))
			{
				var dic = new OdbDictionaryLongKey<Item>(db, "Dic", 3);
				var names = new OdbDictionaryStringKey<Item>(db, "Names", 3);
				Item a = dic[1];
				// The cycle reads back as the same objects, not as copies.
				Assert.Same(a, a.Other.Other);
				Assert.Same(a.Other, names["b"]);
				Assert.Same(a, db.GetNamedItem<Item>("Root").Other);
				Assert.Null(db.GetNamedItem<Item>("None"));
				Assert.Equal(new string('y', 2000), a.Other.Name);
				// Keys 1 and 2 plus the five auto-added keys 10..14, sorted before comparing.
				Assert.Equal(new long[] { 1, 2, 10, 11, 12, 13, 14 }, dic.Select(p => p.Key).OrderBy(k => k));
				Assert.Equal("c3", dic[13].Name);

				var keys = new List<long> { long.MinValue };
				// The expected keys are the two end keys around 0..190 by tens, with 50 listed
				// twice for the duplicate.
				for (long k = 0; k < 200; k += 10) { keys.Add(k); if (k == 50) keys.Add(k); }
				keys.Add(long.MaxValue);
				Assert.Equal(keys, a.List.Select(n => n.Key));

				// page backwards from the newest end, then forwards from a key that is not there
				OdbSearchTreeLongKeyCursor<Item> cursor;
				// Near at long.MaxValue lands on the upper end key. MovePrev then walks down, and
				// the loop stops at the lower end key.
				Assert.True(a.List.TryGetCursor(long.MaxValue, out cursor, OdbSearchTreeGetMode.Near));
				var back = new List<string>();
				while (cursor.MovePrev() && cursor.Current.Key != long.MinValue) back.Add(cursor.Current.Value.Name);
				// 190 down to 60 is 14 names, then n50bis before n50, then 40 down to 0 is 5
				// names: 21 in all.
				Assert.Equal(Enumerable.Range(6, 14).Reverse().Select(i => "n" + i * 10)
					.Concat(new[] { "n50bis", "n50" })
					.Concat(Enumerable.Range(0, 5).Reverse().Select(i => "n" + i * 10)), back);

				// 55 is absent, so Near lands on the nearest key below it, which is the later of
				// the two 50 entries.
				Assert.True(a.List.TryGetCursor(55, out cursor, OdbSearchTreeGetMode.Near));
				Assert.Equal("n50bis", cursor.Current.Value.Name);
				Assert.True(cursor.MoveNext());
				Assert.Equal(60, cursor.Current.Key);
				// From 60, thirteen steps reach 190 and the fourteenth reaches the upper end key,
				// whose value is null. A further MoveNext returns false.
				for (int i = 0; i < 14; i++) Assert.True(cursor.MoveNext());
				Assert.Equal(long.MaxValue, cursor.Current.Key);
				Assert.Null(cursor.Current.Value);
				Assert.False(cursor.MoveNext());
			}
		}

		[Fact]
		public void GetOrAddCreatesOnceFindsAfterAndSurvivesReentry()
		{
			using (var db = new OdbDB(Path.Combine(_Dir, "a.db"), 0, 1 << 20))
			{
				var dic = new OdbDictionaryStringKey<Item>(db, "Dic", 1);
				int created = 0;
				Func<Item> create = () =>
				{
					created++;
					dic.Add("inner", new Item { Name = "inner" });   // the factory writes into the same bucket
					return new Item { Name = "x" };
				};
				// GetOrAdd returns false when it had to create the entry. The null update action
				// is not needed, and create runs once.
				Assert.False(dic.GetOrAdd("k", null, create));
				Item found = null;
				// On a hit it returns true and passes the stored value by ref, so assigning v
				// replaces the entry. create is not called again, as the count of 1 shows.
				Assert.True(dic.GetOrAdd("k", (ref Item v) => { found = v; v = new Item { Name = "y" }; }, create));
				Assert.Equal(1, created);
				Assert.Equal("x", found.Name);
				Assert.Equal("y", dic["k"].Name);
				Assert.Equal("inner", dic["inner"].Name);

				var tree = new OdbSearchTreeLongKey<Item>(db);
				Assert.False(tree.GetOrAdd(5, null, () => new Item { Name = "t" }));
				// The tree follows the same rules. The factory returning null is not used, because
				// key 5 already exists.
				Assert.True(tree.GetOrAdd(5, (ref Item v) => found = v, () => null));
				Assert.Equal("t", found.Name);

				// With AutoKeySetting.Normal, Add without a key skips taken keys: it gives 1, then
				// 3, because 2 was added explicitly.
				var auto = new OdbDictionaryLongKey<Item>(db, "Auto", 5, AutoKeySetting.Normal);
				auto.Add(2, new Item());
				Assert.Equal(1, auto.Add(new Item()));
				Assert.Equal(3, auto.Add(new Item()));
			}
		}

		[Fact]
		public void ConcurrentAddsLoseNothing()
		{
			using (var db = new OdbDB(Path.Combine(_Dir, "c.db"), 0, 1 << 16))
			{
				var dic = new OdbDictionaryLongKey<Item>(db, "Dic", 7);
				var tree = new OdbSearchTreeLongKey<Item>(db, 8);
				// Four threads each add 200 items to both containers with no locking of their own,
				// so the tree gets each key 0..199 four times.
				var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
				{
					for (int i = 0; i < 200; i++)
					{
						var item = new Item { Name = t + "-" + i };
						dic.Add(t * 1000 + i, item);
						tree.Add(i, item);
					}
				})).ToList();
				threads.ForEach(t => t.Start());
				threads.ForEach(t => Assert.True(t.Join(30000)));
				// After FlushCache, each container must hold 4 × 200 = 800 items, and the tree's
				// enumeration must already be in key order.
				db.FlushCache();
				Assert.Equal(800, dic.Count());
				Assert.Equal(800, tree.Count());
				Assert.Equal(tree.Select(n => n.Key).OrderBy(k => k), tree.Select(n => n.Key));
			}
		}

		[Fact]
		public void AbortCountCountsOpensWithoutDisposeInARow()
		{
			string file = Path.Combine(_Dir, "b.db"), crashed = Path.Combine(_Dir, "crashed.db");
			// A new file reports -1, meaning there was no previous run.
			using (var db = new OdbDB(file, 0, 4096)) Assert.Equal(-1, db.AbortCount);
			using (var db = new OdbDB(file, 0, 4096))
			{
				Assert.Equal(0, db.AbortCount);
				db.AddNamedItem("x", new Item { Name = "x" }, 0);
				// FlushStream gets the named item into the file before the copy, so the crashed
				// copy still holds x.
				db.FlushStream();
				// the file as a process that died now would leave it
				using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (var copy = File.Create(crashed))
					fs.CopyTo(copy);
			}
			using (var db = new OdbDB(crashed, 0, 4096))
			{
				Assert.Equal(1, db.AbortCount);
				Assert.Equal("x", db.GetNamedItem<Item>("x").Name);
			}
			// after a clean close the previous run did not abort
			using (var db = new OdbDB(crashed, 0, 4096)) Assert.Equal(0, db.AbortCount);
		}

		[Fact]
		public void ImageFetchedOnceIsServedFromTheFileAfterReopen()
		{
			// The server always sends the 2-pixel PNG, and the callback swaps it for the 3-pixel
			// one. A width of 3 shows the cache stored the callback's bytes.
			byte[] png2 = Png(2), png3 = Png(3);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int requests = 0;
			string userAgent = null;
			var server = new Thread(() =>
			{
				try
				{
					while (true)
					{
						using (var client = listener.AcceptTcpClient())
						using (var stream = client.GetStream())
						{
							var head = new StringBuilder();
							while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)stream.ReadByte());
							Interlocked.Increment(ref requests);
							userAgent = head.ToString().Split('\n').First(l => l.StartsWith("User-Agent:")).Substring(11).Trim();
							byte[] top = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: image/png\r\nContent-Length: " + png2.Length + "\r\nConnection: close\r\n\r\n");
							stream.Write(top, 0, top.Length);
							stream.Write(png2, 0, png2.Length);
						}
					}
				}
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
			}) { IsBackground = true };
			server.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/p_mini.png";
			string file = Path.Combine(_Dir, "Image.db");
			using (var db = new OdbDB(file, 0, 1 << 20))
			{
				var cache = new OdbWebImageCache(db, "ImageCache", 64, 101);
				cache.UserAgent = "OdbTest/1.0";
				int added = 0;
				cache.ItemAdded += (s, e) => added++;
				// Nothing is cached yet, and GetCache returns null without making a request.
				Assert.Null(cache.GetCache(url));
				using (Bitmap bmp = cache.GetCacheOrWeb(url, (ref byte[] data) => { Assert.Equal(png2, data); data = png3; }))
					Assert.Equal(3, bmp.Width);
				using (Bitmap bmp = cache.GetCacheOrWeb(url, null))
					Assert.Equal(3, bmp.Width);
				// Two GetCacheOrWeb calls made one request: the second was served from the cache,
				// and ItemAdded fired once.
				Assert.Equal(1, requests);
				Assert.Equal("OdbTest/1.0", userAgent);
				Assert.Equal(1, added);
			}
			listener.Stop();
			using (var db = new OdbDB(file, 0, 1 << 20))
			{
				var cache = new OdbWebImageCache(db, "ImageCache", 64, 101);
				using (Bitmap bmp = cache.GetCache(url))
					Assert.Equal(3, bmp.Width);
				Assert.Equal(new[] { url }, cache.Images.Select(p => p.Key));
				// The listener is stopped, so fetching an uncached URL returns null instead of
				// throwing.
				Assert.Null(cache.GetWeb(url.Replace("p_mini", "other"), null));   // nobody listens now
			}
			// The count is still one, so after reopen the image came from the file.
			Assert.Equal(1, requests);
		}

		/// <summary>
		/// Encodes a blank square bitmap of the given side length as PNG bytes.
		/// </summary>
		static byte[] Png(int size)
		{
			using (var bmp = new Bitmap(size, size))
			using (var ms = new MemoryStream())
			{
				bmp.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}
	}
}
