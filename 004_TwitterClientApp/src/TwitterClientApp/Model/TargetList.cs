using System;
using MISAZO.ObjectDB;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// リスト("@ユーザー/リスト名")。タイマーで取得し、ツイートをAllList[ListId]に入れる
	/// </summary>
	public class TargetList : TargetStatus
	{
		public static int DefaultOpenPointValue = 0;
		public static int DefaultTalkPointValue = 0;

		private string _ListId;

		public string ListId
		{
			get { return _ListId; }
			set { _ListId = value; }
		}

		public override bool IsStreamingCheck { get { return false; } }
		public override bool IsTimerCheck { get { return true; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }

		public TargetList()
			: base()
		{
		}

		public TargetList(bool advancedMode, string listId, bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
			: base(advancedMode, false, timerCheck, timerCheckSpan, openPoint, talkPoint)
		{
			_ListId = listId;
		}

		public override void Initialize(TwitterClient tc)
		{
			lock (tc.TweetDB.SyncRoot)
			{
				if (!tc.AllList.Contains(_ListId))
				{
					OdbSearchTreeLongKey<OdbStatus> list = new OdbSearchTreeLongKey<OdbStatus>(tc.TweetDB);
					list.Add(long.MinValue, null);
					list.Add(long.MaxValue, null);
					tc.AllList.Add(_ListId, list);
				}
			}
			tc.TargetLists.Add(_ListId, this);
			base.Initialize(tc);
		}

		public override void Terminate()
		{
			_Client.TargetLists.Remove(_ListId);
			base.Terminate();
		}

		public override OdbSearchTreeLongKey<OdbStatus> GetItems()
		{
			return _Client.AllList[_ListId];
		}

		public override string ToString()
		{
			return "TargetList-" + _ListId;
		}

		/// <summary>
		/// "@user/slug" をユーザー名とリスト名に分けて取得する
		/// </summary>
		protected override object CheckGet()
		{
			if (_Client.CheckApiRimitOAuth(_ListId))
			{
				string[] names = _ListId.TrimStart('@').Split(new char[] { '/' }, 2);
				return _Client.Twitter.GetListStatuses(_TimerCheckSinceId, names[0], names.Length > 1 ? names[1] : string.Empty);
			}
			return null;
		}

		protected internal override void OnStatusAdded(OdbStatusAddedEventArgs arg)
		{
			AddToItems(GetItems(), arg.Status);
			base.OnStatusAdded(arg);
		}
	}
}
