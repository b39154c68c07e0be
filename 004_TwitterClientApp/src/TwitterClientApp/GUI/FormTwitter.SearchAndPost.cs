/*
 * Implements the keyword search, in-view search, local cache search, posting and account actions
 * of the tweet viewer form, all running against the shared _Client and the grid and tree views.
 * Keyword searches either reuse an open ViewProviderKeyword or create a temporary one, then fetch
 * through WebExceptionHandlingInvoke and update only if the user has not switched views meanwhile.
 * The local cache search scans statuses, direct messages and users on a pool thread behind a modal
 * wait dialog, then builds rows back on the UI thread. Post, retweet, favorite, follow and
 * unfollow confirm with the user, send through WebExceptionHandlingInvoke, log any escaping
 * exception, and most then redraw the current status by clearing _NowViewOdbStatus before calling
 * ShowStatus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using TwitterClientApp.Plugin;
using MISAZO.BouyomiChanApp;
using System.Xml.Serialization;
using MISAZO.Controls;
using MISAZO.Utility;
using TwitterClientApp.Model;
namespace TwitterClientApp.GUI
{
    /// <summary>
    /// ツイートビューア
    /// </summary>
    public sealed partial class FormTwitter : Form
    {
        #region メソッド(Searchなど)
        /// <summary>
        /// 指定したキーワードを検索します
        /// </summary>
        /// <param name="text">検索キーワード</param>
        /// <param name="lang">言語識別子</param>
        private void SearchKeyword(string text, string lang)
        {
            // A null or empty keyword does nothing at all, not even the final grid focus.
            if (!string.IsNullOrEmpty(text))
            {
                //同じビューがないか探す
                var vp = _ViewProviders.Find(
                    item =>
                    {
                        // Views are matched by exact, case-sensitive equality of SearchQuery with
                        // the typed text, so only keyword views can match and any other provider
                        // type is skipped.
                        var keywordView = item as ViewProviderKeyword;
                        if (keywordView != null && ((TargetKeyword)keywordView.Target).SearchQuery == text)
                            return true;
                        else
                            return false;
                    });
                if (vp == null)
                {
                    var node = new TreeNode();
                    // The query text fills all three text slots of the target, so its display name
                    // and search query are the same string.
                    var target = new TargetKeyword(true, TargetKeyword.Kind.Unify, text, text, text, lang, false, false, 3600, 0, -99);
                    target.Initialize(_Client);
                    var vpnew = new ViewProviderKeyword(this, node, target.Keyword, target);
                    vpnew.IsTemp = true;
                    // The view is temporary, so leaving it terminates it rather than keeping it
                    // around like the saved tree views.
                    vpnew.Leaved += (sndr, arg) =>
                    {
                        vpnew.Terminate();
                    };
                    EnterViewProvider(vpnew);

                    treeView.SelectedNode = null;
                    // Snapshot of the view counter taken before the download; comparing it after
                    // the fetch shows whether the user switched to another view while waiting.
                    var nowViewProviderNum = _NowViewProviderNum;
                    try
                    {
                        object getData = null;

                        // WebExceptionHandlingInvoke reports network errors itself. getData stays
                        // null when CheckGet fails or returns nothing, and then no update happens.
                        WebExceptionHandlingInvoke(this, "キーワード検索", null, null, null, () =>
                        {
                            // CheckGet runs inside the handler, so a network failure is reported
                            // there and leaves getData null.
                            getData = vpnew.CheckGet();
                        });

                        //ダウンロード完了を待たずにView切り替えが発生したらやめる
                        if (getData != null)
                        {
                            try
                            {
                                // If _NowViewProviderNum moved on during the download, the fetched
                                // data is dropped instead of being drawn into a view that is no
                                // longer shown.
                                if (nowViewProviderNum == _NowViewProviderNum)
                                {
                                    try
                                    {//ここからの例外はCheckGet由来でないやつ
                                        // The flag is an exclusive-or of the setting and the Shift
                                        // key: with DisableManualReloadAlert false and Shift held
                                        // it is true, with both true it is false, so Shift inverts
                                        // the configured behavior for this one reload.
                                        vpnew.CheckUpdate(getData, _Setting.Client.DisableManualReloadAlert != ((ModifierKeys & Keys.Shift) != 0));
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Add("ShowKeyword-C", ex.ToString(), LogType.Error);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures from creating, entering or fetching the new view land here and
                        // are logged without a message box.
                        Log.Add("ShowKeyword-A", ex.ToString(), LogType.Error);
                    }
                }
                else
                {
                    //既に表示中のビューならスルー
                    if (vp != _NowViewProvider)
                    {
                        // Assigning the node that is already selected would not count as a
                        // selection change, so the keyword topic node is selected first to make
                        // the following assignment switch views.
                        if (treeView.SelectedNode == vp.Node)
                            treeView.SelectedNode = _TopicNodes[TopicIds.Keyword];
                        treeView.SelectedNode = vp.Node;
                        vp.Node.EnsureVisible();
                    }
                    //言語識別子だけ一時的に書き換えて更新
                    var odvp = vp as ViewProviderKeyword;
                    // Only SearchLang is swapped; the stored query of the existing view stays as
                    // it was.
                    var tgkw = odvp.Target as TargetKeyword;
                    var langbuf = tgkw.SearchLang;
                    tgkw.SearchLang = lang;
                    // PerformClick runs the reload button's click handler synchronously, so that
                    // handler runs while the requested language is in place, and the saved
                    // language is put back right after.
                    toolStripButtonViewReload.PerformClick();
                    tgkw.SearchLang = langbuf;
                }
                // Focus returns to the grid in every non-empty case, whether a view was created or
                // reused.
                dataGridView.Select();
            }
        }
        /// <summary>
        /// ビュー中を検索します
        /// </summary>
        /// <param name="text">テキスト。NULLならLightしない</param>
        private void SearchView(string text)
        {
            // An empty or null argument clears _SearchViewText, which turns off highlighting on
            // every row below.
            if (string.IsNullOrEmpty(text))
            {
                _SearchViewText = null;
            }
            else
            {
                // The search text is trimmed and passed through StringUtility.Unify, and each cell
                // is unified the same way, so the match compares both sides in the same normalized
                // form.
                _SearchViewText = StringUtility.Unify(text.Trim());
            }
            int cnt = 0;
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                // Every row is expected to carry a DgvTagItem in its Tag; its Light flag is reset
                // first so rows from a previous search lose their highlight.
                var item = row.Tag as DgvTagItem;

                item.Light = false;
                if (_SearchViewText != null)
                {
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        var s = cell.Value as string;
                        if (!string.IsNullOrEmpty(s))
                        {
                            // The first cell of a row that contains the text marks the row and
                            // ends the cell loop, so a row counts once however many cells match.
                            if (StringUtility.Unify(s).Contains(_SearchViewText))
                            {
                                item.Light = true;
                                cnt++;
                                break;
                            }
                        }
                    }
                }
                // Style is reapplied to every row, matched or not, so cleared highlights are
                // redrawn too.
                SetCellStyle(row);//見た目更新
            }
            dataGridView.Select();
        }
        /// <summary>
        /// ローカルキャッシュを検索し、ビューを表示します
        /// </summary>
        /// <param name="text"></param>
        private void SearchLocalCache(string text)
        {
            // The wait box is shown modally at the end of this method; the scan itself runs on a
            // pool thread and closes the box by disposing it when done.
            using (var frm = new PleaseWaitBox("検索", "検索中です。ゆっくりしていってね！", PleaseWaitBoxMode.Cancel))
            {
                bool cancel = false;
                // Cancel only sets a flag; each scan loop checks it between items, so a cancel
                // stops the current loop and skips the ones after it.
                frm.CancelButtonClicked += (obj, arg) =>
                {
                    cancel = true;
                };
                ThreadPool.QueueUserWorkItem((obj) =>
                {
                    try
                    {
                        Thread.Sleep(250);
                        var unifiedText = StringUtility.Unify(text);
                        // Total of the stored counts, used as the denominator of a single progress
                        // bar spanning all three scans.
                        var cntall = _Client.DBInfo.StatusCount + _Client.DBInfo.DirectMessageCount + _Client.DBInfo.UserCount;
                        frm.Title = "キャッシュ書き出し中";
                        // Pending cached writes are flushed before the dictionaries are scanned.
                        _Client.TweetDB.FlushCache();
                        frm.Title = "ツイート検索中";
                        int cnt1 = 0;
                        List<long> idList1 = new List<long>();
                        // Statuses are matched on their text only, after the same Unify
                        // normalization as the search text.
                        var enum1 = _Client.StatusDic.GetEnumeratorShortLock();
                        while (enum1.MoveNext() && !cancel)
                        {
                            var item = enum1.Current;
                            if (StringUtility.Unify(item.Value.Text).Contains(unifiedText))
                            {
                                idList1.Add(item.Value.Id);
                            }
                            cnt1++;
                            // The dialog is updated once every 256 items; for example with cnt1 =
                            // 512 and cntall = 2048 the bar shows 512 * 100 / 2048 = 25 percent.
                            if ((cnt1 % 256) == 0)
                            {
                                frm.LabelText = cnt1 + "/" + _Client.DBInfo.StatusCount;
                                // Progress is computed over the combined total, so it keeps rising
                                // as the loop moves from statuses to messages to users.
                                frm.ProgressValue = cnt1 * 100 / cntall;
                            }
                        }

                        frm.Title = "ダイレクトメッセージ検索中";
                        int cnt2 = 0;
                        List<long> idList2 = new List<long>();
                        var enum2 = _Client.DirectMessageDic.GetEnumeratorShortLock();
                        while (enum2.MoveNext() && !cancel)
                        {
                            var item = enum2.Current;
                            if (StringUtility.Unify(item.Value.Text).Contains(unifiedText))
                            {
                                idList2.Add(item.Value.Id);
                            }
                            cnt2++;
                            if ((cnt2 % 256) == 0)
                            {
                                frm.LabelText = cnt2 + "/" + _Client.DBInfo.DirectMessageCount;
                                // The message count is added to the finished status count so the
                                // bar continues from where the status scan left it.
                                frm.ProgressValue = (cnt1 + cnt2) * 100 / cntall;
                            }
                        }

                        frm.Title = "ユーザー検索中";
                        int cnt3 = 0;
                        List<long> idList3 = new List<long>();
                        var enum3 = _Client.UserDic.GetEnumeratorShortLock();
                        while (enum3.MoveNext() && !cancel)
                        {
                            var item = enum3.Current;
                            // A user matches when any one of description, name, screen name or URL
                            // contains the search text.
                            if (StringUtility.Unify(item.Value.Description).Contains(unifiedText) ||
                                StringUtility.Unify(item.Value.Name).Contains(unifiedText) ||
                                StringUtility.Unify(item.Value.ScreenName).Contains(unifiedText) ||
                                StringUtility.Unify(item.Value.Url).Contains(unifiedText))
                            {
                                idList3.Add(item.Value.Id);
                            }
                            cnt3++;
                            if ((cnt3 % 256) == 0)
                            {
                                frm.LabelText = cnt3 + "/" + _Client.DBInfo.UserCount;
                                frm.ProgressValue = (cnt1 + cnt2 + cnt3) * 100 / cntall;
                            }
                        }
                        // Stored counts are replaced by the counts actually enumerated, but only
                        // after a full run; a cancelled scan leaves them untouched.
                        if (!cancel)
                        {
                            //カウント更新
                            _Client.DBInfo.StatusCount = cnt1;
                            _Client.DBInfo.DirectMessageCount = cnt2;
                            _Client.DBInfo.UserCount = cnt3;
                        }
                        // Row building and grid changes are marshalled to the UI thread; this runs
                        // even after a cancel, so whatever matched before the cancel is still
                        // shown.
                        Base.SmartBeginInvoke(this, () =>
                        {
                            try
                            {
                                //並び替え
                                idList1.Sort();
                                idList2.Sort();
                                idList3.Sort();
                                var newrows = new List<DataGridViewRow>();
                                newrows.AddRange(CreateStatusRows(idList1.ToArray()));
                                newrows.AddRange(CreateDirectMessageRows(idList2.ToArray()));
                                newrows.AddRange(CreateUserRows(idList3.ToArray()));

                                // With no matches the current view is left as it is and only a
                                // message is shown.
                                if (newrows.Count == 0)
                                {
                                    MessageBox.Show(this, "見つかりませんでした。");
                                }
                                else
                                {
                                    // Leaving every view provider and clearing the tree selection
                                    // makes the grid a standalone result list that is not tied to
                                    // any view.
                                    EnterViewProvider(null);
                                    treeView.SelectedNode = null;
                                    dataGridView.Select();
                                    ClearRows();
                                    AddRows(newrows);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Add("ローカルキャッシュ検索失敗-C", ex.ToString(), LogType.Error);
                            }
                        });
                    }
                    catch (IOException ex)
                    {
                        // An IOException is treated as a sign of a damaged tweet cache, so the log
                        // entry is prefixed with the cache-broken message.
                        Log.Add("ローカルキャッシュ検索失敗-A", TwitterClient._TweetCacheBrokenMessage + ex.ToString(), LogType.Error);
                    }
                    catch (Exception ex)
                    {
                        Log.Add("ローカルキャッシュ検索失敗-B", ex.ToString(), LogType.Error);
                    }
                    finally
                    {
                        // Disposing the wait box ends the modal ShowDialog below, on success,
                        // failure or cancel alike.
                        frm.Dispose();
                    }
                });
                // Blocks the UI thread's caller here until the worker disposes the box; the using
                // block then disposes it again.
                frm.ShowDialog(this);
            }
        }
        /// <summary>
        /// コンテキストメニューを表示します
        /// </summary>
        /// <param name="statusId"></param>
        private void OpenMenu(long statusId)
        {
            // An id not found in StatusDic opens no menu and changes nothing.
            OdbStatus os;
            if (_Client.StatusDic.TryGetValue(statusId, out os))
            {
                // The status under the menu is stored for the menu handlers, and the counter is
                // incremented on every opening.
                _NowWebStatus = os;
                _NowWebStatusNum++;
                //コンテキストメニュー
                contextMenuStripView.Show(MousePosition);
            }
        }

        /// <summary>
        /// コメント欄の内容を送信します。DMも投げ分けます。
        /// </summary>
        private void PostStatus()
        {
            // Nothing is sent while unauthorized, and the comment text is kept as it is.
            if (!_Client.Authorized) //未認証ならさよなら
                return;
            var text = this.textBoxComment.Text;
            //DMメッセージかどうか探査
            var mt = Regex.Match(text, @"^D\s+([A-Z0-9_]+)\s+(.*)", RegexOptions.IgnoreCase);
            if (mt.Success)
            {
                //送信したい内容
                var dmName = mt.Groups[1].Value;
                var dmText = mt.Groups[2].Value;
                //送信投稿内容解析
                PostData postInfo;
                // Only the message body is analysed, so the confirmation dialog and any URL
                // changes apply to it and not to the D prefix or name.
                postInfo = new PostData(this, dmText);
                //オプションON、または、短縮対象URLが含まれる場合は確認のダイアログを出す
                if (_Setting.ShowSendCheckForm || postInfo.Urls.Count > 0)
                {
                    using (var frm = new FormPostCheck(this, postInfo, dmName))
                    {
                        if (frm.ShowDialog() != DialogResult.OK)
                            postInfo = null;
                    }
                }
                //作成した文章確定
                if (postInfo != null)
                {
                    // The body comes back from PostData, so any edits made in the confirmation
                    // dialog are what gets sent.
                    dmText = postInfo.PostText;
                    try
                    {
                        //書き込む
                        if (WebExceptionHandlingInvoke(this, "DM送信", null, null, null, () =>
                        {
                            _Client.PostDirectMessage(dmText, dmName);
                        }))
                        {
                            // The comment box is cleared only when WebExceptionHandlingInvoke
                            // reports success; on failure the text stays for another try.
                            textBoxComment.Text = ""; //成功したらクリア
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Add("PostStatus-DM", ex.ToString(), LogType.Error);
                    }
                }
            }
            else
            {
                //書き込む際の引数
                bool post = false;
                // A reply id of 0 means a plain tweet; it stays 0 unless the reply branch below
                // confirms the reply.
                long resId = 0;
                //返信先に自身のスクリーン名が入っているか探査
                if (_NowCommentReplyId != 0 &&
                    !string.IsNullOrEmpty(_NowCommentScreenName) &&
                    text.Contains("@" + _NowCommentScreenName))
                {
                    //reply_to_status_idのデータの持ち主が自分だったら警告した後、処理を打ち切ったりする
                    var cancel = false;
                    {
                        OdbStatus os;
                        // The self-reply warning needs the target in StatusDic; an unknown target
                        // id skips the check and continues as a reply.
                        if (_Client.StatusDic.TryGetValue(_NowCommentReplyId, out os))
                        {
                            if (os.User.Id == _Client.UserId)
                            {
                                if (MessageBox.Show(this, "自分のツイートに対して返信しようとしています。\n" +
                                    "続行しますか？", "自分自身への返信", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                                    cancel = true;
                            }
                        }
                    }
                    if (!cancel)
                    {
                        //送信投稿内容解析
                        PostData postInfo;
                        postInfo = new PostData(this, text);
                        //オプションON、または、短縮対象URLが含まれる場合は確認のダイアログを出す
                        if (_Setting.ShowSendCheckForm || postInfo.Urls.Count > 0)
                        {
                            // This overload passes the reply id to the confirmation dialog, unlike
                            // the plain-tweet one below.
                            using (var frm = new FormPostCheck(this, postInfo, _NowCommentReplyId))
                            {
                                if (frm.ShowDialog() != DialogResult.OK)
                                    postInfo = null;
                            }
                        }
                        //作成した文章確定
                        if (postInfo != null)
                        {
                            post = true;
                            resId = _NowCommentReplyId;
                            // text is replaced with the confirmed text, so the send below uses
                            // what the dialog produced.
                            text = postInfo.PostText;
                        }
                    }
                }
                else
                {
                    //送信投稿内容解析
                    PostData postInfo;
                    postInfo = new PostData(this, text);
                    //オプションON、または、短縮対象URLが含まれる場合は確認のダイアログを出す
                    if (_Setting.ShowSendCheckForm || postInfo.Urls.Count > 0)
                    {
                        using (var frm = new FormPostCheck(this, postInfo))
                        {
                            if (frm.ShowDialog() != DialogResult.OK)
                                postInfo = null;
                        }
                    }
                    //作成した文章確定
                    if (postInfo != null)
                    {
                        post = true;
                        text = postInfo.PostText;
                    }
                }
                // post stays false when the user declined the self-reply warning or the
                // confirmation dialog, and then nothing is sent and the text is kept.
                if (post)
                {
                    try
                    {
                        //書き込む
                        if (WebExceptionHandlingInvoke(this, "ツイート送信", "ツイート送信に失敗しました(403)\n※直近の数件と投稿内容が同じだった可能性があります。", null, null, () =>
                        {
                            try
                            {
                                _Client.PostStatus(text, resId);
                            }
                            catch (WebException ex)
                            {
                                // A timeout does not show whether the post arrived, so it is sent
                                // once more; any other web error goes straight to the handler.
                                if (ex.Status == WebExceptionStatus.Timeout)
                                {//リトライ
                                    //ここでエラー出る場合は遠慮なく例外発生させる。
                                    try
                                    {
                                        _Client.PostStatus(text, resId);
                                    }
                                    catch (WebException e)
                                    {
                                        // A 403 on the retry is swallowed and counts as success,
                                        // so the box is cleared; under the duplicate rule this can
                                        // mean the first, timed-out post was accepted.
                                        var wr = e.Response as HttpWebResponse;
                                        //403エラーだったらOK
                                        if (wr == null || wr.StatusCode != HttpStatusCode.Forbidden)
                                        {
                                            // Any other failure of the retry, including one with
                                            // no HTTP response, is rethrown to the handler.
                                            throw;
                                        }
                                    }
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }))
                        {
                            textBoxComment.Text = ""; //成功したらクリア
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Add("PostStatus-Status", ex.ToString(), LogType.Error);
                    }
                }
            }
        }
        /// <summary>
        /// 指定したステータスを削除
        /// </summary>
        /// <param name="status"></param>
        private void PostRemoveStatus(OdbStatus status)
        {
            //削除しますか?
            if (_Client.Authorized &&
                _Client.CheckStatusIsMine(status) &&
                MessageBox.Show(this, "以下のツイートを削除します。\nよろしいですか？\n\n投稿者：" + status.User.Name + " [" + status.User.ScreenName + "]" + "\n内容：" + status.TextEx, "削除の確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                // All three conditions must hold before the request: authorized, the client
                // reports the status as the user's own, and the user confirms.
                bool removed = false;
                try
                {
                    // removed is true only when WebExceptionHandlingInvoke reports success; on
                    // failure its message notes the tweet may already be gone.
                    removed = WebExceptionHandlingInvoke(this, "ツイート削除送信", "ツイート削除の要求が失敗しました。\n既に削除済みかもしれません・・", null, null, () =>
                    {
                        _Client.PostRemoveStatus(status.Id);
                    });
                }
                catch (Exception ex)
                {
                    Log.Add("PostRemoveStatus", ex.ToString(), LogType.Error);
                }
                if (removed)
                {
                    //削除成功したら行を取り除く
                    DataGridViewRow row = null;
                    // The row to remove is found by comparing each status row's OdbStatus by
                    // reference with _NowContextMenuOdbStatus; only the first match is removed,
                    // and if none matches the grid is left alone.
                    foreach (DataGridViewRow item in dataGridView.Rows)
                    {
                        if (item.Tag as DgvTagItemStatus != null &&
                            (item.Tag as DgvTagItemStatus).OdbStatus == _NowContextMenuOdbStatus)
                        {
                            row = item;
                            break;
                        }
                    }

                    if (row != null)
                    {
                        dataGridView.Rows.Remove(row);
                    }
                }
            }
        }
        /// <summary>
        /// 指定したツイートをリツイートする。
        /// </summary>
        /// <param name="statusId"></param>
        private void PostRetweet(long statusId)
        {
            if (_Client.Authorized)
            {
                OdbStatus target;
                if (_Client.StatusDic.TryGetValue(statusId, out target))
                {
                    string name, screenName;
                    // A User id of 0 means the full user record is absent, so the name is looked
                    // up in UserShortDic by FromUserId; both name and screen name are then the
                    // screen name, or both null if the short record is missing too.
                    if (target.User.Id == 0)
                    {
                        OdbUserShort u;
                        if (_Client.UserShortDic.TryGetValue(target.FromUserId, out u))
                        {
                            name = u.ScreenName;
                            screenName = u.ScreenName;
                        }
                        else
                        {
                            name = null;
                            screenName = null;
                        }
                    }
                    else
                    {
                        name = target.User.Name;
                        screenName = target.User.ScreenName;
                    }

                    // Retweeting one's own tweet is refused before any confirmation is shown.
                    if (target.User.Id == _Client.UserId)
                    {
                        MessageBox.Show(this, "これはあなたです！", "リツイートできません", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    if (MessageBox.Show(this, "以下のツイートに対して、リツイートを投稿します。\nよろしいですか？\n\n投稿者：" + name + " [" + screenName + "]" + "\n内容：" + target.TextEx, "リツイートの確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        try
                        {
                            // Failure is reported by the handler, and its message suggests the
                            // tweet may already be retweeted; the result is not checked.
                            WebExceptionHandlingInvoke(this, "リツイート送信", "リツイートの要求が失敗しました。\n既にリツイート済みかもしれません・・", null, null, () =>
                            {
                                _Client.PostRetweet(target.Id);
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Add("PostRetweet", ex.ToString(), LogType.Error);
                        }
                        //ステータス再表示
                        var buf = _NowViewOdbStatus;
                        _NowViewOdbStatus = null;
                        ShowStatus(buf, true);
                    }
                }
            }

        }
        /// <summary>
        /// 指定したツイートをお気に入りに登録する。
        /// </summary>
        /// <param name="statusId"></param>
        private void PostFavorite(long statusId)
        {
            if (_Client.Authorized)
            {
                OdbStatus target;
                if (_Client.StatusDic.TryGetValue(statusId, out target))
                {
                    // An already favorited status is refused locally with a message, without any
                    // request.
                    if (target.Favorited)
                    {
                        MessageBox.Show(this, "お気に入りに登録済みです");
                        return;
                    }
                    string name, screenName;
                    // Same fallback as in PostRetweet: with no full user record the short record
                    // supplies the screen name for both fields.
                    if (target.User.Id == 0)
                    {
                        OdbUserShort u;
                        if (_Client.UserShortDic.TryGetValue(target.FromUserId, out u))
                        {
                            name = u.ScreenName;
                            screenName = u.ScreenName;
                        }
                        else
                        {
                            name = null;
                            screenName = null;
                        }
                    }
                    else
                    {
                        name = target.User.Name;
                        screenName = target.User.ScreenName;
                    }
                    if (MessageBox.Show(this, "以下のツイートをお気に入りに登録します。\nよろしいですか？\n\n投稿者：" + name + " [" + screenName + "]" + "\n内容：" + target.TextEx, "お気に入り登録の確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        try
                        {
                            // The outcome is not checked; the status panel is redrawn either way
                            // so the favorited state shown reflects what the client now holds.
                            WebExceptionHandlingInvoke(this, "お気に入り登録", "お気に入り登録の要求が失敗しました。\n既にお気に入り登録済みかもしれません・・", null, null, () =>
                            {
                                _Client.PostFavorite(target.Id);
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Add("PostFavorite", ex.ToString(), LogType.Error);
                        }
                        //ステータス再表示
                        var buf = _NowViewOdbStatus;
                        _NowViewOdbStatus = null;
                        ShowStatus(buf, true);
                    }
                }
            }
        }
        /// <summary>
        /// 指定したユーザーをフォローする。
        /// </summary>
        /// <param name="user"></param>
        private void PostFollow(OdbUser user)
        {
            if (_Client.Authorized)
            {
                // The user's own account is refused before the confirmation dialog.
                if (user.Id == _Client.UserId)
                {
                    MessageBox.Show(this, "これはあなたです！", "フォローできません・・", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (MessageBox.Show(this, user.Name + " [" + user.ScreenName + "] をフォローします。\nよろしいですか？", "フォローの確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    try
                    {
                        WebExceptionHandlingInvoke(this, "フォロー", "フォローの要求が失敗しました。\n既にフォロー済みかもしれません・・", null, null, () =>
                        {
                            // The id is sent as its decimal string form.
                            _Client.PostFollow(user.Id.ToString());
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Add("PostFollow", ex.ToString(), LogType.Error);
                    }
                    //ステータス再表示
                    var buf = _NowViewOdbStatus;
                    // Same redraw as after a retweet, done whether or not the follow request
                    // succeeded.
                    _NowViewOdbStatus = null;
                    ShowStatus(buf, true);
                }
            }
        }
        /// <summary>
        /// 指定したユーザーをフォロー解除する。
        /// </summary>
        /// <param name="user"></param>
        private void PostUnFollow(OdbUser user)
        {
            if (_Client.Authorized)
            {
                // Following and unfollowing share this self check and refuse the user's own
                // account the same way.
                if (user.Id == _Client.UserId)
                {
                    MessageBox.Show(this, "これはあなたです！", "フォロー解除できません・・", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (MessageBox.Show(this, user.Name + " [" + user.ScreenName + "] のフォローを解除します。\nよろしいですか？", "フォロー解除の確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    try
                    {
                        // The handler is given the same action name as for following, so only the
                        // failure message tells the two apart.
                        WebExceptionHandlingInvoke(this, "フォロー", "フォロー解除の要求が失敗しました。\n既にフォロー解除済みかもしれません・・", null, null, () =>
                        {
                            _Client.PostUnFollow(user.Id.ToString());
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Add("PostUnFollow", ex.ToString(), LogType.Error);
                    }
                    //ステータス再表示
                    var buf = _NowViewOdbStatus;
                    // Redraw after the request, whatever its outcome.
                    _NowViewOdbStatus = null;
                    ShowStatus(buf, true);
                }
            }
        }

        /// <summary>
        /// 返信先を取得する
        /// </summary>
        private void GetReplySrc()
        {
            // Nothing happens unless authorized and the status being viewed is a reply, meaning
            // InReplyToStatusId is nonzero.
            if (_Client.Authorized && _NowViewOdbStatus != null && _NowViewOdbStatus.InReplyToStatusId != 0)
            {
                try
                {
                    WebExceptionHandlingInvoke(this, "返信先の取得", null, null, null, () =>
                    {
                        // The fetched reply target is expected to end up in StatusDic, where it is
                        // read back below.
                        _Client.GetStatus(_NowViewOdbStatus.InReplyToStatusId, true, true);
                    });
                }
                catch (Exception ex)
                {
                    Log.Add("返信先取得時に例外発生", ex.ToString(), LogType.Error);
                }
                //再表示
                OdbStatus os;
                // Read from the cache even if the request failed, so a reply target that was
                // already cached is still shown; if it is absent the current status stays on
                // display.
                if (_Client.StatusDic.TryGetValue(_NowViewOdbStatus.InReplyToStatusId, out os))
                {
                    ShowStatus(os, true);
                }
            }
        }

        /// <summary>
        /// Full表示を発動する
        /// </summary>
        /// <param name="statusId"></param>
        private void GetFull(long statusId)
        {
            // The status fetched is the statusId argument, but the guard and the redraw both use
            // the status currently on view.
            if (_Client.Authorized && _NowViewOdbStatus != null)
            {
                try
                {
                    WebExceptionHandlingInvoke(this, "FULL取得", null, null, null, () =>
                    {
                        // The fetch goes through WebExceptionHandlingInvoke, which reports network
                        // errors itself; other exceptions are logged below.
                        _Client.GetStatusFull(statusId, true, true);
                    });
                }
                catch (Exception ex)
                {
                    Log.Add("FULL取得時に例外発生", ex.ToString(), LogType.Error);
                }

                //再表示
                var buf = _NowViewOdbStatus;
                // The status that was being viewed is redrawn, not necessarily the one whose full
                // data was fetched.
                _NowViewOdbStatus = null;
                ShowStatus(buf, true);
            }
        }
        /// <summary>
        /// OdbStatusのUserがない場合も考慮したややこしそうな処理、探してる場所が場所なので。。
        /// </summary>
        /// <param name="os">AnyName取りたいステ</param>
        /// <returns>the AnyName.</returns>
        private string GetScreenName(OdbStatus os)
        {
            // A User id of 0 means only a short user record may exist; it is looked up by
            // FromUserId and null is returned if it is missing.
            if (os.User.Id == 0)
            {
                OdbUserShort u;
                if (_Client.UserShortDic.TryGetValue(os.FromUserId, out u))
                {
                    return u.ScreenName;
                }
                else
                {
                    return null;
                }

            }
            else
            {
                // With a full user record its screen name is returned directly.
                return os.User.ScreenName;
            }
        }

        /// <summary>
        /// TweetDBのプリフェッチを開始する
        /// </summary>
        private void PrefetchTweetDB()
        {
            // Prefetching is only started here; the finish message is shown later through the
            // callback.
            SetMessageA("TweetDBプリフェッチ開始");
            DateTime dtStart = DateTime.Now;
            // The callback may run on another thread, so the status message is marshalled to the
            // form with SmartBeginInvoke, and any exception from it is ignored.
            _Client.TweetDB.Prefetch(() =>
            {
                try
                {
                    TimeSpan time = DateTime.Now - dtStart;
                    Base.SmartBeginInvoke(this, () =>
                    {
                        // Elapsed time is shown in seconds with two decimals, for example 1.234
                        // seconds becomes "1.23秒".
                        var str = time.TotalSeconds.ToString("0.00") + "秒";
                        SetMessageA("TweetDBプリフェッチ終了[" + str + "]");
                    });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// ImageDBのプリフェッチを開始する
        /// </summary>
        private void PrefetchImageDB()
        {
            // Same pattern as the TweetDB prefetch, applied to the image database.
            SetMessageA("ImageDBプリフェッチ開始");
            DateTime dtStart = DateTime.Now;
            // Start time is captured before the call so the reported time covers the whole
            // prefetch up to the callback.
            _Client.ImageDB.Prefetch(() =>
            {
                try
                {
                    TimeSpan time = DateTime.Now - dtStart;
                    Base.SmartBeginInvoke(this, () =>
                    {
                        var str = time.TotalSeconds.ToString("0.00") + "秒";
                        SetMessageA("ImageDBプリフェッチ終了[" + str + "]");
                    });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// \n180とかしてるとMessageBox.Showが例外の海に沈むので、めんどうだけど。。。
        /// </summary>
        /// <param name="text"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private string SplitString(string text, int length)
        {
            // Inserts a CRLF before any character that would make a line longer than length
            // characters; for example with length 3, "abcdefg" becomes "abc", "def" and "g" on
            // separate lines.
            StringBuilder sb = new StringBuilder();
            int j = 0;
            for (int i = 0, n = text.Length; i < n; i++)
            {
                char c = text[i];
                // An existing newline is kept and restarts the count, so text already broken into
                // short lines is left unchanged.
                if (c == '\n')
                {
                    j = 0;
                }
                else if (j >= length)
                {
                    // c starts the new line and is counted in it.
                    j = 1;
                    sb.Append("\r\n");
                }
                else
                {
                    j++;
                }
                // Each input character is appended exactly once, after any inserted break, so no
                // text is lost.
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// URL展開拡張のオブジェクトの状態を _Setting.UrlExpandExtensions にシリアライズします。
        /// </summary>
        private void ReflectUrlExpandExtensionsObjectToSetting()
        {
            // Each extension is handled on its own; one that fails is logged and the loop goes on
            // to the next.
            foreach (var ext in _UrlExpandExtensions)
            {
                try
                {
                    //シリアライズできなければnullが帰ってくることになってる
                    var str = ext.SerializeSetting();
                    if (str != null)
                    {
                        //先に_Setting.UrlExpandExtensionsにKeyValuePair<ext.Id, null>であらかじめ用意しておかないといけない
                        var tg = _Setting.UrlExpandExtensions.Find(item => item.Key == ext.Id);
                        // An extension whose Id has no prepared entry in
                        // _Setting.UrlExpandExtensions raises InvalidOperationException, which is
                        // caught and logged below with that Id.
                        if (tg == null)
                            throw new InvalidOperationException();
                        // The entry is changed in place, so the setting list itself needs no
                        // reassignment.
                        tg.Value = str;
                    }
                }
                catch (Exception ex)
                {
                    Log.Add("ReflectUrlExpandExtensionsObjectToSetting-" + ext.Id, ex.ToString(), LogType.Error);
                }
            }
        }
        #endregion
    }//class
}//namespace
