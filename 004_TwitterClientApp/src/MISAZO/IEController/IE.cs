using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MISAZO.IEController
{
	/// <summary>
	/// ブラウザのドキュメント(Browser.Document)をSystem.Windows.Forms.HtmlDocumentとして扱うためのラッパー。
	/// usingで囲んで使い、終わったらDisposeでドキュメントの参照を解放する
	/// </summary>
	public class IE : IDisposable
	{
		private object _DocumentObject;
		private HtmlDocument _Document;

		private IE(object document)
		{
			_DocumentObject = document;
			_Document = document as HtmlDocument;
		}

		/// <summary>
		/// ブラウザのドキュメントからIEを取得する
		/// ※HtmlDocumentとして扱えないドキュメント(IEの無い環境)ではDocumentはnullになる
		/// </summary>
		public static IE GetIE(object document)
		{
			return new IE(document);
		}

		/// <summary>ドキュメント</summary>
		public HtmlDocument Document { get { return _Document; } }

		public void Dispose()
		{
			if (_DocumentObject != null && Marshal.IsComObject(_DocumentObject))
				Marshal.ReleaseComObject(_DocumentObject);
			_DocumentObject = null;
			_Document = null;
		}
	}
}
