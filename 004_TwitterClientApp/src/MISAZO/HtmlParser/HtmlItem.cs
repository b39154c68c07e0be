using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace MISAZO.HtmlParser
{
	/// <summary>
	/// HTML/XMLの木の一つの節(要素、テキスト、コメント、宣言)
	/// </summary>
	public class HtmlItem
	{
		internal enum ItemKind
		{
			Document,
			Element,
			Text,
			RawText,		// scriptやstyleの中身(実体参照を解かない)
			CData,			// <![CDATA[...]]> の中身
			Comment,
			Declaration,	// <!DOCTYPE ...> や <?xml ...?>
		}

		internal ItemKind _Kind;
		internal string _Name;
		// テキスト・コメント・宣言の元の文字列(実体参照はそのまま)
		internal string _Raw;
		// 属性(値は元の文字列のまま。値のない属性はnull)
		internal List<KeyValuePair<string, string>> _Attributes = new List<KeyValuePair<string, string>>();
		internal List<HtmlItem> _Items = new List<HtmlItem>();
		internal HtmlItem _Parent;
		// <xxx /> の形で書かれていた
		internal bool _SelfClosed;

		internal HtmlItem(ItemKind kind, string name, string raw)
		{
			_Kind = kind;
			_Name = name;
			_Raw = raw;
		}

		/// <summary>
		/// 要素名(書かれていたまま)。要素でなければnull
		/// </summary>
		public string Name { get { return _Name; } }

		/// <summary>
		/// 子(テキストも含む)
		/// </summary>
		public List<HtmlItem> Items { get { return _Items; } }

		public HtmlItem this[int index] { get { return _Items[index]; } }

		/// <summary>
		/// テキストの節の文字列(実体参照は解く)。テキストでなければnull
		/// </summary>
		public string Text
		{
			get
			{
				switch (_Kind) {
					case ItemKind.Text:
						return HttpUtility.HtmlDecode(_Raw);
					case ItemKind.RawText:
					case ItemKind.CData:
						return _Raw;
					default:
						return null;
				}
			}
		}

		/// <summary>
		/// 属性の値(名前の大文字小文字は区別しない)。属性がなければnull、値のない属性は空文字列
		/// </summary>
		public string GetAttributeValue(string name)
		{
			foreach (KeyValuePair<string, string> attr in _Attributes) {
				if (string.Equals(attr.Key, name, StringComparison.OrdinalIgnoreCase))
					return attr.Value == null ? "" : HttpUtility.HtmlDecode(attr.Value);
			}
			return null;
		}

		/// <summary>
		/// 名前の一致する子要素を文書順に探す(大文字小文字は区別しない)。nameがnullなら全ての要素
		/// recursiveなら孫以下も探す
		/// </summary>
		public List<HtmlItem> Find(string name, bool recursive)
		{
			List<HtmlItem> list = new List<HtmlItem>();
			Find(name, null, null, recursive, list);
			return list;
		}

		// attrがnullでなければ、その属性の値がvalueの物だけ
		internal void Find(string name, string attr, string value, bool recursive, List<HtmlItem> list)
		{
			foreach (HtmlItem item in _Items) {
				if (item._Kind != ItemKind.Element)
					continue;

				if ((name == null || string.Equals(item._Name, name, StringComparison.OrdinalIgnoreCase))
					&& (attr == null || item.GetAttributeValue(attr) == value))
					list.Add(item);

				if (recursive)
					item.Find(name, attr, value, true, list);
			}
		}

		internal bool IsElement(string name)
		{
			return _Kind == ItemKind.Element && string.Equals(_Name, name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// HTMLに書き戻す。formatなら要素ごとに改行してタブで字下げする
		/// </summary>
		internal void WriteHtml(StringBuilder sb, bool format, int depth, bool xml)
		{
			switch (_Kind) {
				case ItemKind.Document:
					foreach (HtmlItem item in _Items)
						item.WriteHtml(sb, format, depth, xml);
					return;

				case ItemKind.Text:
				case ItemKind.RawText:
				case ItemKind.CData:
					string s = _Raw;
					if (format) {
						// 整形する時は前後の空白を落とし、空白だけのテキストは書かない
						s = s.Trim();
						if (s.Length == 0)
							return;
						Indent(sb, depth);
					}
					if (_Kind == ItemKind.CData)
						sb.Append("<![CDATA[").Append(s).Append("]]>");
					else
						sb.Append(s);
					if (format)
						sb.Append("\r\n");
					return;

				case ItemKind.Comment:
				case ItemKind.Declaration:
					if (format)
						Indent(sb, depth);
					sb.Append(_Raw);
					if (format)
						sb.Append("\r\n");
					return;
			}

			// 要素
			if (format)
				Indent(sb, depth);
			sb.Append('<').Append(_Name);
			foreach (KeyValuePair<string, string> attr in _Attributes) {
				sb.Append(' ').Append(attr.Key);
				if (attr.Value != null) {
					// 元が'で囲まれていて"を含む値は'で囲む
					char q = attr.Value.IndexOf('"') >= 0 ? '\'' : '"';
					sb.Append('=').Append(q).Append(attr.Value).Append(q);
				}
			}

			if (_SelfClosed) {
				sb.Append(" />");
				if (format)
					sb.Append("\r\n");
				return;
			}
			sb.Append('>');

			// 空要素(br, imgなど)は閉じタグを持たない
			if (!xml && Parser.IsVoidElement(_Name)) {
				if (format)
					sb.Append("\r\n");
				return;
			}

			if (format)
				sb.Append("\r\n");
			foreach (HtmlItem item in _Items)
				item.WriteHtml(sb, format, depth + 1, xml);
			if (format)
				Indent(sb, depth);
			sb.Append("</").Append(_Name).Append('>');
			if (format)
				sb.Append("\r\n");
		}

		private static void Indent(StringBuilder sb, int depth)
		{
			for (int i = 0; i < depth; i++)
				sb.Append('\t');
		}
	}
}
