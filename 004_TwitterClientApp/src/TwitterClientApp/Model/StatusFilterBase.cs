/*
 * Base for status filters: subclasses supply a name and per-status predicates, and Filter uses the
 * TwitterStatus predicate to build a new list.
 */
using System.Collections.Generic;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	public abstract class StatusFilterBase
	{
		public abstract string FilterName { get; }
		public abstract bool Check(TwitterStatus status);
		public abstract bool Check(OdbStatus status);

		/// <summary>
		/// The input list is not modified, and the kept items stay in their original order.
		/// </summary>
		public List<TwitterStatus> Filter(List<TwitterStatus> list)
		{
			List<TwitterStatus> retList = new List<TwitterStatus>();

			foreach (TwitterStatus status in list)
			{
				if (Check(status) == true)
				{
					retList.Add(status);
				}
			}

			return retList;
		}
	}
}
