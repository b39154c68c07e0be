/*
 * Handles the main Twitter window's events: showing, closing, keys, mouse, focus, the compose box,
 * and selection in the tree and grid. On the first show after setup, the show handler runs a
 * one-time sequence. It opens the OAuth dialog when the stored access token check calls for it,
 * then retries the rate-limit and own-user fetches. It offers to import followed users, adds
 * sample targets to any empty category, and does a first silent fetch of the timer targets. Only
 * then does it turn on talk, popups, the timer and streaming. On later starts it only restores the
 * timer and streaming switches after a delay. Most handlers share form fields such as _Client,
 * _Setting, _PrvMouseOverNode and _PrvLocation, and _Initialized becomes true only at the end of
 * the show handler.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Runtime.Serialization.Json;
using MISAZO.Utility;

using uint32 = System.UInt32;
using int64 = System.Int64;

//- -+----1----+----2----+----3----+----4----+----5----+----6----+----7----+----8----+----9----+----0----+----1----+----2- -
namespace TwitterClientApp.GUI
{
    public sealed partial class FormTwitter : Form
    {
        //- -+----1----+----2----+----3----+----4----+----5----+----6----+----7----+----8----+----9----+----0----+----1----+----2- -
        private void FormTwitter_Shown(object sender, EventArgs e)
        {
            // 強制的に1回描画を処理させる
            InitHtml(null, null);
            // 最初から新着を表示する設定なら
            SetLatestForm();
            // 起動時にデータベースをプリフェッチさせる設定なら
            if (_Setting.Prefetch)
            {
                // The prefetch runs before the first-run branch, so it happens on every start
                // where the setting is on, first run or not.
                PrefetchTweetDB();
            }

            // The first-run branch clears _FirstTime right away, so this sequence runs once per
            // setting lifetime even if a later step fails or the user cancels a dialog.
            if (_FirstTime)
            {
                _FirstTime = false;
                // Sets the next advertisement time to 90 minutes after this first start.
                _NextAdsShowTime = DateTime.Now.AddMinutes(90.0);

                // 初回起動時のセットアップ
                if (MISAZO.Utility.Obfuscater.DecryptToString(_Setting.Client.AccessTokenKey, Model.TwitterClient._KeyString) == "")
                {
                    // The setup dialog is modal, so the code below waits until the user closes it;
                    // SetTitle then refreshes the window title from whatever the dialog set up.
                    using (FormSetupOAuth fso = new FormSetupOAuth(this))
                    {
                        fso.ShowDialog(this);
                        // Called inside the using block, after ShowDialog returns but before the
                        // dialog is disposed.
                        SetTitle();
                    }
                }

                // Everything else in first-run setup depends on an authorized client. If the user
                // closed the OAuth dialog without authorizing, it all is skipped, including
                // turning on the timer and streaming; only the tree selection and _Initialized
                // below still run.
                if (_Client != null && _Client.Twitter.OAuth.Authorized)
                {
                    // APIの残りを更新
                    for (int c = 0; c < 3; ++c)
                    {
                        // Up to three tries: an exception moves on to the next try and a success
                        // breaks out. After three failures the loop ends quietly and setup goes on
                        // with whatever rate-limit values the client already has.
                        try
                        {
                            // OAuth-side rate limit; the next loop does the same three-try pattern
                            // for the normal limit.
                            _Client.UpdateRateLimitOAuth();
                        }
                        catch
                        {
                            continue;
                        }
                        break;
                    }
                    // Same retry pattern as above, kept separate so a failure of one rate-limit
                    // call does not stop the other from being tried.
                    for (int c = 0; c < 3; ++c)
                    {
                        try
                        {
                            _Client.UpdateRateLimitNormal();
                        }
                        catch
                        {
                            continue;
                        }
                        break;
                    }

                    // ユーザー情報を取得
                    DlgVoidVoid proc = null;

                    // Filled through the closure below; it stays null as long as no attempt stores
                    // a user, and that is what the retry loop tests.
                    Model.OdbUser me = null;
                    // At most three attempts, stopping at the first one that leaves me non-null.
                    for (int c = 0; c < 3; ++c)
                    {
                        string message = "ユーザー情報取得";
                        if (proc == null)
                        {
                            // The delegate is built once and reused on later attempts; it writes
                            // into the captured local me through the out argument.
                            proc = delegate { _Client.TryGetAndAddUser(_Client.UserId, out me); };
                        }
                        // The message text is the caption passed with the call; the loop relies
                        // only on me, not on a return value, to decide whether to try again.
                        WebExceptionHandlingInvoke(this, message, null, null, null, proc);
                        if (me != null)
                            break;
                    }

                    if (me == null)
                    {
                        // A failed user fetch skips the follow-import step, but sample targets and
                        // the first fetch below still run.
                        MessageBox.Show(this, "ユーザー情報の取得に失敗しました・・");
                    }
                    else
                    {
                        // フォローしているユーザーを取得
                        GetFriendsAndFollowersResult gres = GetFriendsAndFollowers(this, false);

                        // ロードが成功しているか？
                        if (gres.GetFriendsOk)
                        {
                            // このユーザーはフォローしている
                            string message;
                            // simple chooses the lighter import mode, and the dialog title then
                            // gets the 簡易 suffix.
                            bool simple;
                            // FriendsCount picks the branch. 0 asks nothing. Above 10000 it only
                            // tells the user that no import is done. 101 to 10000 offers the
                            // simple import, and 1 to 100 the full one. For example, 150 follows
                            // gives simple = true and the first prompt text, while 80 gives the
                            // full prompt.
                            if (me.FriendsCount == 0)
                            {
                                message = null;
                                simple = false;
                            }
                            else if (me.FriendsCount > 10000)
                            {
                                message = null;
                                simple = false;
                                // This box has no owner window and no Yes/No choice, and message
                                // stays null, so the prompt below is skipped.
                                MessageBox.Show(string.Format("あなたは{0}人フォローしています。多すぎるので取得対象の自動取り込みは行いません。\n後で、取得対象にしたい相手を手動で登録してください。", me.FriendsCount));
                            }
                            else if (me.FriendsCount > 100)
                            {
                                message = string.Format("あなたは{0}人フォローしています。その一部を取得対象として登録しますか？\n※タイムラインの取得できる範囲内に発言が存在するユーザーだけ取り込みます。\n※取り込みには数分かかります。\n※APIの残数やサーバ側の混雑度によっては失敗する場合があります。", me.FriendsCount);
                                simple = true;
                            }
                            else
                            {
                                message = string.Format("あなたは{0}人フォローしています。取得対象として登録しますか？\n※取り込みには数分かかります。\n※APIの残数やサーバ側の混雑度によっては失敗する場合があります。", me.FriendsCount);
                                simple = false;
                            }
                            // message is null for 0 or more than 10000 follows, so no question is
                            // shown in those cases.
                            if (message != null)
                            {
                                if (MessageBox.Show(this, message, "初回起動時のセットアップ" + (simple ? "(簡易)" : ""), MessageBoxButtons.YesNo) == DialogResult.Yes)
                                {
                                    // Ids from the old setting's streaming follow filter are
                                    // collected and passed to the import dialog. When there is no
                                    // old setting or no filter list, the list is passed empty.
                                    List<long> importeds = new List<long>();
                                    if (_OldSetting != null && _OldSetting.StreamingFilterFollow != null)
                                    {
                                        foreach (Settings_Twitter.StreamingFollow f in _OldSetting.StreamingFilterFollow)
                                        {
                                            importeds.Add(f.Id);
                                        }
                                    }
                                    using (FormSetupImportFollow fsi = new FormSetupImportFollow(this, importeds, simple))
                                    {
                                        // Shown with no owner argument, unlike the other dialogs
                                        // in this method.
                                        fsi.ShowDialog();
                                    }
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show(this, "フォローしているユーザーの一覧取得に失敗しました・・");
                        }
                    }

                    // いくつか取得対象を作る
                    List<TreeNode> news = new List<TreeNode>();
                    // These four fixed nodes always join the first fetch, whatever the categories
                    // below contain.
                    FixedIds[] ids = {
                                         FixedIds.HomeTL,
                                         FixedIds.AllAboutMe,
                                         FixedIds.DMRecv,
                                         FixedIds.DMSend,
                                     };
                    foreach (FixedIds id in ids)
                    {
                        news.Add(_FixedNodes[id]);
                    }

                    // Stays null if every category already had at least one entry, so the final
                    // message then has no sample section.
                    string added = null;
                    StringBuilder stb = new StringBuilder();
                    // リストが１つもなければ
                    if (_TopicNodes[TopicIds.List].Nodes.Count == 0)
                    {
                        // 生成
                        Model.TargetList target = new Model.TargetList(
                                false,
                                "@twj/verified",
                                false,
                                3600,
                                Model.TargetList.DefaultOpenPointValue, Model.TargetList.DefaultTalkPointValue
                            );
                        // Each sample follows the same steps. It builds the target and a new tree
                        // node, wraps them in a view provider with an alias marked [例], and
                        // initializes the target with the client. It then refreshes the node text,
                        // adds the node under its category, expands the category and puts the node
                        // on the first-fetch list.
                        TreeNode tn = new TreeNode();
                        ViewProvider vp = new ViewProviderList(this, tn,
                                                               "[例]@twj/verified", target);
                        // Initialized after the provider is built around it; the user, keyword and
                        // geo samples below use the same order.
                        target.Initialize(_Client);

                        vp.UpdateNode();
                        _TopicNodes[TopicIds.List].Nodes.Add(tn);
                        _TopicNodes[TopicIds.List].Expand();

                        news.Add(tn);

                        // Each line is tab-separated and ends with CRLF, so the finished summary
                        // lists one sample per row.
                        stb.Append(string.Format("・リストの例　　　\t@twj/verified\t※日本の認証済みアカウントのリスト\r\n"));
                    }
                    // ユーザーが１つもなければ
                    if (_TopicNodes[TopicIds.User].Nodes.Count == 0)
                    {
                        // 生成
                        Model.TargetUser target = new Model.TargetUser(
                                false,
                                49567785L, // @GachapinBlog
                                false,
                                false,
                                3600,
                                Model.TargetUser.DefaultOpenPointValue, Model.TargetUser.DefaultTalkPointValue,
                                Model.TargetUser.DefaultOpenPointUnknownValue, Model.TargetUser.DefaultTalkPointUnknownValue,
                                Model.TargetUser.DefaultOpenPointReplyValue, Model.TargetUser.DefaultTalkPointReplyValue
                            );
                        // The user sample is the only one that also gets child nodes, added below.
                        TreeNode tn = new TreeNode();
                        ViewProvider vp = new ViewProviderUser(this, tn,
                                                               "[例]GachapinBlog", target);
                        target.Initialize(_Client);

                        vp.UpdateNode();
                        _TopicNodes[TopicIds.User].Nodes.Add(tn);
                        _TopicNodes[TopicIds.User].Expand();

                        // The two child nodes get reply and about-me providers that share the
                        // parent's TargetUser instance. They are not added to news, so only the
                        // parent is fetched on first run.
                        TreeNode tn2 = new TreeNode();
                        tn.Nodes.Add(tn2);
                        ViewProviderUserReply vpur = new ViewProviderUserReply(this, tn2,
                                "ユーザ宛", target);
                        vpur.UpdateNode();

                        TreeNode tn3 = new TreeNode();
                        tn.Nodes.Add(tn3);
                        ViewProviderUserAboutMe vpuam = new ViewProviderUserAboutMe(this, tn3,
                                "自分関連", target);
                        vpuam.UpdateNode();

                        news.Add(tn);

                        stb.Append(string.Format("・ユーザーの例　　\tGachapinBlog \t※ガチャピン\r\n"));
                    }
                    // キーワードが１つもなければ
                    if (_TopicNodes[TopicIds.Keyword].Nodes.Count == 0)
                    {
                        // 生成
                        Model.TargetKeyword target = new Model.TargetKeyword(
                                false,
                                Model.TargetKeyword.Kind.Unify,
                                "ohayo", "ohayo", "ohayo",
                                "ALL",
                                false,
                                false,
                                3600,
                                Model.TargetKeyword.DefaultOpenPointValue, Model.TargetKeyword.DefaultTalkPointValue
                            );
                        // Keyword sample, built the same way as the list and user samples.
                        TreeNode tn = new TreeNode();
                        ViewProvider vp = new ViewProviderKeyword(this, tn,
                                                                  "[例]#ohayo", target);
                        target.Initialize(_Client);

                        vp.UpdateNode();
                        _TopicNodes[TopicIds.Keyword].Nodes.Add(tn);
                        _TopicNodes[TopicIds.Keyword].Expand();

                        news.Add(tn);

                        stb.Append(string.Format("・キーワードの例　\t#ohayo　　　 \t※朝の挨拶おはよー\r\n"));
                    }
                    // 位置が１つもなければ
                    if (_TopicNodes[TopicIds.Geo].Nodes.Count == 0)
                    {
                        // 生成
                        Model.TargetGeo target = new Model.TargetGeo(
                                false,
                                new RectangleF(139.7478f, 35.66008f, 0.0365f, 0.04491f),
                                false,
                                Model.TargetGeo.DefaultOpenPointValue, Model.TargetGeo.DefaultTalkPointValue
                            );
                        // Geo sample; unlike the other samples, its target constructor takes no
                        // interval argument.
                        TreeNode tn = new TreeNode();
                        ViewProvider vp = new ViewProviderGeo(this, tn,
                                                              "[例]東京駅周辺", target);
                        target.Initialize(_Client);

                        vp.UpdateNode();
                        _TopicNodes[TopicIds.Geo].Nodes.Add(tn);
                        _TopicNodes[TopicIds.Geo].Expand();

                        news.Add(tn);

                        stb.Append(string.Format("・位置の例　　　　\t東京駅周辺　 \t※東京駅の周辺(5km x 5km)\r\n"));
                    }
                    // Non-empty only when at least one sample was added above.
                    if (stb.Length > 0)
                    {
                        added = "取得対象のサンプルとして以下を登録しました。\r\n\r\n"
                                + stb.ToString()
                                + "\r\n※サンプルを試したい時はタイマー取得やストリーミング取得の設定を有効にしてください。"
                                + "\r\n※サンプルが不要になりましたら削除してください。";
                    }

                    // タイマーを有効にせずに、初回のチェックを行う
                    List<Cls4<ViewProviderTarget, bool, int, int>> savedStates = new List<Cls4<ViewProviderTarget, bool, int, int>>();
                    // Walks the fixed nodes and any new samples. A node whose Tag is not a
                    // TvTagItem makes ti null and throws on the next line; that is caught below,
                    // logged, and the loop goes on to the next node.
                    foreach (TreeNode tn2 in news)
                    {
                        try
                        {
                            TvTagItem ti = tn2.Tag as TvTagItem;
                            ViewProviderTarget vp = ti.ViewProvider as ViewProviderTarget;
                            // Only targets with timer checking are fetched and have their state
                            // saved; the rest are left as they are.
                            if (vp != null && vp.Target.IsTimerCheck)
                            {
                                DlgVoidVoid proc2 = null;

                                // Holds the provider, its TimerCheck flag, OpenPoint and
                                // TalkPoint, in that order as Item1 to Item4, for the restore loop
                                // below.
                                savedStates.Add(new Cls4<ViewProviderTarget, bool, int, int>(vp, vp.Target.TimerCheck, vp.Target.OpenPoint, vp.Target.TalkPoint));

                                // With both points at -1000 the first fetch loads existing items
                                // without opening them or reading them aloud. The real values are
                                // saved in savedStates just above and put back after the loop.
                                vp.Target.OpenPoint = -1000;
                                vp.Target.TalkPoint = -1000;
                                // Set for the first fetch only; the restore loop sets it back to
                                // false.
                                vp.Target.AdvancedMode = true;
                                object rslt = null;
                                // Three attempts (c = 0, 1, 2), stopping once CheckGet gives a
                                // non-null result.
                                for (int c = 0; c <= 2; ++c)
                                {
                                    string title = vp.Alias;
                                    if (proc2 == null)
                                    {
                                        // Built once and reused; it writes the fetch result into
                                        // the captured rslt.
                                        proc2 = delegate { rslt = vp.CheckGet(); };
                                    }
                                    WebExceptionHandlingInvoke(this, title, null, null, null, proc2);
                                    if (rslt != null)
                                        break;
                                }
                                // After three empty results, only a log entry is written and the
                                // target is left without data.
                                if (rslt == null)
                                {
                                    MISAZO.Utility.Log.Add("初回起動時のデータ取得失敗-B", vp.Alias, MISAZO.Utility.LogType.Error);
                                }
                                else
                                {
                                    // Applies the fetched result to the target; its second
                                    // argument is true only on this first-run path in this file.
                                    vp.CheckUpdate(rslt, true);
                                }
                                // Set whether or not the fetch worked, so the timer counts its
                                // next check from now.
                                vp.Target.TimerCheckPrev = DateTime.Now;
                            }
                        }
                        catch (Exception err)
                        {
                            MISAZO.Utility.Log.Add("初回起動時のデータ取得失敗-A", err.ToString(), MISAZO.Utility.LogType.Error);
                        }
                    }
                    // Runs only after every first-run fetch has finished, so no target is left
                    // with the -1000 points or AdvancedMode on. A target whose fetch threw is
                    // still restored here, because it was added to savedStates before the fetch.
                    foreach (Cls4<ViewProviderTarget, bool, int, int> cls4 in savedStates)
                    {
                        cls4.Item1.Target.OpenPoint = cls4.Item3;
                        cls4.Item1.Target.TalkPoint = cls4.Item4;
                        cls4.Item1.Target.AdvancedMode = false;
                        if (cls4.Item1.Target.IsTimerCheck)
                        {
                            // DM send, DM receive, home timeline and Me targets get timer checking
                            // forced on. Any other target gets back the TimerCheck value it had
                            // before the first fetch.
                            if (cls4.Item1.Target is Model.TargetDMSend ||
                                cls4.Item1.Target is Model.TargetDMRecv ||
                                cls4.Item1.Target is Model.TargetHomeTL ||
                                cls4.Item1.Target is Model.TargetMe)
                            {
                                cls4.Item1.Target.TimerCheck = true;
                            }
                            else
                            {
                                cls4.Item1.Target.TimerCheck = cls4.Item2;
                            }
                        }
                        // Applies the restored settings to the target, then refreshes the node's
                        // display.
                        cls4.Item1.Target.SettingChange();
                        cls4.Item1.UpdateNode();
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("初回起動時の取り込み作業が完了しました。");
                    sb.AppendLine();
                    // If added is null, AppendLine adds only a line break, so the box shows just
                    // the completion line.
                    sb.AppendLine(added);
                    MessageBox.Show(sb.ToString(), "完了", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // 投稿があったらフォームを表示する
                    _Setting.LatestPopup = true;
                    // LatestPopup is set just before, so this call now sees popups turned on.
                    SetLatestForm();

                    // 会話があったら形態素解析と発声する
                    _Client.Setting.TalkEnable = true;
                    // Talk is turned on in the client setting and on the toolbar button, so both
                    // stay in step.
                    toolStripButtonGrayTalkTask.Gray = false;

                    // 自動でリロードする
                    toolStripButtonGrayAutoReload.Enabled = true;
                    // Unpausing the update timer starts timed fetching; the first fetch above ran
                    // while the timer was still paused.
                    _Client.UpdateTimer.Pause = false;

                    // ストリーミングに行く
                    if (_Client.Streaming == null)
                    {
                        // Streaming is started only if no stream object exists yet.
                        BeginStreaming();
                    }
                }
            }
            else
            {
                // フォローしているユーザーを取得
                GetFriendsAndFollowersResult gres = GetFriendsAndFollowers(this, _Setting.CheckFriendsAndFollows);

                // Read now and captured by the delayed delegate, so it uses the settings as they
                // were when the window was shown.
                bool timer = _Setting.Timer;
                bool stream = _Setting.Streaming;
                // 起動して数秒は負荷がかかると思われるので通常の起動の場合は待機する
                MISAZO.Utility.Base.DelayInvoke(3000, this, delegate
                {
                    // Both toolbar buttons are enabled here; Gray shows whether each feature is
                    // off, so it is the inverse of the saved setting.
                    toolStripButtonGrayAutoReload.Enabled = true;
                    toolStripButtonGrayStreaming.Enabled = true;
                    toolStripButtonGrayAutoReload.Gray = !timer;
                    toolStripButtonGrayStreaming.Gray = !stream;
                    // The timer stays paused when timed fetching is off, so the client does not
                    // fetch on a schedule.
                    _Client.UpdateTimer.Pause = !timer;
                    if (stream)
                    {
                        BeginStreaming();
                    }
                });
            }

            // スタート時は新着を選択しておく
            treeView.SelectedNode = _FixedNodes[FixedIds.AllNotRead];

            // 初期化完了
            _Initialized = true;
        }
        /// <summary>フォーム終了？</summary>
        private void FormTwitter_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user is turned into hiding. Other close reasons let the form
            // close, and then FormClosed runs Terminate.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // フォームを非表示にして終了処理をキャンセルする
                Visible = false;
                e.Cancel = true;
            }
        }
        /// <summary>フォーム終了後</summary>
        private void FormTwitter_FormClosed(object sender, FormClosedEventArgs e)
        {
            // _Closing is set before Terminate, so any code that checks it during shutdown already
            // sees the form as closing.
            _Closing = true;
            Terminate();
        }
        /// <summary>キー入力</summary>
        private void FormTwitter_KeyDown(object sender, KeyEventArgs e)
        {
            // Function keys act without modifiers. Letter and arrow keys act only with Ctrl held,
            // and without Ctrl they fall through to break. F5 and Ctrl+R both reload, and F6 and
            // Ctrl+E both open.
            switch (e.KeyCode)
            {
                case Keys.F11:
                    toolStripDropDownButtonMenu.ShowDropDown();
                    break;
                case Keys.F10:
                    toolStripButtonSetting.PerformClick();
                    break;
                case Keys.R:
                    if (!e.Control)
                        break;
                    toolStripButtonViewReload.PerformClick();
                    break;
                case Keys.E:
                    if (!e.Control)
                        break;
                    toolStripButtonViewOpen.PerformClick();
                    break;
                case Keys.Left:
                    if (!e.Control)
                        break;
                    toolStripButtonViewPrev.PerformClick();
                    break;
                case Keys.Right:
                    if (!e.Control)
                        break;
                    toolStripButtonViewNext.PerformClick();
                    break;
                case Keys.W:
                    if (!e.Control)
                        break;
                    textBoxComment.Focus();
                    break;
                case Keys.F:
                    if (!e.Control)
                        break;
                    toolStripComboBoxSearch.Focus();
                    break;
                case Keys.F5:
                    toolStripButtonViewReload.PerformClick();
                    break;
                case Keys.F6:
                    toolStripButtonViewOpen.PerformClick();
                    break;
                case Keys.F1:
                    // F1 redraws the HTML view right away and also flags the browser to reload at
                    // the next chance.
                    InitHtml(null, null);
                    _BrowserNeedReloadNext = true;
                    break;
                case Keys.F12:
                    PopupLatestForm();
                    break;
                case Keys.T:
                    if (!e.Control)
                        break;
                    treeView.Focus();
                    break;
                case Keys.B:
                    if (!e.Control)
                        break;
                    // Focuses the HTML document first and then selects the browser control, the
                    // same pair of calls control_MouseLeave uses.
                    webBrowser.Document.focus();
                    webBrowser.Browser.Select();
                    break;
                case Keys.G:
                    if (!e.Control)
                        break;
                    dataGridView.Focus();
                    break;
                case Keys.IMEConvert:
                    // The IME convert and non-convert keys act only while the tree, grid or
                    // browser has focus, so in a text box they still reach the input method.
                    if (treeView.Focused || dataGridView.Focused || webBrowser.Focused)
                    {
                        toolStripButtonViewReload.PerformClick();
                    }
                    break;
                case Keys.IMENonconvert:
                    if (treeView.Focused || dataGridView.Focused || webBrowser.Focused)
                    {
                        toolStripButtonViewOpen.PerformClick();
                    }
                    break;
                // F7, F8 and any other key do nothing here.
                case Keys.F7:
                case Keys.F8:
                default:
                    break;
            }
        }
        /// <summary>ホイール回転</summary>
        private void FormTwitter_MouseWheel(object sender, MouseEventArgs e)
        {
            // マウスホイールで場所移動のキーワードが変わる、ただし、フォーカスがあるとイベントが取れないので・・・
            if (toolStrip.RectangleToScreen(toolStripSplitButtonSearch.Bounds).Contains(PointToScreen(e.Location)))
            {
                // Stays null when the wheel did not move or when no neighbour of the current item
                // exists, and then nothing is clicked.
                ToolStripItem item = null;
                if (e.Delta != 0)
                {
                    // The split button's Tag holds the item now in use. Wheel up finds it and
                    // walks back to the nearest item that is not a separator; wheel down walks
                    // forward. For example, with items [A, separator, B] and Tag = B, wheel up
                    // checks index 1, skips the separator, and picks A.
                    if (e.Delta > 0)
                    {
                        // 上
                        for (int i = 1; i < toolStripSplitButtonSearch.DropDownItems.Count; ++i)
                        {
                            // Starts at index 1 because the first item has nothing above it; when
                            // the current item is first, wheel up does nothing.
                            ToolStripItem dropDownItem = toolStripSplitButtonSearch.DropDownItems[i];
                            if (dropDownItem == toolStripSplitButtonSearch.Tag)
                            {
                                for (int j = i - 1; j >= 0; --j)
                                {
                                    ToolStripItem neighbour = toolStripSplitButtonSearch.DropDownItems[j];
                                    if (!(neighbour is ToolStripSeparator))
                                    {
                                        item = neighbour;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // 下
                        for (int i = 0; i < toolStripSplitButtonSearch.DropDownItems.Count - 1; ++i)
                        {
                            // Stops before the last index because the last item has nothing below
                            // it.
                            ToolStripItem dropDownItem = toolStripSplitButtonSearch.DropDownItems[i];
                            if (dropDownItem == toolStripSplitButtonSearch.Tag)
                            {
                                for (int j = i + 1; j < toolStripSplitButtonSearch.DropDownItems.Count; ++j)
                                {
                                    ToolStripItem neighbour = toolStripSplitButtonSearch.DropDownItems[j];
                                    if (!(neighbour is ToolStripSeparator))
                                    {
                                        item = neighbour;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // The clear-history item is never picked by the wheel, so scrolling can't erase
                // the search history. Focus goes back to the tool strip after the click.
                if (item != null && item != ToolStripMenuItem検索履歴を全て消去)
                {
                    item.PerformClick();
                    toolStrip.Focus();
                }
            }
        }

        /// <summary>アクティブでないときはキャッシュの整理をする</summary>
        private void FormTwitter_Deactivate(object sender, EventArgs e)
        {
            if (_Client != null)
            {
                // Each time the window stops being active, the tweet, image and short-URL stores
                // flush their caches, provided a client exists.
                _Client.TweetDB.FlushCache();
                _Client.ImageDB.FlushCache();
                _Client.ShortUrlDB.FlushCache();
            }
        }

        /// <summary>位置が変わった</summary>
        private void FormTwitter_LocationChanged(object sender, EventArgs e)
        {
            // The first LocationChanged event is only recorded, not acted on. Later moves shift
            // the loading-circle form by the same offset, so it keeps its place over the window.
            if (_PrvLocationChanged)
            {
                // Offset from the last recorded position; for example, moving from (100,100) to
                // (130,90) gives (30,-10).
                Point subPt = Point.Subtract(this.Location, new Size(_PrvLocation));
                if (_LoadingCircleForm.Visible)
                {
                    _LoadingCircleForm.Location = Point.Add(_LoadingCircleForm.Location, new Size(subPt));
                }
            }
            else
            {
                // 起動時に発生するイベントは無視する
                _PrvLocationChanged = true;
            }
            // Recorded on every event, including the skipped first one, so the first real move has
            // a base to compare with.
            _PrvLocation = this.Location;
        }

        /// <summary>投げ込みコントロールはこのイベントハンドラを共有する。マウスが領域に入った時浮き</summary>
        private void control_MouseEnter(object sender, EventArgs e)
        {
            // 吹き出し誤爆と、終了確認ボタン対策
            if (!textBoxComment.Focused)
            {
                // 検索窓適用ボタン対策
                if (toolStripComboBoxSearch.Focused)
                {
                    // While the search box has focus, moving the mouse does not take focus away
                    // from it.
                    return;
                }

                Control ctrl = sender as Control;
                // Focus follows the mouse among the controls that share this handler, but only
                // when the entered control is not already active.
                if (ctrl != null && this.ActiveControl != ctrl)
                {
                    // 一個もアクティブがないと落ちるので・・・
                    if (treeView.SelectedNode == null)
                    {
                        // With no tree node selected, the AfterSelect handler is detached while
                        // focus moves, and the selection is set back to null. If focusing selects
                        // a node, treeView_AfterSelect does not run and the tree stays unselected.
                        treeView.AfterSelect -= treeView_AfterSelect;
                        this.ActiveControl = ctrl;
                        treeView.SelectedNode = null;
                        treeView.AfterSelect += treeView_AfterSelect;
                    }
                    else
                    {
                        this.ActiveControl = ctrl;
                    }
                }
            }
        }
        /// <summary>投げ込みコントロールはこのイベントハンドラを共有する。マウスが領域から抜けた時。</summary>
        private void control_MouseLeave(object sender, EventArgs e)
        {
            // 吹き出し誤爆対策
            if (!textBoxComment.Focused)
            {
                // 検索窓適用ボタン対策
                if (toolStripComboBoxSearch.Focused)
                {
                    return;
                }

                // Focus moves to the browser only while this form is the active one, so leaving a
                // control does not pull focus from another window.
                if (Form.ActiveForm == this)
                {
                    try
                    {
                        // Any exception from focusing the browser is ignored; see the catch
                        // comment.
                        webBrowser.Document.focus();
                        webBrowser.Browser.Select();
                    }
                    catch (Exception)
                    {
                        // 抜けた瞬間にフォーカスがあればいいので失敗しても無視でよし
                    }
                }
            }
        }
        /// <summary>書き込みボタンクリック</summary>
        private void buttonWrite_Click(object sender, EventArgs e)
        {
            // The same path is used when Shift+Enter or Ctrl+Enter clicks this button from the
            // compose box.
            PostStatus();
        }

        /// <summary>書き込みコントロール上でのキー入力</summary>
        private void textBoxComment_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.A:
                    {
                        // Ctrl+A selects the whole compose text; any other key is left to the text
                        // box.
                        if (e.Control)
                        {
                            textBoxComment.SelectAll();
                        }
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>書き込みコントロール上でのキー入力</summary>
        private void textBoxComment_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r' || e.KeyChar == '\n')
            {
                // Only Shift alone or Ctrl alone posts; with both held, or with no modifier, Enter
                // is left to the text box.
                if (ModifierKeys == Keys.Shift || ModifierKeys == Keys.Control)
                {
                    // Marking the key handled stops the text box from inserting the line break
                    // before the post runs.
                    e.Handled = true;
                    buttonWrite.PerformClick();
                }
            }
        }
        /// <summary>書き込みコントロールでの入力状態が変わった時</summary>
        private void textBoxComment_TextChanged(object sender, EventArgs e)
        {
            string text = textBoxComment.Text;
            // Counts down from 140; 150 characters give -10.
            int count = 140 - text.Length;
            string countStr = count.ToString();
            string kind;
            bool enable;
            Color color;
            // 投稿と返信の区別をつける
            if (text.Length > 0 && text[0] == '@')
            {
                kind = "返事";
            }
            else if (text.Length > 2 && (text[0] == 'D' || text[0] == 'd') && text[1] == ' ')
            {
                kind = "ＤＭ";
            }
            else
            {
                kind = "投稿";
            }
            // Over the limit the background turns pink. Posting stays possible only when the text
            // has an http or https link, and then the button reads 短縮. For example, 150 characters
            // with no link disable the button.
            if (count < 0)
            {
                color = Color.DeepPink;
                if (text.Contains("http://") || text.Contains("https://"))
                {
                    enable = true;
                    kind = "短縮";
                }
                else
                {
                    enable = false;
                }
            }
            else
            {
                color = Color.LightSteelBlue;
                enable = true;
            }
            // 以下は変化があったときのみ適用
            if (labelLength.Text != countStr)
                labelLength.Text = countStr;
            if (buttonWrite.Text != kind)
                buttonWrite.Text = kind;
            if (buttonWrite.Enabled != enable)
                buttonWrite.Enabled = enable;
            if (tableLayoutPanelLow.BackColor != color)
                tableLayoutPanelLow.BackColor = color;
        }

        /// <summary>TreeNode変更イベント</summary>
        private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Acts only when the node in the event is still the tree's current selection.
            if (e.Node != null && treeView.SelectedNode == e.Node)
            {
                TvTagItem ti = e.Node.Tag as TvTagItem;
                if (ti != null)
                {
                    // The chosen view is entered first; the unread check below only runs when it
                    // succeeds without throwing.
                    EnterViewProvider(ti.ViewProvider);

                    // もし未チェックのものがあったらチェックする
                    try
                    {
                        ViewProviderTargetStatuses vpts = ti.ViewProvider as ViewProviderTargetStatuses;
                        if (vpts != null)
                        {
                            // Only views with fewer than 10 unread ids are checked. Ids whose
                            // status is marked opened are opened again, and ids with no entry in
                            // StatusDic are dropped from the unread list.
                            if (vpts.NotReadIds.Count < 10)
                            {
                                List<Model.OdbStatus> chks = new List<Model.OdbStatus>();
                                List<int64> retireds = new List<int64>();
                                foreach (int64 id in vpts.NotReadIds)
                                {
                                    Model.OdbStatus os;
                                    if (_Client.StatusDic.TryGetValue(id, out os))
                                    {
                                        // Opened == true catches statuses already marked opened
                                        // while still counted as unread. Each gets Opened reset to
                                        // false before OpenStatus is called again.
                                        if (os.Opened == true)
                                        {
                                            chks.Add(os);
                                        }
                                    }
                                    else
                                    {
                                        retireds.Add(id);
                                    }
                                }
                                if (chks.Count > 0)
                                {
                                    foreach (Model.OdbStatus os in chks)
                                    {
                                        // 気持ち的に一件ずつフェッチさせたい
                                        os.Opened = false;
                                        _Client.OpenStatus(os);
                                    }
                                }
                                // Missing ids are collected first and removed after the loop, so
                                // the unread collection is not changed while being enumerated. The
                                // node is refreshed only when something was removed.
                                if (retireds.Count > 0)
                                {
                                    // 見ることも出来ない
                                    foreach (int64 id in retireds)
                                    {
                                        vpts.NotReadIds.Remove(id);
                                    }
                                    vpts.UpdateNode();
                                }
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        // Any error in the unread check is logged; the view has already been
                        // entered.
                        MISAZO.Utility.Log.Add("未読対処", err.ToString(), MISAZO.Utility.LogType.Error);
                    }
                }
            }
        }
        /// <summary>マウスが移動した時</summary>
        private void treeView_MouseMove(object sender, MouseEventArgs e)
        {
            // The user tooltip is only refreshed when the node under the pointer changes.
            // _PrvMouseOverNode holds the last node, so moving within one node does nothing new.
            TreeNode node = treeView.GetNodeAt(e.Location);
            if (node == null)
            {
                if (_PrvMouseOverNode != null)
                {
                    HideUserInfoToolTip();
                    _PrvMouseOverNode = null;
                }
            }
            else
            {
                // 詳細情報は右に出るが、TreeNodeの左側にも出るのは違和感があるので、イベントを区別して処理する
                Rectangle rct = node.Bounds;
                // Only a pointer right of the node's left edge counts as being over it. Over the
                // indent or expand area the tooltip is hidden as if over no node.
                if (rct.X < e.Location.X)
                {
                    // 選択が変わったか？
                    if (_PrvMouseOverNode != node)
                    {
                        Model.OdbUser user = null;
                        // そのノードが取得対象なら
                        TvTagItem ti = node.Tag as TvTagItem;
                        if (ti != null)
                        {
                            ViewProviderUser vp = ti.ViewProvider as ViewProviderUser;
                            if (vp != null)
                            {
                                // A tooltip is shown only for user targets whose details are
                                // already in UserDic. Otherwise the status message says the
                                // details are not fetched yet, and the tooltip is hidden.
                                Model.TargetUser target = vp.Target as Model.TargetUser;
                                if (target != null)
                                {
                                    // そしてキャッシュに詳細情報があれば
                                    if (!_Client.UserDic.TryGetValue(target.UserId, out user))
                                    {
                                        SetMessageB(vp.Alias + "の詳細情報は未取得です");
                                    }
                                }
                            }
                        }
                        if (user == null)
                        {
                            HideUserInfoToolTip();
                        }
                        else
                        {
                            // モニター上での表示を決めてやる
                            Point pt = treeView.PointToClient(Control.MousePosition);
                            // The tooltip is anchored 20 pixels in from the tree's right edge, at
                            // the bottom of the hovered node.
                            pt.X = treeView.Width - 20;
                            pt.Y = node.Bounds.Bottom;
                            ShowUserInfoToolTip(treeView, user, pt);
                        }
                        // Recorded even when no tooltip was shown, so the same node is not looked
                        // up again until the pointer leaves it.
                        _PrvMouseOverNode = node;
                    }
                }
                else
                {
                    if (_PrvMouseOverNode != null)
                    {
                        HideUserInfoToolTip();
                        _PrvMouseOverNode = null;
                    }
                }
            }
        }
        /// <summary>マウスが外部に抜けた時</summary>
        private void treeView_MouseLeave(object sender, EventArgs e)
        {
            // Hides the tooltip but leaves _PrvMouseOverNode set, so coming back onto the same
            // node does not show it again until the pointer reaches another node.
            HideUserInfoToolTip();
        }
        /// <summary>ボタンが押された時</summary>
        private void treeView_MouseDown(object sender, MouseEventArgs e)
        {
            switch (e.Button)
            {
                case MouseButtons.Right:
                    // 右クリックで選択を変更できるようにする
                    treeView.SelectedNode = treeView.GetNodeAt(e.Location);
                    return;
                case MouseButtons.Middle:
                    // Middle click does the same as the open button; the first extra mouse button
                    // jumps to the next target with unopened items.
                    toolStripButtonViewOpen.PerformClick();
                    break;
                case MouseButtons.XButton1:
                    MoveNextNotOpendTarget(false);
                    break;
            }
        }
        /// <summary>ボタンが押された時</summary>
        private void treeView_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Space:
                    // In the tree, Space jumps to the next target with unopened items, the same
                    // call as the extra mouse button.
                    MoveNextNotOpendTarget(false);
                    break;
            }
        }

        /// <summary>状態チャンジ</summary>
        private void dataGridView_SelectionChanged(object sender, EventArgs e)
        {
            // Acts only when exactly one row is selected; no selection or multiple selection shows
            // nothing.
            if (dataGridView.SelectedRows.Count == 1)
            {
                DataGridViewRow dgr = dataGridView.SelectedRows[0];
                DgvTagItem ti = dgr.Tag as DgvTagItem;
                // これって必要？
                if (dgr.Selected)
                {
                    // Status rows open the status and direct-message rows open the message; rows
                    // with any other tag do nothing.
                    DgvTagItemStatus tagStatus = ti as DgvTagItemStatus;
                    if (tagStatus != null)
                    {
                        ShowStatus(tagStatus.OdbStatus, true);
                    }
                    else
                    {
                        DgvTagItemDirectMessage tagDm = ti as DgvTagItemDirectMessage;
                        if (tagDm != null)
                        {
                            ShowDirectMessage(tagDm.OdbDirectMessage, true);
                        }
                    }
                }
            }
        }
        /// <summary>キーが押された時</summary>
        private void dataGridView_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Space:
                    // In the grid, Space moves to the next unopened item, while in the tree it
                    // moves to the next target instead.
                    MoveNextNotOpened();
                    break;
            }
        }
    }
}
