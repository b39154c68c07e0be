/*
 * A pass-through filter: both Check overloads accept every status, so Filter returns every item.
 */
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	public class NoneFilter : StatusFilterBase
	{
		public override string FilterName
		{
			get { return "全て"; }
		}

		public override bool Check(TwitterStatus ts)
		{
			return true;
		}

		public override bool Check(OdbStatus ts)
		{
			return true;
		}
	}
}
