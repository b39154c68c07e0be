/*
 * Drives TwitterClient and its Target kinds end to end against the in-process TwitterServer, which
 * web requests reach through the default proxy. The constructor starts the server, builds the
 * FormMain host, clears the data directory and opens a client signed in from encrypted settings;
 * Dispose undoes them. Add binds each target to the current client and records it so Close can
 * terminate it before the client is disposed. Tests fetch synchronously with Fetch or poll with
 * WaitFor, and _Points keeps the open and talk points each status or DM had on arrival.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using MISAZO.BouyomiChanApp;
using MISAZO.ObjectDB;
using MISAZO.Utility;
using TwitterClientApp.Model;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Issue 6's jobs: TwitterClient and its targets against the Twitter stand-in (stubs/TwitterServer) in-process on
	/// loopback, signed in as the seed's misa_test (id 1001). The invoke control has no handle, so SmartBeginInvoke runs
	/// the client's UI work inline on the calling thread.
	/// </summary>
	public class TwitterClientTests : IDisposable
	{
		/// <summary>
		/// The signed-in account's id and the seed status ids checked below; status ids exceed the
		/// int range, so all are long.
		/// </summary>
		const long Misa = 1001, News1 = 30000000001, Mine3 = 30000000003, Osaka6 = 30000000006, Erin9 = 30000000009,
			News10 = 30000000010, Bob13 = 30000000013, Dave14 = 30000000014;
		readonly TwitterServer.Server _Server;
		readonly string _Certs = Path.Combine(Path.GetTempPath(), "h6tw-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Saved because the constructor replaces the process-wide DefaultWebProxy; Dispose
		/// restores it.
		/// </summary>
		readonly IWebProxy _OldProxy = WebRequest.DefaultWebProxy;
		// WinForms objects live on the test run's one UI thread (Host), which must be the first to use WinForms under Mono
		readonly Control _Invoke = Host.OnUi(() => new Control());
		FormMain _Host;
		readonly List<Target> _Targets = new List<Target>();
		/// <summary>
		/// Values are {open point, talk point}; TryAdd keeps the first event's values for an id.
		/// </summary>
		readonly ConcurrentDictionary<long, int[]> _Points = new ConcurrentDictionary<long, int[]>();
		TwitterClient _Client;

		/// <summary>
		/// Port 0 lets the server take a free port, which the proxy then uses. The data directory
		/// is cleared before Open, so the client starts without a store left by an earlier test.
		/// </summary>
		public TwitterClientTests()
		{
			_Server = new TwitterServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "twitter-seed.json"), _Certs);
			_Server.Start(0);
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + _Server.Port);
			_Host = Host.OnUi(() => new FormMain(_Certs, "none"));	// becomes Pub's host: its talk queue
			if (Directory.Exists(DifferenceModel.DataPath)) Directory.Delete(DifferenceModel.DataPath, true);
			Open(new TwitterClient.TwitterClientSetting
			{
				AccessTokenKey = Enc("1001-standinAccessToken"), AccessTokenSecret = Enc("standinAccessSecretMisa"),
				ScreenName = Enc("misa_test"), UserId = Enc(Misa.ToString()),
			});
		}

		/// <summary>
		/// Targets and client go first, then the host's talk queue and the form on the UI thread;
		/// the proxy is restored before the server stops, and a failed directory delete is ignored.
		/// </summary>
		public void Dispose()
		{
			Close();
			_Host.Talk.Close();
			Host.OnUi(() => { _Host.Dispose(); return 0; });
			WebRequest.DefaultWebProxy = _OldProxy;
			_Server.Stop();
			try { Directory.Delete(_Certs, true); } catch { }
		}

		/// <summary>
		/// Settings keep credentials as bytes encrypted with TwitterClient._KeyString, so plain
		/// values are converted the same way.
		/// </summary>
		static byte[] Enc(string s) { return Obfuscater.EncryptToBytes(s, TwitterClient._KeyString); }

		void Open(TwitterClient.TwitterClientSetting setting)
		{
			_Client = new TwitterClient(setting, DifferenceModel.UserAgent, _Invoke);
			// the points a status or DM had when it first came in
			_Client.StatusAddedAfter += (s, a) => _Points.TryAdd(a.Status.Id, new[] { a.OpenPoint, a.TalkPoint });
			_Client.DirectMessageAddedAfter += (s, a) => _Points.TryAdd(a.DirectMessage.Id, new[] { a.OpenPoint, a.TalkPoint });
		}

		/// <summary>
		/// Each target is terminated before the client it is bound to is disposed.
		/// </summary>
		void Close()
		{
			foreach (Target t in _Targets) t.Terminate();
			_Targets.Clear();
			_Client.Dispose();
		}

		/// <summary>
		/// Initialize binds to whichever client Open made last, so after Close and Open targets
		/// must be added again, as the reopening test does.
		/// </summary>
		T Add<T>(T target) where T : Target
		{
			target.Initialize(_Client);
			_Targets.Add(target);
			return target;
		}

		/// <summary>
		/// Fetches without a timer on the test thread: CheckGetStart gets the data and
		/// CheckUpdateStart hands it to the client, so trees are filled when Fetch returns.
		/// </summary>
		static void Fetch(Target target)
		{
			object data = target.CheckGetStart();
			target.CheckUpdateStart(data, false);
		}

		/// <summary>
		/// Polls every 50 ms and fails after 20 s without done holding; a condition already true
		/// returns at once.
		/// </summary>
		static void WaitFor(Func<bool> done, string what)
		{
			for (DateTime end = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(50))
				Assert.True(DateTime.Now < end, "timed out waiting for " + what);
		}

		static long[] Ids(OdbSearchTreeLongKey<OdbStatus> tree) { return tree.Where(n => n.Value != null).Select(n => n.Value.Id).ToArray(); }
		static long[] Ids(OdbSearchTreeLongKey<OdbDirectMessage> tree) { return tree.Where(n => n.Value != null).Select(n => n.Value.Id).ToArray(); }

		/// <summary>
		/// Expects an answer of the form "posted &lt;id&gt; ...": "posted 42" returns 42, and
		/// anything else fails the test.
		/// </summary>
		long Posted(string command)
		{
			string answer = _Server.Command(command);
			Assert.StartsWith("posted ", answer);
			return long.Parse(answer.Split(' ')[1]);
		}

		/// <summary>
		/// TargetAll and TargetGeo have no timer and only see what the timed targets bring in. Each
		/// timed target's last check is 59 s back on a 60 s interval, so all six fall due about a
		/// second after the timer is unpaused; done is keyed by sender, so repeat finishes of one
		/// target count once.
		/// </summary>
		[Fact]
		public void TargetsFetchOnTheirTimerIntoTreesAndUnreadWithPoints()
		{
			var all = Add(new TargetAll(0, 0));
			var geo = Add(new TargetGeo(false, new RectangleF(135.4f, 34.6f, 0.2f, 0.2f), false, 1, 1));
			var timed = new List<Target>
			{
				new TargetHomeTL(true, 60, 0, 0), new TargetMe(true, 60, 99, 99), new TargetList(false, "@misa_test/friends", true, 60, 0, 0),
				new TargetDMRecv(true, 60, 1, 1), new TargetDMSend(true, 60, -1, 0), new TargetPublicTL(true, 60, 0, 0),
			};
			var done = new ConcurrentDictionary<object, bool>();
			foreach (Target t in timed)
			{
				t.TimerCheckPrev = DateTime.Now.AddSeconds(-59);	// due in 1 s
				t.CheckUpdateFinished += (s, e) => done[s] = true;
				Add(t);
			}
			_Client.UpdateTimer.Pause = false;
			WaitFor(() => done.Count == timed.Count, "every timer target's first fetch");
			var home = (TargetHomeTL)timed[0]; var me = (TargetMe)timed[1]; var list = (TargetList)timed[2];
			var recv = (TargetDMRecv)timed[3]; var sent = (TargetDMSend)timed[4]; var pub = (TargetPublicTL)timed[5];

			Assert.Contains(Bob13, Ids(_Client.AllHomeTL));
			Assert.DoesNotContain(News1, Ids(_Client.AllHomeTL));
			Assert.Contains(News10, Ids(_Client.AllPublicTL));
			Assert.Equal(new[] { Mine3, 30000000012, Dave14 }, Ids(_Client.AllMe).Where(id => id == Mine3 || id >= 30000000012).ToArray());
			Assert.Contains(Bob13, Ids(list.GetItems()));
			Assert.DoesNotContain(Erin9, Ids(list.GetItems()));
			Assert.Equal(new[] { Osaka6 }, Ids(geo.GetItems()));
			Assert.Equal(new long[] { 50000001, 50000002, 50000003 }, Ids(_Client.AllDM));

			// home 0 points: kept unread and (at zero) talked; the mention gets TargetMe's 99 on top
			Assert.Equal(new[] { 0, 0 }, _Points[Bob13]);
			Assert.True(new Target[] { home, list, all }.All(t => t.NotReadIds.Contains(Bob13)));
			Assert.Equal(99, _Points[Dave14][1]);
			Assert.True(me.NotReadIds.Contains(Dave14) && !me.NotReadIds.Contains(Mine3));
			Assert.True(geo.NotReadIds.Contains(Osaka6));
			Assert.True(pub.NotReadIds.Contains(News10) && all.NotReadIds.Contains(News10) && !home.NotReadIds.Contains(News10));
			// The sent DM, fetched by a target built with points -1 and 0, arrives already opened
			// and not unread.
			Assert.True(recv.NotReadIds.Contains(50000003) && !_Client.DirectMessageDic[50000003].Opened);
			Assert.True(_Client.DirectMessageDic[50000002].Opened && !sent.NotReadIds.Contains(50000002));

			// opening clears it everywhere
			_Client.OpenStatus(_Client.StatusDic[Dave14]);
			Assert.DoesNotContain(_Targets, t => t.NotReadIds.Contains(Dave14));
			_Client.OpenDirectMessage(_Client.DirectMessageDic[50000003]);
			Assert.False(recv.NotReadIds.Contains(50000003));
		}

		[Fact]
		public void FilterStreamDeliversNewStatusesAndDeletes()
		{
			var alice = Add(new TargetUser(false, 1002, true, false, 60, 1, 1, -1, -1, -1, -1));
			var weather = Add(new TargetKeyword(false, TargetKeyword.Kind.Simple, "weather", "weather", "weather", "", true, false, 60, 1, 1));
			var geo = Add(new TargetGeo(false, new RectangleF(135.4f, 34.6f, 0.2f, 0.2f), true, 1, 1));
			TwitterClient.BeginStreamingResult result = null;
			_Client.BeginStreaming(r => result = r);
			WaitFor(() => result != null, "the stream to connect");
			Assert.Equal(TwitterClient.BeginStreamingResult.ResultKind.OK, result.Kind);
			_Client.Streaming.TwitterDeleteReceived += (s, e) =>	// as FormTwitter.ClientEvents.cs does
			{
				OdbStatus gone;
				if (_Client.StatusDic.TryGetValue(e.Delete.StatusId, out gone)) _Client.RemoveStatus(gone);
			};

			long hello = Posted("post alice hello from the stream");
			long snow = Posted("post frank more snow #weather");
			long osaka = Posted("postgeo erin 34.7,135.5 今日の大阪");
			// Each pass calls ProcessStreamingQueue so queued stream items are applied before the
			// targets are checked.
			WaitFor(() => { _Client.ProcessStreamingQueue(); return alice.NotReadIds.Contains(hello) && weather.NotReadIds.Contains(snow) && geo.NotReadIds.Contains(osaka); }, "streamed statuses");
			Assert.Contains(hello, Ids(alice.GetItems()));
			Assert.Contains(snow, Ids(weather.GetItems()));

			_Server.Command("delete " + hello);
			// The handler above keeps the status in StatusDic but marks it Deleted and drops it
			// from unread ids.
			WaitFor(() => _Client.StatusDic[hello].Deleted, "the delete");
			Assert.False(alice.NotReadIds.Contains(hello));
			_Client.EndStreaming(false);
		}

		/// <summary>
		/// Both targets fetch once before the writes, so later fetches show what the writes changed
		/// on the server; posted is read right after PostStatus, so PostStatusCompleted fires
		/// before PostStatus returns.
		/// </summary>
		[Fact]
		public void WritesReachTheServiceAndComeBackOnTheNextFetch()
		{
			var home = Add(new TargetHomeTL(false, 60, 0, 0));
			var sent = Add(new TargetDMSend(false, 60, -1, 0));
			Fetch(home);
			Fetch(sent);

			OdbStatus posted = null;
			_Client.PostStatusCompleted += (s, e) => posted = e.Status;
			_Client.PostStatus("@alice お昼どこにする?", 30000000011);
			Assert.Equal(30000000011, posted.InReplyToStatusId);
			_Client.PostRetweet(Bob13);
			_Client.PostFavorite(Erin9);
			_Client.PostDirectMessage("DMのテスト", "bob");
			_Client.PostFollow("frank");
			long snow = Posted("post frank followed now");
			Fetch(home);
			Fetch(sent);
			long[] tl = Ids(_Client.AllHomeTL);
			Assert.Contains(posted.Id, tl);
			Assert.Contains(snow, tl);
			Assert.Contains(tl, id => _Client.StatusDic[id].RetweetedStatus?.Id == Bob13 && _Client.StatusDic[id].User.Id == Misa);
			Assert.True(_Client.StatusDic[Erin9].Favorited);
			Assert.Contains(Ids(_Client.AllDM), id => _Client.DirectMessageDic[id].Text == "DMのテスト" && _Client.DirectMessageDic[id].Recipient.ScreenName == "bob");
			Assert.True(_Client.Setting.Friends.Contains(1007) && _Client.UserDic[1007].Following);

			// After unfollowing, a new post by that account must not reach home; the removed
			// status is marked Deleted locally and its lookup fails on the server.
			_Client.PostUnFollow("frank");
			_Client.PostRemoveStatus(posted.Id);
			long after = Posted("post frank not followed any more");
			Fetch(home);
			Assert.DoesNotContain(after, Ids(_Client.AllHomeTL));
			Assert.True(posted.Deleted && !_Client.Setting.Friends.Contains(1007));
			Assert.Throws<WebException>(() => _Client.Twitter.GetStatus(posted.Id));
		}

		/// <summary>
		/// The spoken text may appear after Fetch returns, so Console.Out is swapped for a
		/// synchronized writer and polled, and restored even if the wait fails.
		/// </summary>
		[Fact]
		public void TalkSendsTheFormattedTextToTheHostsQueue()
		{
			var me = Add(new TargetMe(false, 60, 99, 99));
			_Client.Setting.TalkEnable = true;
			var said = new StringWriter();
			TextWriter old = Console.Out;
			Console.SetOut(TextWriter.Synchronized(said));
			try
			{
				Fetch(me);
				WaitFor(() => said.ToString().Contains(": Daveさんから自分宛のつぶやき・・・@misa_test 見ましたよ"), "the talk");
			}
			finally { Console.SetOut(old); }
		}

		[Fact]
		public void BlacklistAndIgnoredRetweetRules()
		{
			Add(new TargetAll(0, 0));	// as in the GUI, something always listens to StatusAdded
			var home = Add(new TargetHomeTL(false, 60, 0, 0));
			_Client.Setting.BlackListUsers.Add("bob");
			Fetch(home);
			// A blacklisted author's status does not enter StatusDic at all, not just the tree.
			Assert.False(_Client.StatusDic.Contains(Bob13));
			Assert.DoesNotContain(Bob13, Ids(_Client.AllHomeTL));

			// a retweet brings in its original: with IgnoreRetweetedStatus it comes in opened (-5), without it stays unread
			_Server.Command("retweet alice " + News1);
			Fetch(home);
			Assert.True(_Client.StatusDic[News1].Opened);
			// With the option off, the original keeps the home target's 0 points and stays unread.
			_Client.Setting.IgnoreRetweetedStatus = false;
			_Server.Command("retweet alice " + News10);
			Fetch(home);
			Assert.False(_Client.StatusDic[News10].Opened);
			Assert.Equal(new[] { 0, 0 }, _Points[News10]);
		}

		/// <summary>
		/// A second client on the same token spends three hits the client does not see, so its own
		/// fetch reads 350 - 3 - 1 = 346 from the headers; the rate-limit query then reports 346
		/// too, spending no hit.
		/// </summary>
		[Fact]
		public void RateLimitFiguresComeFromTheServiceHeaders()
		{
			var other = new WebTwitter("HASH_A_PLACEHOLDER", "HASH_B_PLACEHOLDER", "1001-standinAccessToken", "standinAccessSecretMisa");
			for (int i = 0; i < 3; i++) other.GetMentions(0);	// hits the client does not see
			Fetch(Add(new TargetHomeTL(false, 60, 0, 0)));
			Assert.Equal(350, _Client.ApiHourlyLimitOAuth);
			Assert.Equal(346, _Client.ApiRemainingHitsOAuth);
			Assert.Equal(346, _Client.UpdateRateLimitOAuth().RemainingHits);
		}

		/// <summary>
		/// The home target is XML-serialized before Close and restored after Open with the same
		/// setting object; the store must reload with no aborts and give back the same timeline,
		/// unread ids, opened flags and user data.
		/// </summary>
		[Fact]
		public void StoreAndUnreadIdsSurviveReopening()
		{
			var home = Add(new TargetHomeTL(false, 60, 0, 0));
			Fetch(home);
			_Client.OpenStatus(_Client.StatusDic[Bob13]);
			long[] tl = Ids(_Client.AllHomeTL), unread = home.NotReadIds.OrderBy(id => id).ToArray();
			var xml = new XmlSerializer(typeof(TargetHomeTL));
			var saved = new StringWriter();
			xml.Serialize(saved, home);
			TwitterClient.TwitterClientSetting setting = _Client.Setting;
			Close();

			Open(setting);
			Assert.Equal(0, _Client.TweetDB.AbortCount);
			home = Add((TargetHomeTL)xml.Deserialize(new StringReader(saved.ToString())));
			Assert.Equal(tl, Ids(_Client.AllHomeTL));
			Assert.Equal(unread, home.NotReadIds.OrderBy(id => id).ToArray());
			Assert.True(_Client.StatusDic[Bob13].Opened && !_Client.StatusDic[Dave14].Opened);
			Assert.Equal("dave", _Client.StatusDic[Dave14].User.ScreenName);
		}
	}
}
