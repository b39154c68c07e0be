/*
 * Wraps the exception raised when SettingsBase cannot create an XmlSerializer for its type,
 * keeping it as InnerException.
 */
using System;

namespace MISAZO.XmlSerializerSetting
{
	/// <summary>
	/// 設定クラスのXmlSerializerが生成できなかった
	/// </summary>
	public class XmlSerializerInitializeException : Exception
	{
		public XmlSerializerInitializeException(Exception innerException)
			: base("XmlSerializerの生成に失敗しました。", innerException)
		{
		}
	}
}
