using System;
using System.Text;

namespace MISAZO.Utility
{
	/// <summary>
	/// 文字列処理
	/// </summary>
	public static class StringUtility
	{
		/// <summary>
		/// あいまい比較用に文字列を揃える
		/// 全角英数記号・全角空白は半角に、半角カナは全角カナ(濁点は合成)に、英字は大文字にする
		/// 例: "ｏｈａｙｏ　ﾃﾞｽ" → "OHAYO デス"。nullは空文字列になる
		/// </summary>
		public static string Unify(this string text)
		{
			if (text == null)
				return string.Empty;

			// 互換分解+合成(NFKC)で全角/半角の違いをまとめる
			return text.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
		}
	}
}
