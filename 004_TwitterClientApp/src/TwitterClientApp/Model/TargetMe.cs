using System;
using System.Collections.Generic;
using MISAZO.ObjectDB;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// 自分関連すべて。タイマーでMentionsを取得し、どこから来たものでも自分宛て・自分についてのツイートを
	/// 未読にして得点を加える。自分宛てのものと自分のツイートはAllMeに入れる
	/// </summary>
	public class TargetMe : TargetStatus
	{
		public static int DefaultOpenPointValue = 99;
		public static int DefaultTalkPointValue = 99;

		public override bool IsStreamingCheck { get { return false; } }
		public override bool IsTimerCheck { get { return true; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }

		public TargetMe()
			: base()
		{
		}

		/// <summary>
		/// 最初の引数はタイマー取得するか(画面の固定ノードは false で作られ、初回取り込みの後で
		/// ホームTL・自分関連・DMだけ true にされる: FormTwitter.FormEvents.cs)
		/// </summary>
		public TargetMe(bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
			: base(false, false, timerCheck, timerCheckSpan, openPoint, talkPoint)
		{
		}

		public override void Initialize(TwitterClient tc)
		{
			base.Initialize(tc);
			_Client.StatusAdded += new OdbStatusAddedEventHandler(Client_StatusAdded);
		}

		public override void Terminate()
		{
			_Client.StatusAdded -= new OdbStatusAddedEventHandler(Client_StatusAdded);
			base.Terminate();
		}

		public override OdbSearchTreeLongKey<OdbStatus> GetItems()
		{
			return _Client.AllMe;
		}

		public override string ToString()
		{
			return "TargetMe";
		}

		protected override object CheckGet()
		{
			if (_Client.CheckApiRimitOAuth("自分関連"))
			{
				return _Client.Twitter.GetMentions(_TimerCheckSinceId);
			}
			return null;
		}

		protected override void CheckUpdate(object getData, bool disableAlert)
		{
			//取得分はOnStatusAddedで受けるので、StatusAddedからは受けない
			_Client.StatusAdded -= new OdbStatusAddedEventHandler(Client_StatusAdded);
			try
			{
				base.CheckUpdate(getData, disableAlert);
			}
			finally
			{
				_Client.StatusAdded += new OdbStatusAddedEventHandler(Client_StatusAdded);
			}
		}

		protected internal override void OnStatusAdded(OdbStatusAddedEventArgs arg)
		{
			AddToItems(_Client.AllMe, arg.Status);
			base.OnStatusAdded(arg);
		}

		private void Client_StatusAdded(object sender, OdbStatusAddedEventArgs arg)
		{
			if (arg.AboutMe)
			{
				OnStatusAdded(arg);
			}
			else if (_Client.CheckStatusIsMine(arg.Status))
			{
				//自分のツイートは一覧に入れるだけ(未読にも得点の対象にもしない)
				AddToItems(_Client.AllMe, arg.Status);
			}
		}
	}
}
