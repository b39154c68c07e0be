using System;
using System.Collections.Generic;

namespace MISAZO.HtmlParser
{
	/// <summary>
	/// HtmlItemを使う便利な処理
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// フォームの中のhidden項目を name → value で返す(POSTの元にする)
		/// </summary>
		public static Dictionary<string, string> GetFormHiddenItems(HtmlItem form)
		{
			Dictionary<string, string> items = new Dictionary<string, string>();
			foreach (HtmlItem input in form.Find("input", true)) {
				string type = input.GetAttributeValue("type");
				string name = input.GetAttributeValue("name");
				if (name != null && type != null && type.Equals("hidden", StringComparison.OrdinalIgnoreCase))
					items[name] = input.GetAttributeValue("value") ?? "";
			}
			return items;
		}
	}
}
