/*
 * Simple window hosting a WebBrowserSmartScroll that either renders supplied HTML or navigates to
 * a URL. Both public constructors chain to the private one, which sizes, centres and sets TopMost
 * before content is loaded.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MISAZO.Controls
{
	/// <summary>
	/// ブラウザだけを載せた簡易表示(QuickView)のウインドウ
	/// </summary>
	public class WebBrowserSingle : Form
	{
		private WebBrowserSmartScroll _Browser;

		/// <summary>
		/// HTMLを表示する
		/// </summary>
		/// <param name="width">横幅(7未満なら既定の大きさ)</param>
		/// <param name="height">高さ(7未満なら既定の大きさ)</param>
		/// <param name="html">表示するHTML</param>
		/// <param name="useTempFile">一時フォルダのファイルに書き出して開く(相対パスが解決される)</param>
		/// <param name="topMost">最前面に表示する</param>
		public WebBrowserSingle(int width, int height, string html, bool useTempFile, bool topMost)
			: this(width, height, topMost)
		{
			_Browser.ShowHtml(html, useTempFile);
		}

		/// <summary>
		/// URLを開く
		/// </summary>
		public WebBrowserSingle(int width, int height, string title, string url, bool topMost)
			: this(width, height, topMost)
		{
			Text = title;
			_Browser.Navigate(url);
		}

		private WebBrowserSingle(int width, int height, bool topMost)
		{
			_Browser = new WebBrowserSmartScroll();
			_Browser.Dock = DockStyle.Fill;
			_Browser.Name = "Browser";
			Controls.Add(_Browser);
			// Each dimension below 7 falls back on its own to 640 or 480; for example, (0, 300)
			// gives 640×300.
			ClientSize = new Size(width < 7 ? 640 : width, height < 7 ? 480 : height);
			StartPosition = FormStartPosition.CenterScreen;
			TopMost = topMost;
		}

		/// <summary>ブラウザ</summary>
		public WebBrowserSmartScroll Browser { get { return _Browser; } }
	}
}
