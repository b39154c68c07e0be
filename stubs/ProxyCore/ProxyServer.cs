// Stand-in support (not part of the product): the HTTP proxy that the stand-in web services listen behind. The
// program keeps its own URLs and reaches the stand-ins through http_proxy: plain requests arrive with absolute URLs
// (GET http://api.twitter.com/1/... HTTP/1.1), https ones as CONNECT host:443, answered here with TLS under a
// certificate from the stand-in CA (CertStore). Each request is handed to the service's handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;

namespace StandIn
{
	/// <summary>
	/// Listens on loopback and answers requests itself through the handler rather than forwarding
	/// them to the named hosts. One background thread accepts connections, and each connection gets
	/// its own thread running Serve. Serve reads a request line and headers. For CONNECT it
	/// switches the same stream to TLS under a certificate from Certs, then reads further requests
	/// inside the tunnel. For other requests it rebuilds the absolute URL with SetUrl, reads a
	/// Content-Length or chunked body, and writes the handler's response; the connection stays open
	/// only for keep-alive answers that are not streamed. Stop closes the listener and each tracked
	/// client, and _Clients is shared between threads under its lock.
	/// </summary>
	public class ProxyServer : IDisposable
	{
		private readonly Func<HttpRequest, HttpResponse> _Handler;
		private TcpListener _Listener;
		private Thread _AcceptThread;
		private readonly List<TcpClient> _Clients = new List<TcpClient>();
		private volatile bool _Stopped;

		public CertStore Certs { get; private set; }
		/// <summary>The port listened on (the free one chosen when 0 was asked).</summary>
		public int Port { get; private set; }
		/// <summary>Receives one line per request (null: quiet).</summary>
		public Action<string> Log;

		/// <param name="certDir">Where the CA and host certificates are kept; null: a new temporary folder.</param>
		public ProxyServer(Func<HttpRequest, HttpResponse> handler, string certDir)
		{
			_Handler = handler;
			Certs = new CertStore(certDir ?? Path.Combine(Path.GetTempPath(), "standin-certs-" + Guid.NewGuid().ToString("N")));
		}

		/// <summary>Listens on 127.0.0.1:port (0: a free port, then readable from Port).</summary>
		public void Start(int port)
		{
			_Listener = new TcpListener(IPAddress.Loopback, port);
			_Listener.Start();
			Port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
			_AcceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "ProxyServer.Accept" };
			_AcceptThread.Start();
		}

		public void Stop()
		{
			if (_Stopped) return;
			_Stopped = true;
			try { _Listener.Stop(); } catch { }
			lock (_Clients)
			{
				foreach (TcpClient c in _Clients) try { c.Close(); } catch { }
				_Clients.Clear();
			}
		}

		public void Dispose() { Stop(); }

		private void AcceptLoop()
		{
			while (!_Stopped)
			{
				TcpClient client;
				try { client = _Listener.AcceptTcpClient(); }
				catch { if (_Stopped) return; continue; }
				client.NoDelay = true;
				lock (_Clients) _Clients.Add(client);
				new Thread(() => Serve(client)) { IsBackground = true, Name = "ProxyServer.Connection" }.Start();
			}
		}

