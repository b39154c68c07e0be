using System;
using System.Collections.Generic;
using System.Text;

namespace MISAZO.JsonParser
{
	/// <summary>
	/// JSONのオブジェクト({"名前":値,...})。名前は現れた順に並ぶ
	/// </summary>
	public class JsonObject : JsonItem
	{
		private Dictionary<string, JsonItem> _Items = new Dictionary<string, JsonItem>();

		internal JsonObject()
			: base(JsonKind.Object)
		{
		}

		/// <summary>
		/// 名前と値の組(Countあり)
		/// </summary>
		public Dictionary<string, JsonItem> ObjectEx
		{
			get { return _Items; }
		}

		public override IEnumerable<KeyValuePair<string, JsonItem>> Object
		{
			get { return _Items; }
		}

		public override JsonItem this[string key]
		{
			get { return _Items[key]; }
		}

		internal override void Write(StringBuilder sb)
		{
			sb.Append('{');
			bool first = true;
			foreach (KeyValuePair<string, JsonItem> pair in _Items)
			{
				if (!first) sb.Append(',');
				first = false;
				WriteString(sb, pair.Key);
				sb.Append(':');
				pair.Value.Write(sb);
			}
			sb.Append('}');
		}
	}
}
