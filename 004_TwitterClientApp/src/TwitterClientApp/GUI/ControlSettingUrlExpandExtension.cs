/*
 * Settings page for URL expand extensions. It lists Common.UrlExpandExtensions in order, shows the
 * selected extension's Setting in a property grid, and lets the Up and Down buttons reorder the
 * list. Each extension's setting is serialized when the page is built. On OK, the use flag and the
 * new order are written to the settings and the main form re-sorts. On any other close, every
 * saved setting is deserialized back, undoing edits made in the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MISAZO.Utility;
using MISAZO.XmlSerializerSetting;
using TwitterClientApp.Plugin;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 設定画面のURL拡張のページ。拡張の優先順位（上ほど先に処理する）と各拡張の設定を変える
	/// 拡張の設定は画面上で直接変わるので、キャンセルの時は開いた時の設定に戻す
	/// </summary>
	public class ControlSettingUrlExpandExtension : UserControl
	{
		private FormTwitter.FormTwitterSetting _Setting;
		/// <summary>開いた時の各拡張の設定（キャンセル時に戻す）</summary>
		private Dictionary<IUrlExpandExtension, string> _Saved = new Dictionary<IUrlExpandExtension, string>();

		private CheckBox checkBoxUse;
		private ListBox listBoxExtensions;
		private Button buttonUp;
		private Button buttonDown;
		private PropertyGrid propertyGrid;

		public ControlSettingUrlExpandExtension(FormTwitter.FormTwitterSetting setting)
		{
			_Setting = setting;
			InitializeComponent();
			checkBoxUse.Checked = _Setting.UseUrlExpandExtension;
			foreach (IUrlExpandExtension ext in Common.UrlExpandExtensions)
			{
				listBoxExtensions.Items.Add(new Item(ext));
				// When SerializeSetting throws, the error is logged and nothing is saved, so that
				// extension is not restored on Cancel.
				try { _Saved[ext] = ext.SerializeSetting(); }
				catch (Exception ex) { Log.Add("ControlSettingUrlExpandExtension-" + ext.Id, ex.ToString(), LogType.Error); }
			}
			if (listBoxExtensions.Items.Count > 0)
			{
				listBoxExtensions.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// 設定画面が閉じられた
		/// </summary>
		public void OnSettingFormClosed(SettingForm.CloseKind closeKind)
		{
			if (closeKind == SettingForm.CloseKind.OK)
			{
				_Setting.UseUrlExpandExtension = checkBoxUse.Checked;
				// 表示順に並べ替える（一覧に無いIDは後ろへそのまま残す）
				var sorted = new List<KeyValuePairEx<string, string>>();
				foreach (Item item in listBoxExtensions.Items)
				{
					// Find returns null when no settings entry carries this extension's Id, and
					// such an extension adds nothing to the new order.
					var kvp = _Setting.UrlExpandExtensions.Find(it => it.Key == item.Extension.Id);
					if (kvp != null)
					{
						_Setting.UrlExpandExtensions.Remove(kvp);
						sorted.Add(kvp);
					}
				}
				// The entries still left have no listed extension and keep their relative order
				// after the sorted ones. For example, settings [c, x, a] with the list a, c:
				// taking a leaves [c, x], taking c leaves [x], and the result is [a, c, x].
				sorted.AddRange(_Setting.UrlExpandExtensions);
				_Setting.UrlExpandExtensions.Clear();
				_Setting.UrlExpandExtensions.AddRange(sorted);
				Common._FormTwitter.SortPriorityUrlExpandExtensions();
			}
			else
			{
				foreach (var pair in _Saved)
				{
					try
					{
						// A saved value can be null if SerializeSetting returned null; such an
						// extension is left as it is.
						if (pair.Value != null) pair.Key.DeserializeSetting(pair.Value);
					}
					catch (Exception ex)
					{
						Log.Add("ControlSettingUrlExpandExtension-" + pair.Key.Id, ex.ToString(), LogType.Error);
					}
				}
			}
		}

		private void Move(int step)
		{
			int index = listBoxExtensions.SelectedIndex;
			int to = index + step;
			// Returns when nothing is selected or when the move would go past either end. For
			// example, Up on index 0 gives to = -1 and returns.
			if (index < 0 || to < 0 || to >= listBoxExtensions.Items.Count) return;
			object item = listBoxExtensions.Items[index];
			listBoxExtensions.Items.RemoveAt(index);
			listBoxExtensions.Items.Insert(to, item);
			// Selecting the moved item again keeps it selected for repeated clicks and raises
			// SelectedIndexChanged, which refreshes the property grid.
			listBoxExtensions.SelectedIndex = to;
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			checkBoxUse = new CheckBox();
			checkBoxUse.Text = "URL拡張を使う";
			checkBoxUse.AutoSize = true;
			checkBoxUse.Location = new Point(4, 4);
			Label label = new Label();
			label.Text = "優先順位（上から順に処理します）";
			label.AutoSize = true;
			label.Location = new Point(4, 30);
			listBoxExtensions = new ListBox();
			listBoxExtensions.Location = new Point(4, 48);
			listBoxExtensions.Size = new Size(200, 120);
			listBoxExtensions.SelectedIndexChanged += delegate
			{
				Item item = listBoxExtensions.SelectedItem as Item;
				propertyGrid.SelectedObject = item == null ? null : item.Extension.Setting;
			};
			buttonUp = new Button();
			buttonUp.Text = "上へ";
			buttonUp.Location = new Point(210, 48);
			buttonUp.Click += delegate { Move(-1); };
			buttonDown = new Button();
			buttonDown.Text = "下へ";
			buttonDown.Location = new Point(210, 78);
			buttonDown.Click += delegate { Move(1); };
			propertyGrid = new PropertyGrid();
			propertyGrid.Location = new Point(4, 176);
			propertyGrid.Size = new Size(300, 180);
			propertyGrid.ToolbarVisible = false;
			propertyGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.Controls.AddRange(new Control[] { checkBoxUse, label, listBoxExtensions, buttonUp, buttonDown, propertyGrid });
			this.Name = "ControlSettingUrlExpandExtension";
			this.Size = new Size(310, 360);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>一覧の項目（タイトルで表示する）</summary>
		private class Item
		{
			public IUrlExpandExtension Extension;
			public Item(IUrlExpandExtension ext) { Extension = ext; }
			/// <summary>
			/// Listed as "Title (Id)".
			/// </summary>
			public override string ToString() { return Extension.Title + " (" + Extension.Id + ")"; }
		}
	}
}
