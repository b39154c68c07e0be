// Stand-in for the niconico web API (not the real service): the login page, live.nicovideo.jp getplayerstatus (XML),
// jk.nicovideo.jp getchannels (XML) and getflv (form-encoded), answered from its own data file (nico-data.json:
// accounts, live broadcasts, jikkyo channels), reached through http_proxy (stubs/ProxyCore).
//
// Sign-in (agreed with WebNicoBase.Login): POST `mail` (or `mail_tel`) and `password`, form-encoded, to
//   https://secure.nicovideo.jp/secure/login?site=niconico
// Accepted: 302 to http://www.nicovideo.jp/ with Set-Cookie `user_session=user_session_<user_id>_<hex>; Domain=.nicovideo.jp; Path=/`.
// Refused: 302 to https://secure.nicovideo.jp/secure/login_form?message=cant_login, no cookie.
// The API answers refuse without a valid user_session cookie: getplayerstatus status="fail" <code>notlogin</code>,
// getflv `error=notlogin`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using StandIn;
using HttpRequest = StandIn.HttpRequest;
using HttpResponse = StandIn.HttpResponse;

namespace NicoServer
{
	public class Server : IDisposable
	{
		private readonly object _Lock = new object();
		private readonly List<Dictionary<string, object>> _Accounts = new List<Dictionary<string, object>>();
		private readonly List<Dictionary<string, object>> _Lives = new List<Dictionary<string, object>>();
		private readonly List<Dictionary<string, object>> _Channels = new List<Dictionary<string, object>>();
		private readonly Dictionary<string, Dictionary<string, object>> _Sessions = new Dictionary<string, Dictionary<string, object>>();
		private readonly Random _Random = new Random();
		private readonly ProxyServer _Proxy;

		public int Port { get { return _Proxy.Port; } }
		public ProxyServer Proxy { get { return _Proxy; } }

