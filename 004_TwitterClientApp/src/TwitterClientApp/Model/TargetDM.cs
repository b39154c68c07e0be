using System;
using System.Collections.Generic;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	/// <summary>
	/// ダイレクトメッセージを集める取得対象の基底。未読IDの管理と得点の付与を行う
	/// (メッセージ自体はTwitterClientがAllDMに入れる)
	/// </summary>
	public abstract class TargetDM : Target
	{
		public event OdbDirectMessageAddedEventHandler DirectMessageAdded;
		public event OdbDirectMessageOpenedEventHandler DirectMessageOpened;

		public TargetDM()
			: base()
		{
		}

		public TargetDM(bool advancedMode, bool streamingCheck, bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
			: base(advancedMode, streamingCheck, timerCheck, timerCheckSpan, openPoint, talkPoint)
		{
		}

		public override void Initialize(TwitterClient tc)
		{
			base.Initialize(tc);
			_Client.DirectMessageOpened += new OdbDirectMessageOpenedEventHandler(Client_DirectMessageOpened);
		}

		public override void Terminate()
		{
			_Client.DirectMessageOpened -= new OdbDirectMessageOpenedEventHandler(Client_DirectMessageOpened);
			base.Terminate();
		}

		/// <summary>
		/// 取得したメッセージ(新しい順で届く)を古い順に登録する。登録時にOnDirectMessageAddedが呼ばれる
		/// </summary>
		protected override void CheckUpdate(object getData, bool disableAlert)
		{
			List<TwitterDirectMessage> data = (List<TwitterDirectMessage>)getData;
			data.Sort(delegate(TwitterDirectMessage a, TwitterDirectMessage b) { return a.Id.CompareTo(b.Id); });
			foreach (TwitterDirectMessage dm in data)
			{
				OdbDirectMessage od;
				_Client.TryAddAndGetDirectMessage(dm, out od, disableAlert, this);
				if (dm.Id > _TimerCheckSinceId)
				{
					_TimerCheckSinceId = dm.Id;
				}
			}
		}

		/// <summary>
		/// この取得対象にメッセージが入った。未読でなければ未読にし(既読のものは未読に戻さない)、
		/// DirectMessageAddedを通知して、この取得対象の得点を加える
		/// </summary>
		protected internal virtual void OnDirectMessageAdded(OdbDirectMessageAddedEventArgs arg)
		{
			if (!_NotReadIds.Contains(arg.DirectMessage.Id))
			{
				if (!arg.DirectMessage.Opened)
				{
					_NotReadIds.Add(arg.DirectMessage.Id);
				}
				if (DirectMessageAdded != null)
				{
					DirectMessageAdded(this, arg);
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
		/// メッセージが既読になった。この取得対象で未読だったなら未読から外してDirectMessageOpenedを通知する
		/// </summary>
		protected virtual void OnDirectMessageOpened(OdbDirectMessageOpenedEventArgs arg)
		{
			if (_NotReadIds.Contains(arg.DirectMessage.Id))
			{
				_NotReadIds.Remove(arg.DirectMessage.Id);
				if (DirectMessageOpened != null)
				{
					DirectMessageOpened(this, arg);
				}
			}
		}

		private void Client_DirectMessageOpened(object sender, OdbDirectMessageOpenedEventArgs arg)
		{
			OnDirectMessageOpened(arg);
		}
	}
}
