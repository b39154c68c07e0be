// Stand-in for Internet Explorer's ActiveX control (AxSHDocVw.AxWebBrowser). IE's renderer does not
// exist under Mono and is not rebuilt: this is a plain control that keeps the HTML it was given and
// raises BeforeNavigate2 / DocumentComplete around Navigate, so the code around the browser runs.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace AxSHDocVw
{
	public class AxWebBrowser : Control
	{
		private HTMLDocument _Document;
		private string _LocationURL = string.Empty;
		private string _PendingURL;

		public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		public event DWebBrowserEvents2_StatusTextChangeEventHandler StatusTextChange;
		public event DWebBrowserEvents2_NewWindow3EventHandler NewWindow3;

		public AxWebBrowser()
		{
			BackColor = System.Drawing.Color.White;
		}

		/// <summary>最上位のブラウザ(トップレベルのナビゲーションではpDispがこれになる)</summary>
		public object Application { get { return this; } }

		/// <summary>表示中のドキュメント(ナビゲーション前はnull)</summary>
		public object Document { get { return _Document; } }

		public string LocationURL { get { return _LocationURL; } }

		/// <summary>
		/// URLへ移動する。BeforeNavigate2でキャンセルされなければ、ローカルファイルはその内容を、
		/// それ以外は空のドキュメントを持ち、メッセージループからDocumentCompleteを発生させる
		/// </summary>
		public void Navigate(string URL)
		{
			var e = new DWebBrowserEvents2_BeforeNavigate2Event(Application, URL, 0, null, null, null, false);
			if (BeforeNavigate2 != null)
				BeforeNavigate2(this, e);
			if (e.cancel)
				return;
			_PendingURL = URL;
			if (IsHandleCreated)
				BeginInvoke((MethodInvoker)Complete);
		}

		/// <summary>
		/// IEのウインドウはWinFormsのコントロールではないので、IEが受けたキーはフォームのKeyPreviewを通らず、
		/// このコントロールのKeyDownなどにだけ届く
		/// </summary>
		protected override bool ProcessKeyMessage(ref Message m)
		{
			return ProcessKeyEventArgs(ref m);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			if (_PendingURL != null)
				BeginInvoke((MethodInvoker)Complete);
		}

		private void Complete()
		{
			string url = _PendingURL;
			if (url == null)
				return;
			_PendingURL = null;
			string html = string.Empty;
			Uri uri;
			if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile && File.Exists(uri.LocalPath))
				html = File.ReadAllText(uri.LocalPath, Encoding.UTF8);
			_LocationURL = url;
			_Document = new HTMLDocument(this, url, html);
			if (DocumentComplete != null)
				DocumentComplete(this, new DWebBrowserEvents2_DocumentCompleteEvent(Application, url));
		}
	}

	/// <summary>
	/// Stand-in for the MSHTML document object that IE's control hands out as Document:
	/// it keeps the page's HTML; nothing is rendered, so nothing can be selected.
	/// </summary>
	public class HTMLDocument
	{
		private readonly AxWebBrowser _Owner;
		private readonly StringBuilder _Html;

		internal HTMLDocument(AxWebBrowser owner, string url, string html)
		{
			_Owner = owner;
			this.url = url;
			_Html = new StringBuilder(html);
		}

		public string url { get; private set; }

		/// <summary>ドキュメント全体のHTML</summary>
		public string outerHTML { get { return _Html.ToString(); } }

		public int scrollTop { get; set; }

		/// <summary>選択範囲のテキスト(描画しないので選択はない)</summary>
		public string selectionText { get { return null; } }

		public void write(string text)
		{
			_Html.Append(text);
		}

		public void focus()
		{
			_Owner.Focus();
		}
	}
}
