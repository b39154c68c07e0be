using System;
using MISAZO.ObjectDB;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// パブリックタイムライン(全体の最新のツイート)。既定の得点は-1(読み上げず既読にする)。タイマーで取得し、ツイートをAllPublicTLに入れる
	/// </summary>
	public class TargetPublicTL : TargetStatus
	{
		public static int DefaultOpenPointValue = -1;
		public static int DefaultTalkPointValue = -1;

		public override bool IsStreamingCheck { get { return false; } }
		public override bool IsTimerCheck { get { return true; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }

		public TargetPublicTL()
			: base()
		{
		}

		public TargetPublicTL(bool advancedMode, int timerCheckSpan, int openPoint, int talkPoint)
			: base(advancedMode, false, true, timerCheckSpan, openPoint, talkPoint)
		{
		}

		public override OdbSearchTreeLongKey<OdbStatus> GetItems()
		{
			return _Client.AllPublicTL;
		}

		public override string ToString()
		{
			return "TargetPublicTL";
		}

		protected override object CheckGet()
		{
			if (_Client.CheckApiRimitNormal("パブリックTL"))
			{
				return _Client.Twitter.GetPublicTimeline();
			}
			return null;
		}

		protected internal override void OnStatusAdded(OdbStatusAddedEventArgs arg)
		{
			AddToItems(_Client.AllPublicTL, arg.Status);
			base.OnStatusAdded(arg);
		}
	}
}
