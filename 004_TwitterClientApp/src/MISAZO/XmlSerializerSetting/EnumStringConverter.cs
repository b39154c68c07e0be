/*
 * PropertyGrid converter that shows enum values as text taken from a table filled by AddTable. It
 * keeps one dictionary for each direction so the text can be converted back. A value or string
 * that is not in the table falls back to EnumConverter's own conversion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace MISAZO.XmlSerializerSetting
{
	/// <summary>
	/// 列挙値を対応表の文字列で表示するPropertyGrid用コンバータ
	/// 派生クラスのコンストラクタでAddTableを呼んで対応表を作る
	/// </summary>
	public class EnumStringConverter<T> : EnumConverter
	{
		private Dictionary<T, string> _ToText = new Dictionary<T, string>();
		private Dictionary<string, T> _ToValue = new Dictionary<string, T>();

		public EnumStringConverter(Type type)
			: base(type)
		{
		}

		/// <summary>
		/// 列挙値と表示文字列の対応を追加する
		/// </summary>
		public void AddTable(T value, string text)
		{
			// Indexer assignment lets a later call replace an earlier pairing. If two values share
			// one text, that text converts back to the value added last.
			_ToText[value] = text;
			_ToValue[text] = value;
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			string text;
			if (destinationType == typeof(string) && value is T && _ToText.TryGetValue((T)value, out text))
				return text;
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			T item;
			string text = value as string;
			if (text != null && _ToValue.TryGetValue(text, out item))
				return item;
			return base.ConvertFrom(context, culture, value);
		}
	}
}
