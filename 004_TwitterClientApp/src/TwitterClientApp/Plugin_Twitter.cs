/*
 * Acts as the host's plugin entry point: Begin copies embedded images into the HTML root's img
 * folder, creates the Twitter form, adds a separator and a button to the host toolbar, then shows
 * the form. End reverses this by removing and disposing the toolbar items before closing the form.
 * The button and SettingFormData both depend on the form field, which is set only between Begin
 * and End.
 */
using System;
using System.IO;
using System.Windows.Forms;
using MISAZO.BouyomiChanApp;
using MISAZO.XmlSerializerSetting;
using TwitterClientApp.GUI;
using TwitterClientApp.Plugin;
using TwitterClientApp.Properties;

namespace TwitterClientApp
{
	/// <summary>
	/// 棒読みちゃんが読み込むプラグイン本体。Twitterクライアントの画面(FormTwitter)を作って表示し、
	/// 棒読みちゃんのツールバーにその画面を呼び出すボタンを置く
	/// </summary>
	public class Plugin_Twitter : IPlugin
	{
		private FormTwitter _FormTwitter = null;
		private ToolStripButton _Button = null;
		private ToolStripSeparator _Separator = null;

		#region IPlugin メンバ

		public string Name
		{
			get { return "Twitter"; }
		}

		public string Version
		{
			get { return "1.0"; }
		}

		public string Caption
		{
			get
			{
				return "Twitterのツイートやダイレクトメッセージを取得して読み上げます。\nツールバーのボタンでTwitterの画面を表示します。";
			}
		}

		/// <summary>
		/// 設定画面のデータ（FormTwitterのF10の設定画面と同じもの）
		/// </summary>
		public ISettingFormData SettingFormData
		{
			// Returns null before Begin and after End, since End clears the form field.
			get { return _FormTwitter == null ? null : _FormTwitter.SettingFormData; }
		}

		public void Begin()
		{
			// HTMLのルートのimgフォルダに画像を置く（一覧のフォロー関係の画像とHTMLの./img/が読む）
			Directory.CreateDirectory(Common.HtmlRoot + "img");
			// Each file is read from an embedded resource named "img/" plus its name, and
			// File.Create overwrites any copy left from an earlier start.
			foreach (string name in new[] { "WayZero.png", "WayOneU.png", "WayOneD.png", "WayTwo.png", "Close.png" })
				using (Stream s = typeof(Plugin_Twitter).Assembly.GetManifestResourceStream("img/" + name))
				using (FileStream f = File.Create(Path.Combine(Common.HtmlRoot + "img", name)))
					s.CopyTo(f);
			_FormTwitter = new FormTwitter();

			_Separator = new ToolStripSeparator();
			// The separator is added before the button so it sits between the existing toolbar
			// items and the button.
			Pub.ToolStrip.Items.Add(_Separator);
			_Button = new ToolStripButton();
			_Button.Image = Resources.ImgTwitter;
			_Button.ToolTipText = "Twitterの画面を表示します。";
			_Button.Click += new EventHandler(_Button_Click);
			Pub.ToolStrip.Items.Add(_Button);

			_FormTwitter.Show();
		}

		public void End()
		{
			if (_Separator != null) { Pub.ToolStrip.Items.Remove(_Separator); _Separator.Dispose(); _Separator = null; }
			if (_Button != null) { Pub.ToolStrip.Items.Remove(_Button); _Button.Dispose(); _Button = null; }
			// CloseExで閉じるとFormClosedでTerminate(設定の保存、クライアントの終了)が行われる
			// （アプリケーションの終了などで既に閉じられていれば何もしない）
			if (_FormTwitter != null)
			{
				if (!_FormTwitter.IsDisposed)
				{
					_FormTwitter.CloseEx();
				}
				// Clearing the field makes SettingFormData null and a late click do nothing.
				_FormTwitter = null;
			}
		}

		#endregion

		private void _Button_Click(object sender, EventArgs e)
		{
			if (_FormTwitter != null)
			{
				_FormTwitter.ActivateEx();
			}
		}
	}
}
