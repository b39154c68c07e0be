/*
 * Reads aloud text that is copied to the clipboard, as a plugin that adds an on/off button to the
 * host's toolbar. Begin hooks a ClipboardWatcher on the main form to _Watcher_ClipboardChanged and
 * loads the settings, and End disposes the watcher, removes the toolbar items and saves the
 * settings. Each change reads the clipboard text and drops it if it repeats the last spoken text
 * or matches the skip pattern. Otherwise it may copy the text to the input box and clear queued
 * tasks, then queues it for speech. Settings_Clipboard holds the saved options and pushes Enable
 * and the compiled pattern into the plugin, and SBase shows them in a property grid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MISAZO.Utility;
using MISAZO.BouyomiChanApp;
using MISAZO.XmlSerializerSetting;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using System.Threading;
using System.Text.RegularExpressions;
using Plugin_Clipboard.Properties;

namespace Plugin_Clipboard
{
	public class Plugin_Clipboard : IPlugin
	{
		private Settings_Clipboard _Settings = null;
		private SettingFormData_Clipboard _SettingFormData = null;
		public class Settings_Clipboard : SettingsBase
		{
			public bool SkipSame = true;
			public bool CopyInputBox = false;
			public bool ClearTasks = false;
			public bool SkipRegexEnable = false;
			public string SkipRegexPattern = "^//";
			public bool Enable = true;
			internal Plugin_Clipboard Owner = null;
			public Settings_Clipboard() { }
			public Settings_Clipboard(Plugin_Clipboard pOwner) { Owner = pOwner; }
			/// <summary>
			/// Copies the plugin's live Enable state into the settings object, the reverse of
			/// WriteSettings.
			/// </summary>
			public override void ReadSettings()
			{
				this.Enable = Owner.Enable;
			}
			public override void WriteSettings()
			{
				Owner.Enable = this.Enable;
				
				// The pattern is compiled only while exclusion is on. When it is off, an earlier
				// SkipRegex stays set, but _Watcher_ClipboardChanged checks SkipRegexEnable first
				// and ignores it.
				if (this.SkipRegexEnable) {
					Owner.SkipRegex = new Regex(this.SkipRegexPattern, RegexOptions.Compiled);
				}
			}
		}
		public class SettingFormData_Clipboard : ISettingFormData
		{
			private Settings_Clipboard _Setting = null;
			public SettingFormData_Clipboard(Settings_Clipboard setting)
			{
				_Setting = setting;
				PBase = new SBase(_Setting);
			}
			public string Title
			{
				get { return _Setting.Owner.Name; }
			}
			public bool ExpandAll
			{
				get { return false; }
			}
			public SettingsBase Setting
			{
				get { return _Setting; }
			}
			[DefaultPropertyAttribute("SkipSame")]
			public class SBase : ISettingPropertyGrid
			{
				private Settings_Clipboard _Setting = null;
				public SBase(Settings_Clipboard setting)
				{
					_Setting = setting;
				}
				public string GetName()
				{
					return "基本設定";
				}
				[Category("01)基本設定")]
				[DisplayName("01)同一内容の場合は読み上げない")]
				[Description("新たにコピーされた内容が前回と同一内容の場合には無視します。")]
				public bool SkipSame
				{
					get { return _Setting.SkipSame; }
					set { _Setting.SkipSame = value; }
				}
				[Category("01)基本設定")]
				[DisplayName("02)クリップボードにコピーした文字列を入力欄に表示する")]
				[Description("クリップボードにコピーした文字列を、読み上げ文章の入力欄にもコピーします。")]
				public bool CopyInputBox
				{
					get { return _Setting.CopyInputBox; }
					set { _Setting.CopyInputBox = value; }
				}
				[Category("01)基本設定")]
				[DisplayName("03)現在のリストをクリアする")]
				[Description("クリップボードの変更を検出した際に、現在のタスクを全てクリアします。")]
				public bool ClearTasks
				{
					get { return _Setting.ClearTasks; }
					set { _Setting.ClearTasks = value; }
				}
				[DisplayName("01)読み上げ除外を有効化")]
				[Category("02)正規表現による読み上げ除外")]
				[Description("クリップボードにコピーされた文字列が、正規表現パターンに一致した場合は無視します。\ntrueで有効。falseで無効。")]
				public bool SkipRegexEnable
				{
					get { return _Setting.SkipRegexEnable; }
					set { _Setting.SkipRegexEnable = value; }
				}
				[DisplayName("02)正規表現パターン")]
				[Category("02)正規表現による読み上げ除外")]
				[Description("クリップボードにコピーされた文字列が、正規表現パターンに一致した場合は無視します。\n例）\n^// \t…\t //から始まる文章は無視する")]
				public string SkipRegexPattern
				{
					get { return _Setting.SkipRegexPattern; }
					// Regex.Match on an empty input throws ArgumentException for an invalid
					// pattern, so a bad value is rejected before it is stored.
					set { Regex.Match("", value); _Setting.SkipRegexPattern = value; }
				}
			}
			public SBase PBase = null;
		}

		private string _SettingFile = Base.CallAsmPath + Base.CallAsmName + ".setting";
		private ToolStripButton _Button = null;
		private ToolStripSeparator _Separator = null;

		/// <summary>
		/// Updates both the toolbar icon and the watcher's Enable flag. The setter dereferences
		/// _Button and _Watcher, so it can only be set after Begin has created them.
		/// </summary>
		public bool Enable
		{
			set
			{
				_Enable = value;
				if (_Enable) {
					_Button.Image = _IconON;
					_Watcher.Enable = true;
				} else {
					_Button.Image = _IconOFF;
					_Watcher.Enable = false;
				}
			}
			get { return _Enable; }
		} private bool _Enable = true;
		private ClipboardWatcher _Watcher = null;
		/// <summary>
		/// The last text queued for speech, compared when SkipSame is on. It is null until the
		/// first copy, so that copy is never skipped as a repeat.
		/// </summary>
		private string _PrvText = null;
		private Bitmap _IconON;
		private Bitmap _IconOFF;
		private Regex _SkipRegex = null;
		public Regex SkipRegex
		{
			get { return _SkipRegex; }
			set { _SkipRegex = value; }
		}
		public Plugin_Clipboard()
			: base()
		{
			_IconON = Resources.ImgClipboard;
			// The OFF icon is a grayscale copy of the ON icon.
			_IconOFF = BitmapGrayScale.Convert(_IconON);
		}
		#region IPlugin メンバ
		public string Name
		{
			get { return "クリップボード監視"; }
		}
		public string Version
		{
			get { return "2010/11/29版"; }
		}
		public string Caption
		{
			get
			{
				return "クリップボードにコピーされた文章を読み上げます。\nWEBブラウザやTEXTエディタなどでコピー操作(CTRL+C等)を行うと自動的に読み上げます。";
			}
		}
		public ISettingFormData SettingFormData
		{
			get { return _SettingFormData; }
		}
		public void Begin()
		{
			_Separator = new System.Windows.Forms.ToolStripSeparator();
			Pub.ToolStrip.Items.Add(_Separator);
			_Button = new System.Windows.Forms.ToolStripButton();
			_Button.ToolTipText = "クリップボード監視の有効/無効を切り替え。";
			_Button.Click += new EventHandler(_Button_Click);
			Pub.ToolStrip.Items.Add(_Button);
			// The watcher hooks the host's main form, so clipboard notifications run in that
			// form's message handling.
			_Watcher = new ClipboardWatcher(Pub.FormMain);
			_Watcher.ClipboardChanged += new EventHandler(_Watcher_ClipboardChanged);
			_Settings = new Settings_Clipboard(this);
			_Settings.Load(_SettingFile);
			_SettingFormData = new SettingFormData_Clipboard(_Settings);
		}
		public void End()
		{
			// The watcher is disposed first, so no more clipboard events reach this plugin while
			// the toolbar items are removed.
			if (_Watcher != null) { _Watcher.Dispose(); _Watcher = null; }
			if (_Separator != null) { Pub.ToolStrip.Items.Remove(_Separator); _Separator.Dispose(); _Separator = null; }
			if (_Button != null) { Pub.ToolStrip.Items.Remove(_Button); _Button.Dispose(); _Button = null; }
			_Settings.Save(_SettingFile);
		}
		#endregion
		private void _Watcher_ClipboardChanged(object sender, EventArgs e)
		{
			string text;
			// Another program may still hold the clipboard open: that copy is not read.
			try { text = Clipboard.GetText(); }
			catch (System.Runtime.InteropServices.ExternalException) { return; }
			// For example, with SkipSame on, copying "abc" twice speaks it once. Text rejected by
			// the pattern is not stored in _PrvText, so the next copy is compared with the last
			// text that was spoken.
			if (!_Settings.SkipSame || text != _PrvText) {
				if (!_Settings.SkipRegexEnable || this.SkipRegex == null || !this.SkipRegex.IsMatch(text)) {
					_PrvText = text;
					if (_Settings.CopyInputBox) {
						Pub.FormMain.textBoxSource.Text = text;
					}
					if (_Settings.ClearTasks) {
						Pub.ClearTalkTasks();
						// Polls up to 100 times at 10 ms, so it waits about one second at most. It
						// stops early once playback reports it has stopped, so the new text is not
						// queued behind audio that is still playing.
						for (int i = 0; i < 100; i++) {
							System.Threading.Thread.Sleep(10);
							if (!Pub.NowPlaying) break;
						}
					}
					Pub.AddTalkTask(text, -1, -1, VoiceType.Default);
				}
			}
		}
		private void _Button_Click(object sender, EventArgs e)
		{
			// Each click flips Enable, which swaps the icon and pauses or resumes the watcher's
			// notifications.
			Enable = !Enable;
		}
	}
}