		/// <param name="dataPath">The data file; null: nico-data.json beside this assembly.</param>
		/// <param name="certDir">Where the stand-in CA and host certificates live; null: a new temporary folder.</param>
		public Server(string dataPath, string certDir)
		{
			if (dataPath == null)
				dataPath = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), "nico-data.json");
			var data = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(dataPath, Encoding.UTF8));
			long now = UnixNow();
			foreach (Dictionary<string, object> a in (object[])data["accounts"]) _Accounts.Add(a);
			foreach (Dictionary<string, object> l in (object[])data["lives"])
			{
				// The times are fixed once at load, relative to the clock then. For example,
				// started_minutes_ago 5 gives start_time now−300, and open_time and base_time
				// now−360. niconico reports a broadcast's own schedule, which does not move when
				// its server restarts.
				long start = now - Num(l, "started_minutes_ago") * 60;
				l["start_time"] = start;
				l["open_time"] = start - 60;
				l["base_time"] = start - 60;
				_Lives.Add(l);
			}
			foreach (Dictionary<string, object> c in (object[])data["channels"]) _Channels.Add(c);
			_Proxy = new ProxyServer(Handle, certDir);
		}

		public void Start(int port) { _Proxy.Start(port); }
		public void Stop() { _Proxy.Stop(); }
		public void Dispose() { Stop(); }

		private static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
		private static long Num(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v) : 0; }
		private static string Str(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }
		private static string X(object v) { return SecurityElement.Escape(Convert.ToString(v)); }

		private HttpResponse Handle(HttpRequest req)
		{
			lock (_Lock)
			{
				switch (req.Host.ToLowerInvariant())
				{
					case "secure.nicovideo.jp": return Secure(req);
					case "www.nicovideo.jp": return Top(req);
					case "live.nicovideo.jp": return Live(req);
					case "jk.nicovideo.jp": return Jk(req);
				}
				return HttpResponse.Text(502, "text/plain", "the niconico stand-in does not serve " + req.Host);
			}
		}

		/// <summary>The signed-in account of the request's user_session cookie, or null.</summary>
		private Dictionary<string, object> Account(HttpRequest req)
		{
			string session;
			Dictionary<string, object> account;
			if (req.Cookies.TryGetValue("user_session", out session) && _Sessions.TryGetValue(session, out account)) return account;
			return null;
		}

		private const string LoginForm =
			"<html><head><title>ログイン - niconico</title></head><body>{0}<form id=\"login_form\" method=\"post\" action=\"https://secure.nicovideo.jp/secure/login?site=niconico\">"
			+ "<input type=\"text\" name=\"mail_tel\" /><input type=\"password\" name=\"password\" /><input type=\"submit\" value=\"ログイン\" /></form></body></html>";

		private HttpResponse Secure(HttpRequest req)
		{
			if (req.Path == "/secure/login" && req.Method == "POST")
			{
				string mail = req.FormParams["mail"] ?? req.FormParams["mail_tel"];
				string password = req.FormParams["password"];
				var account = _Accounts.FirstOrDefault(a => Str(a, "mail") == mail && Str(a, "password") == password);
				if (account == null)
					return HttpResponse.Redirect(302, "https://secure.nicovideo.jp/secure/login_form?message=cant_login");
				byte[] rnd = new byte[16];
				_Random.NextBytes(rnd);
				string session = "user_session_" + Str(account, "user_id") + "_" + BitConverter.ToString(rnd).Replace("-", "").ToLowerInvariant();
				_Sessions[session] = account;
				return HttpResponse.Redirect(302, "http://www.nicovideo.jp/")
					.Header("Set-Cookie", "user_session=" + session + "; expires=" + DateTime.UtcNow.AddDays(30).ToString("R") + "; path=/; domain=.nicovideo.jp");
			}
			if (req.Path == "/secure/login_form" || req.Path == "/secure/login")
			{
				string msg = req.QueryParams["message"] == "cant_login" ? "<div class=\"notice error\">メールアドレスまたはパスワードが間違っています</div>" : "";
				return HttpResponse.Text(200, "text/html; charset=utf-8", string.Format(LoginForm, msg));
			}
			return HttpResponse.Text(404, "text/html; charset=utf-8", "<html><body>404</body></html>");
		}

		private HttpResponse Top(HttpRequest req)
		{
			var account = Account(req);
			string who = account == null ? "<a href=\"https://secure.nicovideo.jp/secure/login_form\">ログイン</a>"
				: "<span id=\"siteHeaderUserNickNameContainer\">" + X(account["nickname"]) + "</span>";
			return HttpResponse.Text(200, "text/html; charset=utf-8", "<html><head><title>niconico</title></head><body>" + who + "</body></html>");
		}

		private HttpResponse Live(HttpRequest req)
		{
			if (req.Path != "/api/getplayerstatus") return HttpResponse.Text(404, "text/html; charset=utf-8", "<html><body>404</body></html>");
			long now = UnixNow();
			var account = Account(req);
			string v = req.QueryParams["v"] ?? "";
			var live = _Lives.FirstOrDefault(l => Str(l, "id") == v);
			string fail = account == null ? "notlogin" : live == null ? "notfound" : null;
			var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
			if (fail != null)
			{
				sb.Append("<getplayerstatus status=\"fail\" time=\"").Append(now).Append("\"><error><code>").Append(fail).Append("</code></error></getplayerstatus>");
				return HttpResponse.Text(200, "text/xml; charset=utf-8", sb.ToString());
			}
			int seat = 100 + _Accounts.IndexOf(account);
			sb.Append("<getplayerstatus status=\"ok\" time=\"").Append(now).Append("\">");
			sb.Append("<stream><id>").Append(X(live["id"])).Append("</id>");
			sb.Append("<watch_count>").Append(Num(live, "watch_count")).Append("</watch_count>");
			sb.Append("<title>").Append(X(live["title"])).Append("</title>");
			sb.Append("<description>").Append(X(live["description"])).Append("</description>");
			sb.Append("<comment_count>").Append(Num(live, "comment_count")).Append("</comment_count>");
			sb.Append("<danjo_comment_mode>0</danjo_comment_mode>");
			sb.Append("<provider_type>community</provider_type>");
			sb.Append("<default_community>").Append(X(live["default_community"])).Append("</default_community>");
			sb.Append("<archive>0</archive><is_dj_stream>0</is_dj_stream><twitter_tag></twitter_tag>");
			sb.Append("<is_owner>").Append(Str(account, "user_id") == Str(live, "owner_id") ? "1" : "0").Append("</is_owner>");
			sb.Append("<owner_id>").Append(Num(live, "owner_id")).Append("</owner_id>");
			sb.Append("<base_time>").Append(Num(live, "base_time")).Append("</base_time>");
			sb.Append("<open_time>").Append(Num(live, "open_time")).Append("</open_time>");
			sb.Append("<start_time>").Append(Num(live, "start_time")).Append("</start_time>");
			sb.Append("</stream>");
			sb.Append("<user><room_label>").Append(X(live["room_label"])).Append("</room_label>");
			sb.Append("<room_seetno>").Append(seat).Append("</room_seetno>");
			// Age, sex and prefecture are always 0 in this stub. niconico fills them from the
			// signed-in account's profile.
			sb.Append("<userage>0</userage><usersex>0</usersex><userprefecture>0</userprefecture>");
			sb.Append("<nickname>").Append(X(account["nickname"])).Append("</nickname>");
			sb.Append("<is_premium>").Append(Num(account, "is_premium")).Append("</is_premium>");
			sb.Append("<user_id>").Append(X(account["user_id"])).Append("</user_id>");
			sb.Append("<is_join>0</is_join></user>");
			// The RTMP URL points at a host under the reserved .invalid domain, so no stream can
			// be reached. niconico gives a real stream server here. The ticket is only the user id
			// and the broadcast id joined by a colon.
			sb.Append("<rtmp is_fms=\"1\"><url>rtmp://stand-in.invalid/live</url><ticket>").Append(X(account["user_id"])).Append(":").Append(X(live["id"])).Append("</ticket></rtmp>");
			sb.Append("<ms><addr>").Append(X(live["ms_addr"])).Append("</addr>");
			sb.Append("<port>").Append(Num(live, "ms_port")).Append("</port>");
			sb.Append("<thread>").Append(Num(live, "ms_thread")).Append("</thread></ms>");
			sb.Append("</getplayerstatus>");
			return HttpResponse.Text(200, "text/xml; charset=utf-8", sb.ToString());
		}

		private HttpResponse Jk(HttpRequest req)
		{
			var account = Account(req);
			if (req.Path == "/api/v2_app/getchannels")
			{
				var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<channels status=\"ok\">");
				foreach (var c in _Channels)
				{
					string kind = Str(c, "kind");
					sb.Append('<').Append(kind).Append('>');
					sb.Append("<id>").Append(Num(c, "id")).Append("</id>");
					sb.Append("<no>").Append(Num(c, "no")).Append("</no>");
					sb.Append("<name>").Append(X(c["name"])).Append("</name>");
					sb.Append("<video>").Append(X(c["video"])).Append("</video>");
					foreach (Dictionary<string, object> t in (object[])c["threads"])
					{
						sb.Append("<thread><id>").Append(Num(t, "id")).Append("</id>");
						string lastRes = Str(t, "last_res");
						sb.Append("<last_res>").Append(X(lastRes)).Append("</last_res>");
						sb.Append("<force>").Append(Num(t, "force")).Append("</force></thread>");
					}
					sb.Append("</").Append(kind).Append('>');
				}
				sb.Append("</channels>");
				return HttpResponse.Text(200, "text/xml; charset=utf-8", sb.ToString());
			}
			if (req.Path == "/api/getflv")
			{
				string v = req.QueryParams["v"] ?? "";
				var c = _Channels.FirstOrDefault(ch => Str(ch, "video") == v);
				string body;
				if (account == null) body = "error=notlogin";
				else if (c == null) body = "error=invalid_v1";
				else if (c.ContainsKey("closed") && Convert.ToBoolean(c["closed"])) body = "closed=1&done=true";
				else
				{
					long now = UnixNow();
					var thread = (Dictionary<string, object>)((object[])c["threads"])[0];
					var pairs = new List<string>
					{
						"done=true",
						"thread_id=" + Num(thread, "id"),
						"ms=" + HttpUtility.UrlEncode(Str(c, "ms")),
						"ms_port=" + Num(c, "ms_port"),
						"http_port=80",
						"channel_no=" + Num(c, "no"),
						"channel_name=" + HttpUtility.UrlEncode(Str(c, "name")),
						"genre=" + HttpUtility.UrlEncode(Str(c, "kind")),
						"twitter_enabled=0",
						"vip_follower_disabled=0",
						"twitter_vip_mode_count=0",
						"twitter_hashtag=" + HttpUtility.UrlEncode("#" + Str(c, "video")),
						"twitter_api_url=" + HttpUtility.UrlEncode("http://jk.nicovideo.jp/api/v2/"),
						"base_time=" + (now - 3600),
						"open_time=" + (now - 3600),
						"start_time=" + (now - 3600),
						"end_time=" + (now + 3600),
						"user_id=" + HttpUtility.UrlEncode(Str(account, "user_id")),
						"is_premium=" + Num(account, "is_premium"),
						"nickname=" + HttpUtility.UrlEncode(Str(account, "nickname")),
					};
					body = string.Join("&", pairs);
				}
				return HttpResponse.Text(200, "text/plain; charset=utf-8", body);
			}
			return HttpResponse.Text(404, "text/html; charset=utf-8", "<html><body>404</body></html>");
		}

		/// <summary>One command a person types while the stand-in runs (see Main).</summary>
		public string Command(string line)
		{
			string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (a.Length == 0) return "";
			lock (_Lock)
			{
				switch (a[0])
				{
					case "close":
					case "open":
						{
							var c = a.Length > 1 ? _Channels.FirstOrDefault(ch => Str(ch, "video") == a[1]) : null;
							if (c == null) return "no such channel";
							c["closed"] = a[0] == "close";
							return a[1] + (a[0] == "close" ? " closed" : " open");
						}
					case "watch":
					case "comments":
						{
							var l = a.Length > 2 ? _Lives.FirstOrDefault(x => Str(x, "id") == a[1]) : null;
							long n;
							if (l == null || !long.TryParse(a[2], out n)) return "usage: " + a[0] + " lv... N";
							l[a[0] == "watch" ? "watch_count" : "comment_count"] = n;
							return a[1] + " " + a[0] + " = " + n;
						}
					case "force":
						{
							var c = a.Length > 2 ? _Channels.FirstOrDefault(ch => Str(ch, "video") == a[1]) : null;
							long n;
							if (c == null || !long.TryParse(a[2], out n)) return "usage: force jk... N";
							((Dictionary<string, object>)((object[])c["threads"])[0])["force"] = n;
							return a[1] + " force = " + n;
						}
					case "sessions":
						return string.Join("\n", _Sessions.Select(s => s.Key + " " + Str(s.Value, "mail")));
				}
			}
			return "commands: close jkN | open jkN | force jkN N | watch lvN N | comments lvN N | sessions | quit";
		}

		public static int Main(string[] args)
		{
			int port = 8081;
			string data = null, certs = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), "certs");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
					case "--certs": certs = args[i + 1]; break;
				}
			}
			var server = new Server(data, certs);
			server.Proxy.Log = s => Console.WriteLine(s);
			server.Start(port);
			server.Proxy.Certs.Get("secure.nicovideo.jp");
			Console.WriteLine("niconico stand-in: proxy on 127.0.0.1:{0} (http_proxy=http://127.0.0.1:{0}), CA {1}", server.Port, server.Proxy.Certs.CaCertPath);
			Console.WriteLine(server.Command("help"));
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim() == "quit") break;
				Console.WriteLine(server.Command(line));
			}
			if (line == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
			server.Stop();
			return 0;
		}
	}
}
