/*
 * Holds OAuth request or response parameters as a name-to-value dictionary whose values are kept
 * in encoded form. Add encodes a value only when asked, and the indexer stores values exactly as
 * given. ToQueryString joins the pairs with '&' and passes only each name through OAuth.UrlEncode.
 * Parse splits a response body the other way and keeps each value as received.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MISAZO.Utility
{
	/// <summary>
	/// OAuth通信で送る(または受け取った)パラメータの集合。値はURLエンコード済みの形で持つ
	/// </summary>
	public class OAuthParamCollection
	{
		private Dictionary<string, string> _Items = new Dictionary<string, string>();

		/// <summary>
		/// パラメータを追加する
		/// </summary>
		/// <param name="key">名前</param>
		/// <param name="value">値</param>
		/// <param name="encode">trueなら値をURLエンコード(RFC 3986)して持つ。数値などエンコード不要の値はfalse</param>
		public void Add(string key, string value, bool encode)
		{
			// Dictionary.Add throws on a name that is already present, while the indexer setter
			// overwrites it.
			_Items.Add(key, encode ? OAuth.UrlEncode(value) : value);
		}

		/// <summary>
		/// 持っている値(エンコード済み)。設定時は値をそのまま持ち、名前がなければ追加する
		/// </summary>
		public string this[string key]
		{
			get { return _Items[key]; }
			set { _Items[key] = value; }
		}

		internal Dictionary<string, string> Items
		{
			get { return _Items; }
		}

		/// <summary>
		/// "名前=値&amp;名前=値"の形(クエリ文字列・POST本文)
		/// </summary>
		internal string ToQueryString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, string> pair in _Items)
			{
				if (sb.Length > 0) sb.Append('&');
				// Only the name is encoded here, because the value was already encoded by Add or
				// is kept as it arrived.
				sb.Append(OAuth.UrlEncode(pair.Key)).Append('=').Append(pair.Value);
			}
			return sb.ToString();
		}

		/// <summary>
		/// "名前=値&amp;..."形式の応答を読む(値はエンコードされたまま持つ)
		/// </summary>
		internal static OAuthParamCollection Parse(string text)
		{
			OAuthParamCollection param = new OAuthParamCollection();
			foreach (string item in text.Trim().Split('&'))
			{
				if (item.Length == 0) continue;
				// An item without '=' becomes a name with an empty value, and only the first '='
				// splits: "a=1&b&x=p=q" gives a→"1", b→"", x→"p=q". A repeated name keeps its last
				// value because the indexer overwrites.
				int eq = item.IndexOf('=');
				if (eq < 0)
					param[item] = string.Empty;
				else
					param[item.Substring(0, eq)] = item.Substring(eq + 1);
			}
			return param;
		}
	}
}
