using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using MISAZO.ObjectDB;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	public class TargetUser : TargetStatus
	{
		#region Property

		public override bool IsStreamingCheck { get { return true; } }
		public override bool IsTimerCheck { get { return true; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }
		public int DefaultOpenPointUnknown { get { return DefaultOpenPointUnknownValue; } }
		public int DefaultTalkPointUnknown { get { return DefaultTalkPointUnknownValue; } }
		public int DefaultOpenPointReply { get { return DefaultOpenPointReplyValue; } }
		public int DefaultTalkPointReply { get { return DefaultTalkPointReplyValue; } }

		public int OpenPointUnknown
		{
			get { return this._OpenPointUnknown; }
			set { this._OpenPointUnknown = value; }
		}
		public int TalkPointUnknown
		{
			get { return this._TalkPointUnknown; }
			set { this._TalkPointUnknown = value; }
		}
		public int OpenPointReply
		{
			get { return this._OpenPointReply; }
			set { this._OpenPointReply = value; }
		}
		public int TalkPointReply
		{
			get { return this._TalkPointReply; }
			set { this._TalkPointReply = value; }
		}
		public long UserId
		{
			get { return this._UserId; }
			set { this._UserId = value; }
		}
		public string SaveNotReadReplyIds
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				if (this._NotReadReplyIds != null)
				{
					foreach (long l in this._NotReadReplyIds)
					{
						sb.Append(l);
						sb.Append(',');
					}
				}
				return sb.ToString();
			}
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					foreach (string val in value.Split(','))
					{
						if (!string.IsNullOrEmpty(val)) this._NotReadReplyIds.Add(long.Parse(val));
					}
				}
			}
		}
		public string SaveNotReadAboutMeIds
		{
			get
			{
				StringBuilder ret = new StringBuilder();
				if (this._NotReadAboutMeIds != null)
				{
					foreach (long id in this._NotReadAboutMeIds)
					{
						ret.Append(id);
						ret.Append(',');
					}
				}
				return ret.ToString();
			}
			set
			{
				if (!string.IsNullOrEmpty(value))
				{
					foreach (string s in value.Split(','))
					{
						if (!string.IsNullOrEmpty(s))
						{
							this._NotReadAboutMeIds.Add(long.Parse(s));
						}
					}
				}
			}
		}

		[XmlIgnore]
		public string ScreenName
		{
			get { return this._ScreenName; }
		}
		[XmlIgnore]
		public HashSetEx<long> NotReadReplyIds
		{
			get { return this._NotReadReplyIds; }
		}
		[XmlIgnore]
		public HashSetEx<long> NotReadAboutMeIds
		{
			get { return this._NotReadAboutMeIds; }
		}

		public static int DefaultOpenPointValue = 1;
		public static int DefaultTalkPointValue = 1;
		public static int DefaultOpenPointUnknownValue = -1;
		public static int DefaultTalkPointUnknownValue = -1;
		public static int DefaultOpenPointReplyValue = -1;
		public static int DefaultTalkPointReplyValue = -1;
		protected HashSetEx<long> _NotReadReplyIds = new HashSetEx<long>();
		protected HashSetEx<long> _NotReadAboutMeIds = new HashSetEx<long>();
		protected int _OpenPointUnknown = TargetUser.DefaultOpenPointUnknownValue;
		protected int _TalkPointUnknown = TargetUser.DefaultTalkPointUnknownValue;
		protected int _OpenPointReply = TargetUser.DefaultOpenPointReplyValue;
		protected int _TalkPointReply = TargetUser.DefaultTalkPointReplyValue;
		protected long _UserId;
		protected string _ScreenName;

		#endregion

		#region Event

		public event OdbStatusAddedEventHandler ReplyAdded;
		public event OdbStatusOpenedEventHandler ReplyOpened;
		public event OdbStatusAddedEventHandler AboutMeAdded;
		public event OdbStatusOpenedEventHandler AboutMeOpened;
		public event EventHandler ScreenNameDetected;

		#endregion

		#region Initialize

		public TargetUser()
			: base()
		{
		}

		public TargetUser(bool advancedMode, long userId, bool streamingCheck, bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint, int openPointUnknown, int talkPointUnknown, int openPointReply, int talkPointReply)
			: base(advancedMode, streamingCheck, timerCheck, timerCheckSpan, openPoint, talkPoint)
		{
			this._UserId = userId;
			this._OpenPointUnknown = openPointUnknown;
			this._TalkPointUnknown = talkPointUnknown;
			this._OpenPointReply = openPointReply;
			this._TalkPointReply = talkPointReply;
		}

		public override void Initialize(TwitterClient tc)
		{
			OdbUser target;
			if (tc.UserDic.TryGetValue(this._UserId, out target))
			{
				this._ScreenName = target.ScreenName;
			}
			{//ReplyUserDic
				tc.ReplyUserDic.GetOrAdd(this._UserId, null, () =>
					new OdbSearchTreeLongKey<OdbStatus>(tc.TweetDB)
					{ 
						{ long.MinValue, null },
						{ long.MaxValue, null }
					});
			}
			{//AboutMeDic
				tc.AboutMeDic.GetOrAdd(this._UserId, null, () =>
					new OdbSearchTreeLongKey<OdbStatus>(tc.TweetDB)
					{ 
						{ long.MinValue, null },
						{ long.MaxValue, null }
					});
			}
			tc.TargetUsers.Add(this._UserId, this);

			base.Initialize(tc);

			this._Client.StatusAdded += new OdbStatusAddedEventHandler(this.Client_StatusAdded);
		}

		public override void Terminate()
		{
			this._Client.StatusAdded -= new OdbStatusAddedEventHandler(this.Client_StatusAdded);
			this._Client.TargetUsers.Remove(this._UserId);

			base.Terminate();
		}

		public override OdbSearchTreeLongKey<OdbStatus> GetItems()
		{
			return this._Client.UserDic[this._UserId].StatusList;
		}
		public OdbSearchTreeLongKey<OdbStatus> GetReplyItems()
		{
			return this._Client.ReplyUserDic[this._UserId];
		}
		public OdbSearchTreeLongKey<OdbStatus> GetAboutMeItems()
		{
			return this._Client.AboutMeDic[this._UserId];
		}

		public override string ToString()
		{
			return "TargetUser-" + this._ScreenName;
		}

		#endregion

		#region Method

		protected override object CheckGet()
		{
			if (this._Client.CheckApiRimitOAuth(this._ScreenName == null ? this._UserId.ToString() : this._ScreenName))
			{
				return this._Client.Twitter.GetUserStatuses(this._TimerCheckSinceId, this._UserId.ToString());
			}
			return null;
		}

		protected override void CheckUpdate(object getData, bool disableAlert)
		{
			var data = getData as System.Collections.Generic.List<TwitterStatus>;
			data.Reverse();
			this._Client.StatusAdded -= new OdbStatusAddedEventHandler(this.Client_StatusAdded);
			for (int i = 0, c = data.Count - 1; i <= c; i++)
			{
				TwitterStatus status = data[i];
				OdbStatus os;
				this._Client.TryAddAndGetStatus(status, out os, false, i == c, disableAlert, this);
				if (status.Id > this._TimerCheckSinceId) this._TimerCheckSinceId = status.Id;
			}
			this._Client.StatusAdded += new OdbStatusAddedEventHandler(this.Client_StatusAdded);

			OdbUser user;
			if (string.IsNullOrEmpty(this._ScreenName) && this._Client.UserDic.TryGetValue(this._UserId, out user))
			{
				this._ScreenName = user.ScreenName;
				if (this.ScreenNameDetected != null) this.ScreenNameDetected(this, EventArgs.Empty);
			}
		}

		protected override void OnStatusOpened(OdbStatusOpenedEventArgs arg)
		{
			base.OnStatusOpened(arg);
			this.OnReplyOpened(arg);
			this.OnAboutMeOpened(arg);
		}

		protected void OnReplyAdded(OdbStatusAddedEventArgs arg)
		{
			if (!this._NotReadReplyIds.Contains(arg.Status.Id))
			{
				this._NotReadReplyIds.Add(arg.Status.Id);
				this._Client.ReplyUserDic.GetOrAdd(this._UserId, (ref OdbSearchTreeLongKey<OdbStatus> list) =>
				{
					list.Add(arg.Status.CreatedAt.ToBinary(), arg.Status);

				}, () => new OdbSearchTreeLongKey<OdbStatus>(this._Client.TweetDB)
				{ 
					{ long.MinValue, null },
					{ long.MaxValue, null },
					{ arg.Status.CreatedAt.ToBinary(), arg.Status }
				});
				if (this.ReplyAdded != null) this.ReplyAdded(this, arg);

				if (this._AdvancedMode)
				{
					arg.OpenPoint += this._OpenPointReply;
					arg.TalkPoint += this._TalkPointReply;
				}
				else
				{
					arg.OpenPoint += TargetUser.DefaultOpenPointReplyValue;
					arg.TalkPoint += TargetUser.DefaultTalkPointReplyValue;
				}
			}
		}

		protected void OnReplyOpened(OdbStatusOpenedEventArgs arg)
		{
			if (this._NotReadReplyIds.Contains(arg.Status.Id))
			{
				this._NotReadReplyIds.Remove(arg.Status.Id);
				if (this.ReplyOpened != null) this.ReplyOpened(this, arg);
			}
		}

		protected void OnAboutMeAdded(OdbStatusAddedEventArgs arg)
		{
			if (!this._NotReadAboutMeIds.Contains(arg.Status.Id))
			{
				this._NotReadAboutMeIds.Add(arg.Status.Id);
				this._Client.AboutMeDic.GetOrAdd(this._UserId, (ref OdbSearchTreeLongKey<OdbStatus> list) =>
				{
					list.Add(arg.Status.CreatedAt.ToBinary(), arg.Status);

				}, () => new OdbSearchTreeLongKey<OdbStatus>(this._Client.TweetDB)
				{ 
					{ long.MinValue, null },
					{ long.MaxValue, null },
					{ arg.Status.CreatedAt.ToBinary(), arg.Status }
				});
				if (this.AboutMeAdded != null) this.AboutMeAdded(this, arg);
			}
		}

		protected void OnAboutMeOpened(OdbStatusOpenedEventArgs arg)
		{
			if (this._NotReadAboutMeIds.Contains(arg.Status.Id))
			{
				this._NotReadAboutMeIds.Remove(arg.Status.Id);
				if (this.AboutMeOpened != null) this.AboutMeOpened(this, arg);
			}
		}

		private void Client_StatusAdded(object sender, OdbStatusAddedEventArgs arg)
		{
			if (arg.Status.User.Id == this._UserId)
			{
				if (string.IsNullOrEmpty(this._ScreenName))
				{
					this._ScreenName = arg.Status.User.ScreenName;
					if (this.ScreenNameDetected != null) this.ScreenNameDetected(this, EventArgs.Empty);
				}

				this.OnStatusAdded(arg);
				if (arg.AboutMe)
				{
					this.OnAboutMeAdded(arg);
				}
				else
				{
					long replyId = arg.Status.InReplyToUserId;
					if (replyId != 0 && !this._Client.Setting.Friends.Contains(replyId) && !this._Client.TargetUsers.ContainsKey(replyId) && arg.Status.Text.StartsWith("@"))
					{//不明
						if (this._AdvancedMode)
						{
							arg.OpenPoint += this._OpenPointUnknown - this._OpenPoint;
							arg.TalkPoint += this._TalkPointUnknown - this._TalkPoint;
						}
						else
						{
							arg.OpenPoint += TargetUser.DefaultOpenPointUnknownValue - this.DefaultOpenPoint;
							arg.TalkPoint += TargetUser.DefaultTalkPointUnknownValue - this.DefaultTalkPoint;
						}
					}
				}
			}
			if (this._Client.CheckStatusAboutUser(arg.Status, this._UserId, this._ScreenName))
			{
				this.OnReplyAdded(arg);

				if (arg.Status.User.Id == this._Client.UserId)
				{
					this.OnAboutMeAdded(arg);
				}
			}
		}

		#endregion
	}
}
