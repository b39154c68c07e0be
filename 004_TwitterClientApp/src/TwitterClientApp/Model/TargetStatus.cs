using System;
using System.Collections.Generic;
using MISAZO.ObjectDB;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// ツイートを集める取得対象の基底。未読IDの管理と得点の付与、取得したツイートの登録を行う
	/// </summary>
	public abstract class TargetStatus : Target
	{
		public event OdbStatusAddedEventHandler StatusAdded;
		public event OdbStatusOpenedEventHandler StatusOpened;

		public TargetStatus()
			: base()
		{
		}

		public TargetStatus(bool advancedMode, bool streamingCheck, bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
			: base(advancedMode, streamingCheck, timerCheck, timerCheckSpan, openPoint, talkPoint)
		{
		}

		/// <summary>
		/// この取得対象のツイートの木(CreatedAt.ToBinary()順)
		/// </summary>
		public abstract OdbSearchTreeLongKey<OdbStatus> GetItems();

		public override void Initialize(TwitterClient tc)
		{
			base.Initialize(tc);
			_Client.StatusOpened += new OdbStatusOpenedEventHandler(Client_StatusOpened);
		}

		public override void Terminate()
		{
			_Client.StatusOpened -= new OdbStatusOpenedEventHandler(Client_StatusOpened);
			base.Terminate();
		}

		/// <summary>
		/// 取得したツイート(新しい順で届く)を古い順に登録する。登録時にOnStatusAddedが呼ばれる
		/// </summary>
		protected override void CheckUpdate(object getData, bool disableAlert)
		{
			List<TwitterStatus> data = (List<TwitterStatus>)getData;
			data.Sort(delegate(TwitterStatus a, TwitterStatus b) { return a.Id.CompareTo(b.Id); });
			foreach (TwitterStatus status in data)
			{
				OdbStatus os;
				_Client.TryAddAndGetStatus(status, out os, false, true, disableAlert, this);
				if (status.Id > _TimerCheckSinceId)
				{
					_TimerCheckSinceId = status.Id;
				}
			}
		}

		/// <summary>
		/// この取得対象にツイートが入った。未読でなければ未読にし(既読のものは未読に戻さない)、
		/// StatusAddedを通知して、この取得対象の得点を加える
		/// </summary>
		protected internal virtual void OnStatusAdded(OdbStatusAddedEventArgs arg)
		{
			if (!_NotReadIds.Contains(arg.Status.Id))
			{
				if (!arg.Status.Opened)
				{
					_NotReadIds.Add(arg.Status.Id);
				}
				if (StatusAdded != null)
				{
					StatusAdded(this, arg);
				}

				if (_AdvancedMode)
				{
					arg.OpenPoint += _OpenPoint;
					arg.TalkPoint += _TalkPoint;
				}
				else
				{
					arg.OpenPoint += DefaultOpenPoint;
					arg.TalkPoint += DefaultTalkPoint;
				}
			}
		}

		/// <summary>
		/// ツイートが既読になった。この取得対象で未読だったなら未読から外してStatusOpenedを通知する
		/// </summary>
		protected virtual void OnStatusOpened(OdbStatusOpenedEventArgs arg)
		{
			if (_NotReadIds.Contains(arg.Status.Id))
			{
				_NotReadIds.Remove(arg.Status.Id);
				if (StatusOpened != null)
				{
					StatusOpened(this, arg);
				}
			}
		}

		/// <summary>
		/// ツイートを木に入れる(既にあれば何もしない)
		/// </summary>
		protected void AddToItems(OdbSearchTreeLongKey<OdbStatus> list, OdbStatus status)
		{
			long key = status.CreatedAt.ToBinary();
			lock (_Client.TweetDB.SyncRoot)
			{
				if (!list.Contains(key))
				{
					list.Add(key, status);
				}
			}
		}

		private void Client_StatusOpened(object sender, OdbStatusOpenedEventArgs arg)
		{
			OnStatusOpened(arg);
		}
	}
}
