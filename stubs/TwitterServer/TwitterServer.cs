// Stand-in for the Twitter service (not the real service), reached through http_proxy (stubs/ProxyCore):
// REST API v1 (http://api.twitter.com/1/...: timelines, direct messages, show, users, friends/followers ids, lists,
// rate limit, help/test, writes), http://search.twitter.com/search.json, http://stream.twitter.com/1/statuses/filter.json
// (and sample.json), OAuth 1.0a at https://twitter.com/oauth/{request_token,authorize,access_token} with HMAC-SHA1
// signature checking, profile images (http://a0.twimg.com/..., blank PNGs), bit.ly / j.mp shortening and short-link
// redirects. Every answer is computed from in-memory state loaded from twitter-seed.json; a person makes the seed users
// post, reply, DM and delete with stdin commands (Command()).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using StandIn;
using HttpRequest = StandIn.HttpRequest;
using HttpResponse = StandIn.HttpResponse;

namespace TwitterServer
{
	public class Server : IDisposable
	{
		private static readonly CultureInfo En = new CultureInfo("en-US");
		private readonly object _Lock = new object();
		private readonly ProxyServer _Proxy;
		private readonly CancellationTokenSource _Stopping = new CancellationTokenSource();
		private readonly Random _Random = new Random();

		private readonly Dictionary<string, string> _Consumers = new Dictionary<string, string>();
		private readonly string _DefaultConsumerSecret;
		private readonly bool _AnyConsumerKey;
		private readonly int _PageSize, _HourlyLimit, _UnauthHourlyLimit;

		private readonly List<User> _Users = new List<User>();
		/// <summary>Follow edges (follower, followee) in the order they were made.</summary>
		private readonly List<KeyValuePair<long, long>> _Follows = new List<KeyValuePair<long, long>>();
		/// <summary>Ascending by id.</summary>
		private readonly List<Status> _Statuses = new List<Status>();
		private readonly List<DirectMessage> _DirectMessages = new List<DirectMessage>();
		private readonly List<TwList> _Lists = new List<TwList>();
		private readonly Dictionary<string, Token> _Tokens = new Dictionary<string, Token>();
		private readonly List<Subscriber> _Subscribers = new List<Subscriber>();
		private readonly Dictionary<string, int> _Hits = new Dictionary<string, int>();
		private DateTime _ResetAt;
		private readonly Dictionary<string, string> _ShortCodes = new Dictionary<string, string>();
		private readonly Dictionary<string, string> _ShortUrls = new Dictionary<string, string>();
		private long _NextStatusId, _NextDmId;
		private byte[] _BlankPng;
		/// <summary>Requests whose URL matches are answered 503 (over capacity); null: none.</summary>
		private volatile Regex _Overload;

		public int Port { get { return _Proxy.Port; } }
		public ProxyServer Proxy { get { return _Proxy; } }
		/// <summary>Seconds between the "\r\n" keep-alives of an open stream.</summary>
		public int KeepAliveSeconds = 30;

