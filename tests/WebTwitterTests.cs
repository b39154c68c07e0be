/*
 * Exercises WebTwitter's calls one by one against the in-process TwitterServer, reached through a
 * default proxy on loopback, with https certificates also accepted when issued by the server's CA.
 * Each test builds fresh clients for the seed accounts with Misa or Alice and checks the parsed
 * results, while Fetch drives the service's web login form directly and StatusOf turns an expected
 * WebException into its HTTP status. The last test skips the server and feeds a hand-written
 * chunked response to TwitterStreaming over a raw TCP listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MISAZO.Utility;
using Xunit;

namespace Tests
{
	/// <summary>The jobs of WebTwitter against stubs/TwitterServer (in-process, behind its proxy on loopback).</summary>
	public class WebTwitterTests : IDisposable
	{
		/// <summary>
		/// Consumer key and secret for every WebTwitter built here.
		/// </summary>
		const string CK = "HASH_A_PLACEHOLDER", CS = "HASH_B_PLACEHOLDER";
		readonly TwitterServer.Server _Server = new TwitterServer.Server(null, null);

		public WebTwitterTests()
		{
			_Server.Start(0);
			// Every WebRequest without its own proxy now goes to the server on its free port.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + _Server.Port);
			// https through the stand-in's CONNECT: accept certificates of its CA only
			ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, err) => err == System.Net.Security.SslPolicyErrors.None || cert.Issuer.Contains("Stand-in CA");
		}

		public void Dispose() { _Server.Stop(); }

		/// <summary>
		/// A new client per call, so no state carries between calls.
		/// </summary>
		static WebTwitter Misa() { return new WebTwitter(CK, CS, "1001-standinAccessToken", "standinAccessSecretMisa"); }
		static WebTwitter Alice() { return new WebTwitter(CK, CS, "1002-standinAccessToken", "standinAccessSecretAlice"); }

		/// <summary>
		/// A null form means GET, otherwise a UTF-8 url-encoded POST; the body comes back whole,
		/// and an error status makes GetResponse throw WebException.
		/// </summary>
		static string Fetch(string url, string form)
		{
			var req = (HttpWebRequest)WebRequest.Create(url);
			if (form != null)
			{
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				byte[] b = Encoding.UTF8.GetBytes(form);
				using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
			}
			using (var res = req.GetResponse()) return new StreamReader(res.GetResponseStream()).ReadToEnd();
		}

		/// <summary>
		/// Returns the HTTP status of the expected WebException's response, so it fits only
		/// failures the server answered.
		/// </summary>
		static HttpStatusCode StatusOf(Action call)
		{
			var ex = Assert.Throws<WebException>(() => call());
			return ((HttpWebResponse)ex.Response).StatusCode;
		}

		/// <summary>
		/// The PIN flow runs as a browser would: the authorize page's hidden authenticity_token and
		/// oauth_token fields are scraped and re-posted, URL-escaped, with the login fields. A
		/// wrong password shows the error text; the right one shows the PIN, which is exchanged for
		/// the token, user id and screen name.
		/// </summary>
		[Fact]
		public void OAuthPinFlowGivesAccessToken_WrongPasswordAndBadSignatureRefused()
		{
			var tw = new WebTwitter(CK, CS, "", "");
			Assert.Throws<InvalidOperationException>(() => tw.GetHomeTimeline(0));
			string token, secret;
			OAuthParamCollection p;
			tw.OAuth.GetRequestToken(out token, out secret, out p);
			string page = Fetch(tw.OAuth.AuthorizeUrl, null);
			string hidden = string.Join("&", Regex.Matches(page, "name=\"(authenticity_token|oauth_token)\" type=\"hidden\" value=\"([^\"]*)\"").Cast<Match>()
				.Select(m => m.Groups[1].Value + "=" + Uri.EscapeDataString(m.Groups[2].Value)));
			string wrong = Fetch("https://twitter.com/oauth/authorize", hidden + "&session%5Busername_or_email%5D=misa_test&session%5Bpassword%5D=nope");
			Assert.Contains("Invalid user name or password", Regex.Match(wrong, "class=\"oauth-errors\">([^<]*)").Groups[1].Value);
			string ok = Fetch("https://twitter.com/oauth/authorize", hidden + "&session%5Busername_or_email%5D=misa_test&session%5Bpassword%5D=misa-pass");
			string pin = Regex.Match(ok, "id=\"oauth_pin\">\\s*(\\d+)").Groups[1].Value;
			tw.OAuth.GetAccessToken(pin, out token, out secret, out p);
			Assert.True(tw.OAuth.Authorized);
			Assert.Equal("misa_test", p["screen_name"]);
			Assert.Equal("1001", p["user_id"]);
			Assert.NotEmpty(tw.GetHomeTimeline(0));
			// One extra character in the secret spoils the signature, and the server answers 401.
			Assert.Equal(HttpStatusCode.Unauthorized, StatusOf(() => new WebTwitter(CK, CS, token, secret + "x").GetHomeTimeline(0)));
		}

		[Fact]
		public void Timelines_HonourSinceId()
		{
			var tw = Misa();
			var home = tw.GetHomeTimeline(0);
			Assert.True(home.Count >= 10);
			// Each status is paired with the next, so ids must fall strictly: newest first.
			Assert.True(home.Zip(home.Skip(1), (a, b) => a.Id > b.Id).All(x => x));
			Assert.DoesNotContain(home, s => s.User.ScreenName == "news_jp" || s.User.ScreenName == "frank");
			// The since id itself is excluded: since = home[2].Id brings back only the two newer
			// statuses, in the same order.
			long since = home[2].Id;
			Assert.Equal(home.Take(2).Select(s => s.Id), tw.GetHomeTimeline(since).Select(s => s.Id));
			var rt = home.First(s => s.RetweetedStatus != null);
			Assert.Equal("misa_test", rt.RetweetedStatus.User.ScreenName);
			Assert.Contains(tw.GetPublicTimeline(), s => s.User.ScreenName == "news_jp");
			Assert.Equal(new[] { "dave", "alice", "carol", "bob" }, tw.GetMentions(0).Select(s => s.User.ScreenName));
			Assert.Equal(new[] { "dave", "alice" }, tw.GetMentions(30000000005).Select(s => s.User.ScreenName));
			var user = tw.GetUserStatuses(0, "dave");
			Assert.Equal(2, user.Count);
			Assert.Equal(34.6873, user[1].Geo.GeoRSS.X, 4);
			Assert.Equal(new long[] { 30000000013 }, tw.GetListStatuses(30000000011, "alice", "tech").Select(s => s.Id));
			Assert.Single(tw.GetRetweetsOfMe(0));
		}

		/// <summary>
		/// 450 new statuses exceed one page, so GetHomeTimelineEx must walk the pages back to since
		/// and return all of them oldest first, in posting order.
		/// </summary>
		[Fact]
		public void HomeTimelineEx_FillsAGapOfMoreThanOnePage()
		{
			long since = Misa().GetHomeTimeline(0)[0].Id;
			for (int i = 0; i < 450; i++) _Server.Command("post alice filler " + i);
			var all = Misa().GetHomeTimelineEx(since);
			Assert.Equal(450, all.Count);
			Assert.Equal(Enumerable.Range(0, 450).Select(i => "filler " + i), all.Select(s => s.Text));
		}

		[Fact]
		public void DirectMessages_ReceivedAndSent()
		{
			var tw = Misa();
			var got = tw.GetDirectMessage(0);
			Assert.Equal(new[] { "bob", "alice" }, got.Select(d => d.SenderScreenName));
			Assert.Equal("DM test from bob", got[0].Text);
			Assert.Equal(1001, got[0].Recipient.Id);
			Assert.Single(tw.GetDirectMessage(50000001));
			var sent = tw.GetDirectMessageSent(0);
			Assert.Equal("alice", sent.Single().RecipientScreenName);
		}

		[Fact]
		public void ShowStatusAndUser()
		{
			var tw = Misa();
			var st = tw.GetStatus(30000000012);
			// Text comes back HTML-encoded and is decoded before comparing; the age is checked
			// against a window, not an exact time.
			Assert.Equal("@alice いいですね & 楽しみ", System.Web.HttpUtility.HtmlDecode(st.Text));
			Assert.Equal(30000000011, st.InReplyToStatusId);
			Assert.Equal("alice", st.InReplyToScreenName);
			Assert.InRange((DateTime.Now - st.CreatedAt).TotalMinutes, 39, 45);
			Assert.Equal(HttpStatusCode.NotFound, StatusOf(() => tw.GetStatus(1)));
			var alice = tw.GetUser("alice");
			Assert.Equal(1002, alice.Id);
			Assert.Equal(4, alice.FollowersCount);
			Assert.Equal("carol", tw.GetUser(1004).ScreenName);
			Assert.True(tw.GetUser(1004).Protected);
		}

		[Fact]
		public void FriendsAndFollowersIds_OverCursorPages()
		{
			var tw = Misa();
			Assert.Equal(new long[] { 1002, 1003, 1004, 1005, 1006 }, tw.GetFriends("1001").OrderBy(x => x));
			Assert.Equal(new long[] { 1002, 1003, 1004, 1005, 1006 }, tw.GetFollowers("misa_test").OrderBy(x => x));
			// a refused page (protected account) stops at once: one request only
			var alice = Alice();
			// The baseline is read from a second rate-limit call, and the count drops by exactly
			// one over GetFriends and the next rate-limit call, so the refused first page ended
			// the cursor walk.
			alice.GetRateLimit(true);
			int before = alice.GetRateLimit(true).RemainingHits;
			Assert.Equal(HttpStatusCode.Unauthorized, StatusOf(() => alice.GetFriends("carol")));
			Assert.Equal(before - 1, alice.GetRateLimit(true).RemainingHits);
		}

		[Fact]
		public void ListsAndSubscriptions()
		{
			var tw = Misa();
			// Sorting own lists by id puts the public list before the private one; subscribed
			// lists are compared by owner after sorting, and each must be followed.
			var own = tw.GetLists("misa_test", false).OrderBy(l => l.Id).ToList();
			Assert.Equal(new[] { "@misa_test/friends", "@misa_test/secret" }, own.Select(l => l.FullName));
			Assert.Equal(TwitterList.ModeKind.Private, own[1].Mode);
			Assert.Equal(3, own[0].MemberCount);
			var subs = tw.GetLists("misa_test", true);
			Assert.Equal(new[] { "dave", "alice", "news_jp" }.OrderBy(x => x), subs.Select(l => l.User.ScreenName).OrderBy(x => x));
			Assert.All(subs, l => Assert.True(l.Following));
		}

		[Fact]
		public void RateLimitAndHelpTest()
		{
			var tw = Misa();
			Assert.True(tw.GetTest());
			var rl = tw.GetRateLimit(true);
			Assert.Equal(350, rl.HourlyLimit);
			tw.GetHomeTimeline(0);
			// One timeline request lowers the remaining hits by one in both the response header
			// and the next rate-limit query.
			Assert.Equal(rl.RemainingHits - 1, int.Parse(tw.OAuth.ReceiveHeaders["X-RateLimit-Remaining"]));
			Assert.Equal(rl.RemainingHits - 1, tw.GetRateLimit(true).RemainingHits);
			Assert.True(rl.ResetTime > DateTime.Now && rl.ResetTime <= DateTime.Now.AddHours(1));
			// With false the query reports the lower limit of 150.
			Assert.Equal(150, tw.GetRateLimit(false).HourlyLimit);
		}

		[Fact]
		public void SearchKeyword_LangAndSinceId()
		{
			var tw = Misa();
			// Results keep the server's order; lang "ja" narrows to one, the newest result's id as
			// since id leaves none, and a 20-character query is refused with ArgumentException.
			var all = tw.SearchKeyword("#weather", "all", 0);
			Assert.Equal(new[] { "news_jp", "frank" }, all.Select(s => s.FromUser));
			Assert.Equal("ja", all[0].IsoLanguageCode);
			Assert.Equal(43.0621, all[1].GeoX, 4);
			Assert.Equal("news_jp", tw.SearchKeyword("#weather", "ja", 0).Single().FromUser);
			Assert.Empty(tw.SearchKeyword("#weather", "", all[0].Id));
			Assert.Throws<ArgumentException>(() => tw.SearchKeyword(new string('あ', 20), "all", 0));
		}

		[Fact]
		public void Writes_PostReplyRetweetFavoriteDeleteFollowDm()
		{
			// Each write is checked from a second view where possible: the new status in Alice's
			// timeline from one below its id, the reply in her mentions, the follow in the friend
			// ids, the DM as her first received message. Removing another account's status gives
			// 403, and a removed one then gives 404.
			var tw = Misa();
			var posted = tw.PostStatus("hello <stand-in> & friends", 0);
			Assert.Equal("hello <stand-in> & friends", System.Web.HttpUtility.HtmlDecode(posted.Text));
			Assert.Contains(Alice().GetHomeTimeline(posted.Id - 1), s => s.Id == posted.Id);
			var reply = tw.PostStatus("@alice ok", 30000000011);
			Assert.Equal(1002, reply.InReplyToUserId);
			Assert.Contains(Alice().GetMentions(posted.Id), s => s.Id == reply.Id);
			var rt = tw.PostRetweet(30000000013);
			Assert.Equal(30000000013, rt.RetweetedStatus.Id);
			Assert.True(tw.PostFavorite(30000000013).Favorited);
			Assert.Equal(posted.Id, tw.PostRemoveStatus(posted.Id).Id);
			Assert.Equal(HttpStatusCode.NotFound, StatusOf(() => tw.GetStatus(posted.Id)));
			Assert.Equal(HttpStatusCode.Forbidden, StatusOf(() => tw.PostRemoveStatus(30000000013)));
			Assert.True(tw.PostFollow("frank").Following);
			Assert.Contains(1007L, tw.GetFriends("1001"));
			// Unfollow takes the id as a string, naming the account followed by name above.
			Assert.False(tw.PostUnFollow("1007").Following);
			Assert.DoesNotContain(1007L, tw.GetFriends("1001"));
			var dm = tw.PostDirectMessage("こんにちは", "alice");
			Assert.Equal("alice", dm.RecipientScreenName);
			Assert.Equal("こんにちは", Alice().GetDirectMessage(0)[0].Text);
		}

		[Fact]
		public void FilterStream_DeliversNewStatusAndDelete()
		{
			var statuses = new List<TwitterStatus>();
			var deletes = new List<TwitterDelete>();
			var got = new AutoResetEvent(false);
			// Keep-alives every second let one arrive within the five-second wait below.
			_Server.KeepAliveSeconds = 1;
			using (var stream = Misa().CreateStreamingFilter(0, "ramen", "1007", ""))
			{
				stream.TwitterStatusReceived += (s, e) => { lock (statuses) statuses.Add(e.Status); got.Set(); };
				stream.TwitterDeleteReceived += (s, e) => { lock (deletes) deletes.Add(e.Delete); got.Set(); };
				stream.Start(true);
				Assert.True(stream.Connected);
				// The filter tracks "ramen" and follows 1007: bob's post matches neither, alice's
				// matches the keyword despite its capital, and frank's comes by the follow. Each
				// WaitOne on the AutoResetEvent consumes one signal, so the test steps through one
				// status or delete at a time.
				_Server.Command("post bob nothing to see");
				_Server.Command("post alice Ramen tonight?");
				Assert.True(got.WaitOne(10000));
				_Server.Command("post frank from sapporo");
				Assert.True(got.WaitOne(10000));
				// statuses[0] is alice's post, so its delete carries her id 1002.
				long id = statuses[0].Id;
				_Server.Command("delete " + id);
				Assert.True(got.WaitOne(10000));
				Assert.Equal(new[] { "alice", "frank" }, statuses.Select(s => s.User.ScreenName));
				Assert.Equal(id, deletes.Single().StatusId);
				Assert.Equal(1002, deletes[0].UserId);
				Assert.True(SpinWait.SpinUntil(() => stream.ReceiveKeepAliveCount > 0, 5000));
				Assert.Equal(0, stream.ParseError);
			}
		}
			/// <summary>
			/// A raw TCP listener serves the stream so the test controls the writes: both JSON
			/// lines go out in one chunk of one write, and TwitterStreaming must still raise one
			/// event per line.
			/// </summary>
			[Fact]
		public void StreamParsesEachMessageOfOneRead()
		{
			// a stream server whose first write carries two statuses
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/1/statuses/filter.json";
			var served = new ManualResetEvent(false);
			ThreadPool.QueueUserWorkItem(_ =>
			{
				using (TcpClient c = listener.AcceptTcpClient())
				{
					var reader = new StreamReader(c.GetStream());
					while (reader.ReadLine() != "") { }
					string body = "{\"id\":1,\"text\":\"one\",\"user\":{\"id\":2,\"screen_name\":\"bob\"}}\r\n"
						+ "{\"id\":3,\"text\":\"two\",\"user\":{\"id\":2,\"screen_name\":\"bob\"}}\r\n";
					// The chunk size is the body's UTF-8 byte count in hex, followed by the body
					// and its closing CRLF.
					byte[] b = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nTransfer-Encoding: chunked\r\n\r\n"
						+ Encoding.UTF8.GetByteCount(body).ToString("x") + "\r\n" + body + "\r\n");
					c.GetStream().Write(b, 0, b.Length);
					// the stream ends once the statuses are in
					served.WaitOne(10000);
					// The zero-length chunk ends the response, which comes back as
					// TwitterDisconnected.
					b = Encoding.ASCII.GetBytes("0\r\n\r\n");
					c.GetStream().Write(b, 0, b.Length);
				}
			});
			var texts = new List<string>();
			var ended = new ManualResetEvent(false);
			var req = (HttpWebRequest)WebRequest.Create(url);
			// No proxy, so the request goes straight to the listener instead of the default proxy.
			req.Proxy = null;
			using (var stream = new TwitterStreaming(null, req))
			{
				stream.TwitterStatusReceived += (s, e) => { lock (texts) texts.Add(e.Status.Text); };
				stream.TwitterDisconnected += (s, e) => ended.Set();
				stream.Start(true);
				Assert.True(SpinWait.SpinUntil(() => { lock (texts) return texts.Count == 2; }, 10000), "statuses: " + string.Join(",", texts));
				Assert.Equal(new[] { "one", "two" }, texts);
				Assert.Equal(0, stream.ParseError);
				// Only now may the server end the stream, so both statuses were parsed on an open
				// connection.
				served.Set();
				Assert.True(ended.WaitOne(10000));
			}
			listener.Stop();
		}
	}
}
