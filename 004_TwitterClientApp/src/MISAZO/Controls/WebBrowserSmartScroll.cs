/*
 * Wraps an ActiveX web browser in a user control that loads HTML either from a file in a shared
 * temp folder or by writing into a blank page. It re-raises navigation, new-window, mouse and key
 * events. Navigations to its own temp file or to about:blank are not reported, so handlers only
 * see pages the content leads to. Each DocumentComplete scrolls to the bottom or to a remembered
 * position. Padding leaves room for an optional 1-pixel frame and a bottom margin, which OnPaint
 * draws.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using AxSHDocVw;

namespace MISAZO.Controls
{
	/// <summary>ナビゲーション前/新しいウインドウを開く前のイベントハンドラ</summary>
	public delegate void BeforeNavigate2EventHandler(object sender, DWebBrowserEvents2_BeforeNavigate2Event e);

	/// <summary>
	/// IEコントロールを載せたユーザーコントロール
	/// HTMLを一時フォルダのファイルに書き出して表示し(./js/や./img/はTempRootFoloderから解決される)、
	/// ナビゲーション・キー・マウスのイベントを中継する
	/// </summary>
	public class WebBrowserSmartScroll : UserControl
	{
		private static readonly object _TempSync = new object();
		/// <summary>
		/// Created lazily and shared by all instances; the lock stops concurrent first calls from
		/// racing.
		/// </summary>
		private static string _TempRootFoloder;

		private AxWebBrowser _Browser;
		private BrowserDocument2 _Document2;
		private string _Header = string.Empty;
		private bool _AutoScrollEnabled;
		private bool _AutoScrollRectVisible;
		/// <summary>
		/// -1 means no remembered position.
		/// </summary>
		private int _ScrollTop = -1;
		private int _HeightMargin;
		/// <summary>
		/// One file per instance, reused by every ShowHtml and deleted in Dispose.
		/// </summary>
		private string _TempFile;

		/// <summary>ページを移動する前(キャンセル可)</summary>
		public event BeforeNavigate2EventHandler BeforeNavigate;
		/// <summary>新しいウインドウを開く前(キャンセル可)</summary>
		public event BeforeNavigate2EventHandler BeforeNewWindow;
		/// <summary>ブラウザ上でマウスボタンが押された</summary>
		public event MouseEventHandler BrowserMouseDown;
		/// <summary>ブラウザがキーを処理する前</summary>
		public event KeyEventHandler BrowserPreProcessKeyDown;

		public WebBrowserSmartScroll()
		{
			_Browser = new AxWebBrowser();
			_Browser.Dock = DockStyle.Fill;
			_Browser.BeforeNavigate2 += Browser_BeforeNavigate2;
			_Browser.NewWindow3 += Browser_NewWindow3;
			_Browser.DocumentComplete += Browser_DocumentComplete;
			_Browser.MouseDown += Browser_MouseDown;
			_Browser.KeyDown += Browser_KeyDown;
			Controls.Add(_Browser);
			_Document2 = new BrowserDocument2(_Browser);
		}

		/// <summary>
		/// HTMLのルートになる一時フォルダ(末尾に区切り文字つき)
		/// </summary>
		public static string TempRootFoloder
		{
			get
			{
				lock (_TempSync)
				{
					if (_TempRootFoloder == null)
					{
						// CreateDirectory does nothing if the folder exists; the trailing
						// separator lets callers append file names directly.
						string path = Path.Combine(Path.GetTempPath(), "MISAZO.WebBrowser") + Path.DirectorySeparatorChar;
						Directory.CreateDirectory(path);
						_TempRootFoloder = path;
					}
					return _TempRootFoloder;
				}
			}
		}

		/// <summary>ブラウザ本体</summary>
		[Browsable(false)]
		public AxWebBrowser Browser { get { return _Browser; } }

		/// <summary>表示中のドキュメント</summary>
		[Browsable(false)]
		public HTMLDocument Document { get { return _Browser.Document as HTMLDocument; } }

		/// <summary>選択範囲などを扱うドキュメント</summary>
		[Browsable(false)]
		public BrowserDocument2 Document2 { get { return _Document2; } }

		/// <summary>HTMLファイルの先頭に付けるヘッダ</summary>
		[DefaultValue("")]
		public string Header { get { return _Header; } set { _Header = value ?? string.Empty; } }

		/// <summary>ドキュメントを設定/追加した時に末尾までスクロールする</summary>
		[DefaultValue(false)]
		public bool AutoScrollEnabled { get { return _AutoScrollEnabled; } set { _AutoScrollEnabled = value; Invalidate(); } }

		/// <summary>自動スクロールが有効な時、枠を表示する</summary>
		[DefaultValue(false)]
		public bool AutoScrollRectVisible
		{
			get { return _AutoScrollRectVisible; }
			set
			{
				_AutoScrollRectVisible = value;
				UpdatePadding();
			}
		}

		/// <summary>ブラウザの下に空ける高さ</summary>
		[DefaultValue(0)]
		public int HeightMargin
		{
			get { return _HeightMargin; }
			set
			{
				_HeightMargin = value;
				UpdatePadding();
			}
		}

		/// <summary>F5(ブラウザの再読み込み)を抑止する</summary>
		[DefaultValue(false)]
		public bool SuppressF5 { get; set; }

		/// <summary>
		/// 縦スクロール位置。-1は未指定(ドキュメント読み込み時に反映しない)
		/// </summary>
		[DefaultValue(-1)]
		public int ScrollTop
		{
			get
			{
				HTMLDocument doc = Document;
				// Before a document exists, the stored value is returned.
				return (doc != null) ? doc.scrollTop : _ScrollTop;
			}
			set
			{
				_ScrollTop = value;
				HTMLDocument doc = Document;
				// A negative value is stored but not applied; -1 stops DocumentComplete from
				// restoring a position.
				if (doc != null && value >= 0)
					doc.scrollTop = value;
			}
		}

		/// <summary>URLへ移動する</summary>
		public void Navigate(string url)
		{
			_Browser.Navigate(url);
		}

		/// <summary>
		/// HTMLを表示する
		/// useTempFileならHeader+HTMLをTempRootFoloderのファイルに書き出して開き(相対パスが解決される)、
		/// そうでなければ空白ページにHTMLを書き込む
		/// </summary>
		public void ShowHtml(string html, bool useTempFile)
		{
			if (useTempFile)
			{
				if (_TempFile == null)
					_TempFile = TempRootFoloder + "page_" + Guid.NewGuid().ToString("N") + ".html";
				// Header is written first, so it must be set before ShowHtml to take effect; each
				// call rewrites the whole file.
				File.WriteAllText(_TempFile, _Header + html, Encoding.UTF8);
				// Opening the page by file URI lets relative paths in it resolve against
				// TempRootFoloder.
				_Browser.Navigate(new Uri(_TempFile).AbsoluteUri);
			}
			else
			{
				// write is declared before it is assigned, so the handler can unsubscribe itself
				// and run only once, after about:blank loads.
				DWebBrowserEvents2_DocumentCompleteEventHandler write = null;
				write = delegate(object sender, DWebBrowserEvents2_DocumentCompleteEvent e)
				{
					_Browser.DocumentComplete -= write;
					HTMLDocument doc = Document;
					if (doc != null)
						doc.write(_Header + html);
				};
				_Browser.DocumentComplete += write;
				_Browser.Navigate("about:blank");
			}
		}

		/// <summary>枠の分と下の余白の分だけブラウザを内側に置く</summary>
		private void UpdatePadding()
		{
			// For example, a visible frame and HeightMargin 20 give Padding (1,1,1,21): the docked
			// browser sits inside the frame and 20 px above the bottom.
			int frame = _AutoScrollRectVisible ? 1 : 0;
			Padding = new Padding(frame, frame, frame, frame + _HeightMargin);
			Invalidate();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _TempFile != null)
			{
				// Only IOException is swallowed, so a file in use is left behind rather than
				// failing Dispose.
				try { File.Delete(_TempFile); }
				catch (IOException) { }
				_TempFile = null;
			}
			base.Dispose(disposing);
		}

		protected override void OnContextMenuStripChanged(EventArgs e)
		{
			// ブラウザ上の右クリックでもこのコントロールのメニューを出す
			_Browser.ContextMenuStrip = ContextMenuStrip;
			base.OnContextMenuStripChanged(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (_AutoScrollRectVisible)
			{
				// Orange shows that auto-scroll is on; the rectangle stops above the bottom
				// margin.
				Color color = _AutoScrollEnabled ? Color.DarkOrange : SystemColors.ControlDark;
				using (Pen pen = new Pen(color))
					e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1 - _HeightMargin);
			}
		}

		private void Browser_BeforeNavigate2(object sender, DWebBrowserEvents2_BeforeNavigate2Event e)
		{
			// このコントロール自身が開くページ(一時ファイル/空白ページ)は通す
			string url = e.uRL as string;
			if (url == "about:blank" || (_TempFile != null && url == new Uri(_TempFile).AbsoluteUri))
				return;
			if (BeforeNavigate != null)
				BeforeNavigate(this, e);
		}

		private void Browser_NewWindow3(object sender, DWebBrowserEvents2_NewWindow3Event e)
		{
			// NewWindow3 data is repackaged as a BeforeNavigate2 argument so both events share one
			// handler type; cancel is copied back so a handler can block the new window.
			var arg = new DWebBrowserEvents2_BeforeNavigate2Event(e.ppDisp, e.bstrUrl, e.dwFlags, null, null, null, e.cancel);
			if (BeforeNewWindow != null)
				BeforeNewWindow(this, arg);
			e.cancel = arg.cancel;
		}

		private void Browser_DocumentComplete(object sender, DWebBrowserEvents2_DocumentCompleteEvent e)
		{
			HTMLDocument doc = Document;
			if (doc == null)
				return;
			// Auto-scroll takes priority over a remembered position; int.MaxValue requests the end
			// of the page.
			if (_AutoScrollEnabled)
				doc.scrollTop = int.MaxValue;
			else if (_ScrollTop >= 0)
				doc.scrollTop = _ScrollTop;
		}

		private void Browser_MouseDown(object sender, MouseEventArgs e)
		{
			if (BrowserMouseDown != null)
				BrowserMouseDown(this, e);
		}

		private void Browser_KeyDown(object sender, KeyEventArgs e)
		{
			// Subscribers see the key before the F5 check, so they can act on it themselves.
			if (BrowserPreProcessKeyDown != null)
				BrowserPreProcessKeyDown(this, e);
			if (SuppressF5 && e.KeyCode == Keys.F5)
				e.Handled = true;
		}
	}

	/// <summary>
	/// ブラウザのドキュメントの選択範囲を扱う
	/// </summary>
	public class BrowserDocument2
	{
		private AxWebBrowser _Browser;

		internal BrowserDocument2(AxWebBrowser browser)
		{
			_Browser = browser;
		}

		/// <summary>
		/// 選択範囲の文字列を返す(選択が無い時はnull)
		/// </summary>
		/// <param name="trim">前後の空白・改行を取り除くかどうか</param>
		public string GetSelectionText(bool trim)
		{
			HTMLDocument doc = _Browser.Document as HTMLDocument;
			if (doc == null)
				return null;
			string text = doc.selectionText;
			// Trim strips leading and trailing whitespace, including newlines.
			if (trim && text != null)
				text = text.Trim();
			return text;
		}
	}
}
