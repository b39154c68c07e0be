using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MISAZO.JsonParser
{
	/// <summary>
	/// JSONの値の種類
	/// </summary>
	public enum JsonKind
	{
		Null,
		Int,
		Long,
		Double,
		String,
		Bool,
		Array,
		Object,
	}

	/// <summary>
	/// JSONの値1個(配列・オブジェクトはJsonArray、JsonObject)
	/// </summary>
	public class JsonItem
	{
		protected JsonKind _Kind;
		private long _Long;
		private double _Double;
		private string _String;
		private bool _Bool;

		internal JsonItem(JsonKind kind)
		{
			_Kind = kind;
		}

		internal JsonItem(int value)
		{
			_Kind = JsonKind.Int;
			_Long = value;
		}

		internal JsonItem(long value)
		{
			_Kind = JsonKind.Long;
			_Long = value;
		}

		internal JsonItem(double value)
		{
			_Kind = JsonKind.Double;
			_Double = value;
		}

		internal JsonItem(string value)
		{
			_Kind = JsonKind.String;
			_String = value;
		}

		internal JsonItem(bool value)
		{
			_Kind = JsonKind.Bool;
			_Bool = value;
		}

		/// <summary>
		/// 値の種類
		/// </summary>
		public JsonKind Kind
		{
			get { return _Kind; }
		}

		/// <summary>
		/// int範囲の整数
		/// </summary>
		public int Int
		{
			get
			{
				if (_Kind != JsonKind.Int) throw KindError("Int");
				return (int)_Long;
			}
		}

		/// <summary>
		/// 整数(Int、Longどちらでも読める)
		/// </summary>
		public long Long
		{
			get
			{
				if (_Kind != JsonKind.Int && _Kind != JsonKind.Long) throw KindError("Long");
				return _Long;
			}
		}

		/// <summary>
		/// 数値(整数も読める)
		/// </summary>
		public double Double
		{
			get
			{
				switch (_Kind)
				{
					case JsonKind.Double:
						return _Double;
					case JsonKind.Int:
					case JsonKind.Long:
						return _Long;
				}
				throw KindError("Double");
			}
		}

		/// <summary>
		/// 真偽値
		/// </summary>
		public bool Bool
		{
			get
			{
				if (_Kind != JsonKind.Bool) throw KindError("Bool");
				return _Bool;
			}
		}

		/// <summary>
		/// 文字列(nullの場合はnull)
		/// </summary>
		public string String
		{
			get
			{
				if (_Kind == JsonKind.Null) return null;
				if (_Kind != JsonKind.String) throw KindError("String");
				return _String;
			}
		}

		/// <summary>
		/// オブジェクトの名前と値の組(オブジェクト以外は例外)
		/// </summary>
		public virtual IEnumerable<KeyValuePair<string, JsonItem>> Object
		{
			get { throw KindError("Object"); }
		}

		/// <summary>
		/// 配列の要素(配列以外は例外)
		/// </summary>
		public virtual IEnumerable<JsonItem> Array
		{
			get { throw KindError("Array"); }
		}

		/// <summary>
		/// 配列の要素のリスト(配列以外は例外)
		/// </summary>
		public virtual List<JsonItem> ArrayEx
		{
			get { throw KindError("Array"); }
		}

		/// <summary>
		/// オブジェクトの名前で値を取得(オブジェクト以外は例外、名前がなければKeyNotFoundException)
		/// </summary>
		public virtual JsonItem this[string key]
		{
			get { throw KindError("Object"); }
		}

		/// <summary>
		/// 配列の要素を取得(配列以外は例外)
		/// </summary>
		public virtual JsonItem this[int index]
		{
			get { throw KindError("Array"); }
		}

		/// <summary>
		/// 整数なら value に入れて true
		/// </summary>
		public bool TryGetLong(ref long value)
		{
			if (_Kind != JsonKind.Int && _Kind != JsonKind.Long) return false;
			value = _Long;
			return true;
		}

		/// <summary>
		/// 文字列なら value に入れて true(nullは false)
		/// </summary>
		public bool TryGetString(ref string value)
		{
			if (_Kind != JsonKind.String) return false;
			value = _String;
			return true;
		}

		/// <summary>
		/// JSON形式の文字列
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			Write(sb);
			return sb.ToString();
		}

		internal virtual void Write(StringBuilder sb)
		{
			switch (_Kind)
			{
				case JsonKind.Null:
					sb.Append("null");
					break;
				case JsonKind.Int:
				case JsonKind.Long:
					sb.Append(_Long.ToString(CultureInfo.InvariantCulture));
					break;
				case JsonKind.Double:
					sb.Append(_Double.ToString("R", CultureInfo.InvariantCulture));
					break;
				case JsonKind.Bool:
					sb.Append(_Bool ? "true" : "false");
					break;
				case JsonKind.String:
					WriteString(sb, _String);
					break;
			}
		}

		internal static void WriteString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < ' ')
							sb.Append("\\u").Append(((int)c).ToString("x4"));
						else
							sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}

		protected InvalidCastException KindError(string want)
		{
			return new InvalidCastException(string.Format("JSONの値({0})を{1}として取得できません", _Kind, want));
		}
	}
}
