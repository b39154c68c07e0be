using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MISAZO.BouyomiChanApp;
using MISAZO.Utility;
using TwitterClientApp.GUI;
using TwitterClientApp.Model;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The host stand-in loads Plugin_Twitter.dll from its folder; the plug-in opens FormTwitter signed in as the seed's
	/// misa_test (settings file beside the DLL), against stubs/TwitterServer on loopback; closing the host ends the plug-in,
	/// which saves the window's settings.
	/// </summary>
	public class PluginTwitterTests : IDisposable
	{
		static readonly string Dir = Path.GetDirectoryName(typeof(FormTwitter).Assembly.Location);
		static readonly string SettingFile = Path.Combine(Dir, "Plugin_Twitter.setting");
		readonly TwitterServer.Server _Server;
		readonly string _Certs = Path.Combine(Path.GetTempPath(), "h8tw-" + Guid.NewGuid().ToString("N"));

		public PluginTwitterTests()
		{
			_Server = new TwitterServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "twitter-seed.json"), _Certs);
			_Server.Start(0);
			// the host's domain finds the stand-in the way the start command points the program at it
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + _Server.Port);
			if (Directory.Exists(DifferenceModel.DataPath)) Directory.Delete(DifferenceModel.DataPath, true);
			var setting = new FormTwitter.FormTwitterSetting();
			setting.Client = new TwitterClient.TwitterClientSetting
			{
				AccessTokenKey = Enc("1001-standinAccessToken"), AccessTokenSecret = Enc("standinAccessSecretMisa"),
				ScreenName = Enc("misa_test"), UserId = Enc("1001"),
			};
			setting.Client.PrvVersion = TwitterClient.Version;
			setting.CheckFriendsAndFollows = false;
			setting.Save(SettingFile);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("http_proxy", null);
			_Server.Stop();
			try { Directory.Delete(_Certs, true); } catch { }
			File.Delete(SettingFile);
		}

		static byte[] Enc(string s) { return Obfuscater.EncryptToBytes(s, TwitterClient._KeyString); }

		static void WaitFor(Func<bool> done, string what)
		{
			for (var sw = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
				Assert.True(sw.ElapsedMilliseconds < 30000, "timed out waiting for " + what);
		}

		/// <summary>Runs in the host's domain: reads a value on the host's UI thread into the domain's data.</summary>
		[Serializable]
		sealed class Probe
		{
			readonly string _Name;
			Probe(string name) { _Name = name; }
			static string Answer(string name)
			{
				FormMain host = Pub.FormMain;
				if (host == null || !host.IsHandleCreated) return null;
				return (string)host.Invoke((Func<string>)delegate {
					FormTwitter form = Application.OpenForms.OfType<FormTwitter>().SingleOrDefault();
					switch (name) {
						case "plugins": return string.Join(",", host.Plugins.Select(p => p.Name));
						case "form": return form.Visible + " " + form.Text + " " + (form.SettingFormData == host.Plugins.Single(p => p.Name == "Twitter").SettingFormData);
						case "hide": form.Hide(); return "hidden";
						case "button": host.toolStrip.Items.OfType<ToolStripButton>().Last().PerformClick(); return form.Visible.ToString();
						case "reload":	// the home timeline chosen in the tree and fetched by hand (the view's reload button)
							TreeNode home = form.FixedNodes[FormTwitter.FixedIds.HomeTL];
							home.TreeView.SelectedNode = home;
							All(form).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripButton>()).Single(b => b.Name == "toolStripButtonViewReload").PerformClick();
							return form.ViewProviders.OfType<FormTwitter.ViewProviderHomeTL>().Single().NodeText + " " + All(form).OfType<DataGridView>().Single().Rows.Count;
						case "close": host.Close(); return "closed";
					}
					return null;
				});
			}
			static Control[] All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray(); }
			void Run() { AppDomain.CurrentDomain.SetData("answer", Answer(_Name)); }
			public static string Ask(AppDomain domain, string name)
			{
				domain.DoCallBack(new Probe(name).Run);
				return (string)domain.GetData("answer");
			}
		}

		[Fact]
		public void HostLoadsPluginFormTwitterOpensFetchesAndSavesAtEnd()
		{
			// the host is an exe of its own (its AssemblyTitle names the application): it runs as the entry assembly of a
			// domain of its own, with its folder (the test's output folder, with Plugin_Twitter.dll) as the base
			AppDomain domain = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = Dir, ShadowCopyFiles = "false" });
			var thread = new Thread(() => domain.ExecuteAssembly(Path.Combine(Dir, "BouyomiChan.exe")));
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			try
			{
				// (the host loads every Plugin_*.dll in its folder: Plugin_Clipboard is there too)
				WaitFor(() => (Probe.Ask(domain, "plugins") ?? "").Split(',').Contains("Twitter"), "the host to load Plugin_Twitter");
				Assert.Equal("True Twitter - 棒読みちゃん [misa_test] True", Probe.Ask(domain, "form"));
				// the plug-in's button on the host's toolbar brings the window back after it was hidden
				Probe.Ask(domain, "hide");
				Assert.Equal("True", Probe.Ask(domain, "button"));
				// the home timeline fetched from the stand-in: its statuses are listed, the first is opened (read) and the
				// node counts the rest as unread
				string[] home = Probe.Ask(domain, "reload").Split(' ');
				Assert.Equal("ホームTL", home[0]);
				Assert.True(int.Parse(home[2]) > 1, "rows: " + home[2]);
				Assert.Equal("(" + (int.Parse(home[2]) - 1) + ")", home[1]);
			}
			finally
			{
				Probe.Ask(domain, "close");
				Assert.True(thread.Join(20000), "host did not close");
				AppDomain.Unload(domain);
			}
			// the plug-in's End closed the window, which saved its settings (tree, window bounds) beside the DLL
			var saved = new FormTwitter.FormTwitterSetting();
			saved.Load(SettingFile);
			Assert.NotNull(saved.Form);
			Assert.Contains(saved.TreeItems.Nodes, n => n is FormTwitter.SettingTreeTopic);
		}
	}
}
