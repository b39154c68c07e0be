using System;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// 送信したDM。タイマーで取得する。自分で書いたものなので既定では既読にする(読み上げは0点の設定に従う)
	/// </summary>
	public class TargetDMSend : TargetDM
	{
		public static int DefaultOpenPointValue = -1;
		public static int DefaultTalkPointValue = 0;

		public override bool IsStreamingCheck { get { return false; } }
		public override bool IsTimerCheck { get { return true; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }

		public TargetDMSend()
			: base()
		{
		}

		/// <summary>
		/// 最初の引数はタイマー取得するか(画面の固定ノードは false で作られ、初回取り込みの後で
		/// ホームTL・自分関連・DMだけ true にされる: FormTwitter.FormEvents.cs)
		/// </summary>
		public TargetDMSend(bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
			: base(false, false, timerCheck, timerCheckSpan, openPoint, talkPoint)
		{
		}

		public override string ToString()
		{
			return "TargetDMSend";
		}

		protected override object CheckGet()
		{
			if (_Client.CheckApiRimitOAuth("送信したDM"))
			{
				return _Client.Twitter.GetDirectMessageSent(_TimerCheckSinceId);
			}
			return null;
		}
	}
}
