// Stand-in support (not part of the product): the stand-in certificate authority. It makes (with openssl) a CA and,
// per host reached through CONNECT, a server certificate signed by it, so that https requests of the program can be
// answered by the stand-ins. A person trusts the CA with `cert-sync --user <dir>/ca.crt` (Mono).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace StandIn
{
	public class CertStore
	{
		private const string PfxPassword = "standin";
		private readonly Dictionary<string, X509Certificate2> _Certs = new Dictionary<string, X509Certificate2>();

		public string Directory { get; private set; }
		public string CaCertPath { get { return Path.Combine(Directory, "ca.crt"); } }

		/// <summary>Keeps the CA and host certificates in dir (made when missing; an existing CA is reused).</summary>
		public CertStore(string dir)
		{
			Directory = Path.GetFullPath(dir);
			System.IO.Directory.CreateDirectory(Directory);
		}

		public X509Certificate2 Get(string host)
		{
			host = host.ToLowerInvariant();
			lock (_Certs)
			{
				X509Certificate2 cert;
				if (_Certs.TryGetValue(host, out cert)) return cert;
				EnsureCa();
				string pfx = Path.Combine(Directory, host + ".pfx");
				if (!File.Exists(pfx))
				{
					string key = Path.Combine(Directory, host + ".key");
					string csr = Path.Combine(Directory, host + ".csr");
					string crt = Path.Combine(Directory, host + ".crt");
					string ext = Path.Combine(Directory, host + ".ext");
					File.WriteAllText(ext, "subjectAltName=DNS:" + host + "\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n");
					OpenSsl("req -new -newkey rsa:2048 -nodes -keyout \"" + key + "\" -out \"" + csr + "\" -subj \"/CN=" + host + "\"");
					OpenSsl("x509 -req -in \"" + csr + "\" -CA \"" + CaCertPath + "\" -CAkey \"" + Path.Combine(Directory, "ca.key")
						+ "\" -set_serial " + DateTime.UtcNow.Ticks + " -days 825 -sha256 -out \"" + crt + "\" -extfile \"" + ext + "\"");
					// 3DES/SHA1 protection: the PKCS#12 form Mono reads.
					OpenSsl("pkcs12 -export -out \"" + pfx + ".tmp\" -inkey \"" + key + "\" -in \"" + crt + "\" -passout pass:" + PfxPassword
						+ " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
					File.Move(pfx + ".tmp", pfx);
				}
				cert = new X509Certificate2(pfx, PfxPassword, X509KeyStorageFlags.Exportable);
				_Certs[host] = cert;
				return cert;
			}
		}

		private void EnsureCa()
		{
			if (File.Exists(CaCertPath)) return;
			string key = Path.Combine(Directory, "ca.key");
			OpenSsl("req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout \"" + key + "\" -out \"" + CaCertPath + ".tmp\" -subj \"/CN=Stand-in CA (stubs)\""
				+ " -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
			File.Move(CaCertPath + ".tmp", CaCertPath);
		}

		private static void OpenSsl(string args)
		{
			var psi = new ProcessStartInfo("openssl", args)
			{
				UseShellExecute = false,
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				CreateNoWindow = true,
			};
			using (Process p = Process.Start(psi))
			{
				string err = p.StandardError.ReadToEnd();
				p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args + " failed: " + err);
			}
		}
	}
}