		private void Serve(TcpClient client)
		{
			Stream stream = client.GetStream();
			var reader = new LineReader(stream);
			string tunnelHost = null;
			int tunnelPort = 0;
			try
			{
				while (!_Stopped)
				{
					string requestLine = reader.ReadLine();
					if (requestLine == null) break;
					if (requestLine.Length == 0) continue;
					string[] parts = requestLine.Split(' ');
					if (parts.Length < 3) break;
					var req = new HttpRequest { Method = parts[0].ToUpperInvariant(), Remote = (IPEndPoint)client.Client.RemoteEndPoint };
					string target = parts[1];
					string version = parts[2];
					string line;
					while (!string.IsNullOrEmpty(line = reader.ReadLine()))
					{
						int colon = line.IndexOf(':');
						if (colon > 0) req.Headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
					}
					if (line == null) break;

					if (req.Method == "CONNECT")
					{
						// CONNECT host:port: answer the tunnel with TLS under a certificate for that host.
						int colon = target.LastIndexOf(':');
						tunnelHost = colon > 0 ? target.Substring(0, colon) : target;
						tunnelPort = colon > 0 ? int.Parse(target.Substring(colon + 1)) : 443;
						byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
						stream.Write(ok, 0, ok.Length);
						stream.Flush();
						var ssl = new SslStream(stream, false);
						ssl.AuthenticateAsServer(Certs.Get(tunnelHost), false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
						stream = ssl;
						reader = new LineReader(stream);
						continue;
					}

					SetUrl(req, target, tunnelHost, tunnelPort);
					if (string.Equals(req.Headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
					{
						byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
						stream.Write(cont, 0, cont.Length);
						stream.Flush();
					}
					req.Body = ReadBody(reader, req.Headers);
					req.Complete();

					HttpResponse resp;
					try { resp = _Handler(req) ?? HttpResponse.Text(404, "text/plain", "not found"); }
					catch (Exception ex) { resp = HttpResponse.Text(500, "text/plain; charset=utf-8", ex.ToString()); }
					if (Log != null) Log(req.Method + " " + req.Url + " -> " + resp.Status);

					string conn = req.Headers["Proxy-Connection"] ?? req.Headers["Connection"] ?? "";
					bool keepAlive = version == "HTTP/1.1" ? !conn.Equals("close", StringComparison.OrdinalIgnoreCase)
						: conn.Equals("keep-alive", StringComparison.OrdinalIgnoreCase);
					if (resp.Streamer != null) keepAlive = false;

					var head = new StringBuilder();
					head.Append("HTTP/1.1 ").Append(resp.Status).Append(' ').Append(HttpResponse.Reason(resp.Status)).Append("\r\n");
					head.Append("Date: ").Append(DateTime.UtcNow.ToString("R")).Append("\r\n");
					head.Append("Server: stand-in\r\n");
					if (resp.ContentType != null) head.Append("Content-Type: ").Append(resp.ContentType).Append("\r\n");
					foreach (var h in resp.Headers) head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
					if (resp.Streamer != null) head.Append("Transfer-Encoding: chunked\r\n");
					else head.Append("Content-Length: ").Append(req.Method == "HEAD" ? 0 : resp.Body.Length).Append("\r\n");
					head.Append(keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
					head.Append("\r\n");
					byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
					stream.Write(headBytes, 0, headBytes.Length);
					if (resp.Streamer != null)
					{
						stream.Flush();
						var output = new StreamOutput(stream);
						try { resp.Streamer(output); output.End(); }
						catch (IOException) { }
						catch (ObjectDisposedException) { }
						break;
					}
					if (req.Method != "HEAD") stream.Write(resp.Body, 0, resp.Body.Length);
					stream.Flush();
					if (!keepAlive) break;
				}
			}
			catch (Exception ex)
			{
				if (!_Stopped && Log != null && !(ex is IOException) && !(ex is ObjectDisposedException)) Log("connection error: " + ex.Message);
			}
			finally
			{
				try { stream.Close(); } catch { }
				try { client.Close(); } catch { }
				lock (_Clients) _Clients.Remove(client);
			}
		}

		private static void SetUrl(HttpRequest req, string target, string tunnelHost, int tunnelPort)
		{
			Uri uri;
			if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				uri = new Uri(target);
			else
			{
				// Origin form: inside a tunnel, or a direct request to the listener (admin paths).
				string host = tunnelHost != null ? tunnelHost + ":" + tunnelPort : (req.Headers["Host"] ?? "localhost");
				uri = new Uri((tunnelHost != null ? "https://" : "http://") + host + target);
			}
			req.Scheme = uri.Scheme;
			req.Host = uri.Host;
			req.Port = uri.Port;
			string pathAndQuery = target.StartsWith("/") ? target : uri.PathAndQuery;
			int q = pathAndQuery.IndexOf('?');
			req.Path = q >= 0 ? pathAndQuery.Substring(0, q) : pathAndQuery;
			req.Query = q >= 0 ? pathAndQuery.Substring(q + 1) : "";
			bool def = (req.Scheme == "http" && req.Port == 80) || (req.Scheme == "https" && req.Port == 443);
			req.Url = req.Scheme + "://" + req.Host + (def ? "" : ":" + req.Port) + pathAndQuery;
		}

		private static byte[] ReadBody(LineReader reader, System.Collections.Specialized.NameValueCollection headers)
		{
			string te = headers["Transfer-Encoding"];
			if (te != null && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				var ms = new MemoryStream();
				while (true)
				{
					string sizeLine = reader.ReadLine();
					if (sizeLine == null) break;
					int semi = sizeLine.IndexOf(';');
					int size = Convert.ToInt32((semi >= 0 ? sizeLine.Substring(0, semi) : sizeLine).Trim(), 16);
					if (size == 0)
					{
						while (!string.IsNullOrEmpty(reader.ReadLine())) { }
						break;
					}
					byte[] chunk = reader.ReadBytes(size);
					ms.Write(chunk, 0, chunk.Length);
					reader.ReadLine();
				}
				return ms.ToArray();
			}
			string len = headers["Content-Length"];
			int length;
			if (len != null && int.TryParse(len, out length) && length > 0) return reader.ReadBytes(length);
			return new byte[0];
		}

		/// <summary>Buffered reading of header lines and body bytes from one stream.</summary>
		private class LineReader
		{
			private readonly Stream _Stream;
			private readonly byte[] _Buf = new byte[8192];
			private int _Pos, _Len;

			public LineReader(Stream stream) { _Stream = stream; }

			private bool Fill()
			{
				_Pos = 0;
				_Len = _Stream.Read(_Buf, 0, _Buf.Length);
				return _Len > 0;
			}

			/// <summary>A line without its CR LF; null at the end of the stream.</summary>
			public string ReadLine()
			{
				var line = new MemoryStream();
				while (true)
				{
					if (_Pos >= _Len && !Fill()) return line.Length > 0 ? Encoding.UTF8.GetString(line.ToArray()) : null;
					byte b = _Buf[_Pos++];
					if (b == '\n') break;
					if (b != '\r') line.WriteByte(b);
				}
				return Encoding.UTF8.GetString(line.ToArray());
			}

			public byte[] ReadBytes(int count)
			{
				byte[] data = new byte[count];
				int got = 0;
				while (got < count)
				{
					if (_Pos >= _Len && !Fill()) throw new IOException("body cut short");
					int n = Math.Min(count - got, _Len - _Pos);
					Buffer.BlockCopy(_Buf, _Pos, data, got, n);
					_Pos += n;
					got += n;
				}
				return data;
			}
		}
	}
}
