/*
 * Runs the Live and JK web clients against a local NicoServer.Server fed from nico-data.json. The
 * constructor starts the server, routes every WebRequest through it as the default proxy and
 * accepts any certificate. Dispose undoes those process-wide settings and stops the server. Each
 * test signs in, asks for channel data and checks the parsed fields, or checks which
 * NicoExceptionType a failure maps to.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using MISAZO.Utility;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Jobs 1-3 of MISAZO.Utility against the niconico stand-in (stubs/NicoServer), in-process on loopback.
	/// </summary>
	public class NicoTests : IDisposable
	{
		// signed in on our side, but the server never saw a login: its answers refuse
		class NoSessionLive : WebNicoLive { public NoSessionLive() { _Loggedin = true; } }
		class NoSessionJK : WebNicoJK { public NoSessionJK() { _Loggedin = true; } }

		readonly NicoServer.Server _Server;
		/// <summary>
		/// This is a fresh temp folder for each test instance. It is handed to the server and
		/// deleted in Dispose.
		/// </summary>
		readonly string _Certs = Path.Combine(Path.GetTempPath(), "h3nico-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The previous proxy is saved so Dispose can put it back after the constructor replaces
		/// it.
		/// </summary>
		readonly IWebProxy _OldProxy = WebRequest.DefaultWebProxy;

		public NicoTests()
		{
			_Server = new NicoServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nico-data.json"), _Certs);
			// Port is read only after Start, so the proxy address uses the port the server
			// actually got.
			_Server.Start(0);
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + _Server.Port);
			// the stand-in CA is not trusted here
			ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
		}

		public void Dispose()
		{
			// The global settings are reset before the server stops, so later code in the process
			// does not go through a stopped proxy.
			ServicePointManager.ServerCertificateValidationCallback = null;
			WebRequest.DefaultWebProxy = _OldProxy;
			_Server.Stop();
			// Deletion errors are ignored, so a file that is still in use cannot fail the test.
			try { Directory.Delete(_Certs, true); } catch { }
		}

		/// <summary>
		/// Requires the action to throw a NicoException and returns its Type for comparison. Any
		/// other exception, or none, fails the test.
		/// </summary>
		static NicoExceptionType Fails(Action a)
		{
			return Assert.Throws<NicoException>(a).Type;
		}

		[Fact]
		public void LiveInformation()
		{
			var live = new WebNicoLive();
			Assert.True(live.Login("viewer@example.jp", "nico-pass"));
			var info = (ChannelInformationLive)live.GetChannelInformation("lv1000001");
			// The tuples compare several fields in one assertion, and a mismatch shows the whole
			// tuple.
			Assert.Equal(("msg101.live.nicovideo.jp", 2805, 1100000001L), (info.MessageServer, info.MessageServerPort, info.ThreadId));
			Assert.Equal(("1000001", 1, "見る人", "co500001", 100), (info.UserId, info.Premium, info.NickName, info.RoomLabel, info.RoomSeatNo));
			Assert.Equal(("朝の雑談配信", "ゆっくり話します", "co500001", 120, 345, 2000001L), (info.Title, info.Description, info.DefaultCommunity, info.WatchCount, info.CommentCount, info.OwnerId));
			// The times are checked only for sign and order: start after open, both positive.
			Assert.True(info.Time > 0 && info.StartTime > info.OpenTime && info.OpenTime > 0);
		}

		[Fact]
		public void JKChannels()
		{
			var jk = new WebNicoJK();
			Assert.True(jk.Login("free@example.jp", "free-pass"));
			Channels chs = jk.GetChannels();
			// Kind values come in list order, and index 2 is the Radio channel whose thread has an
			// empty LastRes.
			Assert.Equal("Tv Tv Radio User Event", string.Join(" ", chs.Select(c => c.Kind)));
			Assert.Equal((1, 1, "NHK 総合", "jk1"), (chs[0].Id, chs[0].No, chs[0].Name, chs[0].Video));
			Assert.Equal((1300000001, "1024", 12), (chs[0].Threads[0].Id, chs[0].Threads[0].LastRes, chs[0].Threads[0].Force));
			Assert.Equal("", chs[2].Threads[0].LastRes);
		}

		[Fact]
		public void JKChannelInformation()
		{
			var jk = new WebNicoJK();
			Assert.True(jk.Login("viewer@example.jp", "nico-pass"));
			var info = (ChannelInformationJK)jk.GetChannelInformation("jk4");
			Assert.Equal(("jk4.ms.nicovideo.jp", 2806, 1300000004L), (info.MessageServer, info.MessageServerPort, info.ThreadId));
			Assert.Equal(("日本テレビ", 4, "1000001", 1), (info.ChannelName, info.ChannelNo, info.UserId, info.Premium));
		}

		[Fact]
		public void NotSignedIn()
		{
			// An object that never called Login fails with NotLogin for each of the three calls.
			Assert.Equal(NicoExceptionType.NotLogin, Fails(() => new WebNicoLive().GetChannelInformation("lv1000001")));
			Assert.Equal(NicoExceptionType.NotLogin, Fails(() => new WebNicoJK().GetChannels()));
			Assert.Equal(NicoExceptionType.NotLogin, Fails(() => new WebNicoJK().GetChannelInformation("jk1")));

			// a wrong password leaves the object signed out
			var jk = new WebNicoJK();
			// Login reports a refused password by returning false, not by throwing.
			Assert.False(jk.Login("viewer@example.jp", "wrong"));
			Assert.Equal(NicoExceptionType.NotLogin, Fails(() => jk.GetChannels()));
		}

		[Fact]
		public void ServerRefusals()
		{
			// status="fail": code notlogin -> NotLogin, any other code -> Error
			Assert.Equal(NicoExceptionType.NotLogin, Fails(() => new NoSessionLive().GetChannelInformation("lv1000001")));
			var live = new WebNicoLive();
			live.Login("viewer@example.jp", "nico-pass");
			// The client is signed in, so lv9's refusal carries a code other than notlogin and
			// maps to Error.
			Assert.Equal(NicoExceptionType.Error, Fails(() => live.GetChannelInformation("lv9")));

			// getflv: error=notlogin -> NotLogin, other error -> Error, closed=1 -> Closed
			Assert.Equal(NicoExceptionType.NotLogin, Fails(() => new NoSessionJK().GetChannelInformation("jk1")));
			var jk = new WebNicoJK();
			jk.Login("viewer@example.jp", "nico-pass");
			Assert.Equal(NicoExceptionType.Error, Fails(() => jk.GetChannelInformation("jk999")));
			// jk8001 is answered with closed=1, which gives Closed rather than Error.
			Assert.Equal(NicoExceptionType.Closed, Fails(() => jk.GetChannelInformation("jk8001")));
		}
	}
}
