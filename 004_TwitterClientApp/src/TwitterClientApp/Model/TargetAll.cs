using System;
using MISAZO.ObjectDB;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// 未読すべて。新しく入ったツイートをすべて未読として集め、既読になったら外す。
	/// 取得はしない(タイマーもストリーミングもなし)。一覧は未読IDから作る(木は持たない)
	/// </summary>
	public class TargetAll : TargetStatus
	{
		public static int DefaultOpenPointValue = 0;
		public static int DefaultTalkPointValue = 0;

		public override bool IsStreamingCheck { get { return false; } }
		public override bool IsTimerCheck { get { return false; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }

		public TargetAll()
			: base()
		{
		}

		public TargetAll(int openPoint, int talkPoint)
			: base(false, false, false, 0, openPoint, talkPoint)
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

		/// <summary>
		/// 未読すべてには木がない(NotReadIdsから一覧を作る)
		/// </summary>
		public override OdbSearchTreeLongKey<OdbStatus> GetItems()
		{
			throw new NotSupportedException("未読すべてはツイートの木を持ちません。NotReadIdsを使ってください。");
		}

		public override string ToString()
		{
			return "TargetAll";
		}

		protected override object CheckGet()
		{
			return null;
		}

		private void Client_StatusAdded(object sender, OdbStatusAddedEventArgs arg)
		{
			OnStatusAdded(arg);
		}
	}
}
