/*
 * A dialog that wraps one ITargetSettingControl with shared settings for name, streaming, timer
 * and points. Both constructors store the owner and the control before calling
 * InitializeComponent, because the layout reads the control's title, descriptions and size. They
 * then load values, pass this form to the control's Initialize, and sync the enabled states. The
 * editing constructor reads everything from the control's view provider and its Target, while the
 * other takes explicit defaults. On OK the control's Accept runs first and can veto. Results are
 * written into the Target only when editing; otherwise they stay in the result properties.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 取得対象の設定画面。上に取得対象ごとの設定部品(ITargetSettingControl)、下に共通の設定
	/// （名前、ストリーミング、タイマー、ポイント）を並べる。
	/// 新規作成の時は結果をプロパティで返し、既存の取得対象の時はOKで取得対象へ反映する。
	/// </summary>
	public class FormTargetSetting : Form
	{
		/// <summary>【p】設定部品</summary>
		private ITargetSettingControl _Control;
		/// <summary>【p】メイン画面</summary>
		private FormTwitter _Owner;
		/// <summary>【p】編集中の取得対象の表示（新規ならnull）</summary>
		private FormTwitter.ViewProviderTarget _ViewProvider;

		private TreeView treeViewPages;
		private Label labelDescription;
		private Panel panelControl;
		private TextBox textBoxAlias;
		private CheckBox checkBoxAdvancedMode;
		private CheckBox checkBoxStreaming;
		private CheckBox checkBoxTimer;
		private NumericUpDown numericUpDownTimerSpan;
		/// <summary>
		/// Index 0 belongs to PointDescriptionA, 1 to B and 2 to C. All three boxes always exist,
		/// but each is hidden when its description is null.
		/// </summary>
		private GroupBox[] groupBoxPoints = new GroupBox[3];
		private NumericUpDown[] numericUpDownOpen = new NumericUpDown[3];
		private NumericUpDown[] numericUpDownTalk = new NumericUpDown[3];
		private Button buttonOK;
		private Button buttonCancel;

		/// <summary>
		/// 既存の取得対象を編集する
		/// </summary>
		/// <param name="owner">メイン画面</param>
		/// <param name="control">設定部品（ViewProviderを持つ）</param>
		public FormTargetSetting(FormTwitter owner, ITargetSettingControl control)
		{
			_Owner = owner;
			_Control = control;
			// This constructor requires a control that carries a view provider; a null one throws
			// at the Target read below.
			_ViewProvider = control.ViewProvider;
			InitializeComponent();

			Target target = _ViewProvider.Target;
			textBoxAlias.Text = _ViewProvider.Alias;
			checkBoxAdvancedMode.Checked = target.AdvancedMode;
			checkBoxStreaming.Enabled = target.IsStreamingCheck;
			checkBoxStreaming.Checked = target.StreamingCheck;
			checkBoxTimer.Enabled = target.IsTimerCheck;
			checkBoxTimer.Checked = target.TimerCheck;
			SetSpan(target.TimerCheckSpan);
			// Without AdvancedMode the spinners show the target's default points rather than its
			// stored ones.
			SetPoint(0, target.AdvancedMode ? target.OpenPoint : target.DefaultOpenPoint, target.AdvancedMode ? target.TalkPoint : target.DefaultTalkPoint);
			TargetUser user = target as TargetUser;
			if (user != null)
			{
				SetPoint(1, user.AdvancedMode ? user.OpenPointUnknown : user.DefaultOpenPointUnknown, user.AdvancedMode ? user.TalkPointUnknown : user.DefaultTalkPointUnknown);
				SetPoint(2, user.AdvancedMode ? user.OpenPointReply : user.DefaultOpenPointReply, user.AdvancedMode ? user.TalkPointReply : user.DefaultTalkPointReply);
			}
			// Called after _Owner is set and the fields are loaded, so the control can reach
			// FormTwitter and may change its title before UpdateEnabled reads it.
			_Control.Initialize(this);
			UpdateEnabled();
		}

		/// <summary>
		/// 新しい取得対象を作る
		/// </summary>
		/// <param name="owner">メイン画面</param>
		/// <param name="control">設定部品</param>
		/// <param name="advancedMode">ポイントを個別に設定するか</param>
		/// <param name="streamingEnabled">ストリーミングを選べるか</param>
		/// <param name="streaming">ストリーミングの初期値</param>
		/// <param name="timerEnabled">タイマーを選べるか</param>
		/// <param name="timer">タイマーの初期値</param>
		/// <param name="timerSpan">タイマーの間隔(秒)</param>
		/// <param name="openPoint">表示ポイントの初期値</param>
		/// <param name="talkPoint">読み上げポイントの初期値</param>
		public FormTargetSetting(FormTwitter owner, ITargetSettingControl control, bool advancedMode, bool streamingEnabled, bool streaming, bool timerEnabled, bool timer, int timerSpan, int openPoint, int talkPoint)
		{
			_Owner = owner;
			_Control = control;
			InitializeComponent();

			checkBoxAdvancedMode.Checked = advancedMode;
			checkBoxStreaming.Enabled = streamingEnabled;
			checkBoxStreaming.Checked = streaming;
			checkBoxTimer.Enabled = timerEnabled;
			checkBoxTimer.Checked = timer;
			SetSpan(timerSpan);
			SetPoint(0, openPoint, talkPoint);
			// Only user controls get B and C defaults. For other controls those spinners stay at 0
			// and hidden.
			if (control is ControlTargetSettingUser)
			{
				SetPoint(1, TargetUser.DefaultOpenPointUnknownValue, TargetUser.DefaultTalkPointUnknownValue);
				SetPoint(2, TargetUser.DefaultOpenPointReplyValue, TargetUser.DefaultTalkPointReplyValue);
			}
			_Control.Initialize(this);
			UpdateEnabled();
		}

		#region 結果

		/// <summary>メイン画面</summary>
		public FormTwitter FormTwitter { get { return _Owner; } }
		/// <summary>ポイントを個別に設定するか</summary>
		public bool AdvancedMode { get { return checkBoxAdvancedMode.Checked; } }
		/// <summary>ツリーに表示する名前（空なら設定部品のタイトル）</summary>
		public string Alias { get { return textBoxAlias.Text.Trim().Length == 0 ? _Control.Title : textBoxAlias.Text.Trim(); } }
		/// <summary>ストリーミングで取得するか</summary>
		public bool Streaming { get { return checkBoxStreaming.Enabled && checkBoxStreaming.Checked; } }
		/// <summary>タイマーで取得するか</summary>
		public bool Timer { get { return checkBoxTimer.Enabled && checkBoxTimer.Checked; } }
		/// <summary>タイマーの間隔(秒)</summary>
		public int TimerSpan { get { return (int)numericUpDownTimerSpan.Value; } }
		/// <summary>
		/// A is the main point pair; B and C are written back only to user targets.
		/// </summary>
		public int OpenPointA { get { return (int)numericUpDownOpen[0].Value; } }
		public int TalkPointA { get { return (int)numericUpDownTalk[0].Value; } }
		public int OpenPointB { get { return (int)numericUpDownOpen[1].Value; } }
		public int TalkPointB { get { return (int)numericUpDownTalk[1].Value; } }
		public int OpenPointC { get { return (int)numericUpDownOpen[2].Value; } }
		public int TalkPointC { get { return (int)numericUpDownTalk[2].Value; } }

		#endregion

		private void SetSpan(int span)
		{
			// Clamps the value to the spinner range instead of throwing: 100000 becomes 86400 and
			// -5 becomes 0.
			numericUpDownTimerSpan.Value = Math.Max(numericUpDownTimerSpan.Minimum, Math.Min(numericUpDownTimerSpan.Maximum, span));
		}

		private void SetPoint(int i, int open, int talk)
		{
			// Points are clamped to -99..99, so 150 becomes 99.
			numericUpDownOpen[i].Value = Math.Max(numericUpDownOpen[i].Minimum, Math.Min(numericUpDownOpen[i].Maximum, open));
			numericUpDownTalk[i].Value = Math.Max(numericUpDownTalk[i].Minimum, Math.Min(numericUpDownTalk[i].Maximum, talk));
		}

		private void UpdateEnabled()
		{
			numericUpDownTimerSpan.Enabled = checkBoxTimer.Enabled && checkBoxTimer.Checked;
			foreach (GroupBox gb in groupBoxPoints)
			{
				gb.Enabled = checkBoxAdvancedMode.Checked;
			}
			// Renames the single tree node to the control's current title.
			treeViewPages.Nodes[0].Text = _Control.Title;
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			// Accept can refuse and keep the dialog open. For new user and list targets, it is
			// also where the ID is resolved.
			if (!_Control.Accept())
			{
				return;
			}
			if (_ViewProvider != null)
			{
				Target target = _ViewProvider.Target;
				_ViewProvider.Alias = Alias;
				target.AdvancedMode = AdvancedMode;
				// StreamingCheck is written only when it actually changes, and a restart happens
				// only while the client has a stream.
				if (target.IsStreamingCheck && target.StreamingCheck != Streaming)
				{
					target.StreamingCheck = Streaming;
					// 接続中のストリーミングは対象を変えて再接続する
					if (_Owner.Client.Streaming != null) { _Owner.RestartStreaming(); }
				}
				// Timer values are stored only for targets that support a timer. When the checkbox
				// is disabled, Timer reads false.
				if (target.IsTimerCheck)
				{
					target.TimerCheck = Timer;
					target.TimerCheckSpan = TimerSpan;
				}
				// When AdvancedMode is off, the stored points are left as they are, so turning the
				// mode on again later shows them.
				if (AdvancedMode)
				{
					target.OpenPoint = OpenPointA;
					target.TalkPoint = TalkPointA;
					TargetUser user = target as TargetUser;
					if (user != null)
					{
						user.OpenPointUnknown = OpenPointB;
						user.TalkPointUnknown = TalkPointB;
						user.OpenPointReply = OpenPointC;
						user.TalkPointReply = TalkPointC;
					}
				}
				target.SettingChange();
			}
			DialogResult = DialogResult.OK;
			Close();
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			// The control is told about the cancel before the dialog closes, even though the
			// controls shown here do nothing in Cancel.
			_Control.Cancel();
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Rows stack downward from the control's height, and the dialog is at least 530 by 424.
		/// Example: a 26 px user control puts the name row at y=42, streaming at 70, timer at 94,
		/// the detail checkbox at 122, the three point boxes at 148, 204 and 260, and the buttons
		/// at 320. That ends at y=352, so the height becomes 424.
		/// </summary>
		private void InitializeComponent()
		{
			Control control = (Control)_Control;
			this.SuspendLayout();
			this.Text = "取得対象の設定";
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.AutoScaleMode = AutoScaleMode.Font;

			treeViewPages = new TreeView();
			treeViewPages.Location = new Point(8, 8);
			treeViewPages.Size = new Size(150, 200);
			treeViewPages.HideSelection = false;
			treeViewPages.Nodes.Add(_Control.Title);
			treeViewPages.SelectedNode = treeViewPages.Nodes[0];

			labelDescription = new Label();
			labelDescription.Location = new Point(8, 216);
			labelDescription.Size = new Size(150, 200);
			labelDescription.Text = _Control.Description;

			panelControl = new Panel();
			panelControl.Location = new Point(166, 8);
			panelControl.AutoSize = true;
			panelControl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			control.Location = new Point(0, 0);
			panelControl.Controls.Add(control);
			int y = 8 + Math.Max(control.Height, 0) + 8;

			int x = 166;
			Label labelAlias = new Label();
			labelAlias.Text = "名前";
			labelAlias.AutoSize = true;
			labelAlias.Location = new Point(x, y + 3);
			textBoxAlias = new TextBox();
			textBoxAlias.Location = new Point(x + 60, y);
			textBoxAlias.Width = 290;
			y += 28;

			checkBoxStreaming = new CheckBox();
			checkBoxStreaming.Text = "ストリーミングで取得する";
			checkBoxStreaming.AutoSize = true;
			checkBoxStreaming.Location = new Point(x, y);
			y += 24;

			checkBoxTimer = new CheckBox();
			checkBoxTimer.Text = "タイマーで取得する　間隔(秒)";
			checkBoxTimer.AutoSize = true;
			checkBoxTimer.Location = new Point(x, y);
			checkBoxTimer.CheckedChanged += delegate { UpdateEnabled(); };
			numericUpDownTimerSpan = new NumericUpDown();
			numericUpDownTimerSpan.Minimum = 0;
			numericUpDownTimerSpan.Maximum = 86400;
			numericUpDownTimerSpan.Location = new Point(x + 220, y - 2);
			numericUpDownTimerSpan.Width = 80;
			y += 28;

			checkBoxAdvancedMode = new CheckBox();
			checkBoxAdvancedMode.Text = "ポイントを個別に設定する（詳細設定）";
			checkBoxAdvancedMode.AutoSize = true;
			checkBoxAdvancedMode.Location = new Point(x, y);
			checkBoxAdvancedMode.CheckedChanged += delegate { UpdateEnabled(); };
			y += 26;

			string[] titles = new string[] { _Control.PointDescriptionA, _Control.PointDescriptionB, _Control.PointDescriptionC };
			for (int i = 0; i < 3; i++)
			{
				GroupBox gb = new GroupBox();
				gb.Text = titles[i];
				gb.Location = new Point(x, y);
				gb.Size = new Size(350, 50);
				gb.Visible = titles[i] != null;
				Label lo = new Label(); lo.Text = "表示ポイント"; lo.AutoSize = true; lo.Location = new Point(10, 22);
				NumericUpDown no = new NumericUpDown(); no.Minimum = -99; no.Maximum = 99; no.Location = new Point(90, 19); no.Width = 60;
				Label lt = new Label(); lt.Text = "読み上げポイント"; lt.AutoSize = true; lt.Location = new Point(170, 22);
				NumericUpDown nt = new NumericUpDown(); nt.Minimum = -99; nt.Maximum = 99; nt.Location = new Point(270, 19); nt.Width = 60;
				gb.Controls.AddRange(new Control[] { lo, no, lt, nt });
				groupBoxPoints[i] = gb;
				numericUpDownOpen[i] = no;
				numericUpDownTalk[i] = nt;
				if (gb.Visible) { y += 56; }
			}

			buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.Location = new Point(x + 190, y + 4);
			buttonOK.Click += new EventHandler(buttonOK_Click);
			buttonCancel = new Button();
			buttonCancel.Text = "キャンセル";
			buttonCancel.Location = new Point(x + 275, y + 4);
			buttonCancel.Click += new EventHandler(buttonCancel_Click);
			y += 36;

			this.AcceptButton = buttonOK;
			this.CancelButton = buttonCancel;
			this.ClientSize = new Size(Math.Max(x + Math.Max(control.Width, 360), 530), Math.Max(y, 424));
			this.Controls.AddRange(new Control[] { treeViewPages, labelDescription, panelControl, labelAlias, textBoxAlias,
				checkBoxStreaming, checkBoxTimer, numericUpDownTimerSpan, checkBoxAdvancedMode,
				groupBoxPoints[0], groupBoxPoints[1], groupBoxPoints[2], buttonOK, buttonCancel });
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
