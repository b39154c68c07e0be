/*
 * Implements an OAuth 1.0a client that obtains tokens through the out-of-band PIN flow and signs
 * later requests with HMAC-SHA1 in an Authorization header. The order is GetRequestToken, then the
 * user opens AuthorizeUrl to get a PIN, then GetAccessToken, which stores the access token that
 * the public CreateRequest and ReceiveString use. Every request, signed or not, goes through
 * SetupRequest for its timeouts and through Receive for reading. Receive also records the last
 * response's headers and the clock offset taken from its Date header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MISAZO.Utility
{
	/// <summary>
	/// OAuth 1.0a(RFC 5849)のクライアント。リクエストトークン→認証ページ(PIN)→アクセストークンの順で認証し、
	/// 以後の通信にAuthorizationヘッダで署名する
	/// </summary>
	public class OAuth
	{
		private const string OAUTH_VERSION = "1.0";
		private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// The access token and secret come from the constructor or from GetAccessToken; Authorized
		/// needs both to be non-empty.
		/// </summary>
		private string _ConsumerKey;
		private string _ConsumerSecret;
		private string _AccessToken;
		private string _AccessTokenSecret;
		private string _RequestTokenUrl;
		private string _AccessTokenUrl;
		private string _AuthorizeUrl;
		private OAuthSignatureType _SignatureType;

		/// <summary>
		/// Set by GetRequestToken and used both to sign GetAccessToken and to build AuthorizeUrl.
		/// </summary>
		private string _RequestToken;
		private string _RequestTokenSecret;

		private string _UserAgent;
		private int _RequestTimeout = 20000;
		private int _ReadTimeout = 30000;
		private int _WriteTimeout = 30000;
		private WebHeaderCollection _ReceiveHeaders = new WebHeaderCollection();
		private TimeSpan _Delay = TimeSpan.Zero;

		/// <summary>署名付き通信の開始</summary>
		public event OAuthReceiveEventHandler ReceiveStarted;
		/// <summary>署名なし通信の開始</summary>
		public event OAuthReceiveEventHandler ReceiveNormalStarted;
		/// <summary>署名付き通信の受信完了(ReceiveHeadersは更新済み)</summary>
		public event OAuthReceiveEventHandler ReceiveFinished;
		/// <summary>署名なし通信の受信完了(ReceiveHeadersは更新済み)</summary>
		public event OAuthReceiveEventHandler ReceiveNormalFinished;

		/// <summary>
		/// OAuthクラスを初期化する
		/// </summary>
		/// <param name="consumerKey">コンシューマキー</param>
		/// <param name="consumerSecret">コンシューマシークレット</param>
		/// <param name="accessToken">アクセストークン(未認証なら空)</param>
		/// <param name="accessTokenSecret">アクセストークンシークレット(未認証なら空)</param>
		/// <param name="requestTokenUrl">リクエストトークン取得URL</param>
		/// <param name="accessTokenUrl">アクセストークン取得URL</param>
		/// <param name="authorizeUrl">認証ページURL</param>
		/// <param name="signatureType">署名方式</param>
		public OAuth(string consumerKey, string consumerSecret, string accessToken, string accessTokenSecret,
			string requestTokenUrl, string accessTokenUrl, string authorizeUrl, OAuthSignatureType signatureType)
		{
			_ConsumerKey = consumerKey;
			_ConsumerSecret = consumerSecret;
			_AccessToken = accessToken;
			_AccessTokenSecret = accessTokenSecret;
			_RequestTokenUrl = requestTokenUrl;
			_AccessTokenUrl = accessTokenUrl;
			_AuthorizeUrl = authorizeUrl;
			_SignatureType = signatureType;
		}

		#region -- プロパティ --

		/// <summary>
		/// アクセストークンを持っているか
		/// </summary>
		public bool Authorized
		{
			get { return !string.IsNullOrEmpty(_AccessToken) && !string.IsNullOrEmpty(_AccessTokenSecret); }
		}

		/// <summary>
		/// 認証ページのURL(GetRequestTokenの後はリクエストトークン付き)
		/// </summary>
		public string AuthorizeUrl
		{
			get
			{
				if (_RequestToken == null) return _AuthorizeUrl;
				// The token is percent-encoded, so a token 'a b' yields '?oauth_token=a%20b'.
				return _AuthorizeUrl + "?oauth_token=" + UrlEncode(_RequestToken);
			}
		}

		public string UserAgent
		{
			get { return _UserAgent; }
			set { _UserAgent = value; }
		}

		/// <summary>
		/// 応答を受け取るまでのタイムアウト(ミリ秒)
		/// </summary>
		public int RequestTimeout
		{
			get { return _RequestTimeout; }
			set { _RequestTimeout = value; }
		}

		/// <summary>
		/// 応答本文の読み込みタイムアウト(ミリ秒)
		/// </summary>
		public int ReadTimeout
		{
			get { return _ReadTimeout; }
			set { _ReadTimeout = value; }
		}

		/// <summary>
		/// POST本文の書き込みタイムアウト(ミリ秒)
		/// </summary>
		public int WriteTimeout
		{
			get { return _WriteTimeout; }
			set { _WriteTimeout = value; }
		}

		/// <summary>
		/// 最後に受け取った応答のヘッダ(X-RateLimit-*など)
		/// </summary>
		public WebHeaderCollection ReceiveHeaders
		{
			get { return _ReceiveHeaders; }
		}

		/// <summary>
		/// 最後に受け取った応答のDateヘッダから求めた、手元の時計とサーバの時計の差(手元 - サーバ)。
		/// サーバ時刻で決まる時刻Tまでの残りは T - DateTime.Now + Delay
		/// </summary>
		public TimeSpan Delay
		{
			// Example: if the local UTC clock reads 12:00:05 when the server's Date says 12:00:00,
			// Delay is +5 seconds.
			get { return _Delay; }
		}

		#endregion
		#region -- 認証 --

		/// <summary>
		/// リクエストトークンを取得する(PIN方式: oauth_callback=oob)。以後AuthorizeUrlはこのトークン付きになる
		/// </summary>
		public void GetRequestToken(out string token, out string tokenSecret, out OAuthParamCollection responseParams)
		{
			Dictionary<string, string> extra = new Dictionary<string, string>();
			extra.Add("oauth_callback", "oob");
			// There is no token yet, so oauth_token is left out and the signing key ends with an
			// empty token secret.
			responseParams = ReceiveTokens(_RequestTokenUrl, null, null, extra);
			// Response values arrive form-encoded and are unescaped before being returned and
			// stored.
			token = Uri.UnescapeDataString(responseParams["oauth_token"]);
			tokenSecret = Uri.UnescapeDataString(responseParams["oauth_token_secret"]);
			_RequestToken = token;
			_RequestTokenSecret = tokenSecret;
		}

		/// <summary>
		/// 認証ページで得たPINでアクセストークンを取得する。以後このオブジェクトはAuthorized
		/// </summary>
		/// <param name="pin">PIN(oauth_verifier)</param>
		/// <param name="token">アクセストークン</param>
		/// <param name="tokenSecret">アクセストークンシークレット</param>
		/// <param name="responseParams">応答のパラメータ(user_id、screen_nameなど)</param>
		public void GetAccessToken(string pin, out string token, out string tokenSecret, out OAuthParamCollection responseParams)
		{
			Dictionary<string, string> extra = new Dictionary<string, string>();
			extra.Add("oauth_verifier", pin);
			// Signs with the stored request token; if GetRequestToken has not run, both are null
			// and the request goes out without oauth_token.
			responseParams = ReceiveTokens(_AccessTokenUrl, _RequestToken, _RequestTokenSecret, extra);
			token = Uri.UnescapeDataString(responseParams["oauth_token"]);
			tokenSecret = Uri.UnescapeDataString(responseParams["oauth_token_secret"]);
			_AccessToken = token;
			_AccessTokenSecret = tokenSecret;
		}

		private OAuthParamCollection ReceiveTokens(string url, string token, string tokenSecret, Dictionary<string, string> extra)
		{
			// Token requests are always POSTs with no body parameters, carrying only oauth_*
			// values in the header.
			HttpWebRequest req = CreateRequest(url, null, true, _RequestTimeout, token, tokenSecret, extra);
			return OAuthParamCollection.Parse(Receive(req));
		}

		#endregion
		#region -- 通信 --

		/// <summary>
		/// 署名付きでGETし、応答の本文を返す
		/// </summary>
		public string ReceiveString(string url)
		{
			return ReceiveString(url, null, false);
		}

		/// <summary>
		/// 署名付きでGETし、応答の本文を返す
		/// </summary>
		public string ReceiveString(string url, OAuthParamCollection param)
		{
			return ReceiveString(url, param, false);
		}

		/// <summary>
		/// 署名付きで通信し、応答の本文を返す。HTTPエラーはWebExceptionのまま投げる
		/// </summary>
		/// <param name="url">URL(クエリ文字列なし)</param>
		/// <param name="param">パラメータ(GETはクエリ文字列、POSTは本文)</param>
		/// <param name="post">trueならPOST</param>
		public string ReceiveString(string url, OAuthParamCollection param, bool post)
		{
			if (ReceiveStarted != null) ReceiveStarted(this, new OAuthReceiveEventArgs(url));
			HttpWebRequest req = CreateRequest(url, param, post, _RequestTimeout);
			string text = Receive(req);
			// Raised only when Receive returns; an HTTP error skips it and propagates as
			// WebException.
			if (ReceiveFinished != null) ReceiveFinished(this, new OAuthReceiveEventArgs(url));
			return text;
		}

		/// <summary>
		/// 署名なしでGETし、応答の本文を返す
		/// </summary>
		public string ReceiveStringNormal(string url)
		{
			return ReceiveStringNormal(url, null);
		}

		/// <summary>
		/// 署名なしでGETし、応答の本文を返す。HTTPエラーはWebExceptionのまま投げる
		/// </summary>
		public string ReceiveStringNormal(string url, OAuthParamCollection param)
		{
			if (ReceiveNormalStarted != null) ReceiveNormalStarted(this, new OAuthReceiveEventArgs(url));
			string query = (param == null) ? string.Empty : param.ToQueryString();
			// No Authorization header is added here, and the parameters go in the query string.
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(query.Length == 0 ? url : url + "?" + query);
			SetupRequest(req, _RequestTimeout);
			string text = Receive(req);
			if (ReceiveNormalFinished != null) ReceiveNormalFinished(this, new OAuthReceiveEventArgs(url));
			return text;
		}

		/// <summary>
		/// アクセストークンで署名したリクエストを作る(POSTなら本文まで書き込み済み)。ストリーミング用
		/// </summary>
		/// <param name="url">URL(クエリ文字列なし)</param>
		/// <param name="param">パラメータ(nullならなし)</param>
		/// <param name="post">trueならPOST</param>
		/// <param name="timeout">応答を受け取るまでのタイムアウト(ミリ秒)</param>
		public HttpWebRequest CreateRequest(string url, OAuthParamCollection param, bool post, int timeout)
		{
			// Signs with the stored access token; before authorization the token is empty and
			// oauth_token is omitted.
			return CreateRequest(url, param, post, timeout, _AccessToken, _AccessTokenSecret, null);
		}

		private HttpWebRequest CreateRequest(string url, OAuthParamCollection param, bool post, int timeout,
			string token, string tokenSecret, Dictionary<string, string> extra)
		{
			string method = post ? "POST" : "GET";
			string query = (param == null) ? string.Empty : param.ToQueryString();

			// oauth_*パラメータ(値はエンコード前)
			Dictionary<string, string> oauth = new Dictionary<string, string>();
			oauth.Add("oauth_consumer_key", _ConsumerKey);
			// A fresh GUID without hyphens (32 hex digits) serves as the nonce, and the timestamp
			// is whole seconds since the Unix epoch, so the signature differs from one request to
			// the next.
			oauth.Add("oauth_nonce", Guid.NewGuid().ToString("N"));
			oauth.Add("oauth_signature_method", SignatureMethod);
			oauth.Add("oauth_timestamp", ((long)(DateTime.UtcNow - UNIX_EPOCH).TotalSeconds).ToString(CultureInfo.InvariantCulture));
			if (!string.IsNullOrEmpty(token)) oauth.Add("oauth_token", token);
			oauth.Add("oauth_version", OAUTH_VERSION);
			// Extra pairs such as oauth_callback or oauth_verifier join the oauth set, so they are
			// both signed and sent in the header; a key already present makes Dictionary.Add
			// throw.
			if (extra != null)
				foreach (KeyValuePair<string, string> pair in extra) oauth.Add(pair.Key, pair.Value);

			// 署名するパラメータはすべてエンコード済みの形で並べる
			List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
			foreach (KeyValuePair<string, string> pair in oauth)
				all.Add(new KeyValuePair<string, string>(UrlEncode(pair.Key), UrlEncode(pair.Value)));
			if (param != null)
				foreach (KeyValuePair<string, string> pair in param.Items)
					all.Add(new KeyValuePair<string, string>(UrlEncode(pair.Key), pair.Value));
			// Added only after signing, so the signature is not part of its own base string but
			// still goes into the header.
			oauth.Add("oauth_signature", CreateSignature(method, url, all, _ConsumerSecret, tokenSecret));

			StringBuilder header = new StringBuilder("OAuth ");
			bool first = true;
			foreach (KeyValuePair<string, string> pair in oauth)
			{
				if (!first) header.Append(", ");
				first = false;
				// Produces a header like OAuth oauth_consumer_key="...", oauth_nonce="...", with
				// every name and value percent-encoded.
				header.Append(UrlEncode(pair.Key)).Append("=\"").Append(UrlEncode(pair.Value)).Append('"');
			}

			// POST sends the parameters in the body, so the URL stays bare; GET appends them as a
			// query string.
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create((post || query.Length == 0) ? url : url + "?" + query);
			SetupRequest(req, timeout);
			req.Method = method;
			req.Headers[HttpRequestHeader.Authorization] = header.ToString();
			if (post)
			{
				// The body is the same query string that was signed, sent as ASCII with a form
				// content type and an exact length.
				byte[] body = Encoding.ASCII.GetBytes(query);
				req.ContentType = "application/x-www-form-urlencoded";
				req.ContentLength = body.Length;
				using (Stream st = req.GetRequestStream())
				{
					// WriteTimeout applies only to the body write; the wait for the response uses
					// the timeout passed in.
					if (st.CanTimeout) st.WriteTimeout = _WriteTimeout;
					st.Write(body, 0, body.Length);
				}
			}
			return req;
		}

		private void SetupRequest(HttpWebRequest req, int timeout)
		{
			req.UserAgent = _UserAgent;
			req.Timeout = timeout;
			// ReadWriteTimeout bounds each stream read, separately from the wait for the response
			// headers.
			req.ReadWriteTimeout = _ReadTimeout;
			// Twitterは"Expect: 100-continue"付きのPOSTを受け付けない
			req.ServicePoint.Expect100Continue = false;
		}

		/// <summary>
		/// 応答を受け取り、ヘッダと時計の差を記録して本文を返す
		/// </summary>
		private string Receive(HttpWebRequest req)
		{
			using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
			{
				// Replaced by each response that arrives, including its rate-limit headers.
				_ReceiveHeaders = res.Headers;
				DateTime serverTime;
				string date = res.Headers[HttpResponseHeader.Date];
				// The Date header uses the RFC 1123 'r' format; if it is missing or cannot be
				// parsed, Delay keeps its previous value.
				if (date != null && DateTime.TryParseExact(date, "r", CultureInfo.InvariantCulture,
						DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out serverTime))
					_Delay = DateTime.UtcNow - serverTime;
				// The body is decoded as UTF-8 regardless of any charset the response declares.
				using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
				{
					return sr.ReadToEnd();
				}
			}
		}

		#endregion
		#region -- 署名 --

		private string SignatureMethod
		{
			get
			{
				switch (_SignatureType)
				{
					case OAuthSignatureType.HMAC_SHA1:
						return "HMAC-SHA1";
				}
				// Only HMAC_SHA1 is handled; any other type throws here, on the first signed
				// request.
				throw new NotSupportedException(_SignatureType.ToString());
			}
		}

		/// <summary>
		/// HMAC-SHA1署名(RFC 5849 3.4)
		/// </summary>
		/// <param name="method">GET/POST</param>
		/// <param name="url">URL(クエリ文字列なし)</param>
		/// <param name="encodedParams">署名するパラメータ(名前・値ともエンコード済み、oauth_signatureを除く)</param>
		/// <param name="consumerSecret">コンシューマシークレット</param>
		/// <param name="tokenSecret">トークンシークレット(なければnull)</param>
		internal static string CreateSignature(string method, string url, List<KeyValuePair<string, string>> encodedParams,
			string consumerSecret, string tokenSecret)
		{
			// 名前、値の順にバイト値で並べる
			List<KeyValuePair<string, string>> sorted = new List<KeyValuePair<string, string>>(encodedParams);
			// Names and values are already percent-encoded ASCII, so ordinal comparison gives the
			// byte order the spec requires; equal names are ordered by value.
			sorted.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
			{
				int c = string.CompareOrdinal(a.Key, b.Key);
				return (c != 0) ? c : string.CompareOrdinal(a.Value, b.Value);
			});
			StringBuilder normalized = new StringBuilder();
			foreach (KeyValuePair<string, string> pair in sorted)
			{
				if (normalized.Length > 0) normalized.Append('&');
				normalized.Append(pair.Key).Append('=').Append(pair.Value);
			}

			// ベースURL: スキームとホストは小文字、既定のポートは省く
			Uri uri = new Uri(url);
			string baseUrl = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant()
				+ (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture)) + uri.AbsolutePath;

			// The normalized parameters are encoded a second time, so their '=' and '&' appear as
			// %3D and %26 inside the base string.
			string baseString = method + "&" + UrlEncode(baseUrl) + "&" + UrlEncode(normalized.ToString());
			// A null token secret becomes empty, giving a key like 'secret&' during the
			// request-token step; after encoding both parts are ASCII, so the ASCII conversion
			// loses nothing.
			string key = UrlEncode(consumerSecret) + "&" + UrlEncode(tokenSecret ?? string.Empty);
			using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
			{
				// The 20-byte HMAC-SHA1 digest becomes a 28-character Base64 string.
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
			}
		}

		/// <summary>
		/// RFC 3986のパーセントエンコード(英数字と"-._~"以外をUTF-8の%XXに。16進は大文字)
		/// </summary>
		internal static string UrlEncode(string value)
		{
			StringBuilder sb = new StringBuilder();
			// Works byte by byte on UTF-8, so 'a b/é' becomes 'a%20b%2F%C3%A9'; a null value
			// throws from GetBytes.
			foreach (byte b in Encoding.UTF8.GetBytes(value))
			{
				if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')
					|| b == '-' || b == '.' || b == '_' || b == '~')
					sb.Append((char)b);
				else
					sb.Append('%').Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		#endregion
	}
}
