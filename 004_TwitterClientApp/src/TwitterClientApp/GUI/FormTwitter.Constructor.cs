/*
 * Constructs the main form: it warns if another instance holds the named mutex, loads the settings
 * file, and falls back to an older settings format when that load fails. It then fills in missing
 * defaults, migrates per-target flags and builds the client from the settings. From the saved
 * setting tree it creates the visible tree nodes and their view providers, then adds any missing
 * topic folders and fixed targets. After a database abort or a gap between the settings and
 * database write times, it drops already opened items from unread lists. The update timer stays
 * paused throughout, and _Client must exist before any target is initialized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.IO;
using System.Media;
using System.Xml.Serialization;
using System.Diagnostics;

using MISAZO.BouyomiChanApp;
using MISAZO.XmlSerializerSetting;
using MISAZO.Utility;
using MISAZO.Controls;
using MISAZO.IEController;
using static MISAZO.Controls.AlertRollForm;

using TwitterClientApp.Model;
using TwitterClientApp.Properties;
using TwitterClientApp.Plugin;

namespace TwitterClientApp.GUI
{
	public sealed partial class FormTwitter : Form
	{
		#region [Url短縮サービス設定]
		/// <summary>
		/// "ALL" sits first and the language codes follow it, so index 0 is not a language code.
		/// </summary>
		internal readonly string[] _SearchLangs = new string[] { "ALL", "ja", "en", "fr", "de", "it", "es", "nl", "pt", "ru", "ko", "th", "ar", "zh" };

		// 設定ファイルのパス
		internal readonly string _SettingFile = string.Concat(Base.CallAsmPath, Base.CallAsmName, ".setting");

		/// <summary>
		/// Nothing in this constructor writes to these two dictionaries, yet the ContainsKey checks
		/// and indexer lookups below rely on them, so the view providers built here must register
		/// their nodes in them.
		/// </summary>
		internal Dictionary<TopicIds, TreeNode> _TopicNodes = new Dictionary<TopicIds, TreeNode>();
		internal Dictionary<FixedIds, TreeNode> _FixedNodes = new Dictionary<FixedIds, TreeNode>();

		// ビュープロバイダの一覧
		internal List<ViewProvider> _ViewProviders = new List<ViewProvider>();
		// URL展開のための拡張ビュープロバイダ
		internal List<IUrlExpandExtension> _UrlExpandExtensions = new List<IUrlExpandExtension>();
		// URLからコマンド発行のための拡張ビュープロバイダ
		internal TwoWayDictionary<ILinkCommandExtension, int> _LinkCommandExtensions = new TwoWayDictionary<ILinkCommandExtension, int>();
		internal bool _UpdateNodeEnable = true;

		// ステータスの辞書
		Dictionary<long, DataGridViewRow> _RowStatusDic = new Dictionary<long, DataGridViewRow>();
		// DMの辞書
		Dictionary<long, DataGridViewRow> _RowDirectMessageDic = new Dictionary<long, DataGridViewRow>();
		// ユーザーの辞書
		Dictionary<long, DataGridViewRow> _RowUserDic = new Dictionary<long, DataGridViewRow>();

		#region 画像ダウンロード

		// 画像ダウンロード用スレッドが実行中か
		bool[] _ImageDownloadThreads = new bool[_ImageDownloadThreadCount];

		// 画像のダウンロードに失敗したリスト
		HashSetEx<string> _ImageDownloadFails = new HashSetEx<string>();

		// 画像ダウンロードスタック
		Stack<string> _ImageDownloadStack = new Stack<string>();
		// 各urlが含まれているrowのIndex
		Dictionary<string, List<int>> _ImageDownloadRows = new Dictionary<string, List<int>>();

		#endregion // 画像ダウンロード

		#region [Url短縮サービス]

		CacheDictionary<string, string> _UrlShortenerCache = new CacheDictionary<string, string>(4096);

		object _ShortenUrlSync = new object();

		#endregion


		#region 滑らかにリロードするためだけの仕組み

		object _IESync = new object();

		#endregion
		/// <summary>ツイート画面のステータスバーを消すタイミング</summary>
		DateTime _MessageClearTimeA = DateTime.MaxValue;
		/// <summary>内部ブラウザのステータスバーを消すタイミング</summary>
		DateTime _MessageClearTimeB = DateTime.MaxValue;

		CacheDictionary<string, string> _ShortenUrlCache = new CacheDictionary<string, string>(256);

		/// <summary>
		/// Starts as -1 cast to the enum, so it does not hold a service value read from the
		/// settings until something assigns it.
		/// </summary>
		FormTwitterSetting.ShortenUrlServiceEnum _PrvShortenUrlService = (FormTwitterSetting.ShortenUrlServiceEnum)(-1);

		Dictionary<ViewProvider, bool> _UpdateListViewNodes = new Dictionary<ViewProvider, bool>();

		#endregion // [Url短縮サービス設定]


		/// <summary>
		/// Order matters: controls first, then settings, then the client built from them, then tree
		/// nodes whose targets call Initialize(_Client), and finally the event and extension
		/// wiring.
		/// </summary>
		public FormTwitter()
		{
			InitializeComponent();

			#region プロセスの2重起動防止

			try
			{
				// WaitOne(0) returns at once, and false means another process owns the mutex; this
				// only warns and startup continues. Exceptions from creating or waiting are
				// ignored, including AbandonedMutexException, which is thrown when a previous
				// owner exited without releasing, and in that case the warning is skipped.
				_MutexTwitter = new Mutex(false, "MISAZO_TwitterClient");
				if (!_MutexTwitter.WaitOne(0, false))
				{
					MessageBox.Show("複数のTwitterクライアントを同時に立ち上げていませんか？\n"
						+ "APIを大量に消費する可能性がありますのでご注意ください。\n"
						+ "また、Streaming APIは1ユーザーアカウントにつき1接続までです。\n"
						+ "複数のTwitterクライアントが同じユーザーアカウントで同時に接続することはできません。\n"
						+ "多重接続の試行を繰り返すとブラックリスト登録される場合もあるらしいです・・",
						"注意", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			catch
			{
			}
			#endregion

			#region パラメータ初期化
			_UserInfoToolTip = new ToolTip();
			// With OwnerDraw on, the tooltip shows nothing unless a Draw handler paints it, so the
			// handler is attached on the next lines.
			_UserInfoToolTip.OwnerDraw = true;
			_UserInfoToolTip.ToolTipIcon = ToolTipIcon.Info;
			_UserInfoToolTip.Draw += new DrawToolTipEventHandler(_ScreenNameToolTip_Draw);

			_LoadingCircleForm = new LoadingCircleForm();
			// Showing the form once at an off-screen position and hiding it right away creates its
			// window without it appearing over the desktop or taking focus from this form.
			_LoadingCircleForm.Location = new Point(-1000, -1000);
			_LoadingCircleForm.LoadingCircleControl.CircleRate = 0.7f;
			_LoadingCircleForm.LoadingCircleControl.ColorA = Color.DarkOrange;
			_LoadingCircleForm.LoadingCircleControl.ColorB = Color.White;
			_LoadingCircleForm.LoadingCircleControl.LoadingAnimation = false;
			FormShowWithoutActivate.Show(_LoadingCircleForm);
			_LoadingCircleForm.Size = new Size(48, 48);
			_LoadingCircleForm.Visible = false;

			bool reloadByDBWrite = false;
			// Both files must exist. The gap is taken with Math.Abs, so either file may be the
			// newer one: settings written 45 seconds after the database gives 45 > 30 and sets the
			// flag, while a 20-second gap does not.
			if (File.Exists(_SettingFile) && File.Exists(TwitterClient._FileNameTweetDB))
			{
				DateTime dtSetting = File.GetLastWriteTime(_SettingFile);
				DateTime dtTweetsZip = File.GetLastWriteTime(TwitterClient._FileNameTweetDB);
				double dSpan = Math.Abs((dtSetting - dtTweetsZip).TotalSeconds);
				if (dSpan > 30)     // 設定ファイルの書き込みから30秒以上差がある場合
					reloadByDBWrite = true;
			}

			bool firstTime = false;
			// With no tweet database there are no stored tweets, so saved unread ids are cleared
			// further down.
			if (File.Exists(TwitterClient._FileNameTweetDB) == false)
				firstTime = true;

			#endregion // パラメータ初期化

			#region 設定ファイルロード

			// 設定ファイルの読み込み
			try// XmlSerializerでエラーが発生したら
			{
				_Setting = new FormTwitterSetting(this);
			}
			catch (XmlSerializerInitializeException)
			{
				MessageBox.Show("XmlSerializerの生成に失敗しました。\n"
					+ "しばらく後に再起動してみてください。\n"
					+ "それでも失敗する場合は.NET Frameworkを再インストールしてみてください。",
					"起動失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Kill ends the process; the return keeps the constructor from going on with a
				// null _Setting if execution ever continues.
				Process.GetCurrentProcess().Kill();
				return;
			}
			try
			{
				// With automatic initialization turned off, a failed Load is expected to reach the
				// catch, which retries the file as the old settings format.
				_Setting.AutoInitializeOnLoadError = false;
				_Setting.Load(_SettingFile);
			}
			catch
			{
				// A fresh settings object replaces the one whose Load failed, so no partially
				// loaded values carry over.
				_Setting = new FormTwitterSetting(this);

				// 旧バージョンの設定ファイルとして読み込む
				try
				{
					_OldSetting = new Settings_Twitter();
					_OldSetting.AutoInitializeOnLoadError = false;
					_OldSetting.Load(_SettingFile);
					// Reaching this line means the old format loaded, so the file is backed up as
					// ".old" and any earlier backup is overwritten.
					File.Copy(_SettingFile, _SettingFile + ".old", true);
				}
				catch
				{
					_OldSetting = null;
					// Neither format loaded. This second Load runs on the fresh object, which
					// never had AutoInitializeOnLoadError set to false.
					_Setting.Load(_SettingFile);
				}
			}

			// ツイートDBが無ければ、未読情報をクリアする
			if (firstTime)
			{
				// The delegate is declared as null first so the lambda can call itself. It clears
				// every target's unread ids, plus the reply and about-me lists of user targets,
				// then walks the child nodes. A null root does nothing, because both checks fail.
				DlgVoid<SettingTreeNode> initNotReadIds = null;
				initNotReadIds = (tn) =>
				{
					SettingTreeTarget s = tn as SettingTreeTarget;
					if (s != null)
					{
						if (s.Target != null)
						{
							s.Target.NotReadIds.Clear();
							TargetUser tUser = s.Target as TargetUser;
							if (tUser != null)
							{
								tUser.NotReadReplyIds.Clear();
								tUser.NotReadAboutMeIds.Clear();
							}
						}
					}
					if (tn != null)
					{
						foreach (SettingTreeNode child in tn.Nodes)
						{
							initNotReadIds(child);
						}
					}
				};
				initNotReadIds(_Setting.TreeItems);
			}
			// APIKeyが一つも無い場合は、既定値で初期化
			if (_Setting.Client == null)
			{
				// A missing client section marks a first start. PrvVersion -1 also keeps the
				// migration below from running, since that check needs a value above -1.
				_FirstTime = true;
				_Setting.Client = new TwitterClientApp.Model.TwitterClient.TwitterClientSetting();
				_Setting.Client.PrvVersion = -1;
				if (_OldSetting != null)
				{
					// Credentials are carried over only when the file was read in the old format.
					_Setting.Client.AccessTokenKey = _OldSetting.AccessTokenKey;
					_Setting.Client.AccessTokenSecret = _OldSetting.AccessTokenSecret;
					_Setting.Client.ScreenName = _OldSetting.ScreenName;
					_Setting.Client.UserId = _OldSetting.UserId;
				}
			}

			if (_Setting.FormLatest == null)
			{
				// These popup defaults apply only when the saved settings lack that section; saved
				// values are never overwritten.
				_Setting.FormLatest = new XssAlertRollForm();
				_Setting.FormLatest.TopMostEx = true;
				_Setting.FormLatest.AutoHideEnable = true;
				_Setting.FormLatest.AutoHideWait = 5000;
				_Setting.FormLatest.DelayShowEnable = true;
				_Setting.FormLatest.DelayShowWait = 2000;
			}
			if (_Setting.InnerBrowserUseRegexs == null)
			{
				// The single default pattern matches the literal text ".google.com/search", since
				// its dot is escaped.
				_Setting.InnerBrowserUseRegexs = new string[]
				{
					@"\.google\.com/search",
				};
			}

			// Runs only for a saved version above -1 and below 1. A target turns on AdvancedMode
			// if any of its points differ from the defaults. For example, a user whose
			// TalkPointReply was changed gets true, and a user with all six points at their
			// defaults gets false. Non-user targets compare only OpenPoint and TalkPoint.
			if (_Setting.Client.PrvVersion > -1 && _Setting.Client.PrvVersion < 1)
			{
				Action<SettingTreeNode> func = null;
				func = (sn) =>
				{
					var st = sn as SettingTreeTarget;
					if (st != null)
					{
						var user = st.Target as TargetUser;
						if (user != null)
						{
							st.Target.AdvancedMode = !(user.OpenPoint == user.DefaultOpenPoint
								&& user.TalkPoint == user.DefaultTalkPoint
								&& user.OpenPointReply == user.DefaultOpenPointReply
								&& user.TalkPointReply == user.DefaultTalkPointReply
								&& user.OpenPointUnknown == user.DefaultOpenPointUnknown
								&& user.TalkPointUnknown == user.DefaultTalkPointUnknown);
						}
						else
						{
							st.Target.AdvancedMode = !(st.Target.OpenPoint == st.Target.DefaultOpenPoint
								&& st.Target.TalkPoint == st.Target.DefaultTalkPoint);
						}
					}
					// The recursion visits every child, so nested targets in folders are migrated
					// as well.
					sn.Nodes.ForEach(func);
				};
				func(_Setting.TreeItems);
			}

			// Built only after every Client default above has been filled in; everything below
			// uses _Client.
			_Client = new TwitterClient(_Setting.Client, DifferenceModel.UserAgent, this);

			_SettingFormData = new FormTwitterSettingFormData(_Setting);

			#endregion // 設定ファイルロード

			#region フィールドの初期化

			TwitterClient._TweetCacheBrokenMessage = "ツイートキャッシュの破損を検出しました。"
				+ "\n※クリア手順：メニュー[F11キー]→初期化→キャッシュファイルの削除"
				+ "\n";

			// Plugin code reaches the form and client through these static references, so they are
			// set before any view provider or extension is created.
			Plugin.Common._FormTwitter = this;
			Plugin.Common._Client = _Client;
			// ホームタイムライン取得
			// ユーザタイムライン取得
			// リプライ取得
			// DM取得
			// などが始まるのを遅らせる
			_Client.UpdateTimer.Pause = true;
			// Polling is paused just above and these toggles are disabled with it, so no fetch
			// starts while the tree and targets are still being built.
			toolStripButtonGrayAutoReload.Enabled = false;
			toolStripButtonGrayStreaming.Enabled = false;

			// Handlers are attached before any target is initialized or the timer resumes, so no
			// event raised after this point is missed.
			_Client.StreamingConnected += new EventHandler(_Client_StreamingConnected);
			_Client.StreamingDisconnected += new EventHandler(_Client_StreamingDisconnected);
			_Client.ApiOAuthUpdated += new EventHandler(_Client_ApiOAuthUpdated);
			_Client.ApiNormalUpdated += new EventHandler(_Client_ApiNormalUpdated);
			_Client.UpdateTimer.PauseChanged += new EventHandler(_Client_UpdateTimer_PauseChanged);
			_Client.TalkBegin += new TalkEventHandler(_Client_TalkBegin);
			_Client.TalkEnd += new TalkEventHandler(_Client_TalkEnd);
			_Client.BeforeProcessStreamingQueue += new TwitterStatusListEventHandler(_Client_BeforeProcessStreamingQueue);
			_Client.AfterProcessStreamingQueue += new TwitterStatusListEventHandler(_Client_AfterProcessStreamingQueue);
			_Client.UpdateTimer.CheckGetFailed += new TargetExceptionEventHandler(_Client_UpdateTimer_CheckGetFailed);
			_Client.UserUpdated += new UserUpdateEventHandler(_Client_UserUpdated);

			// The gradient spans the toolbar height at this moment; a later change in height does
			// not resize the brush.
			_ToolStripBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new Point(0, 0), new Point(0, toolStrip.Height), Color.FromArgb(244, 244, 255), Color.FromArgb(196, 196, 255));

			// The toolbar and menu images below come from this object, so it must be created
			// first.
			_ImageFiles = new ImageFileData(this);

			toolStripButtonFriendsForm.Image = _ImageFiles.WayTwo;
			ToolStripMenuItemこのユーザーをフォローする.Image = _ImageFiles.WayOneU;

			#region スタイル

			_StyleBold = new DataGridViewCellStyle();
			// Bold fonts derive from the grid's default cell font, so they need
			// InitializeComponent to have run. Pink marks talking rows and yellow marks
			// highlighted rows, and each has a bold variant.
			_StyleBold.Font = new Font(dataGridView.DefaultCellStyle.Font, FontStyle.Bold);
			_StyleTalking = new DataGridViewCellStyle();
			_StyleTalking.BackColor = Color.Pink;
			_StyleTalkingBold = new DataGridViewCellStyle();
			_StyleTalkingBold.Font = new Font(dataGridView.DefaultCellStyle.Font, FontStyle.Bold);
			_StyleTalkingBold.BackColor = Color.Pink;
			_StyleLight = new DataGridViewCellStyle();
			_StyleLight.BackColor = Color.Yellow;
			_StyleLightBold = new DataGridViewCellStyle();
			_StyleLightBold.Font = new Font(dataGridView.DefaultCellStyle.Font, FontStyle.Bold);
			_StyleLightBold.BackColor = Color.Yellow;
			_StringFormatLC = new StringFormat();
			// Near horizontal alignment with centered lines gives left-aligned, vertically
			// centered text.
			_StringFormatLC.Alignment = StringAlignment.Near;
			_StringFormatLC.LineAlignment = StringAlignment.Center;

			#endregion スタイル

			#region 読み込んだデータから、従来通わTreeNode要素を作成する

			{
				DlgVoid<List<SettingTreeNode>, TreeNodeCollection> func = null;
				// Walks the saved setting tree and the TreeNodeCollection in parallel. Each node
				// is added to its parent collection before its view provider is built, so it is
				// already in the tree when UpdateNode runs.
				func = (sNodes, vNodes) =>
				{
					Func<SettingTreeNode, TreeNode> newNode = (sNode) =>
					{
						// 現TreeNode
						TreeNode node;
						// 現ViewProvider
						ViewProvider view;

						// Checks run in order topic, folder, target. Any other setting node type
						// returns null, and it and its whole subtree are skipped.
						if (sNode is SettingTreeTopic)
						{
							SettingTreeTopic topic = (SettingTreeTopic)sNode;
							node = new TreeNode();
							vNodes.Add(node);
							view = new ViewProviderTopic(this, node, sNode.Alias, topic.TopicId);
							view.UpdateNode();
							return node;
						}

						if (sNode is SettingTreeFolder)
						{
							node = new TreeNode();
							vNodes.Add(node);
							view = new ViewProviderFolder(this, node, sNode.Alias);
							view.UpdateNode();
							return node;
						}

						if (sNode is SettingTreeTarget)
						{
							SettingTreeTarget target = (SettingTreeTarget)sNode;
							// A target node without a Target throws here, and nothing in this
							// constructor catches it.
							if (target.Target == null)
								throw new InvalidOperationException();
							// Initialized with the client before any view provider wraps it.
							target.Target.Initialize(_Client);
							node = new TreeNode();
							vNodes.Add(node);

							if (target.Target is TargetUser)
							{
								view = new ViewProviderUser(this, node, sNode.Alias, target.Target as TargetUser);
								// The two fixed children, addressed-to-user and about-me, are
								// added before the saved children are walked, so they always come
								// first under a user node.
								TreeNode userReplyNode = new TreeNode();
								node.Nodes.Add(userReplyNode);
								ViewProviderUserReply userReplyView = new ViewProviderUserReply(this, userReplyNode, "ユーザ宛", target.Target as TargetUser);
								userReplyView.UpdateNode();

								TreeNode userAboutMeNode = new TreeNode();
								node.Nodes.Add(userAboutMeNode);
								ViewProviderUserAboutMe userAboutMeView = new ViewProviderUserAboutMe(this, userAboutMeNode, "自分関連", target.Target as TargetUser);
								userAboutMeView.UpdateNode();
							}
							else if (target.Target is TargetKeyword)
								view = new ViewProviderKeyword(this, node, sNode.Alias, target.Target as TargetKeyword);
							else if (target.Target is TargetGeo)
								view = new ViewProviderGeo(this, node, sNode.Alias, target.Target as TargetGeo);
							else if (target.Target is TargetList)
								view = new ViewProviderList(this, node, sNode.Alias, target.Target as TargetList);
							else if (target.Target is TargetAll)
								view = new ViewProviderAll(this, node, sNode.Alias, target.Target as TargetAll);
							else if (target.Target is TargetMe)
								view = new ViewProviderMe(this, node, sNode.Alias, target.Target as TargetMe);
							else if (target.Target is TargetHomeTL)
								view = new ViewProviderHomeTL(this, node, sNode.Alias, target.Target as TargetHomeTL);
							else if (target.Target is TargetPublicTL)
								view = new ViewProviderPublicTL(this, node, sNode.Alias, target.Target as TargetPublicTL);
							else if (target.Target is TargetDMRecv)
								view = new ViewProviderDMRecv(this, node, sNode.Alias, target.Target as TargetDMRecv);
							else if (target.Target is TargetDMSend)
								view = new ViewProviderDMSend(this, node, sNode.Alias, target.Target as TargetDMSend);
							else
								throw new InvalidOperationException();
							// Every branch that reaches this line has assigned view; an unknown
							// target type threw instead.
							view.UpdateNode();
							return node;
						}

						return null;
					};
					foreach (SettingTreeNode sNode in sNodes)
					{
						TreeNode node = newNode(sNode);
						if (node != null)
						{
							if (sNode.Expanded)
								node.Expand();

							if (sNode.Nodes.Count > 0)
								func(sNode.Nodes, node.Nodes);
						}
					}
				};
				// BeginUpdate and EndUpdate stop the tree repainting for each added node. A null
				// TreeItems leaves only the defaults added below.
				if (_Setting.TreeItems != null)
				{
					treeView.BeginUpdate();
					func(_Setting.TreeItems.Nodes, treeView.Nodes);
					treeView.EndUpdate();
				}
			}
			#endregion

			#region 足りないターゲットフォルダを作成する

			// Unlike the saved-tree builder, this helper builds the view before adding the node to
			// its owner.
			Func<string, TopicIds, TreeNodeCollection, TreeNode> newTopicNode = (text, topicId, owner) =>
			{
				TreeNode node = new TreeNode();
				ViewProviderTopic view = new ViewProviderTopic(this, node, text, topicId);
				view.UpdateNode();
				owner.Add(node);
				return node;
			};

			// Missing topics are appended to the root after the saved nodes, in this fixed order.
			if (!_TopicNodes.ContainsKey(TopicIds.All))
				newTopicNode("全取得内容", TopicIds.All, treeView.Nodes);

			if (!_TopicNodes.ContainsKey(TopicIds.TL))
				newTopicNode("タイムライン", TopicIds.TL, treeView.Nodes);

			if (!_TopicNodes.ContainsKey(TopicIds.DM))
				newTopicNode("ダイレクトメッセージ", TopicIds.DM, treeView.Nodes);

			if (!_TopicNodes.ContainsKey(TopicIds.List))
				newTopicNode("リスト", TopicIds.List, treeView.Nodes);

			if (!_TopicNodes.ContainsKey(TopicIds.User))
				newTopicNode("ユーザー", TopicIds.User, treeView.Nodes);

			if (!_TopicNodes.ContainsKey(TopicIds.Keyword))
				newTopicNode("キーワード", TopicIds.Keyword, treeView.Nodes);

			if (!_TopicNodes.ContainsKey(TopicIds.Geo))
				newTopicNode("位置", TopicIds.Geo, treeView.Nodes);


			// Each missing fixed target is built with its own constructor values, initialized with
			// the client, and appended under its topic folder, which is then expanded. The lookup
			// into _TopicNodes relies on the topic having been created above.
			if (!_FixedNodes.ContainsKey(FixedIds.AllNotRead))
			{
				// 全取得内容→未読すべて
				TargetAll target_All = new TargetAll(TargetAll.DefaultOpenPointValue, TargetAll.DefaultTalkPointValue);
				TreeNode node_All = new TreeNode();
				ViewProvider view_All = new ViewProviderAll(this, node_All, "未読すべて", target_All);
				target_All.Initialize(_Client);
				view_All.UpdateNode();
				_TopicNodes[TopicIds.All].Nodes.Add(node_All);
				_TopicNodes[TopicIds.All].Expand();
			}

			if (!_FixedNodes.ContainsKey(FixedIds.AllAboutMe))
			{
				// 全取得内容→自分関連すべて
				TargetMe target_AboutMe = new TargetMe(false, 90, TargetMe.DefaultOpenPointValue, TargetMe.DefaultTalkPointValue);
				TreeNode node_AboutMe = new TreeNode();
				ViewProvider view_AboutMe = new ViewProviderMe(this, node_AboutMe, "自分関連すべて", target_AboutMe);
				target_AboutMe.Initialize(_Client);
				view_AboutMe.UpdateNode();
				_TopicNodes[TopicIds.All].Nodes.Add(node_AboutMe);
				_TopicNodes[TopicIds.All].Expand();
			}

			if (!_FixedNodes.ContainsKey(FixedIds.HomeTL))
			{
				// TL→ホーム
				TargetHomeTL target_TL_Home = new TargetHomeTL(false, 60, TargetHomeTL.DefaultOpenPointValue, TargetHomeTL.DefaultTalkPointValue);
				TreeNode node_TL_Home = new TreeNode();
				ViewProvider view_TL_Home = new ViewProviderHomeTL(this, node_TL_Home, "ホームTL", target_TL_Home);
				target_TL_Home.Initialize(_Client);
				view_TL_Home.UpdateNode();
				_TopicNodes[TopicIds.TL].Nodes.Add(node_TL_Home);
				_TopicNodes[TopicIds.TL].Expand();
			}

			if (!_FixedNodes.ContainsKey(FixedIds.PublicTL))
			{
				// TL→パブリック
				TargetPublicTL target_TL_Public = new TargetPublicTL(false, 180, TargetPublicTL.DefaultOpenPointValue, TargetPublicTL.DefaultTalkPointValue);
				TreeNode node_TL_Public = new TreeNode();
				ViewProvider view_TL_Public = new ViewProviderPublicTL(this, node_TL_Public, "パブリックTL", target_TL_Public);
				target_TL_Public.Initialize(_Client);
				view_TL_Public.UpdateNode();
				_TopicNodes[TopicIds.TL].Nodes.Add(node_TL_Public);
				_TopicNodes[TopicIds.TL].Expand();
			}

			if (!_FixedNodes.ContainsKey(FixedIds.DMRecv))
			{
				// DM→受信
				TargetDMRecv target_DM_Recv = new TargetDMRecv(false, 300, TargetDMRecv.DefaultOpenPointValue, TargetDMRecv.DefaultTalkPointValue);
				TreeNode node_DM_Recv = new TreeNode();
				ViewProvider view_DM_Recv = new ViewProviderDMRecv(this, node_DM_Recv, "受信したDM", target_DM_Recv);
				target_DM_Recv.Initialize(_Client);
				view_DM_Recv.UpdateNode();
				_TopicNodes[TopicIds.DM].Nodes.Add(node_DM_Recv);
				_TopicNodes[TopicIds.DM].Expand();
			}

			if (!_FixedNodes.ContainsKey(FixedIds.DMSend))
			{
				// DM→送信
				TargetDMSend target_DM_Send = new TargetDMSend(false, 1800, TargetDMSend.DefaultOpenPointValue, TargetDMSend.DefaultTalkPointValue);
				TreeNode node_DM_Send = new TreeNode();
				ViewProvider view_DM_Send = new ViewProviderDMSend(this, node_DM_Send, "送信したDM", target_DM_Send);
				target_DM_Send.Initialize(_Client);
				view_DM_Send.UpdateNode();
				_TopicNodes[TopicIds.DM].Nodes.Add(node_DM_Send);
				_TopicNodes[TopicIds.DM].Expand();
			}

			#endregion


			#region DB修復したら、取得し始めのツイートを通知しない

			// Three or more aborts turn off both streaming and the timer. For example, two aborts
			// leave both on and only trigger the unread cleanup below.
			if (_Client.TweetDB.AbortCount >= 3)
			{
				_Setting.Streaming = false;
				_Setting.Timer = false;
			}

			// Ids are gathered first and removed afterwards, because removing from NotReadIds
			// while iterating it would break the enumeration. Ids missing from the dictionary stay
			// unread. Any exception ends the cleanup for the remaining views.
			if (_Client.TweetDB.AbortCount > 0 || reloadByDBWrite)
			{
				try
				{
					foreach (ViewProvider view in _ViewProviders)
					{
						if (view is ViewProviderTargetStatuses)
						{
							ViewProviderTargetStatuses view2 = (ViewProviderTargetStatuses)view;
							List<long> removeIds = new List<long>();
							{
								foreach (long statusId in view2.Target.NotReadIds)
								{
									OdbStatus status;
									if (_Client.StatusDic.TryGetValue(statusId, out status))
									{
										if (status.Opened)
											removeIds.Add(statusId);
									}
								}

								foreach (long removeId in removeIds)
								{
									view2.Target.NotReadIds.Remove(removeId);
								}
							}
						}
						else if (view is ViewProviderTargetDirectMessages)
						{
							ViewProviderTargetDirectMessages view2 = (ViewProviderTargetDirectMessages)view;
							List<long> removeIds = new List<long>();
							// The as-cast yields null for a non-TargetDM target. Touching
							// NotReadIds then throws, and the outer catch swallows it.
							var dmTarget = view2.Target as TargetDM;
							{
								foreach (long dmId in dmTarget.NotReadIds)
								{
									OdbDirectMessage dm;
									if (_Client.DirectMessageDic.TryGetValue(dmId, out dm))
									{
										if (dm.Opened)
											removeIds.Add(dmId);
									}
								}

								foreach (long removeId in removeIds)
								{
									dmTarget.NotReadIds.Remove(removeId);
								}
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}

			#endregion // DB修復したら、取得し始めのツイートを通知しない

			#region コンテキストメニュー

			// These indexes depend on the order of images in imageListTree.
			ToolStripMenuItemリストを追加する.Image = imageListTree.Images[12];
			ToolStripMenuItemユーザーを追加する.Image = imageListTree.Images[13];
			ToolStripMenuItemキーワードを追加する.Image = imageListTree.Images[14];
			ToolStripMenuItem位置を追加する.Image = imageListTree.Images[15];
			ToolStripMenuItemフォルダを追加する.Image = imageListTree.Images[3];

			#endregion // コンテキストメニュー

			Icon = Icon.FromHandle(Resources.ImgTwitter.GetHicon());

			// Raises the item's Click handler as if the user had chosen it, so that handler's
			// selection runs at startup.
			ToolStripMenuItemAmazonで検索.PerformClick();

			toolStripComboBoxSearch.Items.AddRange(_Setting.RecentSearch.ToArray());

			// A feature that is switched off shows its button grayed.
			toolStripButtonGrayTalkTask.Gray = !_Setting.Client.TalkEnable;
			toolStripButtonGrayAutoShowTalk.Gray = !_Setting.AutoShowTalk;
			toolStripButtonGrayLatestPopup.Gray = !_Setting.LatestPopup;

			SetTitle();

			#region サウンドファイルの初期化

			try
			{
				// The SoundPlayer constructor only records the path, so a missing file is not
				// detected here.
				string path = Environment.GetEnvironmentVariable("windir") + @"\Media\";
				_SoundShortNotice = new SoundPlayer(path + "start.wav");
			}
			catch
			{ }

			#endregion // サウンドファイルの初期化

			dataGridView.MouseEnter += new EventHandler(control_MouseEnter);
			treeView.MouseEnter += new EventHandler(control_MouseEnter);
			dataGridView.MouseLeave += new EventHandler(control_MouseLeave);
			treeView.MouseLeave += new EventHandler(control_MouseLeave);
			// Detects the Mono runtime by its type name, so these focus workarounds are added only
			// there.
			if (Type.GetType("Mono.Runtime") != null)
			{
				// Monoはウインドウマネージャが無いとウインドウをアクティブにしない(Activateはウインドウマネージャに頼むだけ)ので、
				// クリックしたコントロールにも、ダイアログを閉じた後のこのフォームにもキーボードのフォーカスが戻らず、キーは前にフォーカスのあった他のウインドウへ行く
				dataGridView.MouseDown += delegate { dataGridView.Focus(); };
				treeView.MouseDown += delegate { treeView.Focus(); };
				// Descends through nested container controls to the innermost active one. It then
				// refocuses that control via BeginInvoke, after the enable change has finished,
				// but only when the form is enabled again.
				EnabledChanged += delegate
				{
					Control active = ActiveControl;
					while (active is ContainerControl && ((ContainerControl)active).ActiveControl != null)
						active = ((ContainerControl)active).ActiveControl;
					if (Enabled && active != null)
						BeginInvoke((MethodInvoker)delegate { active.Focus(); });
				};
			}

			webBrowser.Browser.StatusTextChange += new AxSHDocVw.DWebBrowserEvents2_StatusTextChangeEventHandler(webBrowser_Browser_StatusTextChange);

			// ホイールでカーソルを動かす
			MouseWheel += new MouseEventHandler(FormTwitter_MouseWheel);

			#region 内部ブラウザのナビゲーション音を無効化
			// Applies to the whole process; any failure is ignored.
			try
			{ IEFeature.CoInternetSetFeatureEnabled(IEFeature.FEATURE.FEATURE_DISABLE_NAVIGATION_SOUNDS, IEFeature.SET_FEATURE.SET_FEATURE_ON_PROCESS, true); }
			catch { }
			#endregion

			// 偶然1時間周期更新にかち合うかもしれないので15分
			_NextAdsShowTime = DateTime.Now.AddMinutes(15);

		
			#region 既定の拡張ビュープロバイダの導入

			// Registration runs before the lookup below, so any extension it adds to
			// _UrlExpandExtensions can be found there.
			DefaultUrlExpandExtensions.AddExtensions();

			// List.Find returns null when no extension has the id "GoogleMaps", so users of this
			// field must allow for null.
			_UrlExpandExtensionGoogleMaps = _UrlExpandExtensions.Find(item => item.Id.Equals("GoogleMaps"));

			#endregion // 既定の拡張ビュープロバイダの導入

			#endregion // フィールドの初期化
		}
	}
}
