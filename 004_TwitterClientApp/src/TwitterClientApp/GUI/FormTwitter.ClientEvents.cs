/*
 * Event handlers and periodic work for the main form. Handlers subscribed to the client model can
 * run off the UI thread, so they move their control updates onto it with Base.SmartBeginInvoke.
 * FormTwitter_Load restores the saved form and panel layout, then starts a one-second
 * System.Threading.Timer. That timer's SecTimerCallback processes the streaming queue, refreshes
 * the time label, clears expired status messages and writes or flushes the databases on fixed tick
 * counts. Talk begin and end handlers find a grid row by id in the status, direct-message or user
 * row dictionaries and toggle its _Talking flag before restyling it. CheckDic and
 * CheckSearchTreeLongKey each build one report line per database collection by comparing the entry
 * count with the number of distinct keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using MISAZO.Controls;
using MISAZO.ObjectDB;
using MISAZO.Utility;
using MISAZO.XmlSerializerSetting;
using Shweb = System.Windows.Forms.WebBrowser;
using TwitterClientApp.Model;
namespace TwitterClientApp.GUI
{
    public sealed partial class FormTwitter : Form
    {
        /// <summary>
        /// For each URL-expansion extension, finds its saved entry by Id in
        /// _Setting.UrlExpandExtensions and passes the stored Value to DeserializeSetting. The try
        /// sits inside the loop, so a failure for one extension is logged under that extension's Id
        /// and the rest are still processed. An entry whose Value is null leaves the extension as
        /// it is.
        /// </summary>
        private void ReflectUrlExpandExtensionsSettingToObject()
        {
            foreach (var ext in _UrlExpandExtensions)
            {
                try
                {
                    var item = _Setting.UrlExpandExtensions.Find(it => it.Key == ext.Id);
                    // A missing entry is thrown so it reaches the shared catch and gets logged per
                    // extension, the same way a deserialization error does.
                    if (item == null) throw new InvalidOperationException();
                    if (item.Value != null)
                        ext.DeserializeSetting(item.Value);
                }
                catch (Exception ex)
                {
                    Log.Add("ReflectUrlExpandExtensionsSettingToObject-" + ext.Id, ex.ToString(), LogType.Error);
                }
            }
        }

        /// <summary>
        /// Counts every pair that dic yields and adds each key to a set, so a count above the set
        /// size means duplicate keys. It returns a tab-separated row: the name left-aligned in 20
        /// characters, the total, the distinct count, then "OK" or "BAD[n]". For example, 10
        /// entries with 8 distinct keys give "BAD[2]". If enumeration throws after 5 unique
        /// entries, the row reads "BAD[0] - EXCEPTION". The status message is set before and
        /// cleared after through queued UI calls, so this can run on a worker thread.
        /// </summary>
        private string CheckDic<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> dic, string name)
        {
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                SetMessageB(name + "検査中");
            }));
            HashSetEx<TKey> hs = new HashSetEx<TKey>();
            int ct = 0;
            bool exception = false;
            try
            {
                // Enumerating a damaged collection can throw partway through; the counts gathered
                // so far are kept and reported.
                foreach (KeyValuePair<TKey, TValue> item in dic)
                {
                    ct++;
                    hs.Add(item.Key);
                }
            }
            catch (Exception ex)
            {
                Log.Add("DB検査" + name, ex.ToString(), LogType.Error);
                exception = true;
            }
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                SetMessageB(null);
            }));
            return string.Format("{0, -20}\t{1}\t{2}\t{3}", name,
                ct, hs.Count, (ct == hs.Count && !exception) ? "OK" : ("BAD[" + (ct - hs.Count) + "]"
                + (exception ? " - EXCEPTION" : "")));
        }

        /// <summary>
        /// Runs the same check as CheckDic on an object-DB search tree keyed by long. Each node's
        /// Key goes into a set, and the same row format flags duplicate keys or an exception during
        /// enumeration.
        /// </summary>
        private string CheckSearchTreeLongKey<T>(IEnumerable<OdbSearchTreeLongKeyNode<T>> tree, string name)
            where T : IOdbItem, new()
        {
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                SetMessageB(name + "検査中");
            }));
            HashSetEx<long> hs = new HashSetEx<long>();
            int ct = 0;
            bool exception = false;
            try
            {
                foreach (OdbSearchTreeLongKeyNode<T> item in tree)
                {
                    ct++;
                    hs.Add(item.Key);
                }

            }
            catch (Exception ex)
            {
                Log.Add("DB検査" + name, ex.ToString(), LogType.Error);
                exception = true;
            }
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                SetMessageB(null);
            }));

            return string.Format("{0, -20}\t{1}\t{2}\t{3}", name,
                ct, hs.Count, (ct == hs.Count && !exception) ? "OK" : ("BAD[" + (ct - hs.Count) + "]"
                + (exception ? " - EXCEPTION" : "")));

        }
        /// <summary>
        /// Runs once per second on a thread-pool thread, started in FormTwitter_Load. The tick
        /// counter drives periodic work: every 10th tick flushes the tweet, image and short-URL
        /// database streams, and every 600th tick (about ten minutes) writes the DB handle. The
        /// outer try means a failure in one tick is only logged, and the timer keeps firing.
        /// </summary>
        private void SecTimerCallback(object obj)
        {
            try
            {
                // Captured once so every deadline check in this tick compares against the same
                // instant.
                DateTime dtNow = DateTime.Now;
                _SecTimerCallbackCount++;
                // At most one GUI-update delegate is queued at a time. The flag is set here and
                // cleared only in that delegate's finally, so while the UI thread is busy, later
                // ticks skip queuing instead of piling up work.
                if (_SecTimerUpdatingGUI == false)
                {
                    _SecTimerUpdatingGUI = true;
                    Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                    {
                        try
                        {
                            // The streaming queue is processed on the UI thread. Processing raises
                            // the Before and After ProcessStreamingQueue events handled below.
                            _Client.ProcessStreamingQueue();
                            // TryEnter is used instead of Enter so the UI thread never waits on
                            // _IESync. If the lock is held elsewhere, the time text is refreshed
                            // on a later tick.
                            if (Monitor.TryEnter(_IESync))
                            {
                                try
                                {
                                    if (_NowViewOdbStatus != null && _TagElement != null)
                                    {
                                        // Rewrites the time text of the status being viewed on
                                        // every tick, so it follows the clock.
                                        _TagElement.InnerText = CreateTimeString(_NowViewOdbStatus, true);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    Monitor.Exit(_IESync);
                                }
                            }
                            if (dtNow > _NextAdsShowTime)
                            {
                                try
                                {
                                    // The deadline moves to MaxValue before ShowAds is called, so
                                    // an exception from ShowAds does not cause a retry on every
                                    // tick.
                                    _NextAdsShowTime = DateTime.MaxValue;//今回は必要無いかも知れないので、とりあえず無限後に設定
                                    adsPanel.ShowAds(true, 20);
                                }
                                catch (Exception)
                                { }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Add("SecTimer-A", ex.ToString(), LogType.Error);
                        }
                        finally
                        {
                            _SecTimerUpdatingGUI = false;
                        }
                    }));
                }
                // The message-clear deadlines are one-shot. Each is reset to MaxValue here on the
                // timer thread before the clear is queued, so each label is cleared once per
                // deadline that is set.
                if (_MessageClearTimeA < dtNow)
                {
                    _MessageClearTimeA = DateTime.MaxValue;
                    Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                    {
                        toolStripLabelMessageA.Text = null;
                    }));
                }
                if (_MessageClearTimeB < dtNow)
                {
                    _MessageClearTimeB = DateTime.MaxValue;
                    Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                    {
                        toolStripStatusLabelMessageB.Text = null;
                    }));
                }
                // At one tick per second, 600 ticks is roughly ten minutes between writes of the
                // DB handle.
                if (_SecTimerCallbackCount % 600 == 0)
                {
                    _Client.DBInfo.DBHandle.Write();
                }
                // Every 10 seconds the three databases flush their buffered streams.
                if (_SecTimerCallbackCount % 10 == 0)
                {
                    _Client.TweetDB.FlushStream();
                    _Client.ImageDB.FlushStream();
                    _Client.ShortUrlDB.FlushStream();
                }

            }
            catch (Exception ex)
            {
                Log.Add("Secタイマ", ex.ToString(), LogType.Error);
            }
        }

        #region _Client_ API更新

        /// <summary>
        /// Shows the remaining and hourly OAuth API hits as "remaining/limit", for example
        /// "140/150".
        /// </summary>
        private void _Client_ApiOAuthUpdated(object sender, EventArgs e)
        {
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                toolStripLabelApiO.Text = _Client.ApiRemainingHitsOAuth + "/" + _Client.ApiHourlyLimitOAuth;
            }));
        }

        /// <summary>
        /// Same format as the OAuth label, filled from the non-OAuth API counters.
        /// </summary>
        private void _Client_ApiNormalUpdated(object sender, EventArgs e)
        {
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                toolStripLabelApiN.Text = _Client.ApiRemainingHitsNormal + "/" + _Client.ApiHourlyLimitNormal;
            }));
        }

        #endregion

        #region _Client_ Streaming連続切断

        /// <summary>
        /// When streaming disconnects, the streaming button is disabled and shown gray. It is
        /// enabled again after 8000 ms, so the user cannot toggle it right away. The gray look
        /// stays until _Client_StreamingConnected clears it.
        /// </summary>
        private void _Client_StreamingDisconnected(object sender, EventArgs e)
        {
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                toolStripButtonGrayStreaming.Enabled = false;
                toolStripButtonGrayStreaming.Gray = true;
                Base.DelayInvoke(8000, this, new MethodInvoker(() =>
                {
                    toolStripButtonGrayStreaming.Enabled = true;
                }));
            }));

        }

        #endregion

        #region _Client_ Streaming接続

        /// <summary>
        /// Re-enables the streaming button and removes its gray look once a connection is made.
        /// </summary>
        private void _Client_StreamingConnected(object sender, EventArgs e)
        {

            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                toolStripButtonGrayStreaming.Enabled = true;
                toolStripButtonGrayStreaming.Gray = false;
            }));
        }

        #endregion

        #region _Client_自動更新

        /// <summary>
        /// Keeps the saved setting and the button in step with the update timer: Timer is true
        /// exactly when the timer is not paused, and the button is gray while it is paused.
        /// </summary>
        private void _Client_UpdateTimer_PauseChanged(object sender, EventArgs e)
        {
            _Setting.Timer = !_Client.UpdateTimer.Pause;
            toolStripButtonGrayAutoReload.Gray = _Client.UpdateTimer.Pause;
        }

        #endregion

        #region _Client_ おしゃべり

        /// <summary>
        /// Handles the talk item by its type: status, direct message or user. The row lookup runs
        /// on the calling thread; the Tag cast, flag change and restyle run on the UI thread. With
        /// AutoShowTalk, statuses and direct messages are shown even when they have no row, while
        /// users only get their row marked. Exceptions are swallowed.
        /// </summary>
        private void _Client_TalkBegin(object sender, TwitterClientApp.Model.TalkEventArgs e)
        {
            try
            {
                Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                {
                    // Any talk starting enables the clear-talk button.
                    if (toolStripButtonClearTalk.Enabled == false)
                    {
                        toolStripButtonClearTalk.Enabled = true;
                    }
                }));
                // Each `as` cast returns null for the wrong type, so the nested null checks try
                // status, then direct message, then user. Any other item type does nothing.
                OdbStatus os = e.TalkItem as OdbStatus;
                if (os == null)
                {
                    OdbDirectMessage od = e.TalkItem as OdbDirectMessage;
                    if (od == null)
                    {
                        OdbUser u = e.TalkItem as OdbUser;
                        if (u != null)
                        {
                            DataGridViewRow row;
                            if (_RowUserDic.TryGetValue(u.Id, out row))
                            {
                                Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                                {
                                    DgvTagItemUser ktagu = (DgvTagItemUser)row.Tag;
                                    ktagu._Talking = true;
                                    SetCellStyle(row);
                                }));
                            }
                        }
                    }
                    else
                    {
                        DataGridViewRow row;
                        if (_RowDirectMessageDic.TryGetValue(od.Id, out row))
                        {
                            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                            {
                                DgvTagItemDirectMessage ktag = (DgvTagItemDirectMessage)row.Tag;
                                ktag._Talking = true;
                                SetCellStyle(row);
                                if (_Setting.AutoShowTalk)
                                {
                                    ShowDirectMessage(od, false);
                                }
                            }));
                        }
                        else if (_Setting.AutoShowTalk)
                        {
                            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                            {
                                ShowDirectMessage(od, false);
                            }));
                        }
                    }
                }
                else
                {
                    DataGridViewRow row;
                    if (_RowStatusDic.TryGetValue(os.Id, out row))//表示（＋ページ数を満たしている）場合 ここで発動しない場合はReceivedTimelineで発動する
                    {
                        Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                        {
                            DgvTagItemStatus ktag = (DgvTagItemStatus)row.Tag;
                            ktag._Talking = true;
                            SetCellStyle(row);
                            if (_Setting.AutoShowTalk)
                            {
                                ShowStatus(os, false);
                            }
                        }));
                    }
                    else if (_Setting.AutoShowTalk)
                    {
                        Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                        {
                            ShowStatus(os, false);
                        }));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mirrors _Client_TalkBegin: clears _Talking on the matching row and restyles it, without
        /// auto-showing anything. The clear-talk button is disabled only when Talk.TalkTaskCount is
        /// 0 at the moment the queued delegate runs.
        /// </summary>
        private void _Client_TalkEnd(object sender, TwitterClientApp.Model.TalkEventArgs e)
        {
            try
            {
                Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                {
                    if (toolStripButtonClearTalk.Enabled == true)
                    {
                        if (TwitterClientApp.Model.DifferenceModel.Talk.TalkTaskCount == 0)
                        {
                            toolStripButtonClearTalk.Enabled = false;
                        }
                    }
                }));
                OdbStatus os = e.TalkItem as OdbStatus;
                if (os == null)
                {
                    OdbDirectMessage od = e.TalkItem as OdbDirectMessage;
                    if (od == null)
                    {
                        OdbUser u = e.TalkItem as OdbUser;
                        if (u != null)
                        {
                            DataGridViewRow row;
                            if (_RowUserDic.TryGetValue(u.Id, out row))
                            {
                                Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                                {
                                    DgvTagItemUser ktagu = (DgvTagItemUser)row.Tag;
                                    ktagu._Talking = false;
                                    SetCellStyle(row);
                                }));
                            }
                        }
                    }
                    else
                    {
                        DataGridViewRow row;
                        if (_RowDirectMessageDic.TryGetValue(od.Id, out row))
                        {
                            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                            {
                                DgvTagItemDirectMessage ktag = (DgvTagItemDirectMessage)row.Tag;
                                ktag._Talking = false;
                                SetCellStyle(row);
                            }));
                        }
                    }
                }
                else
                {
                    DataGridViewRow row;
                    if (_RowStatusDic.TryGetValue(os.Id, out row))
                    {
                        Base.SmartBeginInvoke(this, new MethodInvoker(() =>
                        {
                            DgvTagItemStatus ktag = (DgvTagItemStatus)row.Tag;
                            ktag._Talking = false;
                            SetCellStyle(row);
                        }));
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        #endregion

        #region _Client_ 受信


        /// <summary>
        /// Paired with _Client_AfterProcessStreamingQueue, so every streaming-queue pass is wrapped
        /// between BeginUpdateListViewNodes and EndUpdateListViewNodes.
        /// </summary>
        private void _Client_BeforeProcessStreamingQueue(object sender, TwitterClientApp.Model.TwitterStatusListEventArgs e)
        {
            BeginUpdateListViewNodes();
        }

        private void _Client_AfterProcessStreamingQueue(object sender, TwitterClientApp.Model.TwitterStatusListEventArgs arg)
        {
            EndUpdateListViewNodes();
        }

        #endregion

        #region _Client_ Streaming削除

        /// <summary>
        /// On a delete notice, the status is removed from the cache only if StatusDic holds it.
        /// TryGetValue leaves os null when the status is not found, and the message then omits the
        /// removal note.
        /// </summary>
        private void _Client_Streaming_TwitterDeleteReceived(object sender, TwitterDeleteReceivedEventArgs e)
        {
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                try
                {
                    OdbStatus os;
                    if (_Client.StatusDic.TryGetValue(e.Delete.StatusId, out os))
                    {
                        _Client.RemoveStatus(os);
                    }
                    SetMessageB("Streaming API 削除通知受信-" + e.Delete.StatusId + " " + (os == null ? "" : "キャッシュから削除しました"));
                }
                catch (Exception)
                {
                }
            }));
        }

        #endregion

        #region _Client_ Streaming制限

        /// <summary>
        /// The limit notice carries a running total, so the newly skipped count is the difference
        /// from the previous total. For example, a previous total of 120 and a new Track of 150
        /// report 30 skipped out of 150. _PrvLimitTrack is read and written only inside the
        /// UI-thread delegate.
        /// </summary>
        private void _Client_Streaming_TwitterLimitReceived(object sender, TwitterLimitReceivedEventArgs e)
        {
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                int subbed = e.Limit.Track - _PrvLimitTrack;
                _PrvLimitTrack = e.Limit.Track;
                string msg = "Streaming API 制限通知受信-" + subbed + "件省略[合計" + _PrvLimitTrack + "件]";
                SetMessageB(msg);
            }));
        }

        #endregion

        #region _Client_ 自動取得通知

        /// <summary>
        /// A failed timer fetch is always shown in the status bar. It is written to the log only
        /// when ShowTimerUpdateErrorLog is set.
        /// </summary>
        void _Client_UpdateTimer_CheckGetFailed(object sender, TargetExceptionEventArgs e)
        {
            Base.SmartBeginInvoke(this, new MethodInvoker(() =>
            {
                SetMessageB("タイマー取得失敗-" + e.Target.ToString() + " " + e.Exception.Message);
                if (_Setting.ShowTimerUpdateErrorLog)
                {
                    Log.Add("タイマー取得失敗-" + e.Target.ToString(), e.Exception.Message);
                }
            }));
        }
        #endregion

        #region _Client_ ユーザー情報更新

        /// <summary>
        /// Sorts the update kind: follower, friend and listed count changes set hl to false, and
        /// every other kind sets it to true.
        /// </summary>
        void _Client_UserUpdated(object sender, TwitterClientApp.Model.UserUpdateEventArgs e)
        {
            UserUpdateInformation inf = e.Information;
            bool hl;
            switch (inf.UpdateKind)
            {
                case UserUpdateInformation.Kind.FollowersCount:
                case UserUpdateInformation.Kind.FriendsCount:
                case UserUpdateInformation.Kind.ListedCount:
                    hl = false;
                    break;
                default:
                    hl = true;
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Owner-draw for the screen-name tooltip. Background and border are always drawn; the
        /// icon, title and text only when _UserInfoToolTipUser is set. The 24x24 image sits at
        /// (2,2), the title at x=30 to its right, and the tooltip text at y=28 below it.
        /// </summary>
        private void _ScreenNameToolTip_Draw(object sender, DrawToolTipEventArgs e)
        {
            e.DrawBackground();
            e.DrawBorder();

            if (_UserInfoToolTipUser != null)
            {
                // Switches to the mini image variant; for example "abc_normal.png" becomes
                // "abc_mini.png".
                string url = _UserInfoToolTipUser.ProfileImageUrl.Replace("_normal.", "_mini.");
                Image img = _Client.ImageCache.GetCache(url);
                if (img == null)
                {
                    // When the image is not in the cache, a question-mark icon fills the same
                    // 24x24 slot.
                    e.Graphics.DrawIcon(SystemIcons.Question, new Rectangle(2, 2, 24, 24));
                }
                else
                {
                    using (img)
                    {
                        e.Graphics.DrawImage(img, new Rectangle(2, 2, 24, 24));
                    }
                }
                e.Graphics.DrawString(_UserInfoToolTip.ToolTipTitle, SystemFonts.CaptionFont, Brushes.MidnightBlue, 30, 8);
                e.Graphics.DrawString(e.ToolTipText, e.Font, Brushes.Black, 2, 28);
            }
        }

        /// <summary>
        /// On the first run there are no saved form settings, so defaults are created and the form
        /// is centered. Otherwise the saved bounds and three splitter distances are applied. The
        /// form layout, the ads panel settings and the ads panel initialization each have their own
        /// try, so one failure is logged and loading continues. The timer starts only after these
        /// steps, and _FormLoadComplete is raised last.
        /// </summary>
        private void FormTwitter_Load(object sender, EventArgs e)
        {
            if (_Setting.Form == null)
            {
                _Setting.Form = new XSSForm();
                FormAlignment.SetFormLocation(this, FormLocation.Center);
            }
            else
            {
                try
                {
                    _Setting.Form.WriteSetting(this);
                    splitContainerA.SplitterDistance = _Setting.SplitterA;
                    splitContainerB.SplitterDistance = _Setting.SplitterB;
                    splitContainerC.SplitterDistance = _Setting.SplitterC;
                }
                catch (Exception ex)
                {
                    Log.Add("FormTwitter_Load-A", ex.ToString());
                }
            }

            if (_Setting.PanelNotice == null)
            {
                _Setting.PanelNotice = new AdsPanel.XssAdsPanel();
            }
            else
            {
                try
                {
                    _Setting.PanelNotice.WriteSetting(adsPanel);
                }
                catch (Exception ex)
                {
                    Log.Add("FormTwitter_Load-B", ex.ToString());
                }
            }

            try
            {
                adsPanel.Initialize();
            }
            catch (Exception ex)
            {
                Log.Add("FormTwitter_Load-C", ex.ToString());
            }

            // The first tick fires 1000 ms after start and then every 1000 ms. The field keeps a
            // reference to the timer so it is not collected while the form is alive.
            _SecTimer = new System.Threading.Timer(new TimerCallback(SecTimerCallback), null, 1000, 1000);

            if (_FormLoadComplete != null)
            {
                _FormLoadComplete(this, EventArgs.Empty);
            }
        }
    }
}
