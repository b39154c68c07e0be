/*
 * Imports the signed-in account's follows, any extra user ids and its lists into the owner form's
 * targets, fetching recent tweets for each and showing progress row by row. When the form is shown
 * it hides the owner, suspends its tree view and starts BeginImportFollow on a thread-pool worker;
 * FormClosed undoes both. The worker sends every list view and tree change to the UI thread
 * through Base.SmartInvoke. In _Shoddy mode it instead pages the home timeline up to 16 times and
 * registers each author it finds. Failures mark rows 失敗 and reveal the retry button, which runs
 * the same import again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

using MISAZO.Controls;
using MISAZO.Utility;

using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 取得対象の取り込み
	/// </summary>
	public class FormSetupImportFollow : Form
	{
		#region コンストラクタ
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public FormSetupImportFollow(FormTwitter owner, List<long> additionalUserIds, bool shoddy)
		{
			//
			// コントロールの初期化
			//
			this.InitializeComponent();
			// The owner supplies the client, settings and tree view that every phase of the import
			// reads and changes.
			this._Owner = owner;
			this._AdditionalUserIds = additionalUserIds;
			this._Shoddy = shoddy;
			// Shows the remaining API calls live; FormClosed removes this handler again.
			this._Owner.Client.ApiOAuthUpdated += this.Client_ApiOAuthUpdated;
		}
		#endregion

		#region イベントハンドラ
		private void FormSetupImport_Shown(object sender, EventArgs e)
		{
			// The owner stays hidden and its tree stays suspended until FormClosed, so the many
			// node inserts made by the worker are not repainted one by one.
			_Owner.Visible = false;
			_Owner.treeView.BeginUpdate();
			BeginImportFollow();
		}

		private void FormSetupImportFollow_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Restores the owner in the reverse order from Shown: detach the handler, end the tree
			// update, then show the owner.
			_Owner.Client.ApiOAuthUpdated -= this.Client_ApiOAuthUpdated;
			_Owner.treeView.EndUpdate();
			_Owner.Visible = true;
		}

		private void buttonRetry_Click(object sender, EventArgs e)
		{
			// BeginImportFollow clears the list view and builds every row again; users registered
			// in the earlier pass now show 登録済 and are not fetched again.
			buttonRetry.Visible = false;
			BeginImportFollow();
		}

		private void buttonClose_Click(object sender, EventArgs e)
		{
			// The worker checks _Cancel only inside the per-follow retry loop, so during other
			// phases the watcher below waits until the whole pass ends.
			if (_Importing)
			{
				_Cancel = true;
				// 一応状態を確認
				ThreadPool.QueueUserWorkItem(delegate(object obj)
				{
					while (_Importing) Thread.Sleep(1);
					// Runs once the worker's finally block clears _Importing, and closes the form
					// on its own thread.
					Base.SmartBeginInvoke(this, delegate()
					{
						Close();
					});
				});
			}
			else
			{
				Close();
			}
		}

		/// <summary>
		/// Can be raised off the form's thread, so the label update is queued through
		/// SmartBeginInvoke.
		/// </summary>
		void Client_ApiOAuthUpdated(object sender, EventArgs e)
		{
			// API消費状態反映
			Base.SmartBeginInvoke(this, delegate()
			{
				labelApi.Text = "API残り:" + _Owner.Client.ApiRemainingHitsOAuth.ToString() + "回";
			});
		}
		#endregion

		#region フォロー一括取得取り込み
		void BeginImportFollow()
		{
			this.listView.Items.Clear();
			// streamingCount starts at the number of targets already streaming; each imported user
			// gets streaming only while the count is below WebTwitter.STREAMING_FOLLOW_MAX. With 3
			// already streaming and a limit of 5, the next two users get streaming and the rest do
			// not.
			int streamingCount = 0;
			foreach (TargetUser tu in this._Owner.Client.TargetUsers.Values)
			{
				if (tu.StreamingCheck) streamingCount++;
			}
			ThreadPool.QueueUserWorkItem(delegate(object obj)
			{
				try
				{
					// Set on the worker, so the close button only waits for a pass that has
					// already begun running.
					this._Importing = true;
					// Per-pass lookups from user id, or from list, to its tree view and its list
					// view row, so later phases can update both.
					Dictionary<long, FormTwitter.ViewProviderUser> followViews = new Dictionary<long, FormTwitter.ViewProviderUser>();
					Dictionary<long, ListViewItem> followLvis = new Dictionary<long, ListViewItem>();
					Dictionary<TwitterList, ListViewItem> listLvis = new Dictionary<TwitterList, ListViewItem>();
					List<ListViewItem> shoddyLvis = new List<ListViewItem>();
					List<long> followIds = new List<long>();
					List<TwitterList> lists = new List<TwitterList>();
					// Set by any failed page, user or list; it decides between showing the retry
					// button and closing the form.
					bool bFail = false;

					//
					// フォロー一覧取得
					//
					if (this._Shoddy)
					{
						//ぞんざい
						Base.SmartInvoke(this, delegate()
						{
							// One placeholder row per timeline page, matching loopCount below;
							// page i updates row i - 1.
							for (int i = 1; i <= 16; i++)
							{
								ListViewItem lvi = new ListViewItem(new string[] { "-", i.ToString(), "タイムライン取得" + i.ToString() + "回目", "" });
								shoddyLvis.Add(lvi);
							}
							this.listView.Items.AddRange(shoddyLvis.ToArray());
						});
					}
					else
					{
						//通常
						try
						{
							// Drops repeated entries from Friends; the account's own id is put
							// first so its tweets are fetched before the others.
							foreach (long friendId in this._Owner.Setting.Client.Friends)
							{
								if (!followIds.Contains(friendId))
								{
									followIds.Add(friendId);
								}
							}
							followIds.Insert(0, this._Owner.Client.UserId); //ベース情報取得のため、自分のIDを追加する
						}
						catch (Exception ex)
						{
							MessageBox.Show("フォローの一覧取得に失敗しました。" + ex.Message);
							// Returning from the worker still runs the finally block, but no
							// completion message appears and the retry button stays hidden.
							return;
						}
						// Extra ids go after the follows, skipping any that are already present.
						if (this._AdditionalUserIds != null)
						{
							foreach (long id in this._AdditionalUserIds)
							{
								if (!followIds.Contains(id))
								{
									followIds.Add(id);
								}
							}
						}

						//フォロー一覧に乗っているユーザーを一覧表示
						Base.SmartInvoke(this, delegate()
						{
							ListViewItem[] lviFollows = new ListViewItem[followIds.Count];
							// Already registered ids keep their rows but are removed from
							// followIds afterwards, so the per-follow fetch skips them.
							List<long> removeIds = new List<long>(); //取り込み済みのIDを削除　フォロワーにはいるがフォローの一部ユーザーが取り込まれるケースがあるため

							for (int i = 0; i < followIds.Count; i++)
							{
								long id = followIds[i];
								ListViewItem lvi;
								TargetUser tu;
								// A registered id gets a 登録済 row; any other id gets a row keyed by
								// its number and a new tree node, named "[DUMMY]" when the user is
								// not in UserDic.
								if (this._Owner.Client.TargetUsers.TryGetValue(id, out tu))
								{
									//取り込み対象に含まれている
									lvi = new ListViewItem(new string[] { "登録済", tu.ScreenName, "", "" });
									removeIds.Add(id);
								}
								else
								{
									//取り込み対象でないので、新しい取り込み対象候補として扱う
									lvi = new ListViewItem(new string[] { "-", id.ToString(), "", "" });
									string name;
									OdbUser user;
									if (this._Owner.Client.UserDic.TryGetValue(id, out user))
									{
										name = user.Name;
									}
									else
									{
										name = "[DUMMY]";
									}
									followViews.Add(id, _Owner.AddTargetUser(true, name, id, false, false, 3600, -1000, -1000, -1000, -1000, -1000, -1000));
								}
								lviFollows[i] = lvi;
								followLvis.Add(id, lvi);
							}
							this.listView.Items.AddRange(lviFollows);

							// Removal waits until after the loop because removing inside it would
							// shift the indexes the loop walks.
							foreach (long id in removeIds)
							{
								followIds.Remove(id);
							}
						});
					}

					//
					// リスト一覧取得
					//
					try
					{
						// Two calls that differ only in the boolean argument; both results go into
						// one list for display and import.
						lists.AddRange(this._Owner.Client.Twitter.GetLists(this._Owner.Client.ScreenName, false));
						lists.AddRange(this._Owner.Client.Twitter.GetLists(this._Owner.Client.ScreenName, true));
					}
					catch (Exception ex)
					{
						MessageBox.Show("リストの一覧取得に失敗しました。" + ex.Message);
						return;
					}

					//リスト
					Base.SmartInvoke(this, delegate()
					{
						ListViewItem[] lviLists = new ListViewItem[lists.Count];
						for (int i = 0; i < lists.Count; i++)
						{
							TwitterList item = lists[i];
							ListViewItem lvi = new ListViewItem(new string[] { "-", item.Id.ToString(), item.FullName, string.Format("{0} Member:{1} Subscriber:{2} - {3}", item.Mode, item.MemberCount, item.SubscriberCount, item.Description) });
							lviLists[i] = lvi;
							listLvis.Add(item, lvi);
						}
						listView.Items.AddRange(lviLists);
					});

					//
					// ぞんざいモード処理
					//
					if (this._Shoddy)
					{
						// Must match the 16 placeholder rows built above.
						const int loopCount = 16;
						List<TwitterStatus> statusList = new List<TwitterStatus>();
						//ホームタイムライン取得
						long maxId = 0;
						long maxIdPrev = 0;
						bool end = false;
						for (int i = 1; i <= loopCount; i++)
						{
							bool pageFail = false;
							if (!end)
							{
								List<TwitterStatus> timeline = null;
								//Twitterの応答不良対策で3回まで試行
								for (int retryCount = 0; retryCount < 3; retryCount++)
								{
									try
									{
										timeline = this._Owner.Client.Twitter.GetHomeTimelineRev(maxId);
										break;
									}
									catch (System.Net.WebException)
									{
										//retry
									}
								}

								if (timeline != null)
								{
									foreach (TwitterStatus ts in timeline)
									{
										if (ts.Id != maxIdPrev)
										{
											statusList.Add(ts);
											if (ts.Id < maxId || maxId == 0)
											{
												maxId = ts.Id;
											}
										}
									}
									// Stops when a page brings no smaller id or holds one status
									// or fewer; the remaining rows get 成功(スキップ) with no request.
									if (maxIdPrev == maxId || timeline.Count <= 1)
									{
										end = true;
									}
									maxIdPrev = maxId;
								}
								else
								{
									// A failed page leaves maxId as it was, so the next iteration
									// asks for the same boundary again.
									bFail = pageFail = true;
								}
							}

							//表示更新
							Base.SmartInvoke(this, delegate()
							{
								// Failure comes first, then skipped; the page that sets end also
								// shows 成功(スキップ) rather than 成功.
								shoddyLvis[i - 1].SubItems[0].Text = pageFail ? "失敗" : end ? "成功(スキップ)" : "成功";
							});
						}

						//ユーザー登録
						foreach (TwitterStatus ts in statusList)
						{
							// Only authors not yet in TargetUsers get a new tree node and an entry
							// in followViews.
							if (!this._Owner.Client.TargetUsers.ContainsKey(ts.User.Id))
							{
								Base.SmartInvoke(this, delegate()
								{
									followViews.Add(ts.User.Id, this._Owner.AddTargetUser(true, ts.User.Name, ts.User.Id, false, false, 3600, -1000, -1000, -1000, -1000, -1000, -1000));
								});
								Thread.Sleep(1);
							}
						}

						//自分のノードを先頭へ移動
						Base.SmartInvoke(this, delegate()
						{
							FormTwitter.ViewProviderUser ownView;
							// Only when the account's own node was created in this pass is it
							// moved to the top of its parent.
							if (followViews.TryGetValue(this._Owner.Client.UserId, out ownView))
							{
								TreeNode parent = ownView.Node.Parent;
								parent.Nodes.Remove(ownView.Node);
								parent.Nodes.Insert(0, ownView.Node);
							}
							this._Owner.treeView.SelectedNode = this._Owner.treeView.TopNode;
						});

						//ユーザーへツイート登録
						foreach (TwitterStatus ts in statusList)
						{
							TargetUser tu;
							// tu stays null for an author who is not registered and is passed on
							// as it is.
							this._Owner.Client.TargetUsers.TryGetValue(ts.User.Id, out tu);
							Base.SmartInvoke(this, delegate()
							{
								OdbStatus status;
								this._Owner.Client.TryAddAndGetStatus(ts, out status, true, false, true, tu);
							});
							Thread.Sleep(1);
						}

						//サブ情報取得
						foreach (KeyValuePair<long, FormTwitter.ViewProviderUser> kvp in followViews)
						{
							TargetUser tu;
							if (this._Owner.Client.TargetUsers.TryGetValue(kvp.Key, out tu))
							{
								Base.SmartInvoke(this, delegate()
								{
									tu.AdvancedMode = false;
									tu.TalkPoint = TargetUser.DefaultTalkPointValue;
									tu.OpenPoint = TargetUser.DefaultOpenPointValue;
									tu.TalkPointReply = TargetUser.DefaultTalkPointReplyValue;
									tu.OpenPointReply = TargetUser.DefaultOpenPointReplyValue;
									tu.TalkPointUnknown = TargetUser.DefaultTalkPointUnknownValue;
									tu.OpenPointUnknown = TargetUser.DefaultOpenPointUnknownValue;
									tu.TimerCheckPrev = System.DateTime.Now;
									tu.TimerCheck = false;
									tu.StreamingCheck = (streamingCount < WebTwitter.STREAMING_FOLLOW_MAX);
									kvp.Value.UpdateNode();
									streamingCount++;
								});
							}
						}
					}
					else
					{
						//
						// フォローユーザーごとにツイートを取得
						//
						for (int i = 0; i < followIds.Count; i++)
						{
							// Checked before each user; running out ends the whole pass, so lists
							// are not imported either.
							if (this._Owner.Client.ApiRemainingHitsOAuth <= 0)
							{
								MessageBox.Show("APIが足りなくなりました。中断します。");
								return;
							}
							long id = followIds[i];
							List<TwitterStatus> statusList = null;
							for (int retryCount = 0; retryCount < 3; retryCount++)
							{
								// Cancel is checked only here, before each fetch attempt.
								if (this._Cancel) return;
								try
								{
									statusList = this._Owner.Client.Twitter.GetUserStatuses(0, id.ToString());
									break;
								}
								catch (System.Net.WebException)
								{
									//retry
								}
							}

							// An empty timeline also counts as a failure; the tree node added
							// earlier stays in place.
							if (statusList == null || statusList.Count == 0)
							{
								bFail = true;
								Base.SmartInvoke(this, delegate()
								{
									ListViewItem lvi = followLvis[id];
									lvi.SubItems[0].Text = "失敗";
								});
							}
							else
							{
								Base.SmartInvoke(this, delegate()
								{
									// Every id still in followIds was given a view above, because
									// registered ids were removed.
									FormTwitter.ViewProviderUser v = followViews[id];
									TargetUser tu = v.Target as TargetUser;
									this._Owner.treeView.SelectedNode = this._Owner.treeView.TopNode;
									foreach (TwitterStatus ts in statusList)
									{
										OdbStatus status;
										this._Owner.Client.TryAddAndGetStatus(ts, out status, true, false, true, tu);
									}
									tu.AdvancedMode = false;
									tu.TalkPoint = TargetUser.DefaultTalkPointValue;
									tu.OpenPoint = TargetUser.DefaultOpenPointValue;
									tu.TalkPointReply = TargetUser.DefaultTalkPointReplyValue;
									tu.OpenPointReply = TargetUser.DefaultOpenPointReplyValue;
									tu.TalkPointUnknown = TargetUser.DefaultTalkPointUnknownValue;
									tu.OpenPointUnknown = TargetUser.DefaultOpenPointUnknownValue;
									tu.TimerCheckPrev = System.DateTime.Now;
									tu.TimerCheck = false;
									tu.StreamingCheck = (streamingCount < WebTwitter.STREAMING_FOLLOW_MAX);
									v.UpdateNode();
									streamingCount++;

									//取得対象のIDを表示する
									string sid, name;
									OdbUser rUser;
									// Looked up after the statuses have been added; users not
									// found show 未取得.
									if (this._Owner.Client.UserDic.TryGetValue(id, out rUser))
									{
										sid = rUser.ScreenName;
										name = rUser.Name;
									}
									else
									{
										sid = "未取得";
										name = "未取得";
									}
									ListViewItem lvi = followLvis[id];
									lvi.SubItems[0].Text = "成功";
									lvi.SubItems[2].Text = sid;
									lvi.SubItems[3].Text = name;
								});
								Thread.Sleep(1);
							}
						}
					}

					//
					// リストの取り込み
					//
					for (int i = 0; i < lists.Count; i++)
					{
						// The same API guard as the per-follow loop; it ends the pass before the
						// next list.
						if (this._Owner.Client.ApiRemainingHitsOAuth <= 0)
						{
							MessageBox.Show("APIが足りなくなりました。中断します。");
							return;
						}
						TwitterList item = lists[i];
						// Lists are matched by full name, so one registered under that name is
						// only marked 登録済.
						if (this._Owner.Client.TargetLists.ContainsKey(item.FullName))
						{
							Base.SmartInvoke(this, delegate()
							{
								ListViewItem lvi = listLvis[item];
								lvi.SubItems[0].Text = "登録済";
							});
						}
						else
						{
							FormTwitter.ViewProviderList vp = null;
							TargetList tl = null;
							Base.SmartInvoke(this, delegate()
							{
								vp = this._Owner.AddTargetList(true, item.FullName, item.FullName, false, 3600, -1000, -1000);
								tl = vp.Target as TargetList;
								this._Owner.treeView.SelectedNode = this._Owner.treeView.TopNode;
							});

							// CheckGet is tried retryMax + 1 times, three in all, and any
							// exception is retried; after the last failure the row shows 失敗, the
							// error is logged and get stays null.
							object get = null;
							const int retryMax = 2;
							for (int retryCount = 0; retryCount <= retryMax; retryCount++)
							{
								try
								{
									get = vp.CheckGet();
									break;
								}
								catch (Exception ex)
								{
									if (retryCount == retryMax)
									{
										bFail = true;
										Base.SmartInvoke(this, delegate()
										{
											ListViewItem lvi = listLvis[item];
											lvi.SubItems[0].Text = "失敗";
										});
										Log.Add("リスト取り込み-A", ex.ToString(), LogType.Error);
									}
								}
							}

							// The list's settings are applied even when the fetch failed; a
							// CheckUpdate error sets get to null, so the row keeps 失敗.
							if (vp != null && tl != null)
							{
								Base.SmartInvoke(this, delegate()
								{
									if (get != null)
									{
										try
										{
											vp.CheckUpdate(get, true);
										}
										catch (Exception ex)
										{
											bFail = true;
											get = null;
											ListViewItem lviFail = listLvis[item];
											lviFail.SubItems[0].Text = "失敗";
											Log.Add("リスト取り込み-B", ex.ToString(), LogType.Error);
										}
									}
									tl.AdvancedMode = false;
									tl.TalkPoint = 0;
									tl.OpenPoint = 0;
									tl.TimerCheckPrev = System.DateTime.Now;
									tl.TimerCheck = true;
									vp.UpdateNode();
									// A list that could not be fetched or taken in keeps its 失敗 row.
									ListViewItem lvi = listLvis[item];
									if (get != null)
										lvi.SubItems[0].Text = "成功";
								});
								Thread.Sleep(10);
							}
						}
					}

					//ツイートを取得できなかったフォローの登録確認
					Base.SmartInvoke(this, delegate()
					{
						// Counts entries of Friends that are still missing from TargetUsers once
						// both phases are done.
						int notImportedCount = 0;
						foreach (long friendId in this._Owner.Setting.Client.Friends)
						{
							if (!this._Owner.Client.TargetUsers.ContainsKey(friendId))
							{
								notImportedCount++;
							}
						}
						if (notImportedCount > 0 && MessageBox.Show(string.Format("ツイートを取得できなかったユーザーが{0}人います。\nこれらのユーザーも取得対象に登録しますか？\n※ユーザー名が不明のまま登録されます。ツイート初検出時にユーザー名が設定されます。", notImportedCount), "今回ツイート取得されなかったユーザーの登録確認", MessageBoxButtons.OKCancel) == DialogResult.OK)
						{
							TreeNode userTopic = this._Owner._TopicNodes[FormTwitter.TopicIds.User];
							this._Owner.treeView.SelectedNode = userTopic.LastNode;
							foreach (long friendId in this._Owner.Setting.Client.Friends)
							{
								if (!this._Owner.Client.TargetUsers.ContainsKey(friendId))
								{
									// These users are named ID[n] because their names are unknown;
									// they get default scoring and streaming while under the
									// limit.
									followViews.Add(friendId, this._Owner.AddTargetUser(false, string.Format("ID[{0}]", friendId), friendId, (streamingCount < WebTwitter.STREAMING_FOLLOW_MAX), false, 3600, TargetUser.DefaultOpenPointValue, TargetUser.DefaultTalkPointValue, TargetUser.DefaultOpenPointUnknownValue, TargetUser.DefaultTalkPointUnknownValue, TargetUser.DefaultOpenPointReplyValue, TargetUser.DefaultTalkPointReplyValue));
									streamingCount++;
								}
							}
						}
					});

					Base.SmartBeginInvoke(this, delegate()
					{
						// A pass with any failure keeps the form open with the retry button shown;
						// otherwise it reports completion on the owner and closes.
						if (bFail)
						{
							this.buttonRetry.Visible = true;
							MessageBox.Show("完了(失敗あり)");
						}
						else
						{
							this._Owner.SetMessageB("フォロー取り込み完了");
							this.Close();
						}
					});
				}
				catch (Exception)
				{
					// エラー
					MessageBox.Show("失敗しました・・");
				}
				finally
				{
					// Runs on every exit, early returns included: it enables the control box
					// turned off in the designer, stops the animation and relabels the cancel
					// button as close.
					Base.SmartBeginInvoke(this, delegate()
					{
						this.ControlBox = true;
						this.LoadingCircleControl.LoadingAnimation = false;
						this.buttonClose.Text = "閉じる";
					});
					// Cleared last, so the close-button watcher only acts after the controls have
					// been reset.
					this._Importing = false;
				}
			});
		}
		#endregion

		#region メンバ変数
		private System.ComponentModel.IContainer components = null;
		private ListView listView;
		private ColumnHeader columnHeader1;
		private ColumnHeader columnHeader2;
		private ColumnHeader columnHeader3;
		private TableLayoutPanel tableLayoutPanel;
		private ColumnHeader columnHeader4;
		/// <summary>
		/// Public, unlike the other controls; the worker turns its animation off when the pass
		/// ends.
		/// </summary>
		public LoadingCircle LoadingCircleControl;
		private Button buttonClose;
		private Label label;
		private Button buttonRetry;
		private ToolTip toolTip;
		private Label labelApi;
		private FormTwitter _Owner;
		/// <summary>
		/// Chooses the home-timeline paging mode instead of per-follow fetches.
		/// </summary>
		private bool _Shoddy;
		private bool _Importing;
		/// <summary>
		/// Set by the close button and read by the worker between fetch attempts.
		/// </summary>
		private bool _Cancel;
		/// <summary>
		/// May be null; when set, these ids are imported along with the follows.
		/// </summary>
		private List<long> _AdditionalUserIds;
		#endregion

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// 使用されているリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region コンポーネント デザイナで生成されたコード

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.listView = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.LoadingCircleControl = new MISAZO.Controls.LoadingCircle();
			this.label = new System.Windows.Forms.Label();
			this.buttonClose = new System.Windows.Forms.Button();
			this.buttonRetry = new System.Windows.Forms.Button();
			this.labelApi = new System.Windows.Forms.Label();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.tableLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			//
			//listView
			//
			this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.columnHeader1,
			this.columnHeader2,
			this.columnHeader3,
			this.columnHeader4});
			this.tableLayoutPanel.SetColumnSpan(this.listView, 5);
			this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView.FullRowSelect = true;
			this.listView.Location = new System.Drawing.Point(3, 27);
			this.listView.Name = "listView";
			this.listView.Size = new System.Drawing.Size(635, 251);
			this.listView.TabIndex = 0;
			this.listView.UseCompatibleStateImageBehavior = false;
			this.listView.View = System.Windows.Forms.View.Details;
			//
			//columnHeader1
			//
			this.columnHeader1.Text = "-";
			//
			//columnHeader2
			//
			this.columnHeader2.Text = "ID";
			this.columnHeader2.Width = 110;
			//
			//columnHeader3
			//
			this.columnHeader3.Text = "Name";
			this.columnHeader3.Width = 160;
			//
			//columnHeader4
			//
			this.columnHeader4.Text = "Information";
			this.columnHeader4.Width = 280;
			//
			//tableLayoutPanel
			//
			this.tableLayoutPanel.ColumnCount = 5;
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 40F));
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 90F));
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 65F));
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 65F));
			this.tableLayoutPanel.Controls.Add(this.LoadingCircleControl, 0, 0);
			this.tableLayoutPanel.Controls.Add(this.listView, 0, 1);
			this.tableLayoutPanel.Controls.Add(this.label, 1, 0);
			this.tableLayoutPanel.Controls.Add(this.buttonClose, 4, 0);
			this.tableLayoutPanel.Controls.Add(this.buttonRetry, 3, 0);
			this.tableLayoutPanel.Controls.Add(this.labelApi, 2, 0);
			this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel.Name = "tableLayoutPanel";
			this.tableLayoutPanel.RowCount = 2;
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel.Size = new System.Drawing.Size(641, 281);
			this.tableLayoutPanel.TabIndex = 1;
			//
			//LoadingCircleControl
			//
			this.LoadingCircleControl.CircleCount = 8;
			this.LoadingCircleControl.CircleRate = 0.8f;
			this.LoadingCircleControl.ColorA = System.Drawing.Color.DarkCyan;
			this.LoadingCircleControl.ColorB = System.Drawing.Color.White;
			this.LoadingCircleControl.LoadingAnimation = true;
			this.LoadingCircleControl.Location = new System.Drawing.Point(0, 0);
			this.LoadingCircleControl.Margin = new System.Windows.Forms.Padding(0);
			this.LoadingCircleControl.Name = "LoadingCircleControl";
			this.LoadingCircleControl.Size = new System.Drawing.Size(34, 24);
			this.LoadingCircleControl.TabIndex = 6;
			//
			//label
			//
			this.label.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label.Location = new System.Drawing.Point(43, 0);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(375, 24);
			this.label.TabIndex = 8;
			this.label.Text = "しばらくお待ちください。取得対象の取り込み中です。";
			this.label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			//buttonClose
			//
			this.buttonClose.Dock = System.Windows.Forms.DockStyle.Fill;
			this.buttonClose.Location = new System.Drawing.Point(576, 0);
			this.buttonClose.Margin = new System.Windows.Forms.Padding(0);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new System.Drawing.Size(65, 24);
			this.buttonClose.TabIndex = 7;
			this.buttonClose.Text = "キャンセル";
			this.toolTip.SetToolTip(this.buttonClose, "取り込みをキャンセルします。");
			this.buttonClose.UseVisualStyleBackColor = true;
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			//
			//buttonRetry
			//
			this.buttonRetry.Dock = System.Windows.Forms.DockStyle.Fill;
			this.buttonRetry.Location = new System.Drawing.Point(511, 0);
			this.buttonRetry.Margin = new System.Windows.Forms.Padding(0);
			this.buttonRetry.Name = "buttonRetry";
			this.buttonRetry.Size = new System.Drawing.Size(65, 24);
			this.buttonRetry.TabIndex = 9;
			this.buttonRetry.Text = "再試行";
			this.toolTip.SetToolTip(this.buttonRetry, "取り込みに失敗した部分を再試行します。");
			this.buttonRetry.UseVisualStyleBackColor = true;
			this.buttonRetry.Visible = false;
			this.buttonRetry.Click += new System.EventHandler(this.buttonRetry_Click);
			//
			//labelApi
			//
			this.labelApi.AutoSize = true;
			this.labelApi.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelApi.Location = new System.Drawing.Point(424, 0);
			this.labelApi.Name = "labelApi";
			this.labelApi.Size = new System.Drawing.Size(84, 24);
			this.labelApi.TabIndex = 10;
			this.labelApi.Text = "-";
			this.labelApi.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			//FormSetupImportFollow
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(641, 281);
			this.ControlBox = false;
			this.Controls.Add(this.tableLayoutPanel);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormSetupImportFollow";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Twitterセットアップ - 取得対象の取り込み";
			this.Shown += new System.EventHandler(this.FormSetupImport_Shown);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormSetupImportFollow_FormClosed);
			this.tableLayoutPanel.ResumeLayout(false);
			this.tableLayoutPanel.PerformLayout();
			this.ResumeLayout(false);
		}

		#endregion
		#endregion
	}
}
