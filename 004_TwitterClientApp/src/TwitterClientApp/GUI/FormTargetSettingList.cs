/*
 * Lists the owner's fetch targets in a grid, one row per target, and lets the streaming, timer and
 * interval cells be edited in place. Each row's Tag holds its ViewProviderTarget, and both event
 * handlers read the target back from it. A cell edit is written straight into the Target, followed
 * by SettingChange, so the change applies while the form is still open. Double-clicking a row
 * opens that target's own settings dialog. When that dialog returns OK, the name cell is
 * refreshed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 取得対象の一覧。ストリーミング・タイマー・間隔をまとめて変えられる（変更はすぐ反映）
	/// 行をダブルクリックするとその取得対象の設定画面を開く
	/// </summary>
	public class FormTargetSettingList : Form
	{
		private FormTwitter _Owner;
		private System.Collections.Generic.List<FormTwitter.ViewProviderTarget> _Targets;

		private DataGridView dataGridView;
		private Button buttonClose;

		public FormTargetSettingList(FormTwitter owner)
		{
			_Owner = owner;
			InitializeComponent();
			_Targets = owner.GetViewProviderTargetList();
			foreach (var vp in _Targets)
			{
				Target t = vp.Target;
				// A check box shows ticked only when the target type supports that kind of check
				// and the flag is on. For example, with IsStreamingCheck false the cell is
				// unticked even if StreamingCheck is true. The two point columns show the advanced
				// values when AdvancedMode is set, and the defaults otherwise.
				int index = dataGridView.Rows.Add(vp.Alias, t.GetType().Name.Replace("Target", ""),
					t.IsStreamingCheck && t.StreamingCheck, t.IsTimerCheck && t.TimerCheck, t.TimerCheckSpan,
					t.AdvancedMode ? t.OpenPoint : t.DefaultOpenPoint, t.AdvancedMode ? t.TalkPoint : t.DefaultTalkPoint, t.NotReadIds.Count);
				DataGridViewRow row = dataGridView.Rows[index];
				row.Tag = vp;
				// Cells for check kinds the target type does not support are locked, so the
				// value-changed handler never sees edits to them.
				row.Cells[2].ReadOnly = !t.IsStreamingCheck;
				row.Cells[3].ReadOnly = !t.IsTimerCheck;
				row.Cells[4].ReadOnly = !t.IsTimerCheck;
			}
		}

		private void dataGridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
		{
			// Header cells report RowIndex -1.
			if (e.RowIndex < 0) return;
			DataGridViewRow row = dataGridView.Rows[e.RowIndex];
			var vp = row.Tag as FormTwitter.ViewProviderTarget;
			if (vp == null) return;
			object value = row.Cells[e.ColumnIndex].Value;
			switch (e.ColumnIndex)
			{
				case 2:
					vp.Target.StreamingCheck = (bool)value;
					break;
				case 3:
					vp.Target.TimerCheck = (bool)value;
					break;
				case 4:
					int span;
					// Text that is empty, not a number, or negative puts the current span back
					// into the cell. Setting Value raises this handler again for column 4, which
					// then parses the restored value and applies it.
					if (value != null && int.TryParse(value.ToString(), out span) && span >= 0)
						vp.Target.TimerCheckSpan = span;
					else
						row.Cells[4].Value = vp.Target.TimerCheckSpan;
					break;
				// Every other column is read-only, so returning here also skips SettingChange.
				default:
					return;
			}
			// SettingChange re-registers the target with the client's update timer according to
			// the new flags. UpdateNode failures are swallowed, so the edited value stays in
			// place.
			vp.Target.SettingChange();
			try { vp.UpdateNode(); }
			catch { }
		}

		private void dataGridView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0) return;
			var vp = dataGridView.Rows[e.RowIndex].Tag as FormTwitter.ViewProviderTarget;
			if (vp == null || !vp.HasSettingForm) return;
			using (Form f = vp.CreateSettingForm())
			{
				if (f != null && f.ShowDialog(this) == DialogResult.OK)
				{
					try { vp.UpdateNode(); }
					catch { }
					// Only the name cell is refreshed. The other cells keep the values loaded when
					// this form opened.
					DataGridViewRow row = dataGridView.Rows[e.RowIndex];
					row.Cells[0].Value = vp.Alias;
				}
			}
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.Text = "取得対象の一覧";
			this.ClientSize = new Size(640, 360);
			this.StartPosition = FormStartPosition.CenterParent;
			dataGridView = new DataGridView();
			dataGridView.Dock = DockStyle.Fill;
			dataGridView.AllowUserToAddRows = false;
			dataGridView.AllowUserToDeleteRows = false;
			dataGridView.RowHeadersVisible = false;
			dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			dataGridView.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "名前", ReadOnly = true, Width = 160 });
			dataGridView.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "種類", ReadOnly = true, Width = 80 });
			dataGridView.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "ストリーミング", Width = 80 });
			dataGridView.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "タイマー", Width = 60 });
			dataGridView.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "間隔(秒)", Width = 60 });
			dataGridView.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "表示P", ReadOnly = true, Width = 50 });
			dataGridView.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "読上P", ReadOnly = true, Width = 50 });
			dataGridView.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "未読", ReadOnly = true, Width = 50 });
			dataGridView.CellValueChanged += new DataGridViewCellEventHandler(dataGridView_CellValueChanged);
			dataGridView.CellDoubleClick += new DataGridViewCellEventHandler(dataGridView_CellDoubleClick);
			dataGridView.CurrentCellDirtyStateChanged += delegate
			{
				// チェックボックスの変更をすぐ確定させる
				if (dataGridView.IsCurrentCellDirty && dataGridView.CurrentCell is DataGridViewCheckBoxCell)
					dataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
			};
			buttonClose = new Button();
			buttonClose.Text = "閉じる";
			buttonClose.Dock = DockStyle.Bottom;
			buttonClose.DialogResult = DialogResult.OK;
			this.CancelButton = buttonClose;
			this.Controls.Add(dataGridView);
			this.Controls.Add(buttonClose);
			this.ResumeLayout(false);
		}
	}
}
