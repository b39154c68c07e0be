using System;
using System.Collections.Generic;
using System.Text;

namespace MISAZO.JsonParser
{
	/// <summary>
	/// JSONの配列([値,...])
	/// </summary>
	public class JsonArray : JsonItem
	{
		private List<JsonItem> _Items = new List<JsonItem>();

		internal JsonArray()
			: base(JsonKind.Array)
		{
		}

		public override IEnumerable<JsonItem> Array
		{
			get { return _Items; }
		}

		public override List<JsonItem> ArrayEx
		{
			get { return _Items; }
		}

		public override JsonItem this[int index]
		{
			get { return _Items[index]; }
		}

		internal override void Write(StringBuilder sb)
		{
			sb.Append('[');
			for (int i = 0; i < _Items.Count; i++)
			{
				if (i > 0) sb.Append(',');
				_Items[i].Write(sb);
			}
			sb.Append(']');
		}
	}
}
