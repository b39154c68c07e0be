using System;
using MISAZO.ObjectDB;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// ホームタイムライン。タイマーで取得し、ツイートをAllHomeTLに入れる
	/// </summary>
	public class TargetHomeTL : TargetStatus
	{
		public static int DefaultOpenPointValue = 0;
		public static int DefaultTalkPointValue = 0;

		public override bool IsStreamingCheck { get { return false; } }
		public override bool IsTimerCheck { get { return true; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }

		public TargetHomeTL()
			: base()
		{
		}

		/// <summary>
		/// 最初の引数はタイマー取得するか(画面の固定ノードは false で作られ、初回取り込みの後で
		/// ホームTL・自分関連・DMだけ true にされる: FormTwitter.FormEvents.cs)
		/// </summary>
		public TargetHomeTL(bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
			: base(false, false, timerCheck, timerCheckSpan, openPoint, talkPoint)
		{
		}

		public override OdbSearchTreeLongKey<OdbStatus> GetItems()
		{
			return _Client.AllHomeTL;
		}

		public override string ToString()
		{
			return "TargetHomeTL";
		}

		protected override object CheckGet()
		{
			if (_Client.CheckApiRimitOAuth("ホームTL"))
			{
				return _Client.Twitter.GetHomeTimelineEx(_TimerCheckSinceId);
			}
			return null;
		}

		protected internal override void OnStatusAdded(OdbStatusAddedEventArgs arg)
		{
			AddToItems(_Client.AllHomeTL, arg.Status);
			base.OnStatusAdded(arg);
		}
	}
}