		/// <param name="seedPath">The seed data file; null: twitter-seed.json beside this assembly.</param>
		/// <param name="certDir">Where the stand-in CA and host certificates live; null: a new temporary folder.</param>
		public Server(string seedPath, string certDir)
		{
			if (seedPath == null)
				seedPath = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), "twitter-seed.json");
			var seed = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(seedPath, Encoding.UTF8));
			DateTime now = DateTime.UtcNow;
			foreach (var c in Items(seed, "consumers")) _Consumers[Str(c, "key")] = Str(c, "secret");
			_DefaultConsumerSecret = _Consumers.Values.FirstOrDefault() ?? "";
			_AnyConsumerKey = !seed.ContainsKey("any_consumer_key") || Convert.ToBoolean(seed["any_consumer_key"]);
			_PageSize = (int)Num(seed, "cursor_page_size", 5000);
			_HourlyLimit = (int)Num(seed, "hourly_limit", 350);
			_UnauthHourlyLimit = (int)Num(seed, "unauthenticated_hourly_limit", 150);
			foreach (var u in Items(seed, "users"))
			{
				_Users.Add(new User
				{
					Id = Num(u, "id", 0), ScreenName = Str(u, "screen_name"), Name = Str(u, "name"), Password = Str(u, "password"),
					Email = Str(u, "email"), Location = Str(u, "location"), Description = Str(u, "description"),
					Url = u.ContainsKey("url") ? Str(u, "url") : null, Protected = u.ContainsKey("protected") && Convert.ToBoolean(u["protected"]),
					CreatedAt = now.AddDays(-Num(u, "created_days_ago", 0)),
				});
			}
			foreach (var u in Items(seed, "users"))
				if (u.ContainsKey("follows"))
					foreach (object f in (object[])u["follows"]) _Follows.Add(new KeyValuePair<long, long>(Num(u, "id", 0), Named(f.ToString()).Id));
			foreach (var t in Items(seed, "tokens"))
				_Tokens[Str(t, "token")] = new Token { Key = Str(t, "token"), Secret = Str(t, "secret"), Access = true, UserId = Named(Str(t, "user")).Id };
			foreach (var s in Items(seed, "statuses"))
			{
				var st = new Status { Id = Num(s, "id", 0), UserId = Named(Str(s, "user")).Id, CreatedAt = now.AddMinutes(-Num(s, "minutes_ago", 0)) };
				if (s.ContainsKey("source")) st.Source = Str(s, "source");
				if (s.ContainsKey("geo")) st.Geo = ((object[])s["geo"]).Select(Convert.ToDouble).ToArray();
				long retweetOf = Num(s, "retweet_of", 0);
				if (retweetOf != 0)
				{
					Status orig = _Statuses.First(x => x.Id == retweetOf);
					st.RetweetOf = retweetOf;
					st.Text = "RT @" + UserOf(orig).ScreenName + ": " + orig.Text;
				}
				else st.Text = Str(s, "text");
				long reply = Num(s, "in_reply_to", 0);
				if (reply != 0) SetReply(st, _Statuses.First(x => x.Id == reply));
				st.Lang = s.ContainsKey("lang") ? Str(s, "lang") : DetectLang(st.Text);
				_Statuses.Add(st);
			}
			_Statuses.Sort((a, b) => a.Id.CompareTo(b.Id));
			foreach (var d in Items(seed, "direct_messages"))
				_DirectMessages.Add(new DirectMessage
				{
					Id = Num(d, "id", 0), SenderId = Named(Str(d, "from")).Id, RecipientId = Named(Str(d, "to")).Id,
					Text = Str(d, "text"), CreatedAt = now.AddMinutes(-Num(d, "minutes_ago", 0)),
				});
			foreach (var f in Items(seed, "favorites")) Named(Str(f, "user")).Favorites.Add(Num(f, "status", 0));
			foreach (var l in Items(seed, "lists"))
			{
				var list = new TwList { Id = Num(l, "id", 0), OwnerId = Named(Str(l, "owner")).Id, Slug = Str(l, "slug"), Name = Str(l, "name"), Description = Str(l, "description"), Mode = Str(l, "mode") };
				if (l.ContainsKey("members")) list.Members.AddRange(((object[])l["members"]).Select(m => Named(m.ToString()).Id));
				if (l.ContainsKey("subscribers")) list.Subscribers.AddRange(((object[])l["subscribers"]).Select(m => Named(m.ToString()).Id));
				_Lists.Add(list);
			}
			_NextStatusId = (_Statuses.Count == 0 ? 30000000000 : _Statuses.Max(x => x.Id)) + 1;
			_NextDmId = (_DirectMessages.Count == 0 ? 50000000 : _DirectMessages.Max(x => x.Id)) + 1;
			_ResetAt = NextHour();
			_Proxy = new ProxyServer(Handle, certDir);
		}

		public void Start(int port) { _Proxy.Start(port); }

		public void Stop()
		{
			_Stopping.Cancel();
			_Proxy.Stop();
		}

		public void Dispose() { Stop(); }

		#region helpers
		private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> d, string key)
		{
			object v;
			return d.TryGetValue(key, out v) && v != null ? ((object[])v).Cast<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
		}
		private static long Num(Dictionary<string, object> d, string key, long def) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v) : def; }
		private static string Str(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }

		private static DateTime NextHour()
		{
			DateTime now = DateTime.UtcNow;
			return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
		}

		private static long Unix(DateTime utc) { return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
		private static string TwitterDate(DateTime utc) { return utc.ToString("ddd MMM dd HH:mm:ss +0000 yyyy", En); }
		private static string SearchDate(DateTime utc) { return utc.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", En); }
		private static string Escape(string text) { return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"); }
		/// <summary>
		/// Only "ja" (for any kana, CJK ideograph or half-width katakana) or "en" comes out here,
		/// whereas Twitter detects many languages for lang and iso_language_code.
		/// </summary>
		private static string DetectLang(string text) { return Regex.IsMatch(text, @"[\u3040-\u30ff\u3400-\u9fff\uff66-\uff9f]") ? "ja" : "en"; }

		private User Named(string screenName)
		{
			User u = _Users.FirstOrDefault(x => string.Equals(x.ScreenName, screenName, StringComparison.OrdinalIgnoreCase));
			if (u == null) throw new InvalidDataException("seed names an unknown user: " + screenName);
			return u;
		}

		/// <summary>A user by id (all digits, when such a user exists) or by screen name; null when none.</summary>
		private User FindUser(string idOrName)
		{
			if (string.IsNullOrEmpty(idOrName)) return null;
			long id;
			if (long.TryParse(idOrName, out id))
			{
				User byId = _Users.FirstOrDefault(x => x.Id == id);
				if (byId != null) return byId;
			}
			return _Users.FirstOrDefault(x => string.Equals(x.ScreenName, idOrName, StringComparison.OrdinalIgnoreCase));
		}

		private User UserOf(Status s) { return _Users.First(x => x.Id == s.UserId); }
		private User UserById(long id) { return _Users.First(x => x.Id == id); }
		private Status StatusById(long id) { return _Statuses.FirstOrDefault(x => x.Id == id); }
		private bool Follows(long follower, long followee) { return _Follows.Any(f => f.Key == follower && f.Value == followee); }

		private bool CanSeeUser(User caller, User u)
		{
			return !u.Protected || (caller != null && (caller.Id == u.Id || Follows(caller.Id, u.Id)));
		}

		private bool CanSee(User caller, Status s) { return CanSeeUser(caller, UserOf(s)); }

		private static IEnumerable<string> Mentions(string text)
		{
			return Regex.Matches(text, @"@([A-Za-z0-9_]+)").Cast<Match>().Select(m => m.Groups[1].Value);
		}

		private bool Mentions(Status s, User u)
		{
			return Mentions(s.Text).Any(n => string.Equals(n, u.ScreenName, StringComparison.OrdinalIgnoreCase));
		}

		private void SetReply(Status st, Status target)
		{
			st.InReplyToStatusId = target.Id;
			st.InReplyToUserId = target.UserId;
			st.InReplyToScreenName = UserOf(target).ScreenName;
		}

		private static string NewSecret(Random r)
		{
			byte[] b = new byte[18];
			r.NextBytes(b);
			return Convert.ToBase64String(b).Replace('+', 'A').Replace('/', 'B');
		}
		#endregion

		#region JSON shapes
		private J UserJson(User u, User caller, bool withStatus)
		{
			// Every user gets the same fixed utc_offset 32400, time_zone "Tokyo", lang "ja",
			// verified false, default theme colours and follow_request_sent false here, whereas
			// Twitter reports each account's own settings.
			var j = new J
			{
				{ "id", u.Id }, { "id_str", u.Id.ToString() }, { "name", u.Name }, { "screen_name", u.ScreenName },
				{ "location", u.Location }, { "description", u.Description },
				{ "profile_image_url", "http://a0.twimg.com/profile_images/" + u.Id + "/" + u.ScreenName + "_normal.png" },
				{ "url", u.Url }, { "protected", u.Protected },
				{ "followers_count", _Follows.Count(f => f.Value == u.Id) }, { "friends_count", _Follows.Count(f => f.Key == u.Id) },
				{ "listed_count", _Lists.Count(l => l.Members.Contains(u.Id)) }, { "created_at", TwitterDate(u.CreatedAt) },
				{ "favourites_count", u.Favorites.Count }, { "utc_offset", 32400 }, { "time_zone", "Tokyo" },
				{ "geo_enabled", _Statuses.Any(s => s.UserId == u.Id && s.Geo != null) }, { "verified", false },
				{ "statuses_count", _Statuses.Count(s => s.UserId == u.Id) }, { "lang", "ja" }, { "contributors_enabled", false },
				{ "profile_background_color", "C0DEED" }, { "profile_background_image_url", "http://a0.twimg.com/images/themes/theme1/bg.png" },
				{ "profile_background_tile", false }, { "profile_use_background_image", true }, { "profile_text_color", "333333" },
				{ "profile_link_color", "0084B4" }, { "profile_sidebar_fill_color", "DDEEF6" }, { "profile_sidebar_border_color", "C0DEED" },
				{ "show_all_inline_media", false }, { "follow_request_sent", caller == null ? (object)null : false },
				{ "following", caller == null ? (object)null : Follows(caller.Id, u.Id) }, { "notifications", caller == null ? (object)null : false },
			};
			if (withStatus && CanSeeUser(caller, u))
			{
				Status last = _Statuses.LastOrDefault(s => s.UserId == u.Id);
				if (last != null)
				{
					J sj = StatusJson(last, caller);
					sj.Remove("user");
					j["status"] = sj;
				}
			}
			return j;
		}

		private J StatusJson(Status s, User caller)
		{
			Status orig = s.RetweetOf != 0 ? StatusById(s.RetweetOf) : null;
			long countOf = orig != null ? orig.Id : s.Id;
			// Here place and contributors are always null and truncated is always false, whereas
			// Twitter fills place for a tweet tagged with a place.
			var j = new J
			{
				{ "created_at", TwitterDate(s.CreatedAt) }, { "id", s.Id }, { "id_str", s.Id.ToString() }, { "text", Escape(s.Text) },
				{ "source", s.Source }, { "truncated", false },
				{ "in_reply_to_status_id", s.InReplyToStatusId == 0 ? (object)null : s.InReplyToStatusId },
				{ "in_reply_to_status_id_str", s.InReplyToStatusId == 0 ? null : s.InReplyToStatusId.ToString() },
				{ "in_reply_to_user_id", s.InReplyToUserId == 0 ? (object)null : s.InReplyToUserId },
				{ "in_reply_to_user_id_str", s.InReplyToUserId == 0 ? null : s.InReplyToUserId.ToString() },
				{ "in_reply_to_screen_name", s.InReplyToScreenName },
				{ "user", UserJson(UserOf(s), caller, false) },
				{ "geo", s.Geo == null ? null : new J { { "type", "Point" }, { "coordinates", new object[] { s.Geo[0], s.Geo[1] } } } },
				{ "coordinates", s.Geo == null ? null : new J { { "type", "Point" }, { "coordinates", new object[] { s.Geo[1], s.Geo[0] } } } },
				{ "place", null }, { "contributors", null },
				{ "retweet_count", _Statuses.Count(x => x.RetweetOf == countOf) },
				{ "favorited", caller != null && caller.Favorites.Contains(s.Id) },
				{ "retweeted", caller != null && _Statuses.Any(x => x.RetweetOf == countOf && x.UserId == caller.Id) },
			};
			if (orig != null) j["retweeted_status"] = StatusJson(orig, caller);
			return j;
		}

		private J DmJson(DirectMessage d, User caller)
		{
			User sender = UserById(d.SenderId), recipient = UserById(d.RecipientId);
			return new J
			{
				{ "id", d.Id }, { "id_str", d.Id.ToString() }, { "sender_id", d.SenderId }, { "sender_id_str", d.SenderId.ToString() },
				{ "text", Escape(d.Text) }, { "recipient_id", d.RecipientId }, { "recipient_id_str", d.RecipientId.ToString() },
				{ "created_at", TwitterDate(d.CreatedAt) }, { "sender_screen_name", sender.ScreenName }, { "recipient_screen_name", recipient.ScreenName },
				{ "sender", UserJson(sender, caller, false) }, { "recipient", UserJson(recipient, caller, false) },
			};
		}

		private J ListJson(TwList l, User caller)
		{
			User owner = UserById(l.OwnerId);
			return new J
			{
				{ "id", l.Id }, { "id_str", l.Id.ToString() }, { "name", l.Name }, { "full_name", "@" + owner.ScreenName + "/" + l.Slug },
				{ "slug", l.Slug }, { "description", l.Description }, { "subscriber_count", l.Subscribers.Count }, { "member_count", l.Members.Count },
				{ "uri", "/" + owner.ScreenName + "/" + l.Slug }, { "following", caller != null && l.Subscribers.Contains(caller.Id) },
				{ "mode", l.Mode }, { "user", UserJson(owner, caller, false) },
			};
		}

		private J SearchJson(Status s)
		{
			User u = UserOf(s);
			return new J
			{
				{ "from_user_id_str", u.Id.ToString() }, { "profile_image_url", "http://a0.twimg.com/profile_images/" + u.Id + "/" + u.ScreenName + "_normal.png" },
				{ "created_at", SearchDate(s.CreatedAt) }, { "from_user", u.ScreenName }, { "id_str", s.Id.ToString() },
				{ "metadata", new J { { "result_type", "recent" } } },
				{ "to_user_id", s.InReplyToUserId == 0 ? (object)null : s.InReplyToUserId },
				{ "text", Escape(s.Text) }, { "id", s.Id }, { "from_user_id", u.Id },
				{ "to_user", s.InReplyToScreenName },
				{ "geo", s.Geo == null ? null : new J { { "type", "Point" }, { "coordinates", new object[] { s.Geo[0], s.Geo[1] } } } },
				{ "iso_language_code", s.Lang }, { "to_user_id_str", s.InReplyToUserId == 0 ? null : s.InReplyToUserId.ToString() },
				{ "source", Escape(s.Source) },
			};
		}
		#endregion

		#region dispatch
		private HttpResponse Handle(HttpRequest req)
		{
			string host = req.Host.ToLowerInvariant();
			Regex overload = _Overload;
			if (overload != null && overload.IsMatch(req.Url))
				return HttpResponse.Text(503, "text/html; charset=utf-8", "<html><body>Twitter is over capacity.</body></html>");
			try
			{
				if (host == "stream.twitter.com") return Stream(req);
				lock (_Lock)
				{
					switch (host)
					{
						case "api.twitter.com": return Api(req);
						case "twitter.com":
						case "www.twitter.com": return Site(req);
						case "search.twitter.com": return Search(req);
						case "api.bit.ly":
						case "api.j.mp": return Shorten(req, host.Substring(4));
						case "bit.ly":
						case "j.mp": return ShortLink(req);
					}
					// Here any *.twimg.com URL returns the same 48×48 white PNG, whereas Twitter's
					// image hosts serve the picture the path names.
					if (host.EndsWith(".twimg.com")) return HttpResponse.Bytes("image/png", BlankPng());
					return HttpResponse.Text(502, "text/plain", "the Twitter stand-in does not serve " + req.Host);
				}
			}
			catch (ApiError e)
			{
				return JsonResponse(e.Status, new J { { "error", e.Message }, { "request", req.Path } });
			}
		}

		private static HttpResponse JsonResponse(int status, object value)
		{
			return HttpResponse.Text(status, "application/json; charset=utf-8", Json.Write(value));
		}

		private static readonly Regex RxUserLists = new Regex(@"^/1/([^/]+)/lists(?:/([^/]+?))?(?:/(statuses))?\.json$");

		private HttpResponse Api(HttpRequest req)
		{
			User caller = Caller(req, false);
			string path = req.Path;
			bool counted = req.Method == "GET" && path != "/1/account/rate_limit_status.json";
			string key = caller != null ? "user:" + caller.Id : "ip:" + req.Remote.Address;
			int limit = caller != null ? _HourlyLimit : _UnauthHourlyLimit;
			if (DateTime.UtcNow >= _ResetAt) { _Hits.Clear(); _ResetAt = NextHour(); }
			int hits;
			_Hits.TryGetValue(key, out hits);
			HttpResponse resp;
			if (counted && hits >= limit)
				resp = JsonResponse(400, new J { { "error", "Rate limit exceeded. Clients may not make more than " + limit + " requests per hour." }, { "request", path } });
			else
			{
				if (counted) _Hits[key] = ++hits;
				try { resp = ApiRoute(req, caller, path); }
				catch (ApiError e) { resp = JsonResponse(e.Status, new J { { "error", e.Message }, { "request", path } }); }
			}
			return resp.Header("X-RateLimit-Limit", limit.ToString()).Header("X-RateLimit-Remaining", Math.Max(0, limit - hits).ToString())
				.Header("X-RateLimit-Reset", Unix(_ResetAt).ToString()).Header("X-RateLimit-Class", "api");
		}

		private HttpResponse ApiRoute(HttpRequest req, User caller, string path)
		{
			bool post = req.Method == "POST";
			string[] seg = path.Split('/');
			switch (path)
			{
				case "/1/statuses/public_timeline.json":
					return Timeline(req, null, _Statuses.Where(s => !UserOf(s).Protected), 20);
				case "/1/statuses/home_timeline.json":
					{
						User me = Need(caller);
						return Timeline(req, me, _Statuses.Where(s => s.UserId == me.Id || Follows(me.Id, s.UserId)), 20);
					}
				case "/1/statuses/friends_timeline.json":
					{
						User me = Need(caller);
						return Timeline(req, me, _Statuses.Where(s => s.RetweetOf == 0 && (s.UserId == me.Id || Follows(me.Id, s.UserId))), 20);
					}
				case "/1/statuses/replies.json":
				case "/1/statuses/mentions.json":
					{
						User me = Need(caller);
						return Timeline(req, me, _Statuses.Where(s => s.UserId != me.Id && s.RetweetOf == 0 && Mentions(s, me) && CanSee(me, s)), 20);
					}
				case "/1/statuses/retweets_of_me.json":
					{
						User me = Need(caller);
						return Timeline(req, me, _Statuses.Where(s => s.UserId == me.Id && s.RetweetOf == 0 && _Statuses.Any(x => x.RetweetOf == s.Id)), 20);
					}
				case "/1/direct_messages.json":
					{
						User me = Need(caller);
						return JsonResponse(200, Page(req, _DirectMessages.Where(d => d.RecipientId == me.Id), d => d.Id, 20).Select(d => DmJson(d, me)).ToList());
					}
				case "/1/direct_messages/sent.json":
					{
						User me = Need(caller);
						return JsonResponse(200, Page(req, _DirectMessages.Where(d => d.SenderId == me.Id), d => d.Id, 20).Select(d => DmJson(d, me)).ToList());
					}
				case "/1/friends/ids.json":
				case "/1/followers/ids.json":
					{
						User me = Need(caller);
						User u = FindUser(req["id"] ?? req["user_id"] ?? req["screen_name"]) ?? me;
						if (!CanSeeUser(me, u)) throw new ApiError(401, "Not authorized");
						bool friends = seg[2] == "friends";
						var ids = Enumerable.Reverse(_Follows).Where(f => (friends ? f.Key : f.Value) == u.Id).Select(f => friends ? f.Value : f.Key).ToList();
						return Cursored(req, "ids", ids.Cast<object>().ToList());
					}
				case "/1/account/rate_limit_status.json":
					{
						string key = caller != null ? "user:" + caller.Id : "ip:" + req.Remote.Address;
						int limit = caller != null ? _HourlyLimit : _UnauthHourlyLimit;
						int hits;
						_Hits.TryGetValue(key, out hits);
						return JsonResponse(200, new J
						{
							{ "remaining_hits", Math.Max(0, limit - hits) }, { "reset_time_in_seconds", Unix(_ResetAt) },
							{ "hourly_limit", limit }, { "reset_time", TwitterDate(_ResetAt) },
						});
					}
				case "/1/account/verify_credentials.json":
					return JsonResponse(200, UserJson(Need(caller), caller, true));
				case "/1/help/test.json":
					return JsonResponse(200, "ok");
				// Posting the same text twice in a row is accepted here, whereas Twitter refuses a
				// duplicate of the user's latest status with a 403.
				case "/1/statuses/update.json":
					{
						User me = Need(caller);
						NeedPost(post);
						string text = req["status"];
						if (string.IsNullOrEmpty(text)) throw new ApiError(403, "Status is missing.");
						if (text.Length > 140) throw new ApiError(403, "Status is over 140 characters.");
						var st = new Status { Text = text, UserId = me.Id, Source = "<a href=\"http://stand-in.invalid/app\" rel=\"nofollow\">" + Escape(req["source"] ?? "API") + "</a>" };
						long reply;
						if (long.TryParse(req["in_reply_to_status_id"], out reply) && reply > 0)
						{
							Status target = StatusById(reply);
							if (target != null) SetReply(st, target);
						}
						Post(st);
						return JsonResponse(200, StatusJson(st, me));
					}
				case "/1/direct_messages/new.json":
					{
						User me = Need(caller);
						NeedPost(post);
						User to = FindUser(req["user"] ?? req["user_id"] ?? req["screen_name"]);
						if (to == null) throw new ApiError(404, "Recipient not found.");
						string text = req["text"] ?? "";
						if (text.Length == 0 || text.Length > 140) throw new ApiError(403, "There was an error sending your message: text is empty or over 140 characters.");
						if (!Follows(to.Id, me.Id)) throw new ApiError(403, "You cannot send messages to users who are not following you.");
						var dm = SendDm(me, to, text);
						return JsonResponse(200, DmJson(dm, me));
					}
			}

			// Paths with an id: statuses/show|destroy|retweet/{id}, favorites/create/{id}, users/show/{id}, friendships/*/{id}, user_timeline/{id}
			if (seg.Length == 5 && seg[1] == "1" && seg[4].EndsWith(".json"))
			{
				string arg = seg[4].Substring(0, seg[4].Length - 5);
				string what = seg[2] + "/" + seg[3];
				long id;
				long.TryParse(arg, out id);
				switch (what)
				{
					case "statuses/show":
						{
							Status s = StatusById(id);
							if (s == null) throw new ApiError(404, "No status found with that ID.");
							if (!CanSee(caller, s)) throw new ApiError(403, "Sorry, you are not authorized to see this status.");
							return JsonResponse(200, StatusJson(s, caller));
						}
					case "statuses/user_timeline":
						{
							User u = FindUser(arg);
							if (u == null) throw new ApiError(404, "Not found");
							if (!CanSeeUser(caller, u)) throw new ApiError(401, "Not authorized");
							return Timeline(req, caller, _Statuses.Where(s => s.UserId == u.Id), 20);
						}
					case "users/show":
						{
							User u = FindUser(arg);
							if (u == null) throw new ApiError(404, "Not found");
							return JsonResponse(200, UserJson(u, caller, true));
						}
					case "statuses/destroy":
						{
							User me = Need(caller);
							NeedPost(post);
							Status s = StatusById(id);
							if (s == null) throw new ApiError(404, "No status found with that ID.");
							if (s.UserId != me.Id) throw new ApiError(403, "You may not delete another user's status.");
							J json = StatusJson(s, me);
							Delete(s);
							return JsonResponse(200, json);
						}
					case "statuses/retweet":
						{
							User me = Need(caller);
							NeedPost(post);
							Status s = StatusById(id);
							if (s == null) throw new ApiError(404, "No status found with that ID.");
							if (s.RetweetOf != 0) s = StatusById(s.RetweetOf);
							if (s.UserId == me.Id || UserOf(s).Protected || _Statuses.Any(x => x.RetweetOf == s.Id && x.UserId == me.Id))
								throw new ApiError(403, "sharing is not permissable for this status (Share validations failed)");
							var rt = new Status { UserId = me.Id, RetweetOf = s.Id, Text = "RT @" + UserOf(s).ScreenName + ": " + s.Text, Source = "web", Lang = s.Lang };
							Post(rt);
							return JsonResponse(200, StatusJson(rt, me));
						}
					case "favorites/create":
						{
							User me = Need(caller);
							NeedPost(post);
							Status s = StatusById(id);
							if (s == null || !CanSee(me, s)) throw new ApiError(404, "No status found with that ID.");
							me.Favorites.Add(s.Id);
							return JsonResponse(200, StatusJson(s, me));
						}
					case "favorites/destroy":
						{
							User me = Need(caller);
							NeedPost(post);
							Status s = StatusById(id);
							if (s == null) throw new ApiError(404, "No status found with that ID.");
							me.Favorites.Remove(s.Id);
							return JsonResponse(200, StatusJson(s, me));
						}
					// Following a protected user takes effect at once here, whereas Twitter
					// records a pending follow request until that user accepts it.
					case "friendships/create":
						{
							User me = Need(caller);
							NeedPost(post);
							User u = FindUser(arg);
							if (u == null) throw new ApiError(404, "Not found");
							if (u.Id == me.Id || Follows(me.Id, u.Id)) throw new ApiError(403, "Could not follow user: " + u.ScreenName + " is already on your list.");
							_Follows.Add(new KeyValuePair<long, long>(me.Id, u.Id));
							return JsonResponse(200, UserJson(u, me, true));
						}
					case "friendships/destroy":
						{
							User me = Need(caller);
							NeedPost(post);
							User u = FindUser(arg);
							if (u == null) throw new ApiError(404, "Not found");
							if (!Follows(me.Id, u.Id)) throw new ApiError(403, "You are not friends with the specified user.");
							_Follows.RemoveAll(f => f.Key == me.Id && f.Value == u.Id);
							return JsonResponse(200, UserJson(u, me, true));
						}
				}
			}

			Match m = RxUserLists.Match(path);
			if (m.Success)
			{
				User me = Need(caller);
				User owner = FindUser(m.Groups[1].Value);
				if (owner == null) throw new ApiError(404, "Not found");
				string sub = m.Groups[2].Success ? m.Groups[2].Value : null;
				if (!m.Groups[3].Success && sub == null)
					return Cursored(req, "lists", _Lists.Where(l => l.OwnerId == owner.Id && (l.Mode == "public" || owner.Id == me.Id)).Select(l => (object)ListJson(l, me)).ToList());
				if (!m.Groups[3].Success && sub == "subscriptions")
					return Cursored(req, "lists", _Lists.Where(l => l.Subscribers.Contains(owner.Id) && l.Mode == "public").Select(l => (object)ListJson(l, me)).ToList());
				if (m.Groups[3].Success)
				{
					long listId;
					long.TryParse(sub, out listId);
					TwList list = _Lists.FirstOrDefault(l => l.OwnerId == owner.Id && (l.Slug == sub || l.Id == listId));
					if (list == null || (list.Mode != "public" && owner.Id != me.Id)) throw new ApiError(404, "Not found");
					return Timeline(req, me, _Statuses.Where(s => list.Members.Contains(s.UserId) && CanSee(me, s)), 20, "per_page");
				}
			}
			throw new ApiError(404, "Not found");
		}

		private static User Need(User caller)
		{
			if (caller == null) throw new ApiError(401, "Could not authenticate you.");
			return caller;
		}

		private static void NeedPost(bool post)
		{
			if (!post) throw new ApiError(400, "This method requires a POST.");
		}

		/// <summary>Newest first, since_id (exclusive), max_id (inclusive), count/per_page (max 200), page.</summary>
		private static List<T> Page<T>(HttpRequest req, IEnumerable<T> items, Func<T, long> id, int defaultCount, string countKey = "count")
		{
			long since, max;
			int count, page;
			long.TryParse(req["since_id"], out since);
			long.TryParse(req["max_id"], out max);
			if (!int.TryParse(req[countKey] ?? req["count"] ?? req["rpp"], out count) || count <= 0) count = defaultCount;
			if (!int.TryParse(req["page"], out page) || page <= 0) page = 1;
			count = Math.Min(count, 200);
			return items.Where(x => id(x) > since && (max <= 0 || id(x) <= max)).OrderByDescending(id).Skip((page - 1) * count).Take(count).ToList();
		}

		private HttpResponse Timeline(HttpRequest req, User caller, IEnumerable<Status> statuses, int defaultCount, string countKey = "count")
		{
			return JsonResponse(200, Page(req, statuses, s => s.Id, defaultCount, countKey).Select(s => StatusJson(s, caller)).ToList());
		}

		/// <summary>Cursor pages: cursor -1 is the first; a positive cursor is where the page starts, a negative one -(start + 1)
		/// (so previous_cursor of the second page is -1 again); next_cursor / previous_cursor 0: no such page.</summary>
		private HttpResponse Cursored(HttpRequest req, string name, List<object> all)
		{
			long cursor;
			if (!long.TryParse(req["cursor"], out cursor)) cursor = -1;
			int start = (int)Math.Min(cursor < 0 ? -cursor - 1 : cursor, all.Count);
			long next = start + _PageSize < all.Count ? start + _PageSize : 0;
			long prev = start == 0 ? 0 : -(Math.Max(0, start - _PageSize) + 1);
			return JsonResponse(200, new J
			{
				{ name, all.Skip(start).Take(_PageSize).ToList() }, { "next_cursor", next }, { "next_cursor_str", next.ToString() },
				{ "previous_cursor", prev }, { "previous_cursor_str", prev.ToString() },
			});
		}
		#endregion

		#region state changes (API and commands)
		private void Post(Status st)
		{
			st.Id = _NextStatusId++;
			st.CreatedAt = DateTime.UtcNow;
			if (st.Lang == null) st.Lang = DetectLang(st.Text);
			_Statuses.Add(st);
			foreach (Subscriber sub in _Subscribers)
				if (Matches(sub, st)) sub.Queue.Add(Json.Write(StatusJson(st, _Users.FirstOrDefault(u => u.Id == sub.CallerId))) + "\r\n");
		}

		private void Delete(Status st)
		{
			foreach (Status rt in _Statuses.Where(x => x.RetweetOf == st.Id).ToList()) Delete(rt);
			foreach (Subscriber sub in _Subscribers)
				if (Matches(sub, st))
					sub.Queue.Add(Json.Write(new J { { "delete", new J { { "status", new J { { "id", st.Id }, { "id_str", st.Id.ToString() }, { "user_id", st.UserId }, { "user_id_str", st.UserId.ToString() } } } } } }) + "\r\n");
			_Statuses.Remove(st);
			foreach (User u in _Users) u.Favorites.Remove(st.Id);
		}

		private DirectMessage SendDm(User from, User to, string text)
		{
			var dm = new DirectMessage { Id = _NextDmId++, SenderId = from.Id, RecipientId = to.Id, Text = text, CreatedAt = DateTime.UtcNow };
			_DirectMessages.Add(dm);
			return dm;
		}

		private bool Matches(Subscriber sub, Status st)
		{
			if (UserOf(st).Protected) return false;
			// Here a sample.json subscriber receives every public status, whereas Twitter's sample
			// stream delivers only a small random fraction.
			if (sub.Sample) return true;
			Status orig = st.RetweetOf != 0 ? StatusById(st.RetweetOf) : null;
			if (sub.Follow.Contains(st.UserId) || sub.Follow.Contains(st.InReplyToUserId) || (orig != null && sub.Follow.Contains(orig.UserId))) return true;
			string text = st.Text.ToLowerInvariant();
			if (sub.Track.Any(words => words.All(w => text.Contains(w)))) return true;
			if (st.Geo != null && sub.Boxes.Any(b => st.Geo[1] >= b[0] && st.Geo[0] >= b[1] && st.Geo[1] <= b[2] && st.Geo[0] <= b[3])) return true;
			return false;
		}
		#endregion

		#region streaming
		private HttpResponse Stream(HttpRequest req)
		{
			Subscriber sub;
			var backlog = new List<string>();
			lock (_Lock)
			{
				User caller;
				// Only an OAuth-signed request opens a stream here, whereas Twitter's v1 streaming
				// API also accepted HTTP Basic authentication.
				try { caller = Need(Caller(req, true)); }
				catch (ApiError e) { return HttpResponse.Text(e.Status, "text/html; charset=utf-8", "<html><body><h1>" + e.Status + " " + HttpResponse.Reason(e.Status) + "</h1>" + e.Message + "</body></html>"); }
				sub = new Subscriber { CallerId = caller.Id };
				if (req.Path == "/1/statuses/sample.json") sub.Sample = true;
				else if (req.Path == "/1/statuses/filter.json")
				{
					foreach (string f in (req["follow"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
					{
						long id;
						if (long.TryParse(f.Trim(), out id)) sub.Follow.Add(id);
					}
					foreach (string t in (req["track"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] words = t.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						if (words.Length > 0) sub.Track.Add(words);
					}
					double[] loc = (req["locations"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(x => double.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
					for (int i = 0; i + 3 < loc.Length; i += 4)
						sub.Boxes.Add(new[] { Math.Min(loc[i], loc[i + 2]), Math.Min(loc[i + 1], loc[i + 3]), Math.Max(loc[i], loc[i + 2]), Math.Max(loc[i + 1], loc[i + 3]) });
					if (sub.Follow.Count == 0 && sub.Track.Count == 0 && sub.Boxes.Count == 0)
						return HttpResponse.Text(406, "text/plain", "Parameter track, follow or locations must be given.");
					int count;
					if (int.TryParse(req["count"], out count) && count > 0)
						backlog.AddRange(_Statuses.Where(s => Matches(sub, s)).Reverse().Take(count).Reverse().Select(s => Json.Write(StatusJson(s, caller)) + "\r\n"));
				}
				else return HttpResponse.Text(404, "text/plain", "Not found");
				_Subscribers.Add(sub);
			}
			var resp = new HttpResponse { ContentType = "application/json" };
			resp.Streamer = output =>
			{
				try
				{
					foreach (string line in backlog) output.Write(line);
					while (!_Stopping.IsCancellationRequested)
					{
						string item;
						if (sub.Queue.TryTake(out item, KeepAliveSeconds * 1000, _Stopping.Token)) output.Write(item);
						else output.Write("\r\n");
					}
				}
				catch (OperationCanceledException) { }
				finally
				{
					lock (_Lock) _Subscribers.Remove(sub);
				}
			};
			return resp;
		}
		#endregion

		#region OAuth
		/// <summary>RFC 3986 percent-encoding as OAuth 1.0a signs.</summary>
		private static string Enc(string s)
		{
			var sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(s ?? ""))
			{
				char c = (char)b;
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~') sb.Append(c);
				else sb.Append('%').Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		/// <summary>The oauth_* parameters: from the Authorization header, else from the query or form body; null when none.</summary>
		private static Dictionary<string, string> OAuthParams(HttpRequest req)
		{
			var p = new Dictionary<string, string>();
			string auth = req.Headers["Authorization"];
			if (auth != null && auth.StartsWith("OAuth ", StringComparison.OrdinalIgnoreCase))
			{
				foreach (Match m in Regex.Matches(auth.Substring(6), @"([A-Za-z0-9_]+)\s*=\s*""([^""]*)"""))
					if (m.Groups[1].Value != "realm") p[m.Groups[1].Value] = Uri.UnescapeDataString(m.Groups[2].Value);
				return p;
			}
			foreach (NameValueCollection c in new[] { req.QueryParams, req.FormParams })
				foreach (string k in c.AllKeys)
					if (k != null && k.StartsWith("oauth_")) p[k] = c[k];
			return p.ContainsKey("oauth_signature") ? p : null;
		}

		/// <summary>
		/// Only the HMAC-SHA1 value is compared here. oauth_timestamp, oauth_nonce and
		/// oauth_signature_method are never checked, whereas Twitter rejects a request whose
		/// timestamp is too far from its own clock.
		/// </summary>
		private bool SignatureValid(HttpRequest req, Dictionary<string, string> oauth, string consumerSecret, string tokenSecret)
		{
			var all = new List<KeyValuePair<string, string>>();
			foreach (NameValueCollection c in new[] { req.QueryParams, req.FormParams })
				foreach (string k in c.AllKeys)
					if (k != null)
						foreach (string v in c.GetValues(k))
							if (k != "oauth_signature") all.Add(new KeyValuePair<string, string>(k, v));
			if (req.Headers["Authorization"] != null)
				all.AddRange(oauth.Where(kv => kv.Key != "oauth_signature"));
			string normalized = string.Join("&", all.Select(kv => Enc(kv.Key) + "=" + Enc(kv.Value)).OrderBy(x => x, StringComparer.Ordinal));
			string baseString = req.Method + "&" + Enc(req.BaseUrl) + "&" + Enc(normalized);
			using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Enc(consumerSecret) + "&" + Enc(tokenSecret))))
			{
				string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
				string got;
				return oauth.TryGetValue("oauth_signature", out got) && got == expected;
			}
		}

		private string ConsumerSecret(Dictionary<string, string> oauth)
		{
			string key, secret;
			if (!oauth.TryGetValue("oauth_consumer_key", out key)) throw new ApiError(401, "Invalid consumer key");
			if (_Consumers.TryGetValue(key, out secret)) return secret;
			// When any_consumer_key is true or missing from the seed, an unknown consumer key is
			// accepted and checked against the first seed consumer's secret. Twitter instead
			// answers 401 for any key it did not issue.
			if (_AnyConsumerKey) return _DefaultConsumerSecret;
			throw new ApiError(401, "Invalid consumer key");
		}

		/// <summary>The user of a request signed with an access token this stand-in issued; null for an unsigned one
		/// (401 when required); a bad signature or unknown token is always 401.</summary>
		private User Caller(HttpRequest req, bool required)
		{
			var oauth = OAuthParams(req);
			if (oauth == null)
			{
				if (required) throw new ApiError(401, "Could not authenticate you.");
				return null;
			}
			string consumerSecret = ConsumerSecret(oauth);
			string tokenKey;
			Token token;
			if (!oauth.TryGetValue("oauth_token", out tokenKey) || !_Tokens.TryGetValue(tokenKey, out token) || !token.Access)
				throw new ApiError(401, "Invalid / expired Token");
			if (!SignatureValid(req, oauth, consumerSecret, token.Secret)) throw new ApiError(401, "Incorrect signature");
			return UserById(token.UserId);
		}

		private HttpResponse Site(HttpRequest req)
		{
			switch (req.Path)
			{
				case "/oauth/request_token":
					{
						var oauth = OAuthParams(req);
						if (oauth == null) return HttpResponse.Text(401, "text/plain", "Failed to validate oauth signature and token");
						string consumerSecret;
						try { consumerSecret = ConsumerSecret(oauth); }
						catch (ApiError) { return HttpResponse.Text(401, "text/plain", "Failed to validate oauth signature and token"); }
						if (!SignatureValid(req, oauth, consumerSecret, "")) return HttpResponse.Text(401, "text/plain", "Failed to validate oauth signature and token");
						var t = new Token { Key = "rt" + NewSecret(_Random), Secret = NewSecret(_Random), ConsumerKey = oauth["oauth_consumer_key"] };
						_Tokens[t.Key] = t;
						return HttpResponse.Text(200, "text/html; charset=utf-8", "oauth_token=" + t.Key + "&oauth_token_secret=" + t.Secret + "&oauth_callback_confirmed=true");
					}
				case "/oauth/authorize":
					{
						Token t;
						string tokenKey = req["oauth_token"] ?? "";
						if (!_Tokens.TryGetValue(tokenKey, out t) || t.Access)
							return HttpResponse.Text(200, "text/html; charset=utf-8", Page("<div class=\"error\">Woah there! This page is no longer valid. The token is invalid or has expired.</div>"));
						if (req.Method != "POST") return HttpResponse.Text(200, "text/html; charset=utf-8", Page(LoginForm(t)));
						string name = req["session[username_or_email]"] ?? "";
						User u = _Users.FirstOrDefault(x => string.Equals(x.ScreenName, name, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrEmpty(x.Email) && string.Equals(x.Email, name, StringComparison.OrdinalIgnoreCase)));
						if (req["cancel"] != null)
							return HttpResponse.Text(200, "text/html; charset=utf-8", Page("<div class=\"happy notice callback\">You didn't allow the application access to your account.</div>"));
						if (u == null || u.Password != req["session[password]"])
							return HttpResponse.Text(200, "text/html; charset=utf-8", Page("<div class=\"oauth-errors\">\n  Invalid user name or password.\n</div>\n" + LoginForm(t)));
						t.UserId = u.Id;
						t.Verifier = _Random.Next(1000000, 9999999).ToString();
						// The PIN page is always shown here and oauth_callback is never used.
						// Twitter instead redirects to the consumer's callback URL with
						// oauth_token and oauth_verifier unless the callback is oob.
						return HttpResponse.Text(200, "text/html; charset=utf-8", Page(
							"<div class=\"message-content\"><h2>You've successfully granted access to the application.</h2>"
							+ "<p>Next, return to the application and enter this PIN to complete the authorization process:</p>"
							+ "<div id=\"oauth_pin\">\n  " + t.Verifier + "\n</div></div>"));
					}
				case "/oauth/access_token":
					{
						var oauth = OAuthParams(req);
						string tokenKey, verifier;
						Token t;
						if (oauth == null || !oauth.TryGetValue("oauth_token", out tokenKey) || !_Tokens.TryGetValue(tokenKey, out t) || t.Access)
							return HttpResponse.Text(401, "text/plain", "Invalid / expired Token");
						string consumerSecret;
						try { consumerSecret = ConsumerSecret(oauth); }
						catch (ApiError) { return HttpResponse.Text(401, "text/plain", "Failed to validate oauth signature and token"); }
						if (!SignatureValid(req, oauth, consumerSecret, t.Secret)) return HttpResponse.Text(401, "text/plain", "Failed to validate oauth signature and token");
						if (!oauth.TryGetValue("oauth_verifier", out verifier)) verifier = req["oauth_verifier"];
						if (t.UserId == 0 || t.Verifier == null || verifier != t.Verifier) return HttpResponse.Text(401, "text/plain", "Invalid oauth_verifier parameter");
						_Tokens.Remove(t.Key);
						User u = UserById(t.UserId);
						var access = new Token { Key = u.Id + "-" + NewSecret(_Random), Secret = NewSecret(_Random), Access = true, UserId = u.Id, ConsumerKey = t.ConsumerKey };
						_Tokens[access.Key] = access;
						return HttpResponse.Text(200, "text/html; charset=utf-8", "oauth_token=" + access.Key + "&oauth_token_secret=" + access.Secret + "&user_id=" + u.Id + "&screen_name=" + u.ScreenName);
					}
			}
			return HttpResponse.Text(404, "text/html; charset=utf-8", Page("<h1>Sorry, that page doesn't exist!</h1>"));
		}

		private static string Page(string body)
		{
			return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Twitter / Authorize an application</title></head><body>\n" + body + "\n</body></html>";
		}

		private string LoginForm(Token t)
		{
			return "<form action=\"https://twitter.com/oauth/authorize\" id=\"login_form\" method=\"post\">\n"
				+ "<input name=\"authenticity_token\" type=\"hidden\" value=\"" + NewSecret(_Random) + "\" />\n"
				+ "<input id=\"oauth_token\" name=\"oauth_token\" type=\"hidden\" value=\"" + t.Key + "\" />\n"
				+ "<label for=\"username_or_email\">Username or email</label><input id=\"username_or_email\" name=\"session[username_or_email]\" type=\"text\" />\n"
				+ "<label for=\"session[password]\">Password</label><input id=\"password\" name=\"session[password]\" type=\"password\" />\n"
				+ "<input class=\"submit button selected\" id=\"allow\" type=\"submit\" value=\"Allow\" />\n"
				+ "<input class=\"submit button\" id=\"deny\" name=\"cancel\" type=\"submit\" value=\"Deny\" />\n"
				+ "</form>";
		}
		#endregion

		#region search, short links, images
		private HttpResponse Search(HttpRequest req)
		{
			if (req.Path != "/search.json") return HttpResponse.Text(404, "text/plain", "Not found");
			string q = req["q"] ?? "";
			// "OR" is dropped and every remaining term must match, so "a OR b" behaves as "a b"
			// here. Any operator other than from: and to: (such as -word) is matched as plain
			// text. Twitter search treats OR as alternatives and honours its other operators.
			var terms = Regex.Matches(q, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
				.Where(t => t.Length > 0 && t != "OR").Select(t => t.ToLowerInvariant()).ToList();
			string lang = req["lang"];
			IEnumerable<Status> found = _Statuses.Where(s => !UserOf(s).Protected && (string.IsNullOrEmpty(lang) || s.Lang == lang) && terms.All(t =>
				t.StartsWith("from:") ? UserOf(s).ScreenName.ToLowerInvariant() == t.Substring(5)
				: t.StartsWith("to:") ? (s.InReplyToScreenName ?? "").ToLowerInvariant() == t.Substring(3)
				: s.Text.ToLowerInvariant().Contains(t)));
			int rpp;
			if (!int.TryParse(req["rpp"], out rpp) || rpp <= 0) rpp = 15;
			int page;
			if (!int.TryParse(req["page"], out page) || page <= 0) page = 1;
			long since;
			long.TryParse(req["since_id"], out since);
			var results = found.Where(s => s.Id > since).OrderByDescending(s => s.Id).Skip((page - 1) * Math.Min(rpp, 100)).Take(Math.Min(rpp, 100)).ToList();
			long maxId = results.Count > 0 ? results[0].Id : since;
			// completed_in is always 0.012 here rather than the time the search actually took.
			return JsonResponse(200, new J
			{
				{ "results", results.Select(SearchJson).ToList() }, { "max_id", maxId }, { "since_id", since },
				{ "refresh_url", "?since_id=" + maxId + "&q=" + Enc(q) }, { "results_per_page", Math.Min(rpp, 100) }, { "page", page },
				{ "completed_in", 0.012 }, { "since_id_str", since.ToString() }, { "max_id_str", maxId.ToString() }, { "query", Enc(q) },
			});
		}

		private HttpResponse Shorten(HttpRequest req, string domain)
		{
			if (req.Path != "/v3/shorten") return HttpResponse.Text(404, "text/plain", "Not found");
			string longUrl = req["longUrl"] ?? req["uri"];
			// login and apiKey are only checked for presence here, whereas bit.ly also rejects a
			// login or API key it does not know.
			string error = string.IsNullOrEmpty(req["login"]) ? "MISSING_ARG_LOGIN" : string.IsNullOrEmpty(req["apiKey"]) ? "MISSING_ARG_APIKEY"
				: string.IsNullOrEmpty(longUrl) ? "MISSING_ARG_URI" : !Uri.IsWellFormedUriString(longUrl, UriKind.Absolute) ? "INVALID_URI" : null;
			bool txt = req["format"] == "txt";
			if (error != null)
				return txt ? HttpResponse.Text(500, "text/plain", error) : JsonResponse(200, new J { { "status_code", 500 }, { "status_txt", error }, { "data", new object[0] } });
			string code;
			bool isNew = !_ShortUrls.TryGetValue(longUrl, out code);
			if (isNew)
			{
				code = "";
				for (long n = _ShortCodes.Count + 1000001; n > 0; n /= 36) code = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(n % 36)] + code;
				_ShortUrls[longUrl] = code;
				_ShortCodes[code] = longUrl;
			}
			string shortUrl = "http://" + domain + "/" + code;
			if (txt) return HttpResponse.Text(200, "text/plain; charset=utf-8", shortUrl + "\n");
			return JsonResponse(200, new J
			{
				{ "status_code", 200 }, { "status_txt", "OK" },
				{ "data", new J { { "long_url", longUrl }, { "url", shortUrl }, { "hash", code }, { "global_hash", code }, { "new_hash", isNew ? 1 : 0 } } },
			});
		}

		private HttpResponse ShortLink(HttpRequest req)
		{
			string longUrl;
			if (!_ShortCodes.TryGetValue(req.Path.TrimStart('/'), out longUrl))
				return HttpResponse.Text(404, "text/html; charset=utf-8", "<html><body>Uh oh, bit.ly couldn't find a link for that URL.</body></html>");
			return HttpResponse.Redirect(301, longUrl);
		}

		private byte[] BlankPng()
		{
			if (_BlankPng == null)
			{
				using (var bmp = new Bitmap(48, 48))
				using (var g = Graphics.FromImage(bmp))
				using (var ms = new MemoryStream())
				{
					g.Clear(Color.White);
					bmp.Save(ms, ImageFormat.Png);
					_BlankPng = ms.ToArray();
				}
			}
			return _BlankPng;
		}
		#endregion

		#region commands
		/// <summary>One command a person types while the stand-in runs: seed users post, reply, DM, retweet, delete, follow.</summary>
		public string Command(string line)
		{
			string[] a = (line ?? "").Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
			if (a.Length == 0) return "";
			lock (_Lock)
			{
				try
				{
					switch (a[0])
					{
						case "post":
							{
								if (a.Length < 3) break;
								var st = new Status { UserId = Who(a[1]).Id, Text = string.Join(" ", a.Skip(2)) };
								Post(st);
								return "posted " + st.Id;
							}
						case "postgeo":
							{
								if (a.Length < 4) break;
								var st = new Status { UserId = Who(a[1]).Id, Text = a[3], Geo = a[2].Split(',').Select(double.Parse).ToArray() };
								Post(st);
								return "posted " + st.Id;
							}
						case "reply":
							{
								if (a.Length < 4) break;
								Status target = StatusById(long.Parse(a[2]));
								if (target == null) return "no such status";
								var st = new Status { UserId = Who(a[1]).Id, Text = a[3] };
								SetReply(st, target);
								Post(st);
								return "posted " + st.Id + " in reply to " + target.Id;
							}
						case "retweet":
							{
								if (a.Length < 3) break;
								Status target = StatusById(long.Parse(a[2]));
								if (target == null) return "no such status";
								var st = new Status { UserId = Who(a[1]).Id, RetweetOf = target.Id, Text = "RT @" + UserOf(target).ScreenName + ": " + target.Text, Lang = target.Lang };
								Post(st);
								return "posted " + st.Id + " (retweet of " + target.Id + ")";
							}
						case "dm":
							{
								if (a.Length < 4) break;
								var dm = SendDm(Who(a[1]), Who(a[2]), a[3]);
								return "sent DM " + dm.Id;
							}
						case "delete":
							{
								if (a.Length < 2) break;
								Status target = StatusById(long.Parse(a[1]));
								if (target == null) return "no such status";
								Delete(target);
								return "deleted " + target.Id;
							}
						case "follow":
						case "unfollow":
							{
								if (a.Length < 3) break;
								User from = Who(a[1]), to = Who(a[2]);
								_Follows.RemoveAll(f => f.Key == from.Id && f.Value == to.Id);
								if (a[0] == "follow") _Follows.Add(new KeyValuePair<long, long>(from.Id, to.Id));
								return from.ScreenName + (a[0] == "follow" ? " follows " : " no longer follows ") + to.ScreenName;
							}
						case "overload":
							if (a.Length < 2) break;
							_Overload = a[1] == "off" ? null : new Regex(a[1]);
							return a[1] == "off" ? "answering every request again" : "answering 503 to URLs matching " + a[1];
						case "users":
							return string.Join("\n", _Users.Select(u => u.Id + " @" + u.ScreenName + (u.Protected ? " (protected)" : "")));
						case "recent":
							return string.Join("\n", _Statuses.Skip(Math.Max(0, _Statuses.Count - 10)).Select(s => s.Id + " @" + UserOf(s).ScreenName + ": " + s.Text));
					}
				}
				catch (Exception e) when (e is FormatException || e is ArgumentException) { return "error: " + e.Message; }
			}
			return "commands: post USER TEXT | postgeo USER LAT,LON TEXT | reply USER STATUS_ID TEXT | retweet USER STATUS_ID | dm FROM TO TEXT | delete STATUS_ID"
				+ " | follow USER TARGET | unfollow USER TARGET | overload URL_REGEX|off | users | recent | quit";
		}

		private User Who(string name)
		{
			User u = FindUser(name.TrimStart('@'));
			if (u == null) throw new ArgumentException("no such user: " + name);
			return u;
		}

		public static int Main(string[] args)
		{
			int port = 8080;
			string seed = null, certs = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), "certs");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--seed": seed = args[i + 1]; break;
					case "--certs": certs = args[i + 1]; break;
				}
			}
			var server = new Server(seed, certs);
			server.Proxy.Log = s => Console.WriteLine(s);
			server.Start(port);
			server.Proxy.Certs.Get("twitter.com");
			Console.WriteLine("Twitter stand-in: proxy on 127.0.0.1:{0} (http_proxy=http://127.0.0.1:{0}), CA {1}", server.Port, server.Proxy.Certs.CaCertPath);
			Console.WriteLine(server.Command("help"));
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim() == "quit") break;
				Console.WriteLine(server.Command(line));
			}
			if (line == null) Thread.Sleep(Timeout.Infinite);
			server.Stop();
			return 0;
		}
		#endregion
	}
}
