// Stand-in for the main window of the text-to-speech program BouyomiChan: it hosts the Plugin_*.dll
// plug-ins, speaks through TalkQueue, and plays the Windows clipboard viewer chain for them (Mono).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MISAZO.XmlSerializerSetting;

namespace MISAZO.BouyomiChanApp
{
	public class FormMain : Form
	{
		public TextBox textBoxSource;
		public ToolStrip toolStrip;
		public ListBox listBoxLog;
		public ToolStripMenuItem menuPlugins;
		public readonly List<IPlugin> Plugins = new List<IPlugin>();
		public readonly TalkQueue Talk;
		private readonly string _Folder, _Pattern;
		private readonly Timer _ClipboardTimer = new Timer();
		private string _ClipboardText;

		public FormMain() : this(AppDomain.CurrentDomain.BaseDirectory, "Plugin_*.dll") { }

		/// <summary>The host loads the plug-ins matching pattern in folder when it is shown.</summary>
		public FormMain(string folder, string pattern)
		{
			_Folder = folder;
			_Pattern = pattern;
			Text = "BouyomiChan (stand-in)";
			ClientSize = new Size(520, 360);
			MenuStrip menu = new MenuStrip();
			menuPlugins = new ToolStripMenuItem("プラグイン");
			menu.Items.Add(menuPlugins);
			toolStrip = new ToolStrip();
			toolStrip.Items.Add("再生", null, delegate { Pub.AddTalkTask(textBoxSource.Text); });
			toolStrip.Items.Add("停止", null, delegate { Pub.ClearTalkTasks(); });
			textBoxSource = new TextBox();
			textBoxSource.Dock = DockStyle.Top;
			listBoxLog = new ListBox();
			listBoxLog.Dock = DockStyle.Fill;
			listBoxLog.IntegralHeight = false;
			Controls.Add(listBoxLog);
			Controls.Add(textBoxSource);
			Controls.Add(toolStrip);
			Controls.Add(menu);
			MainMenuStrip = menu;
			Talk = new TalkQueue(Spoken);
			Pub.FormMain = this;
			_ClipboardTimer.Interval = 100;
			_ClipboardTimer.Tick += delegate { CheckClipboard(); };
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			string[] files = Directory.GetFiles(_Folder, _Pattern);
			Array.Sort(files);
			foreach (string path in files) {
				try {
					foreach (Type t in Assembly.LoadFrom(path).GetExportedTypes()) {
						if (!t.IsClass || t.IsAbstract || !typeof(IPlugin).IsAssignableFrom(t)) continue;
						IPlugin plugin = (IPlugin)Activator.CreateInstance(t);
						plugin.Begin();
						Plugins.Add(plugin);
						menuPlugins.DropDownItems.Add(plugin.Name, null, delegate { OpenSetting(plugin); });
						Console.WriteLine("plugin: " + plugin.Name + " " + plugin.Version + " (" + Path.GetFileName(path) + ")");
					}
				} catch (Exception ex) {
					Console.Error.WriteLine("plugin failed: " + path + ": " + ex);
				}
			}
			lock (_XlibLock.GetValue(null)) _ClipboardText = Clipboard.GetText();
			_ClipboardTimer.Start();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			_ClipboardTimer.Stop();
			foreach (IPlugin plugin in Plugins) plugin.End();
			Talk.Close();
			base.OnFormClosed(e);
		}

		public void OpenSetting(IPlugin plugin)
		{
			if (plugin.SettingFormData == null) return;
			using (SettingForm form = new SettingForm(plugin.SettingFormData)) form.ShowDialog(this);
		}

		private void Spoken(int id, string text)
		{
			string line = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
			Console.WriteLine("talk " + id + ": " + line);
			try {
				BeginInvoke((MethodInvoker)delegate { listBoxLog.Items.Add(line); });
			} catch (InvalidOperationException) {
				// the window is already gone
			}
		}

		// The clipboard viewer chain: a changed clipboard text is announced to this window as
		// WM_DRAWCLIPBOARD, through Mono's internal XplatUI.SendMessage.
		private const int WM_DRAWCLIPBOARD = 0x0308;
		private static readonly Type _MsgType = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
		private static readonly MethodInfo _SendMessage = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage",
			BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(IntPtr), _MsgType, typeof(IntPtr), typeof(IntPtr) }, null);

		// Mono's X11 clipboard keeps a reading's state in shared fields, and the owner's answer goes to whichever UI
		// thread pumps X events first (e.g. a plug-in's popup running Application.Run on its own thread): this thread
		// then gets another format's text (the ASCII "Text", ? for each Japanese letter). The driver's Xlib lock keeps
		// other threads off the X queue while this window reads and while the plug-ins read on WM_DRAWCLIPBOARD.
		private static readonly FieldInfo _XlibLock = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("XlibLock", BindingFlags.Static | BindingFlags.NonPublic);

		/// <summary>Called by the timer (and by tests, to poll at once).</summary>
		public void CheckClipboard()
		{
			lock (_XlibLock.GetValue(null)) {
				string text;
				try {
					text = Clipboard.GetText();
				} catch (Exception) {
					// a clipboard Mono can't read (e.g. an owner that answers every format Mono asks for with its
					// text, which Mono then tries to deserialize) is not announced
					return;
				}
				if (text != _ClipboardText) {
					_ClipboardText = text;
					_SendMessage.Invoke(null, new object[] { Handle, Enum.ToObject(_MsgType, WM_DRAWCLIPBOARD), IntPtr.Zero, IntPtr.Zero });
				}
			}
		}
	}

	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new FormMain());
			if (!Pub.Reboot) return;
			// On reboot BouyomiChan starts itself again, in its folder and with the same arguments (under Mono through
			// the same mono), after its plug-ins' End() has run.
			string exe = Assembly.GetEntryAssembly().Location, arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
			ProcessStartInfo start = Type.GetType("Mono.Runtime") != null
				? new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + exe + "\" " + arguments)
				: new ProcessStartInfo(exe, arguments);
			start.UseShellExecute = false;
			start.WorkingDirectory = Path.GetDirectoryName(exe);
			Process.Start(start);
		}
	}
}
