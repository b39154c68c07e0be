/*
 * Keeps the NG filter lists and tests one chat message against all of them. Check looks up the
 * user id in Ids and scans Mail for tags. It then scans Text for plain words, for words matched
 * against the StringUtility.Unify form, and for regexes. It records a label for every hit instead
 * of stopping at the first. NGItem subclasses only carry their pattern, a ReadOnly flag and a
 * RegisterTime.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MISAZO.Utility
{
	public class NGList
	{
		public List<NGWord> Words = new List<NGWord>();
		public List<NGWordC> WordCs = new List<NGWordC>();
		public List<NGWordR> WordRs = new List<NGWordR>();
		public List<NGTag> Tags = new List<NGTag>();
		public Dictionary<string, NGId> Ids = new Dictionary<string,NGId>();

		/// <summary>
		/// Returns true exactly when hits is non-null. With no match, hits is null, not an empty
		/// list. Example: Text "abc" with Words ["b"] gives hits ["b"] and true. Pattern strings
		/// must not be null, because string.Contains throws on null.
		/// </summary>
		public bool Check(ChatMessage cm, out List<string> hits)
		{
			bool ret = false;
			List<string> h = null;

			NGId ngid;

			// Only the presence of the key matters; the stored NGId value is not read.
			if (cm.UserId != null && Ids.TryGetValue(cm.UserId, out ngid)) {
				if (h == null)
					h = new List<string>();

				h.Add("[ID]");
				ret = true;
			}

			if (cm.Mail != null) {
				foreach (NGTag ngtag in Tags) {
					if (cm.Mail.Contains(ngtag.Tag)) {
						if (h == null)
							h = new List<string>();

						h.Add("[TAG:" + ngtag.Tag + "]");
						ret = true;
					}
				}
			}

			if (cm.Text != null) {
				foreach (NGWord ngword in Words) {
					if (cm.Text.Contains(ngword.Text)) {
						if (h == null)
							h = new List<string>();

						h.Add(ngword.Text);
						ret = true;
					}
				}

				// NGWordC entries are compared with the Unify form of the text, not the raw text.
				string ucase = StringUtility.Unify(cm.Text);
				foreach (NGWordC ngword in WordCs) {
					if (ucase.Contains(ngword.Text)) {
						if (h == null)
							h = new List<string>();

						h.Add(ngword.Text);
						ret = true;
					}
				}

				foreach (NGWordR ngword in WordRs) {
					if (ngword.Regex .IsMatch( cm.Text)) {
						if (h == null)
							h = new List<string>();

						// Regex.ToString returns the pattern, so a regex hit is labelled with its
						// pattern source.
						h.Add(ngword.Regex.ToString());
						ret = true;
					}
				}
			}

			hits = h;
			return ret;
		}
	}

	public abstract class NGItem
	{
		public bool ReadOnly;
		public DateTime RegisterTime;	// 登録日時
	}

	public class NGWord : NGItem
	{
		public string Text;
	}

	public class NGWordC : NGItem
	{
		public string Text;
	}

	public class NGWordR : NGItem
	{
		public Regex Regex;
	}

	public class NGId : NGItem
	{
		public string Id;
	}

	public class NGTag : NGItem
	{
		public string Tag;
	}

}
