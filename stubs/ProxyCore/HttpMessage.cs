// Stand-in support (not part of the product): the request and response of the stand-in web services
// (stubs/TwitterServer, stubs/NicoServer) as the proxy core hands them over.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace StandIn
{
	/// <summary>One request as it arrived through the proxy (plain absolute URL or inside a CONNECT tunnel).</summary>
	public class HttpRequest
	{
		public string Method;
		/// <summary>Absolute URL: scheme://host[:port]/path[?query]</summary>
		public string Url;
		public string Scheme;
		public string Host;
		public int Port;
		public string Path;
		/// <summary>Query string without '?', "" when none.</summary>
		public string Query = "";
		public NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
		public byte[] Body = new byte[0];
		public NameValueCollection QueryParams;
		/// <summary>Body parameters when the body is form-encoded, otherwise empty.</summary>
		public NameValueCollection FormParams;
		public Dictionary<string, string> Cookies = new Dictionary<string, string>();
		public IPEndPoint Remote;

		/// <summary>A parameter from the form body, else from the query; null when absent.</summary>
		public string this[string name]
		{
			get { return FormParams[name] ?? QueryParams[name]; }
		}

		public string BodyText { get { return Encoding.UTF8.GetString(Body); } }

		/// <summary>Scheme and host (and port when not the default) plus path: the base string URI of OAuth.</summary>
		public string BaseUrl
		{
			get
			{
				bool def = (Scheme == "http" && Port == 80) || (Scheme == "https" && Port == 443);
				return Scheme + "://" + Host.ToLowerInvariant() + (def ? "" : ":" + Port) + Path;
			}
		}

		internal void Complete()
		{
			QueryParams = HttpUtility.ParseQueryString(Query, Encoding.UTF8);
			string ct = Headers["Content-Type"] ?? "";
			if (Body.Length > 0 && (ct.Length == 0 || ct.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)))
				FormParams = HttpUtility.ParseQueryString(Encoding.ASCII.GetString(Body), Encoding.UTF8);
			else
				FormParams = new NameValueCollection();
			string cookie = Headers["Cookie"];
			if (cookie != null)
			{
				foreach (string part in cookie.Split(';'))
				{
					int eq = part.IndexOf('=');
					if (eq > 0) Cookies[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
				}
			}
		}
	}

	/// <summary>An answer: a whole body, or a stream written piece by piece (chunked) until the client goes.</summary>
	public class HttpResponse
	{
		public int Status = 200;
		public string ContentType = "text/plain; charset=utf-8";
		public byte[] Body = new byte[0];
		public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
		/// <summary>When set, the headers go out at once and this writes the body; the connection closes after it returns.</summary>
		public Action<StreamOutput> Streamer;

		public static HttpResponse Text(int status, string contentType, string text)
		{
			return new HttpResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
		}

		public static HttpResponse Bytes(string contentType, byte[] body)
		{
			return new HttpResponse { ContentType = contentType, Body = body };
		}

		public static HttpResponse Redirect(int status, string location)
		{
			return Text(status, "text/html; charset=utf-8", "<html><body>moved <a href=\"" + location + "\">here</a></body></html>").Header("Location", location);
		}

		public HttpResponse Header(string name, string value)
		{
			Headers.Add(new KeyValuePair<string, string>(name, value));
			return this;
		}

		public static string Reason(int status)
		{
			switch (status)
			{
				case 200: return "OK";
				case 301: return "Moved Permanently";
				case 302: return "Found";
				case 304: return "Not Modified";
				case 400: return "Bad Request";
				case 401: return "Unauthorized";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				case 500: return "Internal Server Error";
				case 502: return "Bad Gateway";
				case 503: return "Service Unavailable";
				default: return "Status";
			}
		}
	}

	/// <summary>The body of a streamed answer: each Write is one chunk, flushed at once.</summary>
	public class StreamOutput
	{
		private readonly Stream _Stream;
		internal StreamOutput(Stream stream) { _Stream = stream; }

		/// <summary>Throws IOException once the client has gone.</summary>
		public void Write(string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			if (data.Length == 0) return;
			byte[] head = Encoding.ASCII.GetBytes(data.Length.ToString("x") + "\r\n");
			byte[] all = new byte[head.Length + data.Length + 2];
			Buffer.BlockCopy(head, 0, all, 0, head.Length);
			Buffer.BlockCopy(data, 0, all, head.Length, data.Length);
			all[all.Length - 2] = (byte)'\r';
			all[all.Length - 1] = (byte)'\n';
			lock (this)
			{
				_Stream.Write(all, 0, all.Length);
				_Stream.Flush();
			}
		}

		internal void End()
		{
			byte[] end = Encoding.ASCII.GetBytes("0\r\n\r\n");
			lock (this)
			{
				_Stream.Write(end, 0, end.Length);
				_Stream.Flush();
			}
		}
	}
}
