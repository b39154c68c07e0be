/*
 * Keeps a status only when its text contains at least one half-width katakana, full-width katakana
 * or hiragana character; both status overloads share one private text scan.
 */
using System;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	public class JapaneseFilter : StatusFilterBase
	{
		public override string FilterName
		{
			get { return "日本語のみ抽出"; }
		}

		public override bool Check(TwitterStatus status)
		{
			return Check(status.Text);
		}

		public override bool Check(OdbStatus status)
		{
			return Check(status.Text);
		}

		private bool Check(String text)
		{
			// Stops at the first matching character, so an empty text gives false.
			for (int i = 0, n = text.Length; i < n; i++)
			{
				char c = text[i];
				//半角カタカナ・カタカナ・ひらがな
				if ((c >= 'ｱ' && c <= 'ﾝ') || ((c >= 'ア' && c <= 'ン') || (c >= 'あ' && c <= 'ん')))
				{
					return true;
				}
			}

			return false;
		}
	}
}
