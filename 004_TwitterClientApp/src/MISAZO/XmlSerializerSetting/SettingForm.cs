/*
 * Builds a settings dialog from an ISettingFormData object. The constructor reflects over the
 * data's public instance fields and lists every field whose value is a property-grid page or a
 * user-control page. When the form is shown, user-control pages get OnSettingFormShown, and
 * property-grid pages have the values of their browsable, writable properties recorded. Picking an
 * entry shows that page on the right, creating its PropertyGrid only on first use. On close,
 * Cancel restores the recorded values, the grids are disposed, user-control pages are told how the
 * form closed, and OK finally calls WriteSettings on the data's Setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MISAZO.XmlSerializerSetting
{
	/// <summary>
	/// ISettingFormDataの設定画面
	/// 左の一覧でページ(公開フィールドのISettingPropertyGrid/ISettingUserControl)を選び、右に表示する。
	/// OKで閉じると設定のWriteSettingsが呼ばれる
	/// </summary>
	public class SettingForm : Form
	{
		/// <summary>
		/// 設定画面の閉じ方
		/// </summary>
		public enum CloseKind
		{
			OK,
			Cancel,
		}

		private ISettingFormData _Data;
		/// <summary>
		/// _Pages and the list box items are filled in the same loop, so their indices match;
		/// ShowPage depends on this.
		/// </summary>
		private List<object> _Pages = new List<object>();
		/// <summary>
		/// One grid is kept per page, so switching back shows the same grid. All of them are
		/// disposed in OnFormClosed.
		/// </summary>
		private Dictionary<object, PropertyGrid> _Grids = new Dictionary<object, PropertyGrid>();
		// PropertyGridのページの表示時の値 (キャンセルで戻す)
		private List<OrgValue> _OrgValues = new List<OrgValue>();
		private class OrgValue
		{
			public object Page;
			public PropertyDescriptor Property;
			public object Value;
		}
		private ListBox _ListPages;
		private Panel _PanelPage;

		public SettingForm(ISettingFormData data)
		{
			_Data = data;
			this.Text = data.Title;
			this.ClientSize = new Size(640, 440);
			this.StartPosition = FormStartPosition.CenterParent;
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.ShowInTaskbar = false;

			_PanelPage = new Panel();
			_PanelPage.Dock = DockStyle.Fill;
			_ListPages = new ListBox();
			_ListPages.Dock = DockStyle.Left;
			_ListPages.Width = 160;
			_ListPages.IntegralHeight = false;
			_ListPages.SelectedIndexChanged += delegate(object sender, EventArgs e) { ShowPage(_ListPages.SelectedIndex); };
			Button buttonOK = new Button();
			buttonOK.Text = "OK";
			// A button's DialogResult closes the form and sets the form's DialogResult, which
			// OnFormClosed reads to tell OK from Cancel.
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			buttonOK.Location = new Point(640 - 170, 8);
			Button buttonCancel = new Button();
			buttonCancel.Text = "キャンセル";
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			buttonCancel.Location = new Point(640 - 85, 8);
			Panel panelButtons = new Panel();
			panelButtons.Size = new Size(640, 40);
			panelButtons.Dock = DockStyle.Bottom;
			panelButtons.Controls.Add(buttonOK);
			panelButtons.Controls.Add(buttonCancel);
			// Escape presses this button. Any close that does not leave DialogResult as OK is
			// handled as Cancel.
			this.CancelButton = buttonCancel;
			this.Controls.Add(_PanelPage);
			this.Controls.Add(_ListPages);
			this.Controls.Add(panelButtons);

			// A field whose value is null or is neither page type is skipped.
			foreach (FieldInfo f in data.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
				object page = f.GetValue(data);
				if (page is ISettingPropertyGrid) {
					_Pages.Add(page);
					_ListPages.Items.Add(((ISettingPropertyGrid)page).GetName());
				} else if (page is ISettingUserControl) {
					_Pages.Add(page);
					_ListPages.Items.Add(((ISettingUserControl)page).GetName());
				}
			}
		}

		protected override void OnShown(EventArgs e)
		{
			foreach (object page in _Pages) {
				if (page is ISettingUserControl) {
					((ISettingUserControl)page).OnSettingFormShown(this);
				} else {
					foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(page)) {
						if (pd.IsBrowsable && !pd.IsReadOnly) {
							OrgValue org = new OrgValue();
							org.Page = page;
							org.Property = pd;
							// The snapshot keeps whatever the getter returns, and Cancel undoes
							// edits by assigning that value back.
							org.Value = pd.GetValue(page);
							_OrgValues.Add(org);
						}
					}
				}
			}
			if (_Pages.Count > 0) {
				// Setting the index raises SelectedIndexChanged and shows the first page. This
				// happens after the loop above, so GetUserControl is called only after every
				// user-control page has received OnSettingFormShown.
				_ListPages.SelectedIndex = 0;
			}
			base.OnShown(e);
		}

		/// <summary>
		/// 選ばれたページを右側に表示する
		/// </summary>
		private void ShowPage(int index)
		{
			// The panel is cleared first so it holds only one page. An index of -1, meaning no
			// selection, leaves it empty.
			_PanelPage.Controls.Clear();
			if (index < 0) return;
			object page = _Pages[index];
			Control control;
			if (page is ISettingUserControl) {
				control = ((ISettingUserControl)page).GetUserControl();
			} else {
				PropertyGrid grid;
				if (!_Grids.TryGetValue(page, out grid)) {
					grid = new PropertyGrid();
					grid.ToolbarVisible = false;
					grid.SelectedObject = page;
					_Grids.Add(page, grid);
				}
				control = grid;
			}
			// A user-control page may return null, which leaves the panel empty.
			if (control != null) {
				control.Dock = DockStyle.Fill;
				_PanelPage.Controls.Add(control);
				if (_Data.ExpandAll && control is PropertyGrid) {
					((PropertyGrid)control).ExpandAllGridItems();
				}
			}
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			CloseKind kind = this.DialogResult == DialogResult.OK ? CloseKind.OK : CloseKind.Cancel;
			if (kind == CloseKind.Cancel) {
				// PropertyGridで変更された値を表示時の値に戻す
				foreach (OrgValue org in _OrgValues) {
					// Only values that differ are written back, so untouched properties see no
					// setter call.
					if (!object.Equals(org.Property.GetValue(org.Page), org.Value)) {
						org.Property.SetValue(org.Page, org.Value);
					}
				}
			}
			// Controls are taken off the panel before the grids are disposed. User controls are
			// only removed here, not disposed.
			_PanelPage.Controls.Clear();
			foreach (PropertyGrid grid in _Grids.Values) {
				grid.Dispose();
			}
			foreach (object page in _Pages) {
				if (page is ISettingUserControl) {
					((ISettingUserControl)page).OnSettingFormClosed(kind);
				}
			}
			// WriteSettings runs after the pages' OnSettingFormClosed, so any values that pages
			// copy into the settings on OK are in place before they are applied.
			if (kind == CloseKind.OK) {
				_Data.Setting.WriteSettings();
			}
			base.OnFormClosed(e);
		}
	}
}
