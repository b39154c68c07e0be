/*
 * Shows incoming notifications in a popup form that appends each item's HTML to a browser page and
 * fades in. AddLateResolveAlert either shows an item at once or queues it in _DelayItems.
 * _DelayTimer drains that queue once the page has loaded (_Ready is set in DocumentComplete); with
 * spacing enabled it shows one item per DelayShowWait. ShowAlert raises LateResolveAlertCreating
 * to get the HTML, appends it, trims the page to the maximum item count and calls Popup. Popup
 * fades to full opacity through _FadeTimer and arms _HideTimer. Reset reloads the initial page, so
 * items added during the reload wait in the queue until it completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MISAZO.IEController;
using MISAZO.XmlSerializerSetting;

namespace MISAZO.Controls
{
	/// <summary>
	/// 新着通知のポップアップ
	/// 通知(アイテム)を追加すると、表示する時にLateResolveAlertCreatingでHTMLを作らせてページの末尾に追加し、
	/// フェードインして表示する。一定時間で自動的に隠れる(Opacity 0になる)。
	/// 間隔をあけて表示する設定では、前の表示からDelayShowWaitの間に来たアイテムは_DelayItemsで待たせる
	/// ※自分のスレッドでメッセージループを回して使うので、他のスレッドからはCloseExで閉じる
	/// </summary>
	public class AlertRollForm : Form
	{
		#region 入れ子の型

		/// <summary>遅延解決HTML作成イベントの引数</summary>
		public class LateResolveAlertCreatingEventArgs : EventArgs
		{
			private object _Item;

			public LateResolveAlertCreatingEventArgs(object item)
			{
				_Item = item;
			}

			/// <summary>表示するアイテム</summary>
			public object Item { get { return _Item; } }

			/// <summary>アイテムのHTML(nullのままなら表示しない)</summary>
			public string Html { get; set; }
		}

		/// <summary>遅延解決HTML作成イベントのハンドラ</summary>
		public delegate void LateResolveAlertCreatingEventHandler(object sender, LateResolveAlertCreatingEventArgs args);

		/// <summary>
		/// AlertRollFormの設定(XmlSerializer用)
		/// </summary>
		public class XssAlertRollForm : XSSForm
		{
			/// <summary>
			/// These defaults match the form's own initial values, so a fresh settings object
			/// leaves a new form unchanged.
			/// </summary>
			public bool TopMostEx = true;
			public bool AutoHideEnable = true;
			public int AutoHideWait = 5000;
			public bool DelayShowEnable = false;
			public int DelayShowWait = 2000;

			/// <summary>フォームから設定を読み込む</summary>
			public void ReadSetting(AlertRollForm form)
			{
				// Base form settings come first, then the fields this form adds; WriteSetting
				// applies them in the same order.
				base.ReadSetting(form);
				TopMostEx = form.TopMostEx;
				AutoHideEnable = form.AutoHideEnable;
				AutoHideWait = form.AutoHideWait;
				DelayShowEnable = form.DelayShowEnable;
				DelayShowWait = form.DelayShowWait;
			}

			/// <summary>設定をフォームに反映する</summary>
			public void WriteSetting(AlertRollForm form)
			{
				base.WriteSetting(form);
				form.TopMostEx = TopMostEx;
				form.AutoHideEnable = AutoHideEnable;
				form.AutoHideWait = AutoHideWait;
				form.DelayShowEnable = DelayShowEnable;
				form.DelayShowWait = DelayShowWait;
			}
		}

		#endregion

		#region フィールド

		private IContainer components;
		protected Button buttonClear;
		protected ContextMenuStrip contextMenuStrip;
		protected ToolStripMenuItem ToolStripMenuItem間隔をあけて表示;
		protected ToolStripSeparator toolStripSeparator1;
		protected ToolStripMenuItem ToolStripMenuItem終了する;
		protected WebBrowserSmartScroll webBrowserLog;
		private Timer _FadeTimer;
		private Timer _HideTimer;
		private Timer _DelayTimer;

		/// <summary>表示中のアイテムとそのHTML要素(IEの無い環境では要素はnull)</summary>
		protected Dictionary<object, HtmlElement> _ShownItems = new Dictionary<object, HtmlElement>();
		/// <summary>表示待ちのアイテム(古い順)</summary>
		protected List<object> _DelayItems = new List<object>();

		/// <summary>
		/// Keys of _ShownItems, oldest first. The dictionary keeps no order, so this list decides
		/// which item is dropped when _MaxItemCount is exceeded, and RemoveAlert scans it.
		/// </summary>
		private List<object> _ShownOrder = new List<object>();
		/// <summary>
		/// Kept so Reset can reload the same base page.
		/// </summary>
		private string _InitialHtml;
		private int _MaxItemCount;
		/// <summary>
		/// False from construction or Reset until the page's DocumentComplete fires; while it is
		/// false every new item is queued.
		/// </summary>
		private bool _Ready;
		/// <summary>
		/// Set when CloseEx runs before the window handle exists; OnShown then closes the form.
		/// </summary>
		private bool _CloseRequested;
		/// <summary>
		/// One-shot callback from Reset, taken and cleared on the next DocumentComplete.
		/// </summary>
		private MethodInvoker _ResetedAction;
		/// <summary>
		/// MinValue, so the spacing check never holds back the first item.
		/// </summary>
		private DateTime _LastShowTime = DateTime.MinValue;
		/// <summary>
		/// 1.0 while popping up and 0.0 while hiding; _FadeTimer steps Opacity toward it.
		/// </summary>
		private double _TargetOpacity;
		private bool _TopMostEx = true;
		private int _AutoHideWait = 5000;
		private int _DelayShowWait = 2000;

		#endregion

		/// <summary>終了するが選ばれた</summary>
		public event EventHandler EndClicked;
		/// <summary>アイテムを表示する時にHTMLを作る</summary>
		public event LateResolveAlertCreatingEventHandler LateResolveAlertCreating;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="title">タイトル</param>
		/// <param name="initialHtml">アイテムを追加していく元のページ</param>
		/// <param name="autoScroll">追加したアイテムまでスクロールする</param>
		/// <param name="maxItemCount">表示するアイテムの最大数(超えると古い物から消す)</param>
		public AlertRollForm(string title, string initialHtml, bool autoScroll, int maxItemCount)
		{
			InitializeComponent();

			Text = title;
			_InitialHtml = initialHtml;
			_MaxItemCount = maxItemCount;
			webBrowserLog.AutoScrollEnabled = autoScroll;
			// AutoHideEnable is an auto-property that would otherwise start as false.
			AutoHideEnable = true;

			// Subscribed before ShowHtml so that the first page load sets _Ready and releases any
			// queued items.
			webBrowserLog.Browser.DocumentComplete += webBrowserLog_Browser_DocumentComplete;
			webBrowserLog.ShowHtml(_InitialHtml, true);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			this.webBrowserLog = new WebBrowserSmartScroll();
			this.buttonClear = new Button();
			this.contextMenuStrip = new ContextMenuStrip(this.components);
			this.ToolStripMenuItem間隔をあけて表示 = new ToolStripMenuItem();
			this.toolStripSeparator1 = new ToolStripSeparator();
			this.ToolStripMenuItem終了する = new ToolStripMenuItem();
			this._FadeTimer = new Timer(this.components);
			this._HideTimer = new Timer(this.components);
			this._DelayTimer = new Timer(this.components);
			this.contextMenuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// webBrowserLog
			// 
			this.webBrowserLog.ContextMenuStrip = this.contextMenuStrip;
			this.webBrowserLog.Dock = DockStyle.Fill;
			this.webBrowserLog.Name = "webBrowserLog";
			this.webBrowserLog.SuppressF5 = true;
			this.webBrowserLog.TabIndex = 0;
			// 
			// buttonClear
			// 
			this.buttonClear.Dock = DockStyle.Bottom;
			this.buttonClear.Name = "buttonClear";
			this.buttonClear.Size = new Size(300, 23);
			this.buttonClear.TabIndex = 1;
			this.buttonClear.Text = "クリア";
			this.buttonClear.Click += new EventHandler(this.buttonClear_Click);
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new ToolStripItem[] {
				this.ToolStripMenuItem間隔をあけて表示,
				this.toolStripSeparator1,
				this.ToolStripMenuItem終了する});
			this.contextMenuStrip.Name = "contextMenuStrip";
			// 
			// ToolStripMenuItem間隔をあけて表示
			// 
			this.ToolStripMenuItem間隔をあけて表示.CheckOnClick = true;
			this.ToolStripMenuItem間隔をあけて表示.Name = "ToolStripMenuItem間隔をあけて表示";
			this.ToolStripMenuItem間隔をあけて表示.Text = "間隔をあけて表示";
			// 
			// ToolStripMenuItem終了する
			// 
			this.ToolStripMenuItem終了する.Name = "ToolStripMenuItem終了する";
			this.ToolStripMenuItem終了する.Text = "終了する";
			this.ToolStripMenuItem終了する.Click += new EventHandler(this.ToolStripMenuItem終了する_Click);
			// 
			// timers
			// 
			this._FadeTimer.Interval = 50;
			this._FadeTimer.Tick += new EventHandler(this._FadeTimer_Tick);
			this._HideTimer.Tick += new EventHandler(this._HideTimer_Tick);
			this._DelayTimer.Tick += new EventHandler(this._DelayTimer_Tick);
			// 
			// AlertRollForm
			// 
			this.ClientSize = new Size(300, 200);
			this.Controls.Add(this.webBrowserLog);
			this.Controls.Add(this.buttonClear);
			this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
			this.Name = "AlertRollForm";
			this.ShowInTaskbar = false;
			this.contextMenuStrip.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		protected override void Dispose(bool disposing)
		{
			// components owns the three timers and the context menu created in
			// InitializeComponent, so disposing it stops and frees them.
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		#region 設定

		/// <summary>表示する時に最前面にする</summary>
		public bool TopMostEx { get { return _TopMostEx; } set { _TopMostEx = value; TopMost = value; } }
		/// <summary>自動的に隠す</summary>
		public bool AutoHideEnable { get; set; }
		/// <summary>最後に表示してから隠すまでの時間(ms)</summary>
		public int AutoHideWait { get { return _AutoHideWait; } set { _AutoHideWait = Math.Max(1, value); } }
		/// <summary>間隔をあけて表示する</summary>
		public bool DelayShowEnable { get { return ToolStripMenuItem間隔をあけて表示.Checked; } set { ToolStripMenuItem間隔をあけて表示.Checked = value; } }
		/// <summary>表示の間隔(ms)</summary>
		public int DelayShowWait { get { return _DelayShowWait; } set { _DelayShowWait = Math.Max(1, value); } }

		#endregion

		/// <summary>
		/// Showing the popup does not take focus from the window the user is working in.
		/// </summary>
		protected override bool ShowWithoutActivation { get { return true; } }

		#region 公開メソッド

		/// <summary>
		/// アイテムを追加する。HTMLは表示する時にLateResolveAlertCreatingで作る
		/// </summary>
		public void AddLateResolveAlert(object item)
		{
			// An item is queued in three cases: the page is still loading, older items are already
			// waiting (so order is kept), or spacing is on and the last item was shown less than
			// DelayShowWait ago. For example, with 2000 ms and a show 500 ms ago, the item waits.
			if (!_Ready || _DelayItems.Count > 0
				|| (DelayShowEnable && (DateTime.Now - _LastShowTime).TotalMilliseconds < DelayShowWait))
			{
				_DelayItems.Add(item);
				// StartDelayTimer leaves a running timer alone, so repeated adds do not push back
				// the next tick.
				StartDelayTimer();
				return;
			}
			ShowAlert(item);
		}

		/// <summary>
		/// 表示中のアイテムを消す
		/// </summary>
		public void RemoveAlert(HtmlElement element)
		{
			// The key is found by comparing the stored elements. The break is required: RemoveItem
			// changes _ShownOrder, and continuing the foreach afterwards would throw.
			foreach (object key in _ShownOrder)
			{
				if (_ShownItems[key] == element)
				{
					RemoveItem(key);
					break;
				}
			}
		}

		/// <summary>
		/// 表示する(フェードイン)。自動的に隠す設定なら時間が来たらフェードアウトする
		/// </summary>
		public void Popup()
		{
			if (!Visible)
				Show();
			// TopMost is reapplied from the TopMostEx setting on every popup.
			TopMost = _TopMostEx;
			_TargetOpacity = 1.0;
			_FadeTimer.Start();
			// Stopping before restarting makes each popup begin the full AutoHideWait countdown
			// again.
			_HideTimer.Stop();
			if (AutoHideEnable)
			{
				_HideTimer.Interval = AutoHideWait;
				_HideTimer.Start();
			}
		}

		/// <summary>
		/// 閉じる(他のスレッドから呼んでもよい)
		/// </summary>
		public void CloseEx()
		{
			if (InvokeRequired)
			{
				// From another thread, the close is posted to this form's own thread.
				BeginInvoke((MethodInvoker)Close);
			}
			else if (IsHandleCreated)
			{
				Close();
			}
			else
			{
				// まだ表示前なので、表示したら閉じる
				_CloseRequested = true;
			}
		}

		/// <summary>
		/// 表示中のアイテムを忘れて元のページを読み直す。読み終わったらresetedActionを呼ぶ
		/// </summary>
		public virtual void Reset(MethodInvoker resetedAction)
		{
			// _Ready goes false first, so items added during the reload are queued instead of
			// being appended to the page that is being replaced.
			_Ready = false;
			// Old elements are forgotten rather than removed, because the reload discards the page
			// that held them.
			_ShownItems.Clear();
			_ShownOrder.Clear();
			// Called from DocumentComplete after the reload; a later Reset replaces an earlier
			// callback that has not run yet.
			_ResetedAction = resetedAction;
			webBrowserLog.ShowHtml(_InitialHtml, true);
		}

		/// <summary>
		/// 全てのアイテムを消して隠す
		/// </summary>
		public virtual void Clear()
		{
			// The queue is emptied before Reset so that nothing waiting reappears after the
			// reload.
			_DelayItems.Clear();
			_DelayTimer.Stop();
			Reset(null);
			// The hide timer is stopped so it cannot start the fade-out again; the form fades out
			// instead of vanishing at once.
			_HideTimer.Stop();
			_TargetOpacity = 0.0;
			_FadeTimer.Start();
		}

		#endregion

		#region 内部処理

		private void ShowAlert(object item)
		{
			var args = new LateResolveAlertCreatingEventArgs(item);
			if (LateResolveAlertCreating != null)
				LateResolveAlertCreating(this, args);
			// If the handler leaves Html null, or there is no handler, the item is skipped
			// entirely: it is not shown, not recorded and not counted for spacing.
			if (args.Html == null)
				return;

			// Stays null when the document or its body is missing; the item is still tracked, so
			// the count limit applies to it.
			HtmlElement element = null;
			using (IE ie = IE.GetIE(webBrowserLog.Browser.Document))
			{
				// IEの無い環境ではHtmlDocumentが無いので、アイテムの管理だけ行う
				if (ie.Document != null && ie.Document.Body != null)
				{
					element = ie.Document.CreateElement("div");
					element.InnerHtml = args.Html;
					ie.Document.Body.AppendChild(element);
					// ScrollIntoView(false) aligns the new element with the bottom of the view.
					if (webBrowserLog.AutoScrollEnabled)
						element.ScrollIntoView(false);
				}
			}
			_ShownItems[item] = element;
			_ShownOrder.Add(item);
			// Oldest items are dropped first. For example, with maxItemCount 3, adding a fourth
			// item removes the first one added.
			while (_ShownOrder.Count > _MaxItemCount)
				RemoveItem(_ShownOrder[0]);

			// Recorded for the spacing check in AddLateResolveAlert.
			_LastShowTime = DateTime.Now;
			Popup();
		}

		private void RemoveItem(object key)
		{
			HtmlElement element = _ShownItems[key];
			_ShownItems.Remove(key);
			_ShownOrder.Remove(key);
			if (element != null)
				element.OuterHtml = string.Empty;
		}

		private void StartDelayTimer()
		{
			// A running timer is left alone so its pending interval is not restarted.
			if (_DelayTimer.Enabled)
				return;
			// Without spacing, a 1 ms interval releases the queue on the next tick; with spacing,
			// the first queued item waits DelayShowWait.
			_DelayTimer.Interval = DelayShowEnable ? DelayShowWait : 1;
			_DelayTimer.Start();
		}

		private void webBrowserLog_Browser_DocumentComplete(object sender, AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEvent e)
		{
			_Ready = true;
			// The callback is cleared before it is called, so a Reset made inside it can store a
			// new callback without that callback being wiped.
			MethodInvoker action = _ResetedAction;
			_ResetedAction = null;
			if (action != null)
				action();
			// Items queued while the page was loading are released here.
			if (_DelayItems.Count > 0)
				StartDelayTimer();
		}

		private void _DelayTimer_Tick(object sender, EventArgs e)
		{
			// If a Reset started after the timer was armed, ticks do nothing and the timer keeps
			// running until the page is ready again.
			if (!_Ready)
				return;
			// Without spacing, the loop shows every queued item in one tick; with spacing, it
			// shows one item and leaves. For example, three queued items at 2000 ms appear 2 s
			// apart, and the tick after the last one stops the timer.
			do
			{
				if (_DelayItems.Count == 0)
				{
					_DelayTimer.Stop();
					return;
				}
				object item = _DelayItems[0];
				_DelayItems.RemoveAt(0);
				ShowAlert(item);
			}
			while (!DelayShowEnable);
			// Reached only with spacing on: the next item waits the current DelayShowWait,
			// replacing the first interval of 1 ms or DelayShowWait.
			_DelayTimer.Interval = DelayShowWait;
		}

		private void _HideTimer_Tick(object sender, EventArgs e)
		{
			// マウスが乗っている間は隠さない
			if (Bounds.Contains(Control.MousePosition))
				return;
			// While the pointer is over the form, the check is repeated every AutoHideWait; once
			// the pointer is outside, the timer stops and the fade-out begins.
			_HideTimer.Stop();
			_TargetOpacity = 0.0;
			_FadeTimer.Start();
		}

		private void _FadeTimer_Tick(object sender, EventArgs e)
		{
			// Opacity moves 0.1 per 50 ms tick toward the target. The Min/Max clamp makes the last
			// step land exactly on the target, so the equality test below ends the fade.
			double opacity = Opacity;
			if (opacity < _TargetOpacity)
				opacity = Math.Min(_TargetOpacity, opacity + 0.1);
			else
				opacity = Math.Max(_TargetOpacity, opacity - 0.1);
			Opacity = opacity;
			if (opacity == _TargetOpacity)
				_FadeTimer.Stop();
		}

		protected override void OnLoad(EventArgs e)
		{
			// 設定で配置されていなければ(XSSForm.WriteSettingはManualにする)、派生クラスで決まった大きさで画面の右下に置く
			if (StartPosition != FormStartPosition.Manual)
			{
				Rectangle area = Screen.PrimaryScreen.WorkingArea;
				StartPosition = FormStartPosition.Manual;
				// Bottom-right corner of the primary screen's working area, so the taskbar is not
				// covered.
				Location = new Point(area.Right - Width, area.Bottom - Height);
			}
			base.OnLoad(e);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// Posted rather than called directly, so the close happens after the Shown handling
			// has finished.
			if (_CloseRequested)
				BeginInvoke((MethodInvoker)Close);
		}

		private void buttonClear_Click(object sender, EventArgs e)
		{
			Clear();
		}

		private void ToolStripMenuItem終了する_Click(object sender, EventArgs e)
		{
			// EndClicked is raised before Close, so handlers run while the form is still open.
			if (EndClicked != null)
				EndClicked(this, EventArgs.Empty);
			Close();
		}

		#endregion
	}
}
