using System;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// 受信したDM。タイマーで取得する
	/// </summary>
	public class TargetDMRecv : TargetDM
	{
		public static int DefaultOpenPointValue = 1;
		public static int DefaultTalkPointValue = 1;

		public override bool IsStreamingCheck { get { return false; } }
		public override bool IsTimerCheck { get { return true; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }

		public TargetDMRecv()
			: base()
		{
		}

		public TargetDMRecv(bool advancedMode, int timerCheckSpan, int openPoint, int talkPoint)
			: base(advancedMode, false, true, timerCheckSpan, openPoint, talkPoint)
		{
		}

		public override string ToString()
		{
			return "TargetDMRecv";
		}

		protected override object CheckGet()
		{
			if (_Client.CheckApiRimitOAuth("受信したDM"))
			{
				return _Client.Twitter.GetDirectMessage(_TimerCheckSinceId);
			}
			return null;
		}
	}
}
