/*
 * Renders the detail pane and handles the related helpers on the main form. InitHtml loads a base
 * page and, once it has loaded, rebinds the shared _IE wrapper under _IESync. CreateTableTag
 * builds one status block as HTML; its additional div id is later filled by
 * UrlExpandExtensionParallelAction, which runs on the ThreadPool and updates the DOM through
 * BeginInvoke. The file also covers the delayed user tooltip, keyboard-style row and unread
 * navigation over the grid and tree, and the reusable friends and followers window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using AxSHDocVw;
using MISAZO.Controls;
using MISAZO.IEController;
using MISAZO.Utility;
using TwitterClientApp.Model;
using TwitterClientApp.Plugin;

namespace TwitterClientApp.GUI
{
	public sealed partial class FormTwitter : Form
	{
		#region 詳細ビュー(HTML)

		/// <summary>
		/// 詳細ビューの土台になるページを書き込み、読み込み完了後に_IEを取り直してactionを実行する
		/// </summary>
		/// <param name="html">本文(nullなら既定の枠)</param>
		/// <param name="action">読み込み完了後に_IESyncの中で実行する処理(null可)</param>
		private void InitHtml(string html, MethodInvoker action)
		{
			// The default page has an empty head/item div pair for each of message, reply1,
			// reply2, user and other, which a later action can fill by id.
			if (html == null)
			{
				html = "<body>\r\n"
					+ "<div class='head' id='message_head'></div><div class='item' id='message'></div>\r\n"
					+ "<div class='head' id='reply1_head'></div><div class='item' id='reply1'></div>\r\n"
					+ "<div class='head' id='reply2_head'></div><div class='item' id='reply2'></div>\r\n"
					+ "<div class='head' id='user_head'></div><div class='item' id='user'></div>\r\n"
					+ "<div class='head' id='other_head'></div><div class='item' id='other'></div>\r\n"
					+ "</body>\r\n</html>\r\n";
			}
			DWebBrowserEvents2_DocumentCompleteEventHandler complete = null;
			// The handler removes itself on its first run, so each InitHtml call runs action at
			// most once. It is attached before ShowHtml so the completion event cannot be missed.
			complete = delegate(object sender, DWebBrowserEvents2_DocumentCompleteEvent e)
			{
				webBrowser.Browser.DocumentComplete -= complete;
				// The old _IE is disposed and replaced while the lock is held, so other code
				// locking _IESync never sees a disposed wrapper. An exception thrown by action is
				// logged and goes no further.
				lock (_IESync)
				{
					if (_IE != null) { _IE.Dispose(); }
					_IE = IE.GetIE(webBrowser.Browser.Document);
					if (action != null)
					{
						try { action(); }
						catch (Exception ex) { Log.Add("InitHtml", ex.ToString(), LogType.Error); }
					}
				}
			};
			webBrowser.Browser.DocumentComplete += complete;
			// 相対パス(./img/～)が解決されるようにHTMLルートのファイル経由で開く
			webBrowser.ShowHtml(html, true);
		}

		/// <summary>
		/// ステータス1件分のTABLEタグを作成する
		/// </summary>
		/// <param name="os">ステータス</param>
		/// <param name="sub">返信元・返信などの従属表示か(偽なら選択中のツイート)</param>
		/// <param name="setOpened">従属表示のステータスも既読にするか</param>
		/// <param name="indent">左の字下げ(px)</param>
		/// <param name="retweetedId">リツイートしたステータスのID(無ければ0)</param>
		/// <param name="browser">表示先のブラウザ</param>
		/// <param name="existUrls">表示済みURL</param>
		private string CreateTableTag(OdbStatus os, bool sub, bool setOpened, int indent, long retweetedId, AxWebBrowser browser, HashSetEx<string> existUrls)
		{
			// Only subordinate entries are marked opened here, and only when setOpened asks for
			// it.
			if (sub && setOpened && !os.Opened)
			{
				_Client.OpenStatus(os);
			}

			string image;
			string name;
			string screenName;
			// A user Id of 0 means only the sender id is known. The short user cache then supplies
			// the image and the screen name, which is also used as the display name; when the
			// cache has no entry, both names become "不明" and no image is shown.
			if (os.User.Id == 0)
			{
				OdbUserShort userShort;
				if (_Client.UserShortDic.TryGetValue(os.FromUserId, out userShort))
				{
					image = userShort.ProfileImageUrl;
					screenName = userShort.ScreenName;
					name = userShort.ScreenName;
				}
				else
				{
					image = null;
					screenName = "不明";
					name = "不明";
				}
			}
			else
			{
				image = os.User.ProfileImageUrl;
				screenName = os.User.ScreenName;
				name = os.User.Name;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append("<table class='status' border=0 cellspacing=0 cellpadding=0 width=100%");
			if (indent > 0) { sb.Append(" style='margin-left:" + indent + "px;'"); }
			sb.AppendLine(">");
			sb.AppendLine("<tr>");
			sb.Append("<td rowspan=2 valign=top width=52>");
			// The image cell is always written, even when empty, so the name and text columns stay
			// aligned.
			if (_Setting.ShowProfileImage && image != null)
			{
				sb.Append("<a href='cmd://showuser2@" + screenName + "' title='このユーザーのツイート一覧を表示する'>");
				sb.Append("<img src='" + image + "' class='profile_img' width=48 height=48></a>");
			}
			sb.AppendLine("</td>");
			sb.Append("<td><a href='cmd://showuser2@" + screenName + "' title='このユーザーのツイート一覧を表示する'>");
			sb.Append(HttpUtility.HtmlEncode(name));
			sb.Append("</a> [<a href='http://twitter.com/" + screenName + "' target='_blank' title='ブラウザで開く(ユーザページ)'>" + screenName + "</a>]");
			if (retweetedId != 0)
			{
				sb.Append(" <span class='retweet'>(リツイート)</span>");
			}
			sb.Append("</td><td align=right><font color=#0000FF>");
			if (sub)
			{
				sb.Append(CreateTimeString(os, false));
			}
			else
			{
				// Only the selected tweet gets the span with id 'time' and the elapsed part.
				// Subordinate entries show the plain time.
				sb.Append("<span id='time'>" + CreateTimeString(os, true) + "</span>");
			}
			sb.Append(" ").Append(os.Source);
			sb.AppendLine("</font></td></tr>");

			sb.Append("<tr><td colspan=2>");
			string additionalTag = null;
			string additionalTagId = null;
			// A deleted status gets a red marker, and its text is wrapped in del.
			if (os.Deleted)
			{
				sb.Append("<strong style='color:red;'>[DELETED]</strong><del>");
			}
			sb.Append(ConvertToHtml(os.TextEx, sub ? UrlExpandExtensionView.NotCurrentTweet : UrlExpandExtensionView.CurrentTweet,
				_Setting.ExpandShortenUrlOnBrowse, browser, existUrls, "", out additionalTag, out additionalTagId));
			if (os.Deleted)
			{
				sb.Append("</del>");
			}
			sb.Append("<div class='buttons'><a href='cmd://openmenu@" + os.Id + "' title='メニューを表示'>▼</a></div>");
			sb.AppendLine("</td></tr>");
			// ConvertToHtml sets additionalTagId when an extension wants extra content. This div
			// carries that id so UrlExpandExtensionParallelAction can append to it later.
			if (additionalTagId != null)
			{
				sb.Append("<tr><td colspan=3><div class='additional' id='" + additionalTagId + "'>");
				sb.Append(additionalTag);
				sb.AppendLine("</div></td></tr>");
			}
			sb.AppendLine("</table>");
			return sb.ToString();
		}

		/// <summary>
		/// ツイートの日時の文字列（withElapsedなら経過時間付き。表示中は毎秒更新される）
		/// </summary>
		private string CreateTimeString(OdbStatus os, bool withElapsed)
		{
			DateTime now = DateTime.Now;
			string time;
			// Today gives "HH:mm:ss", the same year gives "MM/dd HH:mm:ss", and any other year
			// gives the full date. For example, a status from yesterday shows "MM/dd HH:mm:ss".
			if (now.Date == os.CreatedAt.Date)
				time = os.CreatedAt.ToString("HH:mm:ss");
			else if (now.Year == os.CreatedAt.Year)
				time = os.CreatedAt.ToString("MM/dd HH:mm:ss");
			else
				time = os.CreatedAt.ToString("yyyy/MM/dd HH:mm:ss");
			if (!withElapsed)
				return time;

			TimeSpan ts = now - os.CreatedAt;
			string elapsed;
			// A creation time in the future shows "0秒前". Every unit is truncated: 90 s gives
			// TotalMinutes 1.5, which shows "1分前", and 25 h shows "1日前".
			if (ts.TotalSeconds < 0)
				elapsed = "0秒前";
			else if (ts.TotalMinutes < 1)
				elapsed = (int)ts.TotalSeconds + "秒前";
			else if (ts.TotalHours < 1)
				elapsed = (int)ts.TotalMinutes + "分前";
			else if (ts.TotalDays < 1)
				elapsed = (int)ts.TotalHours + "時間前";
			else
				elapsed = (int)ts.TotalDays + "日前";
			return time + " (" + elapsed + ")";
		}

		/// <summary>
		/// URL拡張の並列処理（ThreadPool）。stateは { browser, ext, href, arg, anchorId, additionalTagId }
		/// </summary>
		private void UrlExpandExtensionParallelAction(object state)
		{
			object[] args = (object[])state;
			AxWebBrowser browser = (AxWebBrowser)args[0];
			IUrlExpandExtension ext = (IUrlExpandExtension)args[1];
			string href = (string)args[2];
			object arg = args[3];
			string anchorId = (string)args[4];
			string additionalTagId = (string)args[5];

			// _LoadingCircleShowCount is shared by all running workers. Only the worker that takes
			// it from 0 to 1 queues the show, and only the one that brings it back to 0 queues the
			// hide.
			int c = Interlocked.Increment(ref _LoadingCircleShowCount);
			if (c == 1)
			{
				Base.SmartBeginInvoke(this, new MethodInvoker(ShowLoadingCircleOnBrowser));
			}
			try
			{
				ExpandUrlParallelResult res = ext.ExpandUrlParallel(arg);
				if (res != null)
				{
					if (res.CacheData != null)
					{
						// The cache is written on the worker thread, before the DOM update is
						// queued.
						Common.SetUrlExpandExtensionCache(ext, href, res.CacheData, res.CacheExpires);
					}
					// The DOM may only be touched on the UI thread, so the update is queued there.
					// If the page has been replaced meanwhile, GetElementById finds nothing and
					// the result is dropped.
					Base.SmartBeginInvoke(this, new MethodInvoker(() =>
					{
						try
						{
							using (IE ie = IE.GetIE(browser.Document))
							{
								if (!string.IsNullOrEmpty(res.AnchorTag))
								{
									HtmlElement el = ie.Document.GetElementById(anchorId);
									if (el != null)
									{
										el.OuterHtml = res.AnchorTag;
										// The COM object behind the element is released right
										// after the edit, instead of waiting for finalization.
										Marshal.ReleaseComObject(el.DomElement);
									}
								}
								if (!string.IsNullOrEmpty(res.AdditionalTag))
								{
									HtmlElement at = ie.Document.GetElementById(additionalTagId);
									if (at != null)
									{
										// The new tag is appended after the existing content with
										// a space, so several extensions can add to the same div.
										at.InnerHtml = at.InnerHtml + " " + res.AdditionalTag;
										Marshal.ReleaseComObject(at.DomElement);
									}
								}
							}
						}
						catch (Exception)
						{
						}
					}));
				}
			}
			catch (Exception ex)
			{
				// An expansion failure is logged only when the setting asks for it. The finally
				// block still brings the counter down.
				if (_Setting.ShowUrlExpandErrorLog)
				{
					Log.Add("UrlExpandExtension.ExpandUrlParallel", ext.Id + "-" + ext.GetType().Name + "\n" + ex.ToString(), LogType.Warning);
				}
			}
			finally
			{
				c = Interlocked.Decrement(ref _LoadingCircleShowCount);
				if (c == 0)
				{
					Base.SmartBeginInvoke(this, new MethodInvoker(HideLoadingCircle));
				}
			}
		}

		/// <summary>
		/// 通信中の○をブラウザの右上に表示する
		/// </summary>
		private void ShowLoadingCircleOnBrowser()
		{
			if (_LoadingCircleForm == null) return;
			// The circle is a separate form, so the panel point is converted to screen
			// coordinates. For example, with a panel 600 wide and a circle 32 wide, the circle
			// sits at panel x 544, y 4.
			Point pt = panelWebBrowser.PointToScreen(new Point(panelWebBrowser.Width - _LoadingCircleForm.Width - 24, 4));
			_LoadingCircleForm.Location = pt;
			_LoadingCircleForm.LoadingCircleControl.LoadingAnimation = true;
			_LoadingCircleForm.Visible = true;
		}

		/// <summary>
		/// 通信中の○を隠す
		/// </summary>
		private void HideLoadingCircle()
		{
			if (_LoadingCircleForm == null) return;
			_LoadingCircleForm.LoadingCircleControl.LoadingAnimation = false;
			_LoadingCircleForm.Visible = false;
		}

		#endregion

		#region ユーザー情報のツールチップ

		/// <summary>
		/// ユーザー情報のツールチップを少し遅れて表示する
		/// </summary>
		private void ShowUserInfoToolTip(Control control, OdbUser user, Point pt)
		{
			// Hiding first cancels any pending show, so only the most recent hover can produce a
			// tooltip.
			HideUserInfoToolTip();
			// The user and control are stored when the tooltip appears, so that
			// HideUserInfoToolTip knows which control to hide it on.
			_ShowUserInfoToolTipHandle = new DelayInvokeExHandle(500, this, () =>
			{
				_ShowUserInfoToolTipHandle = null;
				if (_UserInfoToolTip == null) return;
				_UserInfoToolTipUser = user;
				_UserInfoToolTipControl = control;
				_UserInfoToolTip.ToolTipTitle = user.Name + " [" + user.ScreenName + "]";
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("フォロー " + user.FriendsCount + " / フォロワー " + user.FollowersCount + " / ツイート " + user.StatusesCount);
				if (!string.IsNullOrEmpty(user.Location)) { sb.AppendLine("場所: " + user.Location); }
				if (!string.IsNullOrEmpty(user.Url)) { sb.AppendLine("URL: " + user.Url); }
				if (!string.IsNullOrEmpty(user.Description)) { sb.AppendLine(user.Description); }
				_UserInfoToolTip.Show(sb.ToString(), control, pt);
			});
		}

		/// <summary>
		/// ユーザー情報のツールチップを隠す（表示待ちも取り消す）
		/// </summary>
		private void HideUserInfoToolTip()
		{
			if (_ShowUserInfoToolTipHandle != null)
			{
				_ShowUserInfoToolTipHandle.Cancel();
				_ShowUserInfoToolTipHandle = null;
			}
			if (_UserInfoToolTipControl != null)
			{
				if (_UserInfoToolTip != null) { _UserInfoToolTip.Hide(_UserInfoToolTipControl); }
				_UserInfoToolTipControl = null;
			}
			_UserInfoToolTipUser = null;
		}

		#endregion

		#region カーソル移動

		/// <summary>一覧の1行上へ</summary>
		private void MoveUp()
		{
			MoveRow(-1);
		}

		/// <summary>一覧の1行下へ</summary>
		private void MoveDown()
		{
			MoveRow(1);
		}

		private void MoveRow(int step)
		{
			if (dataGridView.Rows.Count == 0) return;
			// With no current row, the first row is chosen whatever the step is. A step past
			// either end does nothing.
			int index = dataGridView.CurrentRow == null ? 0 : dataGridView.CurrentRow.Index + step;
			if (index < 0 || index >= dataGridView.Rows.Count) return;
			SelectRow(dataGridView.Rows[index]);
		}

		private void SelectRow(DataGridViewRow row)
		{
			dataGridView.ClearSelection();
			dataGridView.CurrentCell = row.Cells[(int)Columns.本文];
			row.Selected = true;
			DataGridViewEnsureVisible(row);
		}

		/// <summary>
		/// 一覧で次の未読へ移動する。一覧に未読が無ければ次の未読のある取得対象へ移る
		/// </summary>
		private void MoveNextNotOpened()
		{
			int count = dataGridView.Rows.Count;
			if (count > 0)
			{
				// 新しいツイートの方向へ探す
				int step = _Setting.AddToLastLine ? 1 : -1;
				// The search starts at the current row itself (n = 0), so an unread current row is
				// reselected.
				int start = dataGridView.CurrentRow == null ? (step > 0 ? 0 : count - 1) : dataGridView.CurrentRow.Index;
				for (int n = 0; n < count; n++)
				{
					// C# % can return a negative value, so count is added before taking % again.
					// For example, with count 5, start 0 and step -1, n = 1 gives (-1 % 5 + 5) % 5
					// = 4, which wraps to the last row.
					int i = ((start + step * n) % count + count) % count;
					DgvTagItem tag = dataGridView.Rows[i].Tag as DgvTagItem;
					if (tag != null && !tag.Opened)
					{
						SelectRow(dataGridView.Rows[i]);
						return;
					}
				}
			}
			// This is reached when the grid is empty or holds no unread rows.
			MoveNextNotOpendTarget(false);
		}

		/// <summary>
		/// ツリーで次の未読のある取得対象へ移動する
		/// </summary>
		/// <param name="includeNowNode">今のノードも対象にするか</param>
		private void MoveNextNotOpendTarget(bool includeNowNode)
		{
			List<TreeNode> nodes = new List<TreeNode>();
			DlgVoid<TreeNodeCollection> walk = null;
			// A depth-first pre-order walk, so nodes follows the tree's top-to-bottom order,
			// collapsed children included.
			walk = delegate(TreeNodeCollection tnc)
			{
				foreach (TreeNode tn in tnc)
				{
					nodes.Add(tn);
					walk(tn.Nodes);
				}
			};
			walk(treeView.Nodes);
			if (nodes.Count == 0) return;

			int start = treeView.SelectedNode == null ? -1 : nodes.IndexOf(treeView.SelectedNode);
			// The loop runs up to n = Count, so the current node is checked last. For example,
			// with 4 nodes, node 2 selected and includeNowNode false, the visit order is 3, 0, 1,
			// 2.
			for (int n = includeNowNode ? 0 : 1; n <= nodes.Count; n++)
			{
				TreeNode tn = nodes[((start + n) % nodes.Count + nodes.Count) % nodes.Count];
				TvTagItem tag = tn.Tag as TvTagItem;
				ViewProviderTarget vpt = tag == null ? null : tag.ViewProvider as ViewProviderTarget;
				// 「未読すべて」は全ての未読を含むので飛ばす
				if (vpt != null && !(vpt is ViewProviderAll) && vpt.Target != null && vpt.Target.NotReadIds.Count > 0)
				{
					// When the found node is already selected, the tree is left as it is.
					if (tn != treeView.SelectedNode)
					{
						treeView.SelectedNode = tn;
						tn.EnsureVisible();
					}
					return;
				}
			}
			SetMessageB("未読はありません");
		}

		#endregion

		#region フォロー一覧

		/// <summary>
		/// フォロー・フォロワー一覧を表示する（増減があればそれも表示する）
		/// </summary>
		private void ShowFriendsForm(List<long> newFollowers, List<long> lostFollowers, List<long> newFriends, List<long> lostFriends)
		{
			ShowFriendsForm(_Client.ScreenName, _Client.Setting.Friends, _Client.Setting.Followers, newFollowers, lostFollowers, newFriends, lostFriends);
		}

		/// <summary>
		/// 指定したユーザーのフォロー・フォロワー一覧を取得して表示する
		/// </summary>
		private void ShowFriendsForm(OdbUser user)
		{
			if (user == null) return;
			List<long> friends = null;
			List<long> followers = null;
			try
			{
				// Both lists are fetched inside LoadingAction. An exception or a null result ends
				// the call with a message and no window.
				LoadingCircleForm.LoadingAction(this, true, delegate
				{
					friends = _Client.Twitter.GetFriends(user.Id.ToString());
					followers = _Client.Twitter.GetFollowers(user.Id.ToString());
				});
			}
			catch (Exception ex)
			{
				SetMessageB("フォロー一覧の取得に失敗しました:" + ex.Message);
				return;
			}
			if (friends == null || followers == null)
			{
				SetMessageB("フォロー一覧の取得に失敗しました");
				return;
			}
			ShowFriendsForm(user.ScreenName, friends, followers, null, null, null, null);
		}

		private void ShowFriendsForm(string screenName, IEnumerable<long> friends, IEnumerable<long> followers,
			List<long> newFollowers, List<long> lostFollowers, List<long> newFriends, List<long> lostFriends)
		{
			// One window is reused. A new one is created only after the old one is closed or
			// disposed, and saved window settings are applied when it is created.
			if (_FriendsForm == null || _FriendsForm.IsDisposed)
			{
				_FriendsForm = new FormFriendsAndFollowers(this);
				if (_Setting.FormFriends != null)
				{
					_Setting.FormFriends.WriteSetting(_FriendsForm);
				}
				// On close, the window settings are saved and the field is cleared, so the next
				// call builds a fresh window.
				_FriendsForm.FormClosed += delegate
				{
					if (_Setting.FormFriends == null) { _Setting.FormFriends = new MISAZO.XmlSerializerSetting.XSSForm(); }
					_Setting.FormFriends.ReadSetting(_FriendsForm);
					_FriendsForm = null;
				};
			}
			_FriendsForm.SetLists(screenName, friends, followers, newFollowers, lostFollowers, newFriends, lostFriends);
			if (!_FriendsForm.Visible)
			{
				_FriendsForm.Show(this);
			}
			_FriendsForm.Activate();
		}

		#endregion
	}
}
