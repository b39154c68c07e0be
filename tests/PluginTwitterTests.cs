using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using MISAZO.BouyomiChanApp;
using MISAZO.Controls;
using MISAZO.JsonParser;
using MISAZO.Utility;
using TwitterClientApp.GUI;
using TwitterClientApp.Model;
using TwitterClientApp.Plugin;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The host stand-in loads Plugin_Twitter.dll from its folder and the plug-in opens FormTwitter, against
	/// stubs/TwitterServer on loopback (http_proxy). The host is an exe of its own (its AssemblyTitle names the
	/// application): it runs as the entry assembly of a domain of its own, based in the test's output folder.
	/// </summary>
	public class PluginTwitterTests : IDisposable
	{
		static readonly string Dir = Path.GetDirectoryName(typeof(FormTwitter).Assembly.Location);
		static readonly string SettingFile = Path.Combine(Dir, "Plugin_Twitter.setting");
		readonly TwitterServer.Server _Server;
		readonly string _Certs = Path.Combine(Path.GetTempPath(), "h8tw-" + Guid.NewGuid().ToString("N"));
		AppDomain _Host;
		Thread _Thread;

		public PluginTwitterTests()
		{
			_Server = new TwitterServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "twitter-seed.json"), _Certs);
			_Server.Start(0);
			// the host's domain finds the stand-in the way the start command points the program at it
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + _Server.Port);
			if (Directory.Exists(DifferenceModel.DataPath)) Directory.Delete(DifferenceModel.DataPath, true);
			File.Delete(SettingFile);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("http_proxy", null);
			ServicePointManager.ServerCertificateValidationCallback = null;
			_Server.Stop();
			try { Directory.Delete(_Certs, true); } catch { }
			File.Delete(SettingFile);
			File.Delete(SettingFile + ".old");
		}

		static byte[] Enc(string s) { return Obfuscater.EncryptToBytes(s, TwitterClient._KeyString); }

		static void WaitFor(Func<bool> done, string what)
		{
			for (var sw = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
				Assert.True(sw.ElapsedMilliseconds < 30000, "timed out waiting for " + what);
		}

		/// <summary>https (CONNECT) to the stand-in: its CA is trusted</summary>
		static void TrustStandIn() { ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => e == System.Net.Security.SslPolicyErrors.None || c.Issuer.Contains("Stand-in CA"); }

		void StartHost()
		{
			_Host = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = Dir, ShadowCopyFiles = "false" });
			_Host.DoCallBack(TrustStandIn);
			_Thread = new Thread(() => _Host.ExecuteAssembly(Path.Combine(Dir, "BouyomiChan.exe")));
			_Thread.SetApartmentState(ApartmentState.STA);
			_Thread.Start();
		}

		void CloseHost()
		{
			WaitFor(() => Ask("close") != null, "the modal windows opened by the test to return");
			Assert.True(_Thread.Join(20000), "host did not close");
			AppDomain.Unload(_Host);
		}

		string Ask(string name) { return Probe.Ask(_Host, name); }

		/// <summary>Runs in the host's domain: does one step on the host's UI thread and hands back a text.</summary>
		[Serializable]
		sealed class Probe
		{
			readonly string _Name;
			Probe(string name) { _Name = name; }
			static string Answer(string name)
			{
				FormMain host = Pub.FormMain;
				if (host == null || !host.IsHandleCreated) return null;
				// posted to the host's UI thread: under Mono, Invoke from a pool thread sometimes ran the step on that thread
				return (string)host.EndInvoke(host.BeginInvoke((Func<string>)delegate {
					FormTwitter form = Application.OpenForms.OfType<FormTwitter>().SingleOrDefault();
					FormSetupOAuth oauth = Application.OpenForms.OfType<FormSetupOAuth>().SingleOrDefault();
					switch (name) {
						case "plugins": return string.Join(",", host.Plugins.Select(p => p.Name));
						case "form": return form.Visible + " " + form.Text + " " + (form.SettingFormData == host.Plugins.Single(p => p.Name == "Twitter").SettingFormData);
						case "hide": form.Hide(); return "hidden";
						case "popup":	// the new-tweet popup, its setting never read from a window: on the host's UI thread, at the screen's bottom right
							Form roll = Application.OpenForms.OfType<FormTweetRoll>().Single();
							Rectangle area = Screen.PrimaryScreen.WorkingArea;
							return roll.InvokeRequired + " " + (roll.Right == area.Right && roll.Bottom == area.Bottom);
						case "quickview":	// the quick view opens on the host's UI thread
							form.OpenQuickView(200, 100, "<html></html>", false);
							Form view = Application.OpenForms.OfType<WebBrowserSingle>().Single();
							view.Close();
							return view.InvokeRequired + " " + view.IsDisposed;
						case "markread":	// the view's mark-read button (F6): no row stays bold, and the grid draws them again
							DataGridView grid = All(form).OfType<DataGridView>().Single();
							int drawn = 0;
							InvalidateEventHandler count = delegate { drawn++; };
							grid.Invalidated += count;
							All(form).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripButton>()).Single(b => b.Name == "toolStripButtonViewOpen").PerformClick();
							grid.Invalidated -= count;
							return grid.Rows.Cast<DataGridViewRow>().Count(r => r.Cells[0].InheritedStyle.Font.Bold) + " " + (drawn > 0);
						case "treefocus": return form.treeView.Focused.ToString();
						case "dblclick":	// a left double click on the grid while it has no current row
							DataGridView rowless = All(form).OfType<DataGridView>().Single();
							rowless.CurrentCell = null;
							typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(rowless, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0) });
							return (rowless.CurrentRow == null).ToString();
						case "quickview title":	// a URL expand extension's quick view link, its page title holding '&', followed: the view opens with that title
							string link = form.CreateQuickViewLinkCommand(200, 100, "Tom & Jerry", "http://example.com/?a=1&b=2");
							form.ExecuteQuickViewLinkCommand(Regex.Match(link, "cmd://quickbrowser@([^\"]*)").Groups[1].Value);
							Form titled = Application.OpenForms.OfType<WebBrowserSingle>().Single();
							titled.Close();
							return titled.Text;
						case "zero point":	// the plug-in's settings: the option shown as leaving zero-point tweets unread switched off
							PropertyDescriptor unread = TypeDescriptor.GetProperties(form.SettingFormData.PBase).Cast<PropertyDescriptor>().Single(d => d.DisplayName == "01)自動既読判定ポイントがゼロの場合に未読のままにする");
							unread.SetValue(form.SettingFormData.PBase, false);
							return form.Client.Setting.NotOpenAtZeroPoint + " " + form.Client.Setting.TalkAtZeroPoint;
						case "popup html":	// the popup's HTML of a status, a DM and a profile change of a user whose name and description hold markup
							FormTweetRoll pop = Application.OpenForms.OfType<FormTweetRoll>().Single();
							string eve = "{\"id\":1099,\"screen_name\":\"eve\",\"name\":\"<b>Eve</b>\",\"description\":\"<i>me</i>\"}";
							OdbStatus said;
							form.Client.TryAddAndGetStatus(new TwitterStatus((JsonObject)new Parser("{\"id\":39999999002,\"text\":\"hi\",\"user\":" + eve + "}").Top), out said, false, true, true, null);
							OdbDirectMessage sent;
							form.Client.TryAddAndGetDirectMessage(new TwitterDirectMessage((JsonObject)new Parser("{\"id\":49999999002,\"text\":\"yo\",\"sender_id\":1099,\"recipient_id\":1001,\"sender\":" + eve
								+ ",\"recipient\":{\"id\":1001,\"screen_name\":\"misa_test\",\"name\":\"misa\"}}").Top), out sent, true, null);
							var change = new UserUpdateInformation(form.Client, said.User, UserUpdateInformation.Kind.Description, "<i>me</i>", "<s>you</s>");
							MethodInfo create = typeof(FormTweetRoll).GetMethod("FormTweetRoll_LateResolveAlertCreating", BindingFlags.NonPublic | BindingFlags.Instance);
							return string.Join("|", new object[] { said, sent, change }.Select(item =>
							{
								var alert = new AlertRollForm.LateResolveAlertCreatingEventArgs(item);
								create.Invoke(pop, new object[] { pop, alert });
								return Regex.Matches(alert.Html, "<[bis]>").Count + " " + Regex.Matches(alert.Html, "&lt;[bis]&gt;").Count;
							}));
						case "filter":	// the shown list searched ("ツイート検索　現在表示中の一覧") for a word in full-width capitals: the rows lit up
							ToolStrip bar = All(form).OfType<ToolStrip>().Single(t => t.Name == "toolStrip");
							bar.Items.OfType<ToolStripComboBox>().Single(c => c.Name == "toolStripComboBoxSearch").Text = "ＲＥＡＤＩＮＧ";
							bar.Items.OfType<ToolStripSplitButton>().Single().DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text.EndsWith("現在表示中の一覧")).PerformClick();
							return string.Join("|", All(form).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
								.Where(r => r.InheritedStyle.BackColor == Color.Yellow).Select(r => r.Cells[(int)FormTwitter.Columns.本文].Value));
						case "edit public":	// the public timeline's settings opened from the tree's toolbar (a modal dialog: the next ask runs inside it)
							TreeNode pub = form.FixedNodes[FormTwitter.FixedIds.PublicTL];
							pub.TreeView.SelectedNode = pub;
							Modal(form, All(form).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripButton>()).Single(b => b.Name == "toolStripButtonTreeSetting").PerformClick);
							return "opening";
						case "timer on":	// ... its timer switched on every 120 s, and OK: whether the update timer has the target
							FormTargetSetting edit = Application.OpenForms.OfType<FormTargetSetting>().SingleOrDefault();
							if (edit == null) return null;
							All(edit).OfType<CheckBox>().Single(c => c.Text.StartsWith("タイマー")).Checked = true;
							All(edit).OfType<NumericUpDown>().Single(n => n.Maximum == 86400).Value = 120;
							All(edit).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
							return form.Client.UpdateTimer.Contains(form.ViewProviders.OfType<FormTwitter.ViewProviderPublicTL>().Single().Target).ToString();
						case "button": host.toolStrip.Items.OfType<ToolStripButton>().Last().PerformClick(); return form.Visible.ToString();
						case "reload":	// the home timeline chosen in the tree and fetched by hand (the view's reload button)
							TreeNode home = form.FixedNodes[FormTwitter.FixedIds.HomeTL];
							home.TreeView.SelectedNode = home;
							home.TreeView.Focus();
							All(form).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripButton>()).Single(b => b.Name == "toolStripButtonViewReload").PerformClick();
							return form.ViewProviders.OfType<FormTwitter.ViewProviderHomeTL>().Single().NodeText + " " + All(form).OfType<DataGridView>().Single().Rows.Count;
						case "authorize":	// the first step of the permission dialog: the authorize page it shows
							if (oauth == null) return null;
							All(oauth).OfType<Button>().First(b => b.Text.StartsWith("1.")).PerformClick();
							return All(oauth).OfType<TextBox>().First(t => t.ReadOnly).Text;
						case "no":	// the first start's questions (import follows, sample targets) answered No
						case "yes":	// ... or Yes
						case "ok":	// the completion box
							Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
							if (box == null) return null;
							box.DialogResult = name == "no" ? DialogResult.No : name == "yes" ? DialogResult.Yes : DialogResult.OK;
							return box.Text;
						case "signedin": return form.Text + " " + form.Client.Twitter.OAuth.Authorized;
						case "quick import":	// the first start's quick import, taken for an account that follows over 100 users
							Modal(form, delegate { using (var quick = new FormSetupImportFollow(form, null, true)) quick.ShowDialog(); });
							return "opening";
						case "import rows":	// the import window once done and no box is left open: its rows' results and whether it offers a retry
							Form imported = Application.OpenForms.OfType<FormSetupImportFollow>().SingleOrDefault();
							if (imported == null || All(imported).OfType<Button>().Single(b => b.Name == "buttonClose").Text != "閉じる"
								|| Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm")) return null;
							string rows = string.Join("|", All(imported).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[2].Text));
							bool retry = All(imported).OfType<Button>().Single(b => b.Name == "buttonRetry").Visible;
							imported.Close();
							return rows + "|retry " + retry;
						case "close":	// once the modal windows opened here have returned: a close asked inside a modal loop leaves the host running
							if (_Modals > 0) return null;
							host.Close();
							return "closed";
						case "html":	// the detail view's HTML of a status text (the DOM it goes into does not exist under Mono)
							string tag, tagId;
							return form.ConvertToHtml("#weather http://example.com/a?b=1&c=2 & <\n@alice", UrlExpandExtensionView.CurrentTweet, false, null, null, "", out tag, out tagId);
						case "show bit.ly":	// the home timeline's row with a bit.ly link selected (shown in the detail view)
							DataGridView timeline = All(form).OfType<DataGridView>().Single();
							timeline.ClearSelection();
							timeline.Rows.Cast<DataGridViewRow>().First(r => ((string)r.Cells[(int)FormTwitter.Columns.本文].Value).Contains("bit.ly")).Selected = true;
							return "shown";
					}
					if (name == "test input")	// the DEBUG menu's test input: a status JSON taken in (again with the form left open)
					{
						FormTestInput input = Application.OpenForms.OfType<FormTestInput>().SingleOrDefault();
						if (input == null)
						{
							All(form).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripDropDownButton>()).SelectMany(b => b.DropDownItems.OfType<ToolStripMenuItem>()).Single(i => i.Text == "テストデータ入力画面表示").PerformClick();
							input = Application.OpenForms.OfType<FormTestInput>().Single();
							All(input).OfType<TextBox>().Single().Text = "{\"id\":39999999001,\"text\":\"test input\",\"user\":{\"id\":1002,\"screen_name\":\"alice\",\"name\":\"Alice\",\"profile_image_url\":\"http://a0.twimg.com/profile_images/1002/alice_normal.png\"}}";
						}
						All(input).OfType<Button>().Single().PerformClick();
						return All(input).OfType<Label>().Last().Text;
					}
					if (name.StartsWith("shorten ")) return form.ShortenUrl(name.Substring(8));
					if (name.StartsWith("expanded "))	// the short URL's expansion known locally (ShortURL.db), without asking
					{
						string url;
						return form.Client.TryExpandedShortUrlLocal(name.Substring(9), out url) ? url : null;
					}
					if (name.StartsWith("pin "))
					{
						All(oauth).OfType<TextBox>().First(t => !t.ReadOnly).Text = name.Substring(4);
						All(oauth).OfType<Button>().First(b => b.Text == "OK").PerformClick();
						return oauth.DialogResult.ToString();
					}
					return null;
				}));
			}
			static int _Modals;
			/// <summary>Opens a modal window later on the host's UI thread (the next steps run inside its loop).</summary>
			static void Modal(Control on, MethodInvoker open)
			{
				Interlocked.Increment(ref _Modals);
				on.BeginInvoke((MethodInvoker)delegate { try { open(); } finally { Interlocked.Decrement(ref _Modals); } });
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
			StartSignedIn(true);
			try
			{
				// (the host loads every Plugin_*.dll in its folder: Plugin_Clipboard is there too)
				Loaded();
				Assert.Equal("True Twitter - 棒読みちゃん [misa_test] True", Ask("form"));
				// under Mono a second UI thread takes the X events the main one waits for: the popup and the quick view run on the host's
				Assert.Equal("False True", Ask("popup"));
				Assert.Equal("False True", Ask("quickview"));
				Assert.Equal("Tom & Jerry", Ask("quickview title"));
				Assert.Equal("True", Ask("dblclick"));
				// the plug-in's button on the host's toolbar brings the window back after it was hidden
				Ask("hide");
				Assert.Equal("True", Ask("button"));
				// the home timeline fetched from the stand-in: its statuses are listed, the first is opened (read) and the
				// node counts the rest as unread
				string[] home = Ask("reload").Split(' ');
				Assert.Equal("ホームTL", home[0]);
				Assert.True(int.Parse(home[2]) > 1, "rows: " + home[2]);
				Assert.Equal("(" + (int.Parse(home[2]) - 1) + ")", home[1]);
				// the keyboard focus is back on the tree once the reload's modal loading circle has closed
				Assert.Equal("True", Ask("treefocus"));
				Assert.Equal("0 True", Ask("markread"));
				Assert.Equal("Reading the stand-in docs", Ask("filter"));
				// markup in a user's name or profile shows as text in the popup: no tag of it is left in the HTML
				Assert.Equal("0 1|0 1|0 3", Ask("popup html"));
				// the settings option that leaves zero-point tweets unread sets that rule, not the one for reading aloud
				Assert.Equal("False True", Ask("zero point"));
			}
			finally
			{
				CloseHost();
			}
			// the plug-in's End closed the window, which saved its settings (tree, window bounds) beside the DLL
			var saved = new FormTwitter.FormTwitterSetting();
			saved.Load(SettingFile);
			Assert.NotNull(saved.Form);
			Assert.Contains(saved.TreeItems.Nodes, n => n is FormTwitter.SettingTreeTopic);
		}

		void StartSignedIn(bool popup = false)
		{
			var setting = new FormTwitter.FormTwitterSetting();
			setting.Client = new TwitterClient.TwitterClientSetting
			{
				AccessTokenKey = Enc("1001-standinAccessToken"), AccessTokenSecret = Enc("standinAccessSecretMisa"),
				ScreenName = Enc("misa_test"), UserId = Enc("1001"), PrvVersion = TwitterClient.Version,
			};
			setting.CheckFriendsAndFollows = false;
			setting.LatestPopup = popup;
			setting.Save(SettingFile);
			StartHost();
		}

		void Loaded() { WaitFor(() => (Ask("plugins") ?? "").Split(',').Contains("Twitter"), "the host to load Plugin_Twitter"); }

		[Fact]
		public void EditedTargetTimerRunsAtOnceAndIsSaved()
		{
			StartSignedIn();
			try
			{
				Loaded();
				Ask("edit public");
				string scheduled = null;
				WaitFor(() => (scheduled = Ask("timer on")) != null, "the target's settings dialog");
				Assert.Equal("True", scheduled);
			}
			finally
			{
				CloseHost();
			}
			var saved = new FormTwitter.FormTwitterSetting();
			saved.Load(SettingFile);
			Target target = saved.TreeItems.Nodes.SelectMany(n => n.Nodes).OfType<FormTwitter.SettingTreeTarget>().Select(n => n.Target).OfType<TargetPublicTL>().Single();
			Assert.True(target.TimerCheck);
			Assert.Equal(120, target.TimerCheckSpan);
		}

		[Fact]
		public void StatusTextBecomesDetailHtmlWithLinksEscapesAndBreaks()
		{
			StartSignedIn();
			try
			{
				Loaded();
				Assert.Equal("<a class=\"hash_link\" href=\"cmd://searchhashtag@weather\">#weather</a>&nbsp;"
					+ "<a class=\"site_link\" href=\"http://example.com/a?b=1&amp;c=2\" target=\"_blank\" >http://example.com/a?b=1&amp;c=2</a>"
					+ "&nbsp;&amp;&nbsp;&lt;<br><a class=\"name_link\" href=\"cmd://showuser2a@alice\">@alice</a>", Ask("html"));
			}
			finally
			{
				CloseHost();
			}
		}

		[Fact]
		public void ShownBitLyStatusIsExpandedAndKeptInShortUrlDb()
		{
			StartSignedIn();
			string shortUrl;
			try
			{
				Loaded();
				// a long URL shortened as the window does before posting, then posted by a seed user
				shortUrl = Ask("shorten http://example.com/a/long/page");
				Assert.StartsWith("http://bit.ly/", shortUrl);
				_Server.Command("post alice look " + shortUrl);
				Ask("reload");
				Assert.Null(Ask("expanded " + shortUrl));
				Ask("show bit.ly");
				WaitFor(() => Ask("expanded " + shortUrl) == "http://example.com/a/long/page", "the short URL's expansion through its redirect");
			}
			finally
			{
				CloseHost();
			}
			// the next start finds it in ShortURL.db
			StartHost();
			try
			{
				Loaded();
				Assert.Equal("http://example.com/a/long/page", Ask("expanded " + shortUrl));
			}
			finally
			{
				CloseHost();
			}
		}

		[Fact]
		public void DebugTestInputTakesAStatusInOnce()
		{
			StartSignedIn();
			try
			{
				Loaded();
				Assert.Equal("追加しました: 39999999001", Ask("test input"));
				Assert.Equal("追加済みです: 39999999001", Ask("test input"));
			}
			finally
			{
				CloseHost();
			}
		}

		/// <summary>The import's rows once it is done; its boxes (registering users it fetched nothing for, the end) answered No.</summary>
		string[] FinishImport()
		{
			string rows = null;
			WaitFor(() => { Ask("no"); return (rows = Ask("import rows")) != null; }, "the import to finish");
			return rows.Split('|');
		}

		[Fact]
		public void FirstStartSetupWithTheFollowImportRunsOnce()
		{
			// an earlier version's settings file: it brings the access token, and this version's setup runs as on a first start
			new FormTwitter.Settings_Twitter
			{
				AccessTokenKey = Enc("1001-standinAccessToken"), AccessTokenSecret = Enc("standinAccessSecretMisa"),
				ScreenName = Enc("misa_test"), UserId = Enc("1001"),
			}.Save(SettingFile);
			StartHost();
			try
			{
				// the service answers "over capacity" to every fetch of a list's statuses
				_Server.Command("overload /lists/[^/]+/statuses");
				WaitFor(() => Ask("yes") == "初回起動時のセットアップ", "the follow import question");
				string[] rows = FinishImport();
				Assert.Contains(rows, r => r.Contains("/"));
				Assert.All(rows.Where(r => r.Contains("/")), r => Assert.StartsWith("失敗 ", r));
				Assert.Equal("retry True", rows.Last());
				// the import's window, closed, shows the main window again: that does not start the setup a second time
				string box = null;
				WaitFor(() => (box = Ask("ok")) != null, "the setup's next box");
				Assert.Equal("完了", box);
				WaitFor(() => (Ask("plugins") ?? "").Split(',').Contains("Twitter"), "the plug-in's Begin to return");
				// the quick import (taken for an account that follows over 100 users), the home timeline over capacity: each page failed
				_Server.Command("overload home_timeline");
				Ask("quick import");
				rows = FinishImport();
				Assert.Equal(Enumerable.Range(1, 16).Select(i => "失敗 タイムライン取得" + i + "回目"), rows.Take(16));
				Assert.Equal("retry True", rows.Last());
			}
			finally
			{
				CloseHost();
			}
		}

		[Fact]
		public void FirstStartSignsInWithThePinFromTheAuthorizePage()
		{
			StartHost();
			try
			{
				string url = null;
				WaitFor(() => (url = Ask("authorize")) != null, "the permission dialog");
				// the user signs in on the authorize page the dialog shows and reads the PIN there
				TrustStandIn();
				var req = (HttpWebRequest)WebRequest.Create(url);
				req.Proxy = new WebProxy("http://127.0.0.1:" + _Server.Port);
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				byte[] body = Encoding.UTF8.GetBytes("oauth_token=" + Regex.Match(url, "oauth_token=([^&]+)").Groups[1].Value
					+ "&session%5Busername_or_email%5D=misa_test&session%5Bpassword%5D=misa-pass");
				using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
				string page;
				using (var r = new StreamReader(req.GetResponse().GetResponseStream())) page = r.ReadToEnd();
				Assert.Equal("OK", Ask("pin " + Regex.Match(page, @"oauth_pin"">\s*(\d+)").Groups[1].Value));
				WaitFor(() => Ask("no") == "完了", "the first start's setup to finish");
				Loaded();	// the plug-in's Begin returned
				Assert.Equal("Twitter - 棒読みちゃん [misa_test] True", Ask("signedin"));
			}
			finally
			{
				CloseHost();
			}
			// the access token is kept for the next start
			var saved = new FormTwitter.FormTwitterSetting();
			saved.Load(SettingFile);
			Assert.Equal("misa_test", Obfuscater.DecryptToString(saved.Client.ScreenName, TwitterClient._KeyString));
			Assert.StartsWith("1001-", Obfuscater.DecryptToString(saved.Client.AccessTokenKey, TwitterClient._KeyString));
		}
	}
}
