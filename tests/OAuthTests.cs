/*
 * Tests the OAuth helper. It checks HMAC-SHA1 signatures against RFC 5849 examples, RFC 3986
 * percent-encoding, WebTwitter's length check on search text, and a full signed POST to a small
 * HTTP server on loopback. In the POST test, a background task accepts two connections in turn,
 * records each raw request with ReadRequest and answers 200, then 401. The client side then checks
 * the events, the clock delay taken from the Date header, the body, and a signature recomputed
 * from the captured Authorization header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MISAZO.Utility;
using Xunit;

namespace Tests
{
	public class OAuthTests
	{
		/// <summary>
		/// Builds the already percent-encoded name/value list that CreateSignature takes. kv holds
		/// name, value, name, value and so on, so it must have an even count.
		/// </summary>
		static List<KeyValuePair<string, string>> Params(params string[] kv)
		{
			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < kv.Length; i += 2)
				list.Add(new KeyValuePair<string, string>(OAuth.UrlEncode(kv[i]), OAuth.UrlEncode(kv[i + 1])));
			return list;
		}

		[Fact]
		public void Signature_Rfc5849Examples()
		{
			// RFC 5849 section 1.2: the temporary-credentials request and the protected-resource request.
			Assert.Equal("74KNZJeDHnMBp0EMJ9ZHt/XKycU=", OAuth.CreateSignature("POST", "https://photos.example.net/initiate",
				Params("oauth_consumer_key", "dpx95u4j0o4d8s18", "oauth_signature_method", "HMAC-SHA1", "oauth_timestamp", "137131200",
					"oauth_nonce", "wIjqoS", "oauth_callback", "http://printer.example.com/ready"), "kd94hf93k423kf44", null));
			Assert.Equal("MdpQcU8iPSUjWoN/UDMsK2sui9I=", OAuth.CreateSignature("GET", "http://photos.example.net/photos",
				Params("size", "original", "file", "vacation.jpg", "oauth_consumer_key", "dpx95u4j0o4d8s18", "oauth_token", "nnpp935s01sl7vtp",
					"oauth_signature_method", "HMAC-SHA1", "oauth_timestamp", "137131202", "oauth_nonce", "chapoH"), "kd94hf93k423kf44", "pfkkdhi9sl3r4s00"));
		}

		[Theory]
		[InlineData("AZaz09-._~", "AZaz09-._~")]
		[InlineData("a b+c*,/=&%", "a%20b%2Bc%2A%2C%2F%3D%26%25")]
		[InlineData("あ\U0001F600", "%E3%81%82%F0%9F%98%80")]
		public void PercentEncoding_Rfc3986(string text, string encoded)
		{
			Assert.Equal(encoded, OAuth.UrlEncode(text));
		}

		[Fact]
		public void SearchQueryLimit_CountsEncodedText()
		{
			// WebTwitter checks the 140 limit on the value as the collection holds it: 16 kana are 144 encoded characters.
			WebTwitter tw = new WebTwitter("ck", "cs", "", "");
			// Each あ encodes to three bytes, or nine characters, so 16 × 9 = 144 > 140. The call
			// throws although the text is only 16 characters long.
			Assert.Throws<ArgumentException>(() => tw.SearchKeyword(new string('あ', 16), "all", 0));
		}

		[Fact]
		public async Task SignedPost_HeadersDelayAndHttpError()
		{
			// With port 0 the system picks a free port, which is read back from LocalEndpoint.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			string url = "http://127.0.0.1:" + port + "/1/statuses/update.json";
			// The server's clock is set one hour ahead, so the Delay computed from its Date header
			// comes out near -60 minutes.
			string serverDate = DateTime.UtcNow.AddHours(1).ToString("r");
			List<string> requests = new List<string>();
			Task server = Task.Run(() =>
			{
				// There are two connections in order: the signed POST gets 200 and the later GET
				// gets 401. Connection: close makes each request open a new socket.
				foreach (string status in new[] { "200 OK", "401 Unauthorized" })
					using (TcpClient c = listener.AcceptTcpClient())
					{
						NetworkStream ns = c.GetStream();
						requests.Add(ReadRequest(ns));
						byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nDate: " + serverDate
							+ "\r\nX-RateLimit-Remaining: 149\r\nContent-Type: application/json\r\nContent-Length: 4\r\nConnection: close\r\n\r\ntrue");
						ns.Write(answer, 0, answer.Length);
					}
			});
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			// Clearing the proxy lets the client connect straight to the listener. The finally
			// block restores it.
			WebRequest.DefaultWebProxy = null;
			try
			{
				// The secrets contain & and a space. They are passed as is to CreateSignature
				// below, so the recomputed signature matches only if the client signs with the
				// same key.
				OAuth oauth = new OAuth("ck", "c&s", "tok", "t s", "http://x/r", "http://x/a", "http://x/z", OAuthSignatureType.HMAC_SHA1);
				List<string> events = new List<string>();
				oauth.ReceiveStarted += (s, e) => events.Add("start " + e.Url);
				oauth.ReceiveFinished += (s, e) => events.Add("finish " + oauth.ReceiveHeaders["X-RateLimit-Remaining"]);
				OAuthParamCollection param = new OAuthParamCollection();
				param.Add("status", "あ b+c", true);
				param.Add("in_reply_to_status_id", "12", false);

				Assert.Equal("true", oauth.ReceiveString(url, param, true));
				// ReceiveStarted carries the URL. By the time ReceiveFinished fires,
				// ReceiveHeaders already holds the rate-limit header.
				Assert.Equal(new[] { "start " + url, "finish 149" }, events);
				Assert.InRange(oauth.Delay.TotalMinutes, -61, -59);

				// What the server got: the body as sent, and a signature over it and the oauth_* header values.
				string req = requests[0];
				Assert.StartsWith("POST /1/statuses/update.json HTTP/1.1", req);
				// The body is sent in the order the parameters were added. The space and + in
				// status are encoded as %20 and %2B.
				Assert.EndsWith("\r\n\r\nstatus=%E3%81%82%20b%2Bc&in_reply_to_status_id=12", req);
				// 21 is the length of "Authorization: OAuth ", so auth starts at the first
				// parameter.
				string auth = req.Substring(req.IndexOf("Authorization: OAuth ") + 21);
				auth = auth.Substring(0, auth.IndexOf("\r\n"));
				List<KeyValuePair<string, string>> signed = new List<KeyValuePair<string, string>>();
				string signature = null;
				foreach (string part in auth.Split(new[] { ", " }, StringSplitOptions.None))
				{
					string name = part.Substring(0, part.IndexOf('='));
					// Each part is name="value". The value starts two characters after the name,
					// skipping = and the opening quote, and its length drops those plus the
					// closing quote.
					string value = part.Substring(name.Length + 2, part.Length - name.Length - 3);
					// Only the signature is unescaped. The other values stay encoded, as the base
					// string takes them.
					if (name == "oauth_signature") signature = Uri.UnescapeDataString(value);
					else signed.Add(new KeyValuePair<string, string>(name, value));
				}
				Assert.Contains(new KeyValuePair<string, string>("oauth_token", "tok"), signed);
				// The body parameters join the oauth_* values in their encoded form, because the
				// signature covers both.
				signed.Add(new KeyValuePair<string, string>("status", "%E3%81%82%20b%2Bc"));
				signed.Add(new KeyValuePair<string, string>("in_reply_to_status_id", "12"));
				Assert.Equal(OAuth.CreateSignature("POST", url, signed, "c&s", "t s"), signature);

				// An HTTP error comes out as the WebException with its status code.
				WebException ex = Assert.Throws<WebException>(() => oauth.ReceiveString(url));
				Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
				Assert.StartsWith("GET /1/statuses/update.json HTTP/1.1", requests[1]);
				// The server task must finish within ten seconds, or WhenAny returns the delay
				// task and the assertion fails.
				Assert.Same(server, await Task.WhenAny(server, Task.Delay(10000)));
			}
			finally
			{
				WebRequest.DefaultWebProxy = proxy;
				listener.Stop();
			}
		}

		/// <summary>
		/// Reads until the header block ends and, when Content-Length is given, until that many
		/// body bytes follow. For example, a blank line at 200 and a length of 40 need 244 bytes.
		/// If the peer closes first, it returns whatever it has.
		/// </summary>
		static string ReadRequest(NetworkStream ns)
		{
			ns.ReadTimeout = 10000;
			MemoryStream ms = new MemoryStream();
			byte[] buf = new byte[4096];
			while (true)
			{
				string text = Encoding.UTF8.GetString(ms.ToArray());
				int end = text.IndexOf("\r\n\r\n");
				if (end >= 0)
				{
					int i = text.IndexOf("Content-Length: ", StringComparison.OrdinalIgnoreCase);
					// When there is no Content-Length header, no body is expected.
					int length = i < 0 ? 0 : int.Parse(text.Substring(i + 16, text.IndexOf("\r\n", i) - i - 16));
					if (ms.Length >= end + 4 + length) return text;
				}
				int n = ns.Read(buf, 0, buf.Length);
				if (n == 0) return text;
				ms.Write(buf, 0, n);
			}
		}
	}
}
