/*
 * Handles the toolbar, menu and context-menu events of the main Twitter client form, turning each
 * click or hover into calls on the form's shared state: _Client for the account, timers and
 * streaming, _Setting for persisted options, and _NowViewProvider for the list shown in the grid.
 * Context-menu actions read the status or direct message stored in _NowContextMenuOdbStatus or
 * _NowContextMenuOdbDirectMessage and act on that item's user. Reply actions pre-fill the comment
 * box through SetCommentBox. Cache deletion sets exit flags and then restarts the application.
 * Several handlers reuse others by enabling a button and calling PerformClick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using AxSHDocVw;
using MISAZO.BouyomiChanApp;
using MISAZO.Controls;
using MISAZO.Utility;
using MISAZO.XmlSerializerSetting;
using TwitterClientApp;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	///     メインフォーム
	/// </summary>
	public sealed partial class FormTwitter : Form
	{
#region コントロール＿イベント
		/// <summary>
		///		ツイート検索ボタン押下
		/// </summary>
		private void toolStripSplitButtonSearch_ButtonClick(object sender, EventArgs e)
		{
			// 検索
			try
			{
				// Both boxes are trimmed, so input made only of spaces counts as empty and is
				// neither searched nor stored in the history.
				string searchText = toolStripComboBoxSearch.Text.Trim();
				string searchTextPlus = toolStripComboBoxSearchPlus.Text.Trim();

				// 空白なら、例外を除き何もしない
				if (String.IsNullOrEmpty(searchText))
				{
					// With an empty keyword, only the search-current-list target does anything:
					// SearchView is called with null instead of text. Every other target ignores
					// empty input.
					if (toolStripSplitButtonSearch.Tag == ToolStripMenuItem現在表示中の一覧から検索)
						SearchView(null);
				}
				else
				{
					// The split button's Tag holds the menu item chosen as the current search
					// target. Each branch compares that item by reference, so a Tag that matches
					// none of them does nothing.
					ToolStripMenuItem item = toolStripSplitButtonSearch.Tag as ToolStripMenuItem;

					if (item != null)
					{
						// Only the Twitter search uses the second box, searchTextPlus. The other
						// targets take just the main keyword, and the browser targets escape it
						// with Uri.EscapeDataString before putting it in the query string.
						if (item == ToolStripMenuItemTwitterで検索)
							// Twitterの検索はAPIをここでコールする
							SearchKeyword(searchText, searchTextPlus);
						else if (item == ToolStripMenuItemGoogleで検索)
							OpenBrowserSearch(searchText);
						else if (item == ToolStripMenuItemAmazonで検索)
							OpenBrowser(String.Format(
								@"http://www.amazon.co.jp/exec/obidos/external-search/?mode=blended&tag=YOUR_ASSOCIATE_TAG&field-keywords={0}",
								Uri.EscapeDataString(searchText)));
						else if (item == ToolStripMenuItem現在表示中の一覧から検索)
							SearchView(searchText);
						else if (item == ToolStripMenuItemローカルキャッシュ全体から検索)
							SearchLocalCache(searchText);
					}
				}

				// 最近の検索履歴に追加
				if (!String.IsNullOrEmpty(searchText))
				{
					// Moves the keyword to the top of the most-recent list with no duplicates.
					// Example: [a, b, c] searched with b becomes [b, a, c]. A new keyword that
					// pushes the count to 31 drops the oldest entry, so the list never holds more
					// than 30.
					_Setting.RecentSearch.Remove(searchText);
					_Setting.RecentSearch.Insert(0, searchText);
					if (_Setting.RecentSearch.Count > 30)
						_Setting.RecentSearch.RemoveAt(_Setting.RecentSearch.Count - 1);

					// The combo box is rebuilt from the list each time so its drop-down order
					// matches _Setting.RecentSearch exactly.
					toolStripComboBoxSearch.Items.Clear();
					toolStripComboBoxSearch.Items.AddRange(_Setting.RecentSearch.ToArray());
				}
			}
			catch (Exception ex)
			{
				// Any exception from a search target or the history update is logged instead of
				// being passed up to the WinForms event loop.
				Log.Add("検索失敗", ex.ToString(), LogType.Error);
		}
		}

		/// <summary>
		/// Hovering over the search button moves focus to the tool strip.
		/// </summary>
		private void toolStripSplitButtonSearch_MouseHover(object sender, EventArgs e)
		{
			toolStrip.Focus();
		}

		/// <summary>
		///		ツイートを自動更新する　グレー
		/// </summary>
		private void toolStripButtonGrayAutoReload_Click(object sender, EventArgs e)
		{
			// Flips the update timer's Pause flag, so each click alternates between pausing and
			// resuming automatic reloads.
			_Client.UpdateTimer.Pause = !_Client.UpdateTimer.Pause;
		}

		/// <summary>
		///		ストリーミングによるツイートの取得 グレー
		/// </summary>
		private void toolStripButtonGrayStreaming_Click(object sender, EventArgs e)
		{
			// A null Streaming object means no stream is running, so the same button both starts
			// and stops streaming.
			if (_Client.Streaming == null)
				BeginStreaming();
			else
				EndStreaming();
		}

		/// <summary>
		/// Builds the tooltip on each hover, so the counts shown are current at that moment.
		/// </summary>
		private void toolStripButtonGrayStreaming_MouseEnter(object sender, EventArgs e)
		{
			string tip;
			// While streaming, the tooltip lists the follow, track and location target counts
			// against the WebTwitter maximums, plus the stream's callback, data, keep-alive and
			// limit counters. When not streaming, it only explains that a click starts streaming.
			if (_Client.Streaming != null)
				tip = String.Format(
					"ストリーミングによるツイート取得を終了します。" +
					"\n\n" +
					"対象ユーザ :　　　 \t{0} 件 (最大{1}件)\n" +
					"対象キーワード :　 \t{2} 件 (最大{3}件)\n" +
					"対象位置 :　　　　 \t{4} 件 (最大{5}件)\n" +
					"\n" +
					"コールバック件数 : \t{6} 件\n" +
					"データ受信件数 : 　\t{7} 件\n" +
					"KeepAlive件数 : 　 \t{8} 件\n" +
					"制限件数 : 　　　　\t{9} 件\n",
					_Client.StreamingFollows.Count,
					WebTwitter.STREAMING_FOLLOW_MAX,
					_Client.StreamingTracks.Count,
					WebTwitter.STREAMING_TRACK_MAX,
					_Client.StreamingLocations.Count,
					WebTwitter.STREAMING_LOCATION_MAX,
					_Client.Streaming.CallbackCount,
					_Client.Streaming.ReceiveDataCount,
					_Client.Streaming.ReceiveKeepAliveCount,
					_Client.Streaming.Limit
					);
			else
				tip = "ストリーミングによるツイート取得を開始します。" +
					 "\n" + "※リアルタイムにツイートを受信できます。";
			toolStripButtonGrayStreaming.ToolTipText = tip;
		}

#region 音声再生
		/// <summary>
		///		設定
		/// </summary>
		private void toolStripButtonSetting_Click(object sender, EventArgs e)
		{
			// _SettingFormData doubles as a lock. If it can't be taken within 10 ms, the click is
			// ignored and no settings dialog opens.
			if (Monitor.TryEnter(_SettingFormData, 10))
			{
				try
				{
					using (SettingForm setForm = new SettingForm(_SettingFormData))
						setForm.ShowDialog();
				}
				finally
				{
					// Releases the lock in finally, so it is freed even if the dialog throws.
					Monitor.Exit(_SettingFormData);
				}
			}
		}

		/// <summary>
		///		トーク待機*
		/// </summary>
		private void toolStripButtonGrayTalkTask_Click(object sender, EventArgs e)
		{
			// The button's Gray state is always the inverse of TalkEnable, so the icon looks
			// greyed out while talking is off.
			_Client.Setting.TalkEnable = !_Client.Setting.TalkEnable;
			toolStripButtonGrayTalkTask.Gray = !_Client.Setting.TalkEnable;
		}


		/// <summary>
		///		ツイートトーク消去
		/// </summary>
		private void toolStripButtonClearTalk_Click(object sender, EventArgs e)
		{
			// Clears the queued talk tasks first and then skips the one in progress, which
			// silences both pending and current speech.
			DifferenceModel.Talk.ClearTalkTasks();
			DifferenceModel.Talk.SkipTalkTask();
		}

		/// <summary>
		///		音声リスト自動表示 *
		/// </summary>
		private void toolStripButtonGrayAutoShowTalk_Click(object sender, EventArgs e)
		{
			// Same toggle pattern as the talk button: the setting is flipped and Gray mirrors its
			// inverse.
			_Setting.AutoShowTalk = !_Setting.AutoShowTalk;
			toolStripButtonGrayAutoShowTalk.Gray = !_Setting.AutoShowTalk;
		}
#endregion

		/// <summary>
		///		フォロー一覧 フォローリストの表示
		/// </summary>
		private void toolStripButtonFriendsForm_Click(object sender, EventArgs e)
		{
			// Passing all nulls opens the friends form without a preselected user.
			ShowFriendsForm(null, null, null, null);
		}

		/// <summary>
		///		最新取得一覧のポップアップ表示 グレー
		/// </summary>
		private void toolStripButtonGrayLatestPopup_Click(object sender, EventArgs e)
		{
			// The setting is flipped before SetLatestForm and PopupLatestForm run, so both see the
			// new value.
			_Setting.LatestPopup = !_Setting.LatestPopup;
			SetLatestForm();
			PopupLatestForm();
		}

		/// <summary>
		/// Hovering calls PopupLatestForm again, which lets the user bring up the latest-items form
		/// without clicking.
		/// </summary>
		private void toolStripButtonGrayLatestPopup_MouseHover(object sender, EventArgs e)
		{
			PopupLatestForm();
		}

		/// <summary>
		///		次の未開封項目までジャンプ
		/// </summary>
		private void toolStripButtonTreeGoNext_Click(object sender, EventArgs e)
		{
			// Passes false to MoveNextNotOpendTarget to jump to the next tree target that has
			// unopened items.
			MoveNextNotOpendTarget(false);
		}

		/// <summary>
		///		タブ内容を更新 クリック
		/// </summary>
		private void toolStripButtonTreeSetting_Click(object sender, EventArgs e)
		{
			if (treeView.SelectedNode != null)
			{
				// Only tree nodes whose Tag is a TvTagItem with a ViewProvider have settings.
				// Other nodes, or no selection, do nothing.
				TvTagItem item = treeView.SelectedNode.Tag as TvTagItem;
				if (item != null && item.ViewProvider != null)
				{
					// CreateSettingForm may return null for providers with no settings dialog.
					// Otherwise the using block disposes the form after ShowDialog.
					Form f = item.ViewProvider.CreateSettingForm();
					if (f != null)
					{
						using (f)
						{
							if (f.ShowDialog() == DialogResult.OK)
							{
								try
								{
									// The node is refreshed only when the dialog returns OK. Any
									// exception from UpdateNode is swallowed, so a failed refresh
									// leaves the node as it was without an error.
									item.ViewProvider.UpdateNode();
								}
								catch
								{
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Opens the dialog that lists every target's settings, passing this form as its owner
		/// context.
		/// </summary>
		private void toolStripButtonTreeSettingList_Click(object sender, EventArgs e)
		{
			using (FormTargetSettingList dlg = new FormTargetSettingList(this))
				dlg.ShowDialog();
		}

		/// <summary>
		///		削除
		/// </summary>
		private void toolStripButtonTreeDelete_Click(object sender, EventArgs e)
		{
			TreeNode tn = treeView.SelectedNode;
			if (tn != null)
			{
				// Deletion requires a provider that reports Removeable, so fixed nodes can't be
				// removed even after confirmation.
				TvTagItem item = tn.Tag as TvTagItem;
				if (item != null && item.ViewProvider != null && item.ViewProvider.Removeable)
				{
					if (MessageBox.Show(this,
						item.ViewProvider.Alias + "を削除します。\n" +
						"よろしいですか？",
						"削除確認",
						MessageBoxButtons.OKCancel, MessageBoxIcon.Question) ==
						DialogResult.OK)
					{
						RemoveViewProvider(item.ViewProvider);
						// Clears the node's reference to the provider after removing it, so the
						// TvTagItem no longer points at a removed provider.
						item.ViewProvider = null;
					}
				}
			}
		}
#endregion

#region 上のボタン
		/// <summary>
		/// Unlike the tree button, this moves to the next unopened item inside the current view.
		/// </summary>
		private void toolStripButtonViewGoNext_Click(object sender, EventArgs e)
		{
			MoveNextNotOpened();
		}


		/// <summary>
		///		再検索
		/// </summary>
		private void toolStripButtonViewReload_Click(object sender, EventArgs e)
		{
			// Keeps a local copy of the current provider, because _NowViewProvider can change
			// while the reload runs.
			ViewProvider vp = _NowViewProvider;

			if (vp != null)
			{
				try
				{
					// The reload button is disabled while the fetch is in progress, which stops
					// repeated clicks from starting a second reload.
					toolStripButtonViewReload.Enabled = false;
					object getData = null;

					// getData stays null unless the delegate runs to completion and assigns it. In
					// that case the update and scroll steps are skipped.
					this.WebExceptionHandlingInvoke(this, "手動更新", null, null, null, delegate() {getData = vp.CheckGet();});

					if (getData != null)
					{
						try
						{
							// The second argument is the DisableManualReloadAlert setting XOR
							// Shift, because != binds tighter than ^. Example: setting false with
							// Shift held gives true, and setting true with Shift held gives false.
							// Holding Shift therefore inverts the setting for this one reload.
							vp.CheckUpdate(
								getData,
								_Setting.Client.DisableManualReloadAlert ^ (ModifierKeys & Keys.Shift) != Keys.None);

							// 一番先頭の未読項目にカーソル移動
							foreach (DataGridViewRow r in dataGridView.Rows)
							{
								DgvTagItem item = r.Tag as DgvTagItem;

								if (!item.Opened)
								{
									dataGridView.FirstDisplayedScrollingRowIndex = r.Index;
									break;
								}
							}
						}
						catch (Exception ex)
						{
							Log.Add("CheckUpdate失敗", ex.ToString(), LogType.Error);
						}
					}
				}
				finally
				{
					// The button is re-enabled only if the provider that started the reload is
					// still current. If the view changed meanwhile, its Enabled state is left as
					// it is.
					if (vp == _NowViewProvider)
						toolStripButtonViewReload.Enabled = true;
				}
			}
		}

		/// <summary>
		///		既読
		/// </summary>
		private void toolStripButtonViewOpen_Click(object sender, EventArgs e)
		{
			// Marks every unread item of the current view as opened. Nothing happens when no view
			// is selected.
			if (_NowViewProvider != null)
				_NowViewProvider.OpenAllNotReads();
		}


		/// <summary>
		///		タブ内容を前ページに変更 クリック
		/// </summary>
		private void toolStripButtonViewPrev_Click(object sender, EventArgs e)
		{
			if (_NowViewProvider != null)
			{
				// After paging, HasNextPage and HasPrevPage are read again to set both arrow
				// buttons for the new page.
				_NowViewProvider.PrevPage();
				toolStripButtonViewNext.Enabled = _NowViewProvider.HasNextPage;		// バグなのかボタンのEnableが反映されないので強制反映
				toolStripButtonViewPrev.Enabled = _NowViewProvider.HasPrevPage;		// バグなのかボタンのEnableが反映されないので強制反映
			}
		}

		/// <summary>
		///		タブ内容を次ページに変更 クリック
		/// </summary>
		private void toolStripButtonViewNext_Click(object sender, EventArgs e)
		{
			if (_NowViewProvider != null)
			{
				_NowViewProvider.NextPage();
				toolStripButtonViewNext.Enabled = _NowViewProvider.HasNextPage;		// バグなのかボタンのEnableが反映されないので強制反映
				toolStripButtonViewPrev.Enabled = _NowViewProvider.HasPrevPage;		// バグなのかボタンのEnableが反映されないので強制反映
			}
		}

		/// <summary>
		/// Minutes until the OAuth limit resets are rounded half up by adding 0.5 before
		/// truncating. Example: 12.6 minutes becomes 13 and 12.4 becomes 12.
		/// </summary>
		private void toolStripLabelApiO_MouseEnter(object sender, EventArgs e)
		{
			// ApiNextUpdateOAuth
			toolStripLabelApiO.ToolTipText = "認証ありAPI残り回数。\n次回リセット：" + ((int)(_Client.ApiNextUpdateOAuth.TotalMinutes + 0.5)).ToString() + "分後\n※正確ではありません";
		}

		/// <summary>
		/// Same rounding as the OAuth label, applied to the unauthenticated API reset time.
		/// </summary>
		private void toolStripLabelApiN_MouseEnter(object sender, EventArgs e)
		{
			// ApiNextUpdateNormal
			toolStripLabelApiN.ToolTipText = "認証なしAPI残り回数。\n次回リセット：" + ((int)(_Client.ApiNextUpdateNormal.TotalMinutes + 0.5)).ToString() + "分後\n※正確ではありません";
		}
#endregion

#region メニュー ---------------------------------
		/// <summary>
		///		ユーザー認証の再実施
		/// </summary>
		private void ToolStripMenuItemユーザー認証の再実施_Click(object sender, EventArgs e)
		{
			// Reauthorisation runs only after an OK confirmation. The title is refreshed after the
			// OAuth dialog closes, whatever its result.
			if (MessageBox.Show(
				this,
				"現在のOAuth(API利用許可)の情報を消去して、\n" +
				"再度OAuthでAPI利用許可を取得します。\n" +
				"\n" +
				"投稿や取得が問題なく動作している場合は必要ありません。\n" +
				"\n" +
				"実行しますか？",
				"確認",
				MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
			{
				using (FormSetupOAuth dlg = new FormSetupOAuth(this))
				{
					dlg.ShowDialog(this);
					SetTitle();
				}
			}
		}

		/// <summary>
		///		フォローの取り込み
		/// </summary>
		private void ToolStripMenuItemフォローの取り込み_Click(object sender, EventArgs e)
		{
			// Opens the follow-import dialog only after the user confirms the import.
			if (MessageBox.Show(
				this,
				"フォローしているユーザーやリストを取得対象として取り込みます。\n" +
				"既に取得対象として登録済みの場合はは取り込みません。\n" +
				"※フォローを外したユーザーの削除などは行われません。\n" +
				"実行しますか？",
				"確認",
				MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
			{
				// The import dialog gets null and false as its extra arguments here.
				using (FormSetupImportFollow dlg = new FormSetupImportFollow(this, null, false))
				{
					dlg.ShowDialog();
				}
			}
		}

		/// <summary>
		///		削除 全て
		/// </summary>
		private void ToolStripMenuItemキャッシュファイルの削除_全て_Click(object sender, EventArgs e)
		{
			// Both confirmations must return OK. The second dialog is shown only if the first
			// returns OK, because && short-circuits.
			if (MessageBox.Show(
				this,
				"全てのキャッシュを削除します。\n" +
				"ローカルに保存されたツイートや画像などのキャッシュが全て消えます。\n" +
				"データの整合性に矛盾が生じた場合などにだけ実行してください。\n" +
				"\n" +
				"実行しますか？",
				"確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK &&
				MessageBox.Show(
					this,
					"本当に削除しますか！？\n" +
					"OKを押すと削除のためにアプリケーションが再起動します。",
					"最終確認",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
			{
				// This handler sets all three removal flags, while the single-cache handlers below
				// each set one. ExitApplication(true) follows, and the message tells the user the
				// application will restart.
				_ExitRemoveTweetDB = true;
				_ExitRemoveImageDB = true;
				_ExitRemoveShortUrlDB = true;
				DifferenceModel.ExitApplication(true);
			}
		}

		/// <summary>
		///		削除 ツイート
		/// </summary>
		private void ToolStripMenuItemキャッシュファイルの削除_ツイート_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(
				this,
				"ツイートのキャッシュを削除します。\n" +
				"ローカルに保存されたツイートが全て消えます。\n" +
				"データの整合性に矛盾が生じた場合などにだけ実行してください。\n" +
				"\n" +
				"実行しますか？",
				"確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK &&
				MessageBox.Show(
					this,
					"本当に削除しますか！？\n" +
					"OKを押すと削除のためにアプリケーションが再起動します。",
					"最終確認",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
			{
				// Sets only the tweet removal flag before exiting, leaving the image and short-URL
				// caches alone.
				_ExitRemoveTweetDB = true;
				DifferenceModel.ExitApplication(true);
			}

		}

		/// <summary>
		///		削除 画像
		/// </summary>
		private void ToolStripMenuItemキャッシュファイルの削除_画像_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(
				this,
				"サムネイル画像のキャッシュを削除します。\n" +
				"ローカルに保存されたサムネイル画像が全て消えます。\n" +
				"データの整合性に矛盾が生じた場合などにだけ実行してください。\n" +
				"\n" +
				"実行しますか？",
				"確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK &&
				MessageBox.Show(
					this,
					"本当に削除しますか！？\n" +
					"OKを押すと削除のためにアプリケーションが再起動します。",
					"最終確認",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
			{
				// Sets only the image removal flag before exiting.
				_ExitRemoveImageDB = true;
				DifferenceModel.ExitApplication(true);
			}
		}

		/// <summary>
		///		削除 短縮URL
		/// </summary>
		private void ToolStripMenuItemキャッシュファイルの削除_短縮URL_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(
				this,
				"短縮URLのキャッシュを削除します。\n" +
				"ローカルに保存された短縮URLが全て消えます。\n" +
				"データの整合性に矛盾が生じた場合などにだけ実行してください。\n" +
				"\n" +
				"実行しますか？",
				"確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK &&
				MessageBox.Show(
					this,
					"本当に削除しますか！？\n" +
					"OKを押すと削除のためにアプリケーションが再起動します。",
					"最終確認",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
			{
				// Sets only the short-URL removal flag before exiting.
				_ExitRemoveShortUrlDB = true;
				DifferenceModel.ExitApplication(true);
			}
		}

		/// <summary>
		///		API制限情報の表示
		/// </summary>
		private void ToolStripMenuItemAPI制限情報の表示_Click(object sender, EventArgs e)
		{
			try
			{
				// The report is built in one StringBuilder shared by the delegate and the code
				// after it, so any lines appended before a failure still appear in the dialog.
				StringBuilder sb = new StringBuilder();

				this.WebExceptionHandlingInvoke(this, "API制限情報取得", null, null, null,
					delegate()
					{
						// The OAuth and unauthenticated queries have separate try blocks, so a
						// failure in one appends an error line and the other is still attempted.
						try
						{
							// 認証あり
							TwitterRateLimit rlOAuth = _Client.UpdateRateLimitOAuth();
							// The time to reset is ResetTime minus the local clock, plus the OAuth
							// Delay offset, to allow for the gap between server and client clocks.
							// Minutes are then rounded half up, as in the tooltips.
							TimeSpan tsOAuth = rlOAuth.ResetTime - DateTime.Now + _Client.Twitter.OAuth.Delay;
							sb.AppendLine(_Client.ScreenName + " (" + _Client.UserId + ")");
							sb.AppendLine();
							sb.AppendLine("■認証ありAPI制限値(OAuth)");
							sb.AppendLine("　1時間あたりの制限回数\t" + rlOAuth.HourlyLimit + "回");
							sb.AppendLine("　残り呼び出し回数\t\t" + rlOAuth.RemainingHits + "回");
							sb.AppendLine("　次回更新時刻\t\t" + rlOAuth.ResetTime.ToString("HH:mm:ss") + " (" + (((int)(tsOAuth.TotalMinutes + 0.5)).ToString()) + "分後)");
						}
						catch (Exception)
						{
							sb.AppendLine();
							sb.Append("API制限情報の取得に失敗しました(OAuth)");
						}

						try
						{
							// 認証なし
							TwitterRateLimit rlNormal = _Client.UpdateRateLimitNormal();
							TimeSpan tsNormal = rlNormal.ResetTime - DateTime.Now + _Client.Twitter.OAuth.Delay;

							sb.AppendLine();
							sb.AppendLine("■認証なしAPI制限値(パブリックTL取得など)");
							sb.AppendLine("　1時間あたりの制限回数\t" + rlNormal.HourlyLimit + "回");
							sb.AppendLine("　残り呼び出し回数\t\t" + rlNormal.RemainingHits + "回");
							sb.AppendLine("　次回更新時刻\t\t" + rlNormal.ResetTime.ToString("HH:mm:ss") + " (" + (((int)(tsNormal.TotalMinutes + 0.5)).ToString()) + "分後)");
						}
						catch (Exception)
						{
							sb.AppendLine();
							sb.Append("API制限情報の取得に失敗しました(認証なし)");
						}
					});

				// The clock offset section is appended outside the delegate, so it is shown even
				// if both rate-limit queries fail.
				sb.AppendLine();
				sb.AppendLine("■サーバとクライアントの時刻のズレ");
				// The offset is shown in seconds with two decimals. Example: a Delay of 1234 ms is
				// shown as 1.23.
				sb.AppendLine("　" + (_Client.Twitter.OAuth.Delay.TotalMilliseconds / 1000).ToString("0.00") + "秒");

				MessageBox.Show(
					this,
					sb.ToString(),
					"API制限情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				Log.Add("API制限情報の取得", ex.ToString(), LogType.Error);
			}
		}


		/// <summary>
		///		対象追加 フォルダ
		/// </summary>
		private void ToolStripMenuItemフォルダを追加する_Click(object sender, EventArgs e)
		{
			// Passing null to AddTargetFolder starts the add without a preset value. The three
			// target handlers below pass null the same way.
			AddTargetFolder(null);
		}


		/// <summary>
		///		対象追加 リスト
		/// </summary>
		private void ToolStripMenuItemリストを追加する_Click(object sender, EventArgs e)
		{
			AddTargetList(null);
		}


		/// <summary>
		///		対象追加 ユーザー
		/// </summary>
		private void ToolStripMenuItemユーザーを追加する_Click(object sender, EventArgs e)
		{
			AddTargetUser(null);
		}

		/// <summary>
		///		対象追加 キーワード
		/// </summary>
		private void ToolStripMenuItemキーワードを追加する_Click(object sender, EventArgs e)
		{
			AddTargetKeyword(null);
		}

		/// <summary>
		///		対象追加 位置
		/// </summary>
		private void ToolStripMenuItem位置を追加する_Click(object sender, EventArgs e)
		{
			// RectangleF.Empty is passed so the location target is added without a preset area.
			AddTargetGeo(RectangleF.Empty);
		}


		/// <summary>
		///		対象操作 操作項目追加
		/// </summary>
		private void ToolStripMenuItem項目を追加_Click(object sender, EventArgs e)
		{
			// The menu item's Tag holds the action to run as a DlgVoidVoid delegate. If the Tag
			// holds anything else, or nothing, the click does nothing.
			DlgVoidVoid action = ToolStripMenuItem項目を追加.Tag as DlgVoidVoid;
			if (action != null)
				action();
		}

		/// <summary>
		/// Expands every descendant of the selected node, not just its direct children.
		/// </summary>
		private void ToolStripMenuItem配下を全て展開する_Click(object sender, EventArgs e)
		{
			if (treeView.SelectedNode != null)
				treeView.SelectedNode.ExpandAll();
		}

		/// <summary>
		/// Collapse(false) collapses the selected node but leaves the expanded state of its child
		/// nodes as it is.
		/// </summary>
		private void ToolStripMenuItem配下を全て折りたたむ_Click(object sender, EventArgs e)
		{
			if (treeView.SelectedNode != null)
				treeView.SelectedNode.Collapse(false);
		}

		/// <summary>
		///		通常返信
		/// </summary>
		private void ToolStripMenuItem返事を書く_Click(object sender, EventArgs e)
		{
			// A status reply is prefixed with "@name " and passes the status Id as the reply
			// target.
			if (_NowContextMenuOdbStatus != null)
			{
				string text = "@" + GetScreenName(_NowContextMenuOdbStatus) + " ";
				SetCommentBox(GetScreenName(_NowContextMenuOdbStatus), _NowContextMenuOdbStatus.Id, text, -1);
			}
			else if (_NowContextMenuOdbDirectMessage != null)
			{
				// For a direct message, the other party is the sender when the sender isn't the
				// logged-in user, and the recipient otherwise. Example: for a message you sent to
				// bob, the text becomes "D bob ".
				string text = "D " + (_NowContextMenuOdbDirectMessage.Sender.Id != _Client.UserId ? _NowContextMenuOdbDirectMessage.Sender.ScreenName : _NowContextMenuOdbDirectMessage.Recipient.ScreenName) + " ";
				SetCommentBox(_NowContextMenuOdbDirectMessage.Sender.Id != _Client.UserId ? _NowContextMenuOdbDirectMessage.Sender.ScreenName : _NowContextMenuOdbDirectMessage.Recipient.ScreenName, 0L, text, -1);
			}
		}

		/// <summary>
		///		リツイート
		/// </summary>
		private void ToolStripMenuItem返事を書くRT_Click(object sender, EventArgs e)
		{
			if (_NowContextMenuOdbStatus != null)
			{
				// HtmlDecode turns entities such as &amp; back into plain characters so the quoted
				// text is not double-escaped when it is posted again.
				string text = " RT @" + GetScreenName(_NowContextMenuOdbStatus)
					+ ": " + HttpUtility.HtmlDecode(_NowContextMenuOdbStatus.TextEx);
				// A plain RT passes 0 as the status id and 0 as the last argument. QT below passes
				// the original status Id instead.
				SetCommentBox(GetScreenName(_NowContextMenuOdbStatus), 0, text, 0);
			}
		}

		/// <summary>
		///		引用付きリツイート
		/// </summary>
		private void ToolStripMenuItem返事を書くQT_Click(object sender, EventArgs e)
		{
			if (_NowContextMenuOdbStatus != null)
			{
				string text = " QT @" + GetScreenName(_NowContextMenuOdbStatus)
					+ ": " + HttpUtility.HtmlDecode(_NowContextMenuOdbStatus.TextEx);
				SetCommentBox(GetScreenName(_NowContextMenuOdbStatus), _NowContextMenuOdbStatus.Id, text, 0);
			}
		}

		/// <summary>
		///		ダイレクトメッセージ
		/// </summary>
		private void ToolStripMenuItem返事を書くダイレクトメッセージ_Click(object sender, EventArgs e)
		{
			// Builds a direct-message prefix "D name " to the status author, without a reply id.
			if (_NowContextMenuOdbStatus != null)
			{
				string text = "D " + GetScreenName(_NowContextMenuOdbStatus) + " ";
				SetCommentBox(GetScreenName(_NowContextMenuOdbStatus), 0, text, -1);
			}
		}

		/// <summary>
		///		複数宛て
		/// </summary>
		private void ToolStripMenuItem返事を書く選択した全ユーザ宛_Click(object sender, EventArgs e)
		{
			// Applies only when more than one row is selected. With a single row, nothing happens.
			if (dataGridView.SelectedRows.Count > 1)
			{
				StringBuilder sb = new StringBuilder();
				List<string> names = new List<string>();

				DataGridViewRow[] srs = new DataGridViewRow[dataGridView.SelectedRows.Count];
				dataGridView.SelectedRows.CopyTo(srs, 0);
				// Reverses the array copied from SelectedRows before the names are collected in
				// that order.
				Array.Reverse(srs);

				// The text starts with "." followed by each author once. Example: rows by alice,
				// bob, alice give ".@alice @bob ". Rows that aren't statuses, such as direct
				// messages, are skipped.
				sb.Append(".");
				foreach (DataGridViewRow r in srs)
				{
					DgvTagItemStatus item = r.Tag as DgvTagItemStatus;
					if (item != null)
					{
						string name = GetScreenName(item.OdbStatus);
						if (!names.Contains(name))
						{
							names.Add(name);
							sb.Append("@" + name + " ");
						}
					}
				}
				SetCommentBox("", 0, sb.ToString(), -1);
			}
		}

		/// <summary>
		///		リツイートする
		/// </summary>
		private void ToolStripMenuItemリツイートする_Click(object sender, EventArgs e)
		{
			// Retweets the status under the context menu; nothing happens if no status was
			// captured.
			if (_NowContextMenuOdbStatus != null)
				PostRetweet(_NowContextMenuOdbStatus.Id);
		}

		/// <summary>
		///		お気に入りに登録する
		/// </summary>
		private void ToolStripMenuItemお気に入りに登録する_Click(object sender, EventArgs e)
		{
			if (_NowContextMenuOdbStatus != null)
				PostFavorite(_NowContextMenuOdbStatus.Id);
		}

		/// <summary>
		///		既読＿選択
		/// </summary>
		private void ToolStripMenuItem既読＿選択_Click(object sender, EventArgs e)
		{
			try
			{
				// Row updates are wrapped in Begin/EndUpdateListViewNodes, and the finally block
				// makes sure the end call runs even if opening an item throws.
				BeginUpdateListViewNodes();
				foreach (DataGridViewRow r in dataGridView.SelectedRows)
				{
					DgvTagItem item = r.Tag as DgvTagItem;
					// Only unopened items are opened and restyled, so rows already read are not
					// touched again.
					if (item != null && !item.Opened)
					{
						item.Open(this);
						SetCellStyle(r);
					}
				}
			}
			finally
			{
				EndUpdateListViewNodes();
			}
		}

		/// <summary>
		///		既読＿画面内すべて
		/// </summary>
		private void ToolStripMenuItem既読＿すべて_Click(object sender, EventArgs e)
		{
			// PerformClick raises Click only for an enabled item, so the button is enabled first
			// to make the mark-all action run.
			toolStripButtonViewOpen.Enabled = true;
			toolStripButtonViewOpen.PerformClick();
		}


		/// <summary>
		///		Twitter ブラウザ＿ユーザー
		/// </summary>
		private void ToolStripMenuItemブラウザ＿ユーザー_Click(object sender, EventArgs e)
		{
			if (_NowContextMenuOdbStatus != null)
				OpenBrowser(String.Format(@"http://twitter.com/{0}", GetScreenName(_NowContextMenuOdbStatus)));
			else if (_NowContextMenuOdbDirectMessage != null)
				OpenBrowser(String.Format(@"http://twitter.com/{0}",
					(_NowContextMenuOdbDirectMessage.Sender.Id != _Client.UserId) ?
						_NowContextMenuOdbDirectMessage.Sender.ScreenName :
						_NowContextMenuOdbDirectMessage.Recipient.ScreenName));
		}


		/// <summary>
		///		Twitter ブラウザ＿選択したツイート
		/// </summary>
		private void ToolStripMenuItemブラウザ＿選択したツイート_Click(object sender, EventArgs e)
		{
			if (_NowContextMenuOdbStatus != null)
				OpenBrowser(String.Format(@"http://twitter.com/{0}/status/{1}",
					GetScreenName(_NowContextMenuOdbStatus), _NowContextMenuOdbStatus.Id));
		}

		/// <summary>
		///		削除処理 サーバーから削除する
		/// </summary>
		private void ToolStripMenuItem削除_サーバーから消去する_Click(object sender, EventArgs e)
		{
			if (_NowContextMenuOdbStatus != null)
				PostRemoveStatus(_NowContextMenuOdbStatus);
		}

		/// <summary>
		///		削除処理 ローカルで非表示にする
		/// </summary>
		private void ToolStripMenuItem削除_ローカルで非表示にする_Click(object sender, EventArgs e)
		{
			// まずは既読にしつつ
			ToolStripMenuItem既読＿選択.Enabled = true;
			// Runs the mark-selected-as-read handler through PerformClick, enabling the item first
			// so the click takes effect.
			ToolStripMenuItem既読＿選択.PerformClick();

			// 既読削除をしてから、Tagを参照してOdbからも削除
			List<DataGridViewRow> removeRows = new List<DataGridViewRow>();
			// Each status or direct message is removed from the client's store first. Rows with
			// other tag types stay in the grid.
			foreach (DataGridViewRow r in dataGridView.SelectedRows)
			{
				DgvTagItemStatus item = r.Tag as DgvTagItemStatus;
				if (item != null)
				{
					_Client.RemoveStatus(item.OdbStatus);
					removeRows.Add(r);
				}
				else
				{
					DgvTagItemDirectMessage dmItem = r.Tag as DgvTagItemDirectMessage;
					if (dmItem != null)
					{
						_Client.RemoveDirectMessage(dmItem.OdbDirectMessage);
						removeRows.Add(r);
					}
				}
			}

			// Rows are removed in a second pass, because removing them while enumerating
			// SelectedRows would change that collection mid-loop.
			foreach (DataGridViewRow r in removeRows)
			{
				dataGridView.Rows.Remove(r);
			}

		}

		/// <summary>
		///		このユーザをフォローする
		/// </summary>
		private void ToolStripMenuItemこのユーザーをフォローする_Click(object sender, EventArgs e)
		{
			// The user is the status author, or for a direct message the party other than the
			// logged-in user.
			OdbUser user;
			if (_NowContextMenuOdbStatus != null)
				user = _NowContextMenuOdbStatus.User;
			else if (_NowContextMenuOdbDirectMessage != null)
				user = (_NowContextMenuOdbDirectMessage.Sender.Id == _Client.UserId) ?
					_NowContextMenuOdbDirectMessage.Recipient :
					_NowContextMenuOdbDirectMessage.Sender;
			else
				user = null;

			if (user != null)
			{
				// Acts as a toggle: a user already in the Friends set is unfollowed, and any other
				// user is followed.
				if (_Client.Setting.Friends.Contains(user.Id))
					PostUnFollow(user);
				else
					PostFollow(user);
			}
		}

		/// <summary>
		///		このユーザーを取得対象に登録する
		/// </summary>
		private void ToolStripMenuItemこのユーザーを取得対象に登録する_Click(object sender, EventArgs e)
		{
			// Registers the author's screen name, or the other party's for a direct message, as a
			// target user.
			if (_NowContextMenuOdbStatus != null)
				AddTargetUser(GetScreenName(_NowContextMenuOdbStatus));
			else if (_NowContextMenuOdbDirectMessage != null)
				AddTargetUser((_NowContextMenuOdbDirectMessage.Sender.Id != _Client.UserId) ?
					_NowContextMenuOdbDirectMessage.Sender.ScreenName :
					_NowContextMenuOdbDirectMessage.Recipient.ScreenName);
		}




		/// <summary>
		///		このユーザーをブラックリストに登録する
		/// </summary>
		private void ToolStripMenuItemこのユーザーをブラックリストに登録する_Click(object sender, EventArgs e)
		{
			// Uses the same other-party rule as the target registration above, this time adding
			// the user to the blacklist.
			if (_NowContextMenuOdbStatus != null)
				AddBlackListUser(GetScreenName(_NowContextMenuOdbStatus));
			else if (_NowContextMenuOdbDirectMessage != null)
				AddBlackListUser((_NowContextMenuOdbDirectMessage.Sender.Id != _Client.UserId) ?
					_NowContextMenuOdbDirectMessage.Sender.ScreenName :
					_NowContextMenuOdbDirectMessage.Recipient.ScreenName);
		}


		/// <summary>
		/// Shows the user by id, not screen name, passing true as the second argument.
		/// </summary>
		private void ToolStripMenuItemこのユーザーのツイート一覧を表示する_Click(object sender, EventArgs e)
		{
			if (_NowContextMenuOdbStatus != null)
				ShowUser(_NowContextMenuOdbStatus.User.Id, true);
			else if (_NowContextMenuOdbDirectMessage != null)
				ShowUser((_NowContextMenuOdbDirectMessage.Sender.Id != _Client.UserId) ?
					_NowContextMenuOdbDirectMessage.Sender.Id :
					_NowContextMenuOdbDirectMessage.Recipient.Id, true);
		}

		/// <summary>
		/// Passes the whole OdbUser object to ShowFriendsForm, unlike the toolbar button, which
		/// passes all nulls.
		/// </summary>
		private void ToolStripMenuItemこのユーザーのフォローしてるされてる一覧を表示する_Click(object sender, EventArgs e)
		{
			if (_NowContextMenuOdbStatus != null)
				ShowFriendsForm(_NowContextMenuOdbStatus.User);
			else if (_NowContextMenuOdbDirectMessage != null)
				ShowFriendsForm((_NowContextMenuOdbDirectMessage.Sender.Id != _Client.UserId) ?
					_NowContextMenuOdbDirectMessage.Sender :
					_NowContextMenuOdbDirectMessage.Recipient);
		}


#endregion ------------------------------------------------------
	}
}
