using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace MISAZO.HtmlParser
{
	/// <summary>
	/// HTML(とXML)を読み込んで木にするクラス
	/// 閉じ忘れや大文字小文字の違いなどは大目に見る。Cookieは呼び出しをまたいで保持する
	/// 使い方: LoadHtml(url) → ParseTree() → Find(...)
	/// </summary>
	public class Parser
	{
		private string _Html;
		private HtmlItem _Root;
		// <?xml で始まる文書はXMLとして扱う(空要素や閉じタグの省略を考えない)
		private bool _Xml;
		private CookieContainer _Cookies = new CookieContainer();

		// 閉じタグのない要素
		private static readonly string[] _VoidElements = {
			"area", "base", "basefont", "br", "col", "embed", "frame", "hr", "img", "input",
			"isindex", "keygen", "link", "meta", "param", "source", "track", "wbr",
		};

		// 中身をタグとして読まない要素
		private static readonly string[] _RawTextElements = { "script", "style" };

		// 開始タグが来たら、直前に開いている要素のうち閉じる物
		private static readonly Dictionary<string, string[]> _ImpliedEnd = CreateImpliedEnd();

		private static Dictionary<string, string[]> CreateImpliedEnd()
		{
			Dictionary<string, string[]> d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
			string[] p = { "p" };
			foreach (string block in new string[] { "address", "article", "aside", "blockquote", "div", "dl", "fieldset", "footer", "form",
				"h1", "h2", "h3", "h4", "h5", "h6", "header", "hr", "menu", "nav", "ol", "p", "pre", "section", "table", "ul" })
				d[block] = p;
			d["li"] = new string[] { "li", "p" };
			d["dt"] = new string[] { "dt", "dd", "p" };
			d["dd"] = new string[] { "dt", "dd", "p" };
			d["option"] = new string[] { "option" };
			d["tr"] = new string[] { "tr", "td", "th" };
			d["td"] = new string[] { "td", "th" };
			d["th"] = new string[] { "td", "th" };
			d["thead"] = new string[] { "thead", "tbody", "tfoot", "tr", "td", "th" };
			d["tbody"] = d["thead"];
			d["tfoot"] = d["thead"];
			return d;
		}

		internal static bool IsVoidElement(string name)
		{
			return Array.Exists(_VoidElements, delegate(string s) { return string.Equals(s, name, StringComparison.OrdinalIgnoreCase); });
		}

		internal static bool IsRawTextElement(string name)
		{
			return Array.Exists(_RawTextElements, delegate(string s) { return string.Equals(s, name, StringComparison.OrdinalIgnoreCase); });
		}

		public Parser()
		{
		}

		public Parser(string html)
		{
			_Html = html;
		}

		/// <summary>
		/// 最後に読み込んだ本文(そのまま)
		/// </summary>
		public string Html { get { return _Html; } }

		// 保持しているCookie
		internal CookieContainer Cookies { get { return _Cookies; } }

		#region 読み込み

		/// <summary>
		/// GETで読み込む。文字コードはレスポンスのcharset、なければUTF-8
		/// </summary>
		public void LoadHtml(Uri uri)
		{
			LoadHtml(uri, null);
		}

		/// <summary>
		/// GETで読み込む。文字コードを指定する
		/// </summary>
		public void LoadHtml(Uri uri, string encodingName)
		{
			HttpWebRequest request = CreateRequest(uri);
			request.Method = "GET";
			_Html = ReadResponse(request, encodingName);
		}

		/// <summary>
		/// フォームの値をPOSTして、返ってきたページを読み込む
		/// </summary>
		public void PostAndLoadHtml(Uri uri, Dictionary<string, string> postData)
		{
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, string> kv in postData) {
				if (sb.Length > 0)
					sb.Append('&');
				sb.Append(HttpUtility.UrlEncode(kv.Key, Encoding.UTF8)).Append('=').Append(HttpUtility.UrlEncode(kv.Value, Encoding.UTF8));
			}
			byte[] body = Encoding.ASCII.GetBytes(sb.ToString());

			HttpWebRequest request = CreateRequest(uri);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = body.Length;
			using (Stream s = request.GetRequestStream())
				s.Write(body, 0, body.Length);

			_Html = ReadResponse(request, null);
		}

		private HttpWebRequest CreateRequest(Uri uri)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			request.CookieContainer = _Cookies;
			request.AllowAutoRedirect = true;
			return request;
		}

		private static string ReadResponse(HttpWebRequest request, string encodingName)
		{
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
				Encoding enc;
				if (encodingName != null)
					enc = Encoding.GetEncoding(encodingName);
				else if (!string.IsNullOrEmpty(response.CharacterSet))
					enc = Encoding.GetEncoding(response.CharacterSet.Trim('"'));
				else
					enc = Encoding.UTF8;

				using (StreamReader reader = new StreamReader(response.GetResponseStream(), enc))
					return reader.ReadToEnd();
			}
		}

		#endregion

		#region 解析

		/// <summary>
		/// Htmlを木にする
		/// </summary>
		public void ParseTree()
		{
			string html = _Html ?? "";
			_Xml = html.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("<?xml", StringComparison.OrdinalIgnoreCase);

			_Root = new HtmlItem(HtmlItem.ItemKind.Document, null, null);
			HtmlItem current = _Root;

			int pos = 0;
			int len = html.Length;
			while (pos < len) {
				int lt = html.IndexOf('<', pos);
				if (lt < 0)
					lt = len;
				if (lt > pos)
					AddChild(current, new HtmlItem(HtmlItem.ItemKind.Text, null, html.Substring(pos, lt - pos)));
				if (lt >= len)
					break;
				pos = lt;

				if (string.CompareOrdinal(html, pos, "<!--", 0, 4) == 0) {
					int end = IndexOfOrEnd(html, "-->", pos + 4, 3);
					AddChild(current, new HtmlItem(HtmlItem.ItemKind.Comment, null, html.Substring(pos, end - pos)));
					pos = end;
				}
				else if (string.CompareOrdinal(html, pos, "<![CDATA[", 0, 9) == 0) {
					int end = html.IndexOf("]]>", pos + 9, StringComparison.Ordinal);
					if (end < 0)
						end = len;
					AddChild(current, new HtmlItem(HtmlItem.ItemKind.CData, null, html.Substring(pos + 9, end - pos - 9)));
					pos = Math.Min(end + 3, len);
				}
				else if (pos + 1 < len && (html[pos + 1] == '!' || html[pos + 1] == '?')) {
					int end = IndexOfOrEnd(html, ">", pos + 2, 1);
					AddChild(current, new HtmlItem(HtmlItem.ItemKind.Declaration, null, html.Substring(pos, end - pos)));
					pos = end;
				}
				else if (pos + 1 < len && html[pos + 1] == '/') {
					// 閉じタグ
					int nameEnd = ReadName(html, pos + 2);
					string name = html.Substring(pos + 2, nameEnd - pos - 2);
					pos = IndexOfOrEnd(html, ">", nameEnd, 1);

					// 開いている要素を内側から探して、見つかればそこまで閉じる。なければ無視する
					for (HtmlItem open = current; open != _Root; open = open._Parent) {
						if (open.IsElement(name)) {
							current = open._Parent;
							break;
						}
					}
				}
				else if (pos + 1 < len && IsNameStart(html[pos + 1])) {
					pos = ReadStartTag(html, pos, ref current);
				}
				else {
					// タグにならない '<' は文字として扱う
					AddChild(current, new HtmlItem(HtmlItem.ItemKind.Text, null, "<"));
					pos++;
				}
			}
		}

		// 開始タグを読んで木に加える。次に読む位置を返す
		private int ReadStartTag(string html, int pos, ref HtmlItem current)
		{
			int len = html.Length;
			int nameEnd = ReadName(html, pos + 1);
			HtmlItem item = new HtmlItem(HtmlItem.ItemKind.Element, html.Substring(pos + 1, nameEnd - pos - 1), null);

			// 属性
			int i = nameEnd;
			while (true) {
				while (i < len && char.IsWhiteSpace(html[i]))
					i++;
				if (i >= len)
					break;
				if (html[i] == '>') {
					i++;
					break;
				}
				if (html[i] == '/' && i + 1 < len && html[i + 1] == '>') {
					item._SelfClosed = true;
					i += 2;
					break;
				}
				if (html[i] == '/') {
					i++;
					continue;
				}

				int attrStart = i;
				while (i < len && !char.IsWhiteSpace(html[i]) && html[i] != '=' && html[i] != '>' && !(html[i] == '/' && i + 1 < len && html[i + 1] == '>'))
					i++;
				string attrName = html.Substring(attrStart, i - attrStart);
				string attrValue = null;

				int j = i;
				while (j < len && char.IsWhiteSpace(html[j]))
					j++;
				if (j < len && html[j] == '=') {
					j++;
					while (j < len && char.IsWhiteSpace(html[j]))
						j++;
					if (j < len && (html[j] == '"' || html[j] == '\'')) {
						int close = html.IndexOf(html[j], j + 1);
						if (close < 0)
							close = len;
						attrValue = html.Substring(j + 1, close - j - 1);
						i = Math.Min(close + 1, len);
					}
					else {
						int valueStart = j;
						while (j < len && !char.IsWhiteSpace(html[j]) && html[j] != '>')
							j++;
						attrValue = html.Substring(valueStart, j - valueStart);
						i = j;
					}
				}
				item._Attributes.Add(new KeyValuePair<string, string>(attrName, attrValue));
			}

			if (!_Xml) {
				// <li>の後の<li>のように、閉じタグを省略された要素を閉じる
				string[] ends;
				if (_ImpliedEnd.TryGetValue(item._Name, out ends)) {
					while (current != _Root && Array.IndexOf(ends, current._Name.ToLowerInvariant()) >= 0)
						current = current._Parent;
				}
			}

			AddChild(current, item);

			if (item._SelfClosed || (!_Xml && IsVoidElement(item._Name)))
				return i;

			if (!_Xml && IsRawTextElement(item._Name)) {
				// scriptなどは閉じタグまでをそのまま中身にする
				int end = html.IndexOf("</" + item._Name, i, StringComparison.OrdinalIgnoreCase);
				if (end < 0)
					end = len;
				if (end > i)
					AddChild(item, new HtmlItem(HtmlItem.ItemKind.RawText, null, html.Substring(i, end - i)));
				return end < len ? IndexOfOrEnd(html, ">", end, 1) : len;
			}

			current = item;
			return i;
		}

		private static void AddChild(HtmlItem parent, HtmlItem child)
		{
			child._Parent = parent;
			parent._Items.Add(child);
		}

		private static bool IsNameStart(char c)
		{
			return char.IsLetter(c) || c == '_' || c == ':';
		}

		private static int ReadName(string html, int pos)
		{
			while (pos < html.Length && (char.IsLetterOrDigit(html[pos]) || html[pos] == '_' || html[pos] == ':' || html[pos] == '-' || html[pos] == '.'))
				pos++;
			return pos;
		}

		// valueの後ろの位置を返す。見つからなければ末尾
		private static int IndexOfOrEnd(string html, string value, int start, int valueLength)
		{
			int i = html.IndexOf(value, Math.Min(start, html.Length), StringComparison.Ordinal);
			return i < 0 ? html.Length : i + valueLength;
		}

		#endregion

		#region 検索・書き出し

		/// <summary>
		/// 名前の一致する要素を木全体から文書順に探す(大文字小文字は区別しない)
		/// </summary>
		public List<HtmlItem> Find(string name)
		{
			return _Root.Find(name, true);
		}

		/// <summary>
		/// 名前と属性値の一致する要素を木全体から探す。nameがnullなら要素名は問わない
		/// </summary>
		public List<HtmlItem> Find(string name, string attr, string value)
		{
			List<HtmlItem> list = new List<HtmlItem>();
			_Root.Find(name, attr, value, true, list);
			return list;
		}

		/// <summary>
		/// 木をHTMLに書き戻す。formatなら要素ごとに改行してタブで字下げする
		/// </summary>
		public string ToHtml(bool format)
		{
			StringBuilder sb = new StringBuilder();
			_Root.WriteHtml(sb, format, 0, _Xml);
			return sb.ToString();
		}

		#endregion
	}
}
