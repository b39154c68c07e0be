using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MISAZO.ObjectDB;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
	public class TargetKeyword : TargetStatus
	{
		#region Property

		public Kind KeywordKind
		{
			get { return this._KeywordKind; }
			set { this._KeywordKind = value; if (this.KeywordChanged != null) this.KeywordChanged(this, EventArgs.Empty); }
		}
		public string Keyword
		{
			get { return this._Keyword; }
			set { this._Keyword = value; if (this.KeywordChanged != null) this.KeywordChanged(this, EventArgs.Empty); }
		}
		public string SearchQuery
		{
			get { return this._SearchQuery; }
			set { this._SearchQuery = value; if (this.SearchQueryChanged != null) this.SearchQueryChanged(this, EventArgs.Empty); }
		}
		public string StreamingQuery
		{
			get { return this._StreamingQuery; }
			set { this._StreamingQuery = value; if (this.StreamingQueryChanged != null) this.StreamingQueryChanged(this, EventArgs.Empty); }
		}
		public string SearchLang
		{
			get { return this._SearchLang; }
			set { this._SearchLang = value; if (this.SearchLangChanged != null) this.SearchLangChanged(this, EventArgs.Empty); }
		}

		public override bool IsStreamingCheck { get { return this._KeywordKind != Kind.Regex; } }
		public override bool IsTimerCheck { get { return this._KeywordKind != Kind.Regex; } }
		public override int DefaultOpenPoint { get { return DefaultOpenPointValue; } }
		public override int DefaultTalkPoint { get { return DefaultTalkPointValue; } }
		public static int DefaultOpenPointValue = 1;
		public static int DefaultTalkPointValue = 1;

		private string _Keyword;
		private Kind _KeywordKind;
		private string _SearchLang;
		private string _SearchQuery;
		private string _StreamingQuery;

		private Regex _Regex;
		private string _Unify;

		public enum Kind
		{
			Simple = 0,
			Unify = 1,
			Regex = 2
		}

		#endregion

		#region Event

		private string _PrvKeyword;
		public event EventHandler KeywordChanged;
		public event EventHandler SearchQueryChanged;
		public event EventHandler StreamingQueryChanged;
		public event EventHandler SearchLangChanged;

		#endregion

		#region Initialize

		public TargetKeyword()
			: base()
		{
		}

		public TargetKeyword(bool advancedMode, Kind kind, string keyword, string searchQuery, string streamingQuery, string searchLang, bool streamingCheck, bool timerCheck, int timerCheckSpan, int openPoint, int talkPoint)
			: base(advancedMode, streamingCheck, timerCheck, timerCheckSpan, openPoint, talkPoint)
		{
			this._KeywordKind = kind;
			this._Keyword = keyword;
			this._SearchQuery = searchQuery;
			this._StreamingQuery = streamingQuery;
			this._SearchLang = searchLang;
		}

		private void UpdateKeyword()
		{
			if (string.IsNullOrEmpty(this._Keyword)) throw new InvalidOperationException("Keywordが空です。");

			switch (this._KeywordKind)
			{
				case TargetKeyword.Kind.Simple:

					this._Unify = null;
					this._Regex = null;
					break;

				case TargetKeyword.Kind.Unify:

					this._Unify = this._Keyword.Unify();
					this._Regex = null;
					break;

				case TargetKeyword.Kind.Regex:

					this._Unify = null;
					this._Regex = new Regex(this._Keyword, RegexOptions.Compiled | RegexOptions.IgnoreCase);
					break;

				default:
					break;
			}


			OdbSearchTreeLongKey<OdbStatus> allKeywordList;
			lock (this._Client.TweetDB.SyncRoot)
			{
				if (!this._Client.AllKeyword.Contains(this._Keyword))
				{
					allKeywordList = new OdbSearchTreeLongKey<OdbStatus>(this._Client.TweetDB);
					allKeywordList.Add(long.MinValue, null);
					allKeywordList.Add(long.MaxValue, null);

					this._Client.AllKeyword.Add(this._Keyword, allKeywordList);
				}
			}

			if (this._PrvKeyword != null)
			{
				this._Client.TargetKeywords.Remove(this._PrvKeyword);

				if (this._PrvKeyword != this._Keyword)
				{
					this._TimerCheckSinceId = 0L;
				}
			}
			this._Client.TargetKeywords.Add(this._Keyword, this);
			this._PrvKeyword = this._Keyword;
		}

		public override void Initialize(TwitterClient tc)
		{
			base.Initialize(tc);

			this.UpdateKeyword();
			this._Client.StatusAdded += new OdbStatusAddedEventHandler(this.Client_StatusAdded);

			this.KeywordChanged += delegate(object sender, EventArgs e)
			{
				this.UpdateKeyword();
			};
		}

		public override void Terminate()
		{
			this._Client.StatusAdded -= new OdbStatusAddedEventHandler(this.Client_StatusAdded);
			this._Client.TargetKeywords.Remove(this._Keyword);

			base.Terminate();
		}
		public override OdbSearchTreeLongKey<OdbStatus> GetItems()
		{
			return this._Client.AllKeyword[this._Keyword];
		}

		public override string ToString()
		{
			return "TargetKeyword-" + this._Keyword;
		}

		#endregion

		#region Method

		protected override object CheckGet()
		{
			if (this._Client.CheckApiRimitNormal(this._Keyword))
			{
				try
				{
					return this._Client.Twitter.SearchKeyword(this._SearchQuery, this._SearchLang, this._TimerCheckSinceId);
				}
				catch (WebException ex)
				{
					HttpWebResponse response = ex.Response as HttpWebResponse;
					if (response != null && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Forbidden))
					{
						this._TimerCheckSinceId = 0;
					}
					throw;
				}
			}
			return null;
		}

		protected override void CheckUpdate(object getData, bool disableAlert)
		{
			OdbSearchTreeLongKey<OdbStatus> allKeywordList = this.GetItems();

			var data = getData as System.Collections.Generic.List<TwitterStatusShort>;
			data.Reverse();
			this._Client.StatusAdded -= new OdbStatusAddedEventHandler(this.Client_StatusAdded);
			foreach (TwitterStatusShort status in data)
			{
				OdbStatus os = null;
				this._Client.TryAddAndGetStatusShort(status, out os, disableAlert, this);

				if (os != null)
				{
					long key = os.CreatedAt.ToBinary();
					bool add = false;
					allKeywordList.GetOrAdd(key, (ref OdbStatus get) =>
					{
						if (get.Id == os.Id) return;
						add = true;
					}, () => os);
					if (add) allKeywordList.Add(key, os);
				}
				if (status.Id > this._TimerCheckSinceId) this._TimerCheckSinceId = status.Id;
			}
			this._Client.StatusAdded += new OdbStatusAddedEventHandler(this.Client_StatusAdded);
		}

		private void Client_StatusAdded(object sender, OdbStatusAddedEventArgs arg)
		{
			bool bHit = false;
			switch (this._KeywordKind)
			{
				case TargetKeyword.Kind.Simple:

					if (arg.Status.TextEx.Contains(this._Keyword)) bHit = true;
					break;

				case TargetKeyword.Kind.Unify:

					if (arg.NormalizeText.Contains(this._Unify)) bHit = true;
					break;

				case TargetKeyword.Kind.Regex:

					if (this._Regex.IsMatch(arg.Status.TextEx)) bHit = true;
					break;

				default:
					break;
			}

			if (bHit)
			{
				this._Client.AllKeyword.GetOrAdd(this._Keyword, (ref OdbSearchTreeLongKey<OdbStatus> list) =>
				{
					long key = arg.Status.CreatedAt.ToBinary();
					bool add = false;
					list.GetOrAdd(key, (ref OdbStatus get) =>
					{
						if (get.Id == arg.Status.Id)
						{
							bHit = false;
							return;
						}
						add = true;

					}, () => arg.Status);
					if (add) list.Add(key, arg.Status);

				}, () => new OdbSearchTreeLongKey<OdbStatus>(this._Client.TweetDB)
				{
					{ long.MinValue, null },
					{ long.MaxValue, null },
					{ arg.Status.CreatedAt.ToBinary(), arg.Status }
				});


				if (bHit) this.OnStatusAdded(arg);
			}
		}

		#endregion
	}
}
