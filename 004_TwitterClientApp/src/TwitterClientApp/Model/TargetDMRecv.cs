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

		/// <summary>
		/// 最初の引数はタイマー取得するか(画面の固定ノードは false で作られ、初回取り込みの後で
		/// ホームTL・自分関連・DMだけ true にされる: FormTwitter.FormEvents.cs)
		/// </summary>
		public TargetDMRecv(bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
			: base(false, false, timerCheck, timerCheckSpan, openPoint, talkPoint)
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
