/*
 * Tests the clipboard plug-in inside a real host form (FormMain), with every host on one shared
 * STA UI thread that runs a message loop. Host builds the form on that thread and sends each call
 * there through OnUi, which has a bounded wait. Copy puts text on the clipboard from a separate
 * process via a shell command, and WaitSpoken polls the host's log list box until the text
 * appears. Settings change through the real settings dialog: InSettingForm opens it without
 * waiting, finds the visible SettingForm, acts on it, then waits for it to close.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MISAZO.BouyomiChanApp;
using MISAZO.Utility;
using MISAZO.XmlSerializerSetting;
using Xunit;
using ClipboardSettings = Plugin_Clipboard.Plugin_Clipboard.Settings_Clipboard;

namespace Tests
{
	/// <summary>The host stand-in with Plugin_Clipboard loaded, run on its own UI thread.</summary>
	sealed class Host : IDisposable
	{
		/// <summary>
		/// Folder of the assembly that holds FormMain; the host loads the plug-in from here, and
		/// the plug-in's settings file sits beside it.
		/// </summary>
		public static readonly string Dir = Path.GetDirectoryName(typeof(FormMain).Assembly.Location);
		public static readonly string SettingFile = Path.Combine(Dir, "Plugin_Clipboard.setting");
		public FormMain Form;
		// One UI thread with a message loop runs every host of the test run.
		static readonly Control Dispatcher = StartUiThread();

		/// <summary>
		/// Creates the shared UI thread and returns a Control bound to it, which is used to marshal
		/// work onto that thread.
		/// </summary>
		static Control StartUiThread()
		{
			Control dispatcher = null;
			var ready = new ManualResetEventSlim();
			var thread = new Thread(() => {
				dispatcher = new Control();
				// Reading Handle creates the window handle on this thread; without a handle,
				// InvokeRequired and BeginInvoke cannot target this thread.
				dispatcher.Handle.ToString();
				ready.Set();
				// Application.Run with no form pumps messages for the life of the process, and
				// IsBackground lets the test run exit while it is still running.
				Application.Run();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			// The wait keeps the static field from being set before the thread has assigned
			// dispatcher.
			ready.Wait(30000);
			return dispatcher;
		}

		public Host(bool keepSettings = false)
		{
			// Deleting the file makes the plug-in start from its default settings; keepSettings is
			// used to test that settings are restored.
			if (!keepSettings) File.Delete(SettingFile);
			Form = Ui(() => { var f = new FormMain(Dir, "Plugin_Clipboard.dll"); f.Show(); return f; });
			// Assert.Single fails the host unless exactly one plug-in was loaded.
			Assert.Single(Form.Plugins);
		}
		public T Ui<T>(Func<T> f) { return OnUi(f); }
		public void Ui(Action a) { OnUi(() => { a(); return 0; }); }
		/// <summary>Runs f on the hosts' UI thread (bounded wait).</summary>
		public static T OnUi<T>(Func<T> f)
		{
			// On the UI thread itself, f runs directly, because BeginInvoke followed by a wait
			// would block the loop that has to run it.
			if (!Dispatcher.InvokeRequired) return f();
			var r = Dispatcher.BeginInvoke(f);
			// A hung UI thread fails the test after 15 seconds instead of blocking the run.
			Assert.True(r.AsyncWaitHandle.WaitOne(15000), "host UI thread does not answer");
			return (T)Dispatcher.EndInvoke(r);
		}
		public IPlugin Plugin { get { return Form.Plugins[0]; } }
		public ClipboardSettings Settings { get { return (ClipboardSettings)Plugin.SettingFormData.Setting; } }
		/// <summary>
		/// The plug-in's button is taken to be the last ToolStripButton on the host's toolbar.
		/// </summary>
		public ToolStripButton Button { get { return Ui(() => Form.toolStrip.Items.OfType<ToolStripButton>().Last()); } }
		public string[] Log { get { return Ui(() => Form.listBoxLog.Items.Cast<string>().ToArray()); } }

		/// <summary>Copies text from another process (xsel, which offers the text as text only), then lets the host
		/// poll the clipboard at once unless told not to.</summary>
		public void Copy(string text, bool poll = true, string copier = "xsel -b -i")
		{
			// The copier command is wrapped in single quotes for sh -c, and the text goes in on
			// standard input; closing the input marks its end.
			var copy = Process.Start(new ProcessStartInfo("sh", "-c '" + copier + "'") { UseShellExecute = false, RedirectStandardInput = true });
			copy.StandardInput.Write(text);
			copy.StandardInput.Close();
			Assert.True(copy.WaitForExit(5000), copier + " did not start");
			// The new owner may not answer the first read: poll until the host has seen the text.
			var sw = Stopwatch.StartNew();
			// Each pass makes the host check the clipboard on the UI thread, then reads the text
			// back; with poll false the loop is skipped and the host is left to notice the change
			// on its own.
			while (poll && Ui(() => { Form.CheckClipboard(); return Clipboard.GetText(); }) != text) {
				Assert.True(sw.ElapsedMilliseconds < 5000, "clipboard does not hold: " + text);
				Thread.Sleep(20);
			}
		}
		public void WaitSpoken(string text)
		{
			var sw = Stopwatch.StartNew();
			// Each read of Log goes through the UI thread, and the failure message lists the whole
			// log.
			while (!Log.Contains(text)) {
				Assert.True(sw.ElapsedMilliseconds < 10000, "not spoken: " + text + " | log: " + string.Join(" | ", Log));
				Thread.Sleep(50);
			}
		}

		/// <summary>Opens the plug-in's settings from the host's menu, sets properties and presses OK or Cancel.</summary>
		public void EditSettings(bool ok, params (string name, object value)[] values)
		{
			// The first item of the host's plug-in menu opens the settings dialog; properties are
			// found by name on the object in its PropertyGrid.
			InSettingForm(() => Form.menuPlugins.DropDownItems[0].PerformClick(), form => {
				var page = All(form).OfType<PropertyGrid>().Single().SelectedObject;
				foreach (var v in values) TypeDescriptor.GetProperties(page)[v.name].SetValue(page, v.value);
				Press(form, ok);
			});
		}
		/// <summary>Runs open on the UI thread (it shows a SettingForm as a dialog), then act on the form there; waits for it to close.</summary>
		public static void InSettingForm(Action open, Action<SettingForm> act)
		{
			// BeginInvoke is used instead of OnUi because open blocks in ShowDialog until the form
			// closes.
			Dispatcher.BeginInvoke(open);
			var sw = Stopwatch.StartNew();
			SettingForm form = null;
			while ((form = OnUi(() => Application.OpenForms.OfType<SettingForm>().FirstOrDefault(f => f.Visible))) == null) {
				Assert.True(sw.ElapsedMilliseconds < 10000, "settings form did not open");
				Thread.Sleep(50);
			}
			// act runs on the UI thread while the dialog's modal loop is pumping.
			OnUi(() => { act(form); return 0; });
			// Both waits share one stopwatch, so 20 seconds covers opening and closing together.
			while (OnUi(() => form.Visible)) {
				Assert.True(sw.ElapsedMilliseconds < 20000, "settings form did not close");
				Thread.Sleep(50);
			}
		}
		/// <summary>
		/// Single throws unless the form has exactly one button with the wanted DialogResult.
		/// </summary>
		public static void Press(Form form, bool ok) { All(form).OfType<Button>().Single(b => b.DialogResult == (ok ? DialogResult.OK : DialogResult.Cancel)).PerformClick(); }
		/// <summary>
		/// Returns every descendant depth-first, each control placed before its own children.
		/// </summary>
		public static Control[] All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray(); }

		public void Dispose()
		{
			// The settings-persistence test relies on this close to write the plug-in's settings
			// file.
			Ui(() => Form.Close());
		}
	}

	public class ClipboardTests
	{
		[Fact]
		public void TextCopiedByAnotherProcessIsSpoken()
		{
			using (var host = new Host()) {
				// poll: false means the text can only be spoken if the host checks the clipboard
				// by itself.
				host.Copy("copied by another process", poll: false);
				host.WaitSpoken("copied by another process");
			}
		}

		[Fact]
		public void PollSurvivesAClipboardMonoCannotRead()
		{
			using (var host = new Host()) {
				// Once this process has copied, Mono asks a new owner for the registered System.String format too; xclip
				// answers it with its text, which Mono cannot deserialize.
				host.Ui(() => Clipboard.SetText("abc"));
				// The host reads "abc", which this process copied, and logs it first.
				host.Ui(() => host.Form.CheckClipboard());
				host.Copy("next", poll: false, copier: "xclip -selection clipboard");
				// The host keeps checking while xclip owns the clipboard; these checks must not
				// break later polling.
				for (int i = 0; i < 20; i++) { host.Ui(() => host.Form.CheckClipboard()); Thread.Sleep(20); }
				host.Copy("next");
				host.WaitSpoken("next");
				// The log must hold "abc" and "next" once each, with no entry from the unreadable
				// clipboard.
				Assert.Equal(new[] { "abc", "next" }, host.Log);
			}
		}

		[Fact]
		public void OneCopyIsReadOnceWhileAnotherUiThreadPumps()
		{
			using (var host = new Host()) {
				// With SkipSame off, a second read of the same copy would show up as a second log
				// entry.
				host.EditSettings(true, ("SkipSame", false));
				// a plug-in window on a UI thread of its own (as FormTwitter's new-tweet popup)
				Form form = null;
				var shown = new ManualResetEventSlim();
				// A second thread runs its own message loop with a form, and the test waits until
				// that form has loaded.
				new Thread(() => { form = new Form(); form.Load += delegate { shown.Set(); }; Application.Run(form); }) { IsBackground = true }.Start();
				Assert.True(shown.Wait(10000));
				host.Ui(() => Clipboard.SetText("@misa_test テストがんばって"));
				// One copy, checked 500 times, must give exactly one log entry (Assert.Single
				// below).
				for (int i = 0; i < 500; i++) host.Ui(() => host.Form.CheckClipboard());
				host.WaitSpoken("@misa_test テストがんばって");
				form.Invoke((Action)form.Close);
				Assert.Single(host.Log);
			}
		}

		[Fact]
		public void ToolbarButtonTurnsReadingOffAndOnWithGreyIcon()
		{
			using (var host = new Host()) {
				var button = host.Button;
				var iconOn = host.Ui(() => button.Image);
				host.Ui(() => button.PerformClick());
				// Switching reading off replaces the button image, and switching it back on
				// restores the same instance.
				Assert.NotSame(iconOn, host.Ui(() => button.Image));
				// Copy polls, so the host sees "while off" while reading is off, and the text must
				// never reach the log.
				host.Copy("while off");
				host.Ui(() => button.PerformClick());
				Assert.Same(iconOn, host.Ui(() => button.Image));
				host.Copy("while on");
				host.WaitSpoken("while on");
				Assert.DoesNotContain("while off", host.Log);
			}
			using (var red = new Bitmap(2, 2)) {
				// A red pixel with alpha 200 must come out grey: R, G and B equal and within
				// 70–82, with the alpha kept.
				red.SetPixel(0, 0, Color.FromArgb(200, 255, 0, 0));
				var c = BitmapGrayScale.Convert(red).GetPixel(0, 0);
				Assert.Equal(c.R, c.G);
				Assert.Equal(c.G, c.B);
				Assert.InRange(c.R, 70, 82);
				Assert.Equal(200, c.A);
			}
		}

		[Fact]
		public void SkipSameAndSkipRegexFromTheSettingsForm()
		{
			using (var host = new Host()) {
				// The skip pattern in force is "^//" (see the assertion further down), so "//note"
				// is skipped, and the repeated "same" is dropped because SkipSame is on.
				host.EditSettings(true, ("SkipRegexEnable", true));
				host.Copy("same");
				host.WaitSpoken("same");
				host.Copy("//note");
				host.Copy("same");
				host.Copy("marker1");
				host.WaitSpoken("marker1");
				Assert.Equal(new[] { "same", "marker1" }, host.Log);
				// Cancel must leave both settings unchanged.
				host.EditSettings(false, ("SkipSame", false), ("SkipRegexPattern", "^#"));
				Assert.True(host.Settings.SkipSame);
				Assert.Equal("^//", host.Settings.SkipRegexPattern);
				// After OK, repeats are spoken and only "#hidden" matches the skip pattern, so
				// "//note" is logged twice.
				host.EditSettings(true, ("SkipSame", false), ("SkipRegexPattern", "^#"));
				host.Copy("//note");
				host.Copy("#hidden");
				host.Copy("//note");
				host.Copy("marker2");
				host.WaitSpoken("marker2");
				Assert.Equal(new[] { "same", "marker1", "//note", "//note", "marker2" }, host.Log);
			}
		}

		[Fact]
		public void CopyInputBoxAndClearTasks()
		{
			using (var host = new Host()) {
				// CopyInputBox copies clipboard text into the source box, and ClearTasks drops
				// talk tasks that are still queued.
				host.EditSettings(true, ("CopyInputBox", true), ("ClearTasks", true));
				// The long task goes first so that "queued" is still waiting when the copy
				// arrives.
				Pub.AddTalkTask(new string('x', 100));
				Pub.AddTalkTask("queued");
				host.Copy("fresh text");
				host.WaitSpoken("fresh text");
				Assert.DoesNotContain("queued", host.Log);
				Assert.Equal("fresh text", host.Ui(() => host.Form.textBoxSource.Text));
			}
		}

		[Fact]
		public void SettingsAreSavedAtEndAndRestoredAtBegin()
		{
			using (var host = new Host()) {
				host.EditSettings(true, ("SkipRegexEnable", true), ("SkipRegexPattern", "^#"), ("CopyInputBox", true));
				// Turns reading off, so the saved Enable is false when the settings are read back.
				host.Ui(() => host.Button.PerformClick());
			}
			Assert.True(File.Exists(Host.SettingFile));
			using (var host = new Host(keepSettings: true)) {
				Assert.False(host.Settings.Enable);
				// Switches reading back on; the restored pattern "^#" hides "#hidden", and the
				// restored CopyInputBox fills the source box.
				host.Ui(() => host.Button.PerformClick());
				host.Copy("#hidden");
				host.Copy("shown");
				host.WaitSpoken("shown");
				Assert.DoesNotContain("#hidden", host.Log);
				Assert.Equal("shown", host.Ui(() => host.Form.textBoxSource.Text));
			}
		}
	}
}
