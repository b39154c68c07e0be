/*
 * Builds and shows the rows of the main grid and handles view switching and smaller UI state for
 * the form. The Create*Rows methods turn cached statuses, direct messages or users into
 * DataGridViewRow objects. Each row is registered in _RowStatusDic, _RowDirectMessageDic or
 * _RowUserDic, so an item already on screen is not added twice. AddRows then puts a batch into
 * dataGridView, picks the start row and fits the row heights. ClearRows empties the grid and those
 * dictionaries; it and EnterViewProvider both bump _NowViewProviderNum, which drops work queued
 * for an earlier view. The remaining methods update the toolbar, the busy indicator, the new-tweet
 * popup, the comment box, row styles, the title and the topic tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using MISAZO.XmlSerializerSetting;
using MISAZO.Utility;
using MISAZO.Controls;
using TwitterClientApp.Model;
using TwitterClientApp.Properties;
using MISAZO.ObjectDB;
using static MISAZO.Controls.AlertRollForm;

namespace TwitterClientApp.GUI
{
    public sealed partial class FormTwitter : Form
    {
        /// <summary>
        /// Walks the status tree from the key nearest dateTime, forward when next is true and
        /// backward otherwise, and returns at most _RowsMax new rows. A key equal to long.MinValue
        /// or long.MaxValue ends the walk and is never shown. A null list gives an empty list.
        /// </summary>
        private List<DataGridViewRow> CreateStatusRows(OdbSearchTreeLongKey<OdbStatus> list, long dateTime, bool next)
        {
            try
            {
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                if (list != null)
                {
                    // The whole cursor walk holds the database's SyncRoot, so other users of the
                    // same database lock wait until the walk ends.
                    lock (list.DBHandle.DB.SyncRoot)
                    {
                        OdbSearchTreeLongKeyCursor<OdbStatus> cursor;
                        // A dateTime of long.MaxValue or long.MinValue asks for the very end or
                        // start of the tree. The cursor found there is first stepped one entry
                        // inward, and it is dropped if that entry is the opposite boundary key,
                        // which means the tree holds no real entries.
                        if (list.TryGetCursor(dateTime, out cursor, OdbSearchTreeGetMode.Near))
                        {
                            using (cursor)
                            {
                                bool hasEntry;
                                if (dateTime == long.MaxValue)
                                {
                                    hasEntry = cursor.MovePrev();
                                    if (hasEntry && cursor.Current.Key == long.MinValue) hasEntry = false;
                                }
                                else if (dateTime == long.MinValue)
                                {
                                    hasEntry = cursor.MoveNext();
                                    if (hasEntry && cursor.Current.Key == long.MaxValue) hasEntry = false;
                                }
                                else hasEntry = true;
                                if (hasEntry)
                                {
                                    int rowsCount = 0;
                                    // Counts entries whose rows are already on screen. If more
                                    // than _RowsMax of them turn up in one walk, the cache is
                                    // logged as broken and the walk stops, so a damaged tree
                                    // cannot keep the loop running while adding nothing.
                                    int count = 0;//コードリーダー対策
                                    do
                                    {
                                        OdbStatus status = cursor.Current.Value;
                                        if (status == null)
                                        {
                                            Log.Add("キャッシュ異常(Status)-A", "キャッシュファイルが壊れているようです。", LogType.Error);
                                            break;
                                        }
                                        // Deleted statuses are skipped unless the menu option to
                                        // list tweets marked as deleted is checked.
                                        if (!status.Deleted || ToolStripMenuItem削除フラグ付きツイートも一覧に表示.Checked)
                                        {
                                            // A status already in _RowStatusDic has a row on
                                            // screen, so no second row is made. Only new rows
                                            // count toward the _RowsMax limit.
                                            if (_RowStatusDic.ContainsKey(status.Id))
                                            {
                                                count++;
                                                if (count > _RowsMax)
                                                {
                                                    Log.Add("キャッシュ異常(Status)-B", "キャッシュファイルが壊れているようです。", LogType.Error);
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                DgvTagItemStatus tag = new DgvTagItemStatus(status);
                                                DataGridViewRow row = tag.CreateRow(this);
                                                _RowStatusDic.Add(status.Id, row);
                                                rows.Add(row);
                                                rowsCount++;
                                            }
                                        }
                                        // The walk ends when the cursor runs off the tree, reaches
                                        // a boundary key in the direction of travel, or has
                                        // produced _RowsMax new rows.
                                        hasEntry = next ? cursor.MoveNext() : cursor.MovePrev();
                                        if (hasEntry)
                                        {
                                            if (next && cursor.Current.Key == long.MaxValue || !next && cursor.Current.Key == long.MinValue)
                                            {
                                                hasEntry = false;
                                            }
                                        }
                                    }
                                    while (hasEntry && rowsCount < _RowsMax);
                                }
                            }
                        }
                    }
                }
                // Reversing the forward walk gives the same order as a backward walk, so callers
                // get one order whichever direction was used.
                if (next) rows.Reverse();
                return rows;
            }
            catch (IOException e)
            {
                // Read failures in the cache surface as OdbBrokenException with the tweet-cache
                // message, and the original IOException is kept as the inner exception.
                throw new OdbBrokenException(TwitterClient._TweetCacheBrokenMessage, e);
            }
        }
        /// <summary>
        /// Makes rows for the given message ids in array order. Ids missing from
        /// _Client.DirectMessageDic and messages marked deleted are skipped.
        /// </summary>
        private List<DataGridViewRow> CreateDirectMessageRows(long[] list)
        {
            try
            {
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                if (list != null)
                {
                    for (int i = 0; i < list.Length; i++)
                    {
                        OdbDirectMessage directMessage;
                        if (_Client.DirectMessageDic.TryGetValue(list[i], out directMessage))
                        {
                            if (!directMessage.Deleted)
                            {
                                DgvTagItemDirectMessage tag = new DgvTagItemDirectMessage(directMessage);
                                DataGridViewRow row = tag.CreateRow(this);
                                try
                                {
                                    // Dictionary.Add throws when the id is already present. The
                                    // exception is swallowed, so a message that already has a row
                                    // is left out of the result.
                                    _RowDirectMessageDic.Add(directMessage.Id, row);
                                    rows.Add(row);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                return rows;
            }
            catch (IOException e)
            {
                throw new OdbBrokenException(TwitterClient._TweetCacheBrokenMessage, e);
            }
        }
        /// <summary>
        /// Finds the last array position whose message was created at or before dateTime, comparing
        /// DateTime.ToBinary values. From there it collects up to _RowsMax live messages. For
        /// example, with five ids where index 2 is the match, next=true visits 2,3,4 and next=false
        /// visits 2,1,0.
        /// </summary>
        private List<DataGridViewRow> CreateDirectMessageRows(long[] list, long dateTime, bool next)
        {
            try
            {
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                if (list != null)
                {
                    long count = 0;
                    int i = list.Length;
                    bool found = false;
                    // The scan runs from the end of the array. The first hit leaves i at the
                    // match, and the match itself becomes the first index visited by either loop
                    // below. If nothing matches, found stays false and the result is empty.
                    while (--i >= 0)
                    {
                        OdbDirectMessage directMessage;
                        if (_Client.DirectMessageDic.TryGetValue(list[i], out directMessage))
                        {
                            // ToBinary also encodes the DateTime Kind, so dateTime must come from
                            // ToBinary of a value with the same Kind for the comparison to follow
                            // time order.
                            if (directMessage.CreatedAt.ToBinary() <= dateTime)
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                    {
                        // The forward loop stops after the last index or once count reaches
                        // _RowsMax. Ids that are missing, deleted or already shown do not raise
                        // count.
                        if (next)
                        {
                            do
                            {
                                OdbDirectMessage directMessage;
                                if (_Client.DirectMessageDic.TryGetValue(list[i], out directMessage))
                                {
                                    if (!directMessage.Deleted)
                                    {
                                        DgvTagItemDirectMessage tag = new DgvTagItemDirectMessage(directMessage);
                                        DataGridViewRow row = tag.CreateRow(this);
                                        try
                                        {
                                            _RowDirectMessageDic.Add(directMessage.Id, row);
                                            rows.Add(row);
                                            count++;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            while (++i <= list.Length - 1 && count < _RowsMax);
                            // The forward pass is reversed so both directions hand back rows in
                            // the same order, matching CreateStatusRows.
                            rows.Reverse();
                        }
                        else
                        {
                            // The backward loop stops after index 0 or at _RowsMax added rows.
                            do
                            {
                                OdbDirectMessage directMessage;
                                if (_Client.DirectMessageDic.TryGetValue(list[i], out directMessage))
                                {
                                    if (!directMessage.Deleted)
                                    {
                                        DgvTagItemDirectMessage tag = new DgvTagItemDirectMessage(directMessage);
                                        DataGridViewRow row = tag.CreateRow(this);
                                        try
                                        {
                                            _RowDirectMessageDic.Add(directMessage.Id, row);
                                            rows.Add(row);
                                            count++;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            while (--i >= 0 && count < _RowsMax);
                        }
                    }
                }
                return rows;
            }
            catch (IOException e)
            {
                throw new OdbBrokenException(TwitterClient._TweetCacheBrokenMessage, e);
            }
        }
        /// <summary>
        /// Works like CreateStatusRows but over a direct-message tree. When send is true, only
        /// messages whose sender is the logged-in user (_Client.UserId) are kept; when it is false,
        /// only messages whose recipient is that user are kept. Deleted messages are always
        /// skipped, because no menu option applies here.
        /// </summary>
        private List<DataGridViewRow> CreateDirectMessageRows(OdbSearchTreeLongKey<OdbDirectMessage> list, bool send, long dateTime, bool next)
        {
            try
            {
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                if (list != null)
                {
                    lock (list.DBHandle.DB.SyncRoot)
                    {
                        OdbSearchTreeLongKeyCursor<OdbDirectMessage> cursor;
                        if (list.TryGetCursor(dateTime, out cursor, OdbSearchTreeGetMode.Near))
                        {
                            using (cursor)
                            {
                                bool hasEntry;
                                if (dateTime == long.MaxValue)
                                {
                                    hasEntry = cursor.MovePrev();
                                    if (hasEntry && cursor.Current.Key == long.MinValue) hasEntry = false;
                                }
                                else if (dateTime == long.MinValue)
                                {
                                    hasEntry = cursor.MoveNext();
                                    if (hasEntry && cursor.Current.Key == long.MaxValue) hasEntry = false;
                                }
                                else hasEntry = true;
                                if (hasEntry)
                                {
                                    int rowsCount = 0;
                                    int count = 0;//コードリーダー対策
                                    do
                                    {
                                        OdbDirectMessage directMessage = cursor.Current.Value;
                                        if (directMessage == null)
                                        {
                                            Log.Add("キャッシュ異常(DirectMessage)-A", "キャッシュファイルが壊れているようです。", LogType.Error);
                                            break;
                                        }
                                        else if (!directMessage.Deleted)
                                        {
                                            // Messages already on screen count toward the
                                            // corruption check exactly as in CreateStatusRows. The
                                            // sender/recipient test below groups as (send and
                                            // sender matches) or (not send and recipient matches).
                                            if (_RowDirectMessageDic.ContainsKey(directMessage.Id))
                                            {
                                                count++;
                                                if (count > _RowsMax)
                                                {
                                                    Log.Add("キャッシュ異常(DirectMessage)-B", "キャッシュファイルが壊れているようです。", LogType.Error);
                                                    break;
                                                }
                                            }
                                            else if (send && directMessage.Sender.Id == _Client.UserId || !send && directMessage.Recipient.Id == _Client.UserId)
                                            {
                                                DgvTagItemDirectMessage tag = new DgvTagItemDirectMessage(directMessage);
                                                DataGridViewRow row = tag.CreateRow(this);
                                                _RowDirectMessageDic.Add(directMessage.Id, row);
                                                rows.Add(row);
                                                rowsCount++;
                                            }

                                        }
                                        hasEntry = next ? cursor.MoveNext() : cursor.MovePrev();
                                        if (hasEntry)
                                        {
                                            if (next && cursor.Current.Key == long.MaxValue || !next && cursor.Current.Key == long.MinValue)
                                            {
                                                hasEntry = false;
                                            }
                                        }
                                    }
                                    while (hasEntry && rowsCount < _RowsMax);
                                }
                            }
                        }
                    }
                }
                if (next) rows.Reverse();
                return rows;
            }
            catch (IOException e)
            {
                throw new OdbBrokenException(TwitterClient._TweetCacheBrokenMessage, e);
            }
        }
        /// <summary>
        /// Makes one row per user id found in _Client.UserDic, in array order. There is no deleted
        /// check, and a duplicate id is dropped by the swallowed Add exception.
        /// </summary>
        private List<DataGridViewRow> CreateUserRows(long[] list)
        {
            try
            {
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                if (list != null)
                {
                    foreach (long userId in list)
                    {
                        OdbUser user;
                        if (_Client.UserDic.TryGetValue(userId, out user))
                        {
                            DgvTagItemUser tag = new DgvTagItemUser(user);
                            DataGridViewRow row = tag.CreateRow(this);
                            try
                            {
                                _RowUserDic.Add(user.Id, row);
                                rows.Add(row);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                return rows;
            }
            catch (IOException e)
            {
                throw new OdbBrokenException(TwitterClient._TweetCacheBrokenMessage, e);
            }
        }
        /// <summary>
        /// Appends the rows to the grid, moves the current cell according to
        /// _Setting.InitCursorPos, and fits the body cells of the rows around the visible area. Any
        /// exception ends the method quietly, while the finally block always restores the
        /// SelectionChanged handler.
        /// </summary>
        private void AddRows(List<DataGridViewRow> rows)
        {
            try
            {
                // SelectionChanged is detached while rows are added and the current cell moves, so
                // dataGridView_SelectionChanged does not fire for these steps.
                dataGridView.SelectionChanged -= dataGridView_SelectionChanged;
                

                //新しいツイートは基本的には上から下で、新→古の順に並べる。
                //最終行に加える場合は下から上へ、古→新の順に並べる。
                dataGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                //ここがとても処理が重くてやってられねー。
                if (_Setting.AddToLastLine) rows.Reverse(); 
                // Row auto-sizing is off during AddRange and turned back on afterwards, so heights
                // are computed once for the displayed cells and not row by row during the insert.
                // The Reverse above changes the caller's list in place.
                dataGridView.Rows.AddRange(rows.ToArray());

                dataGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;

                int pos = -1;//移動する行番号
                // pos ends up as an index in the grid. The Latest case and the fallback from
                // EarliestNotOpened both set it to 0 or to the last row.
                switch (_Setting.InitCursorPos)
                {
                    case FormTwitterSetting.InitCursorPossEnum.Latest://一番下(新しいツイート)からスタート。
                        // With AddToLastLine, the newest rows end up at the bottom, so Latest
                        // means the last grid row. Otherwise it means row 0.
                        if (_Setting.AddToLastLine && rows.Count > 0) pos = dataGridView.Rows.Count - 1;
                        else pos = 0;
                        break;
                    case FormTwitterSetting.InitCursorPossEnum.EarliestNotOpened://未読の中で一番最初のツイートからスタート。
                        // Picks, among the new rows only, the unread one with the earliest
                        // CreatedAt, and uses its grid Index. For example, unread rows at 09:05
                        // and 09:01 give the 09:01 row.
                        DateTime dtMin = DateTime.MaxValue;
                        foreach (DataGridViewRow row in rows)
                        {
                            DgvTagItem tag = row.Tag as DgvTagItem;
                            if (!tag.Opened)
                            {
                                if (tag.CreatedAt < dtMin)
                                {
                                    dtMin = tag.CreatedAt;
                                    pos = row.Index;
                                }
                            }
                        }
                        // When no new row is unread, or the batch is empty, the Latest rule is
                        // used instead.
                        if (pos == -1) goto case FormTwitterSetting.InitCursorPossEnum.Latest;
                        break;
                }

                if (rows.Count > 0)
                {
                    // Making a cell current and scrolling its row to the top is done only for a
                    // non-empty batch, because pos would point at nothing otherwise.
                    dataGridView.CurrentCell = dataGridView.Rows[pos].Cells[0];
                    dataGridView.FirstDisplayedScrollingRowIndex = pos;
                }

                if (dataGridView.Rows.Count > 0)
                {
                    bool visited = false;
                    // Starting at the first visible row, each row whose body cell is not yet
                    // fitted has that cell refreshed and is marked SizeFited. The first row that
                    // is not displayed sets visited, and the loop then handles one more row and
                    // stops. So the displayed rows plus two rows after them are fitted, for
                    // example rows 10–14 visible gives 10 through 16.
                    for (int i = dataGridView.FirstDisplayedScrollingRowIndex, j = dataGridView.Rows.Count; i < j; i++)
                    {
                        DataGridViewRow row = dataGridView.Rows[i];
                        DgvTagItem tag = row.Tag as DgvTagItem;
                        if (tag != null)
                        {
                            if (!tag.SizeFited)
                            {
                                dataGridView.UpdateCellValue((int)Columns.本文, row.Index);
                                tag.SizeFited = true;
                            }
                        }

                        if (visited) break;
                        if (!row.Displayed) visited = true;
                    }
                }

                if (rows.Count > 0)
                {
                    // Refreshing cell values can change row heights and shift the view, so the
                    // chosen row is scrolled to the top again. Its selection is cleared, leaving
                    // it current but not highlighted.
                    dataGridView.FirstDisplayedScrollingRowIndex = pos;
                    dataGridView.Rows[pos].Selected = false;
                }

                int nowViewProviderNum = _NowViewProviderNum;
                // The view number is captured here because ClearRows and EnterViewProvider both
                // increment _NowViewProviderNum, so this queued pass returns without touching the
                // grid if the view changed before it ran. It is queued on the grid's own thread.
                BeginInvoke((MethodInvoker)delegate
                {
                    // The same fitting pass runs again from the message queue, after the layout
                    // from the first pass has settled, so rows whose display state changed are
                    // checked against the updated Displayed flags.
                    if (nowViewProviderNum != _NowViewProviderNum) return;
                    bool visited = false;
                    for (int i = dataGridView.FirstDisplayedScrollingRowIndex, j = dataGridView.Rows.Count; i < j; i++)
                    {
                        DataGridViewRow row = dataGridView.Rows[i];
                        DgvTagItem tag = row.Tag as DgvTagItem;
                        if (tag != null)
                        {
                            if (!tag.SizeFited)
                            {
                                dataGridView.UpdateCellValue((int)Columns.本文, row.Index);
                                tag.SizeFited = true;
                            }
                        }

                        if (visited) break;
                        if (!row.Displayed) visited = true;
                    }
                });
            }
            catch(Exception)
            {
            }
            finally
            {
                dataGridView.SelectionChanged += dataGridView_SelectionChanged;
            }
        }
        /// <summary>
        /// Empties the grid for a new view. Pending image downloads are cancelled, every row is
        /// disposed, the three item dictionaries and the sort glyphs are reset, and the view number
        /// moves on.
        /// </summary>
        private void ClearRows()
        {
            // Both image download collections are cleared under the same lock on
            // _ImageDownloadRows, so code that takes that lock sees them emptied together.
            lock (_ImageDownloadRows)
            {
                _ImageDownloadRows.Clear();
                _ImageDownloadStack.Clear();
            }

            // Rowオブジェクトのインスタンス数を減らすため、明示的にDispose を呼ぶ
            DataGridViewRow[] rows = new DataGridViewRow[dataGridView.Rows.Count];
            // The rows are copied out before Rows.Clear so they can still be disposed once they
            // are out of the grid.
            dataGridView.Rows.CopyTo(rows, 0);
            dataGridView.Rows.Clear();
            foreach (DataGridViewRow row in rows)
            {
                row.Dispose();
            }
            // Clearing the dictionaries lets the Create*Rows methods treat every item as new for
            // the next view.
            _RowStatusDic.Clear();
            _RowDirectMessageDic.Clear();
            _RowUserDic.Clear();

            foreach (DataGridViewColumn col in dataGridView.Columns)
            {
                col.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
            // Incrementing the number makes any AddRows pass still queued for the old rows return
            // without touching the grid.
            _NowViewProviderNum++;
        }

        /// <summary>
        /// Scrolls only when the row is not displayed, and then puts the row at the top of the
        /// visible area.
        /// </summary>
        private void DataGridViewEnsureVisible(DataGridViewRow row)
        {
            if ((row.State & DataGridViewElementStates.Displayed) == default(DataGridViewElementStates))
            {
                dataGridView.FirstDisplayedScrollingRowIndex = row.Index;
            }
        }

        /// <summary>
        /// Switches the current view. The old provider is left before the new one is entered, and
        /// the toolbar buttons are set from the new provider's abilities. A null provider disables
        /// all six buttons, because every flag starts as false.
        /// </summary>
        private void EnterViewProvider(ViewProvider vp)
        {
            if (_NowViewProvider != null) _NowViewProvider.Leave();
            bool timerCheck = false, open = false, removeDB = false, next = false, prev = false, setting = false;

            _NowViewProvider = vp;
            // Incrementing the number here as well invalidates AddRows passes queued for the
            // previous view.
            _NowViewProviderNum++;

            if (_NowViewProvider != null)
            {
                _NowViewProvider.Enter();
                ViewProviderTarget vpt = _NowViewProvider as ViewProviderTarget;
                if (vpt != null)
                {
                    timerCheck = vpt.Target.IsTimerCheck;
                    open = true;
                }
                removeDB = _NowViewProvider.Removeable;
                next = _NowViewProvider.HasNextPage;
                prev = _NowViewProvider.HasPrevPage;
                setting = _NowViewProvider.HasSettingForm;
            }

            // Reload is enabled only for a target view whose target has IsTimerCheck set. Open is
            // enabled for any target view.
            toolStripButtonViewNext.Enabled = next;
            toolStripButtonViewPrev.Enabled = prev;
            toolStripButtonViewReload.Enabled = timerCheck;
            toolStripButtonViewOpen.Enabled = open;
            toolStripButtonTreeDelete.Enabled = removeDB;
            toolStripButtonTreeSetting.Enabled = setting;
        }

        /// <summary>
        /// Shows the marquee progress bar while at least one caller has requested waiting, using
        /// the shared _SetWaitCursorCount. Calls must come in pairs: two true calls and one false
        /// call leave the bar visible, and the second false call hides it.
        /// </summary>
        private void SetWaiting(bool set)
        {
            this.SmartBeginInvoke(delegate
            {
                if (set)
                {
                    // Interlocked keeps the count correct, and the test reads the value returned
                    // by the increment and not a later reread.
                    long count = Interlocked.Increment(ref _SetWaitCursorCount);
                    if (count > 0)
                    {
                        toolStripProgressBar.Visible = true;
                            toolStripProgressBar.Style = ProgressBarStyle.Marquee;
                    }
                }
                else
                {
                    // The bar goes back to Blocks style and is hidden when the decremented count
                    // reaches zero or below. The assignment to count only changes the local copy.
                    long count = Interlocked.Decrement(ref _SetWaitCursorCount);
                    if (count <= 0)
                    {
                        count = 0;

                        toolStripProgressBar.Visible = false;
                        toolStripProgressBar.Style = ProgressBarStyle.Blocks;
                    }
                }
            });
        }

        /// <summary>
        /// Closes any open new-tweet popup and, if _Setting.LatestPopup is on, opens a new
        /// FormTweetRoll. The popup button stays disabled until the new popup has been shown or
        /// closed.
        /// </summary>
        private void SetLatestForm()
        {
            toolStripButtonGrayLatestPopup.Gray = !_Setting.LatestPopup;
            if (_LatestForm != null)
            {
                // CloseEx starts closing the old popup. Its FormClosed handler saves its settings
                // and re-enables the button through SmartBeginInvoke.
                toolStripButtonGrayLatestPopup.Enabled = false;
                _LatestForm.CloseEx();
            }
            if (_Setting.LatestPopup)
            {
                toolStripButtonGrayLatestPopup.Enabled = false;

                // The popup gets its own STA thread and message loop through Application.Run.
                // Because the thread is a background thread, it does not keep the process alive.
                // Calls back into this form go through SmartBeginInvoke.
                // Monoでは2つ目のUIスレッドがX11のイベントを横取りしてこのスレッドが固まるので、このスレッドで表示する(閉じると破棄される)
                bool mono = Type.GetType("Mono.Runtime") != null;
                // Builds the popup, wires its events, restores saved settings and shows it.
                // Without Mono it blocks inside Application.Run until the popup closes, then
                // disposes it through the using block. With Mono, using(null) leaves the form
                // alive after Show returns.
                ThreadStart run = delegate()
                {
                    ThreadExceptionEventHandler threadExceptionHandler = delegate(object o, ThreadExceptionEventArgs e)
                    {
                        Log.Add("FormTweetRoll-ハンドルされない例外", e.Exception.ToString(), LogType.Error);
                    };
                    try
                    {
                        // The handler logs exceptions that reach the popup's message loop, and the
                        // finally block removes it when run exits.
                        Application.ThreadException += threadExceptionHandler;
                        if (!mono)
                            Thread.CurrentThread.IsBackground = true;
                        _LatestForm = new FormTweetRoll(this, "新着ツイート通知");
                        using (mono ? null : _LatestForm)
                        {
                            _LatestForm.Shown += delegate(object o, EventArgs e)
                            {
                                this.SmartBeginInvoke(delegate
                                {
                                    Activate();
                                    toolStripButtonGrayLatestPopup.Enabled = true;
                                });
                            };
                            _LatestForm.FormClosed += delegate(object o, FormClosedEventArgs e)
                            {
                                this.SmartBeginInvoke(delegate
                                {
                                    // The popup's settings are saved before _LatestForm is
                                    // cleared, so the next popup can restore them through
                                    // WriteSetting. A popup that replaced this one stays.
                                    _Setting.FormLatest = new XssAlertRollForm();
                                    _Setting.FormLatest.ReadSetting((FormTweetRoll)o);
                                    toolStripButtonGrayLatestPopup.Enabled = true;
                                    if (_LatestForm == o)
                                        _LatestForm = null;
                                });
                            };
                            _LatestForm.EndClicked += delegate
                            {
                                this.SmartBeginInvoke(delegate
                                {
                                    _Setting.LatestPopup = false;
                                    toolStripButtonGrayLatestPopup.Gray = !_Setting.LatestPopup;
                                });
                            };
                            // Saved layout from an earlier popup is applied before showing. A
                            // failure is only logged, so the popup still opens with default
                            // settings.
                            if (_Setting.FormLatest != null)
                            {
                                try
                                {
                                    _Setting.FormLatest.WriteSetting(_LatestForm);
                                }
                                catch (Exception e)
                                {
                                    Log.Add("FormTweetRoll-Open", e.ToString(), LogType.Error);
                                }
                            }
                            // The popup starts fully transparent, with an icon drawn from the
                            // ImgNew resource at 16×16.
                            _LatestForm.Opacity = 0;
                            _LatestForm.Icon = IconUtility.FromImage(Resources.ImgNew, 16, 16);
                            _LatestForm.ShowIcon = true;
                            if (mono)
                                _LatestForm.Show();
                            else
                                Application.Run(_LatestForm);
                        }
                    }

                    finally
                    {
                        Application.ThreadException -= threadExceptionHandler;
                    }
                };
                // The thread is marked STA, which WinForms forms need. Under Mono it is never
                // started, and run executes on the calling thread.
                Thread thread = new Thread(run);
                thread.SetApartmentState(ApartmentState.STA);
                if (mono)
                    run();
                else
                    thread.Start();

                // Blocks, polling every 10 ms, while _LatestForm is null and this form still has a
                // handle. Non-Mono callers therefore return only after the new thread has assigned
                // the popup.
                while (_LatestForm == null && IsHandleCreated)
                {
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Focuses the comment box, fills it with comment, and places the caret at selectionStart,
        /// or at the end when selectionStart is negative. The screen name and reply id are stored
        /// for later use with this comment, and the box flashes green-yellow.
        /// </summary>
        private void SetCommentBox(string screenName, long replyId, string comment, int selectionStart)
        {
            textBoxComment.Focus();
            textBoxComment.Text = comment;
            if (selectionStart < 0)
            {
                textBoxComment.SelectionStart = textBoxComment.Text.Length;
            }
            else
            {
                textBoxComment.SelectionStart = selectionStart;
            }
            _NowCommentScreenName = screenName;
            _NowCommentReplyId = replyId;
            ControlBlinker.BlinkBackGround(textBoxComment, Color.GreenYellow);
        }

        /// <summary>
        /// Chooses the row style from its tag: unread rows get the bold variants, Talking takes
        /// precedence over Light, and a read plain row gets a null style so the grid defaults
        /// apply. Rows without a DgvTagItem tag are left unchanged.
        /// </summary>
        private void SetCellStyle(DataGridViewRow row)
        {
            DgvTagItem tag = row.Tag as DgvTagItem;
            if (tag == null) return;
            // For example, a row that is unread, Talking and Light gets _StyleTalkingBold.
            if (tag.Opened)
            {
                if (tag.Talking)
                    row.DefaultCellStyle = this._StyleTalking;
                else if (tag.Light)
                    row.DefaultCellStyle = this._StyleLight;
                else
                    row.DefaultCellStyle = null;
            }
            else
            {
                if (tag.Talking)
                    row.DefaultCellStyle = this._StyleTalkingBold;
                else if (tag.Light)
                    row.DefaultCellStyle = this._StyleLightBold;
                else
                    row.DefaultCellStyle = this._StyleBold;
            }
            // グリッドにある行は描き直させる(MonoはDefaultCellStyleを変えても描き直さない)
            if (row.Index >= 0)
                dataGridView.InvalidateRow(row.Index);
        }


        /// <summary>
        /// Puts the client's screen name into the window title. Any exception while building it is
        /// swallowed and the old title stays.
        /// </summary>
        private void SetTitle()
        {
            try
            {
                Text = string.Format("Twitter - 棒読みちゃん [{0}]", _Client.ScreenName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Inserts an empty tree node under topic id and returns it for the caller to fill. Without
        /// a usable posNode, it becomes the first child of the topic node.
        /// </summary>
        private TreeNode AddItemNode(TopicIds id, TreeNode posNode)
        {
            int index = 0;
            TreeNode parentNode = _TopicNodes[id];
            if (posNode != null)
            {
                TreeNode tempNode = posNode;
                while (tempNode.Parent != null) tempNode = tempNode.Parent;
                // posNode is used only when it lies under the same topic root and its tag is
                // draggable and has a view provider. Otherwise index stays 0 under the topic node.
                if (tempNode == parentNode)
                {
                    TvTagItem tag = posNode.Tag as TvTagItem;
                    if (tag != null && tag.ViewProvider != null && tag.Dragable)
                    {
                        // A collection provider takes the new node as its first child. Any other
                        // provider gets it as the next sibling; for example, posNode at index 3
                        // puts the new node at index 4 of the same parent.
                        if (tag.ViewProvider is ViewProviderCollection)
                        {
                            parentNode = posNode;
                        }
                        else
                        {
                            parentNode = posNode.Parent;
                            index = posNode.Index + 1;
                        }
                    }
                }
            }
            TreeNode newNode = new TreeNode();
            parentNode.Nodes.Insert(index, newNode);
            return newNode;
        }
    }
}
