// Stand-in: this file stands for the author's Obfuscater, which hides the program's own keys and
// settings. It decodes nothing: EncryptToBytes keeps the text's UTF-8 bytes, DecryptToString gives
// bytes back as text and returns a string unchanged (see ARCHITECTURE.md, "Stand-ins").
using System;
using System.Text;

namespace MISAZO.Utility
{
	/// <summary>
	/// 文字列の難読化(代役: 何も隠さない)
	/// </summary>
	public static class Obfuscater
	{
		public static byte[] EncryptToBytes(string text, string key)
		{
			return Encoding.UTF8.GetBytes(text);
		}

		public static string DecryptToString(byte[] data, string key)
		{
			return Encoding.UTF8.GetString(data);
		}

		public static string DecryptToString(string text, string key)
		{
			return text;
		}
	}
}
