/*
 * Settings page for the list of ignored users. The constructor copies the client's BlackListUsers
 * into a list box, and the buttons edit only that copy. OnSettingFormClosed replaces the settings
 * list with the box contents only after OK, so Cancel needs no undo step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MISAZO.XmlSerializerSetting;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 設定画面のブラックリストのページ（ここに登録したユーザーのツイート・DMは取り込まない）
	/// OKで閉じた時だけ設定へ反映する
	/// </summary>
	public class ControlSettingBlackList : UserControl
	{
		private FormTwitter.FormTwitterSetting _Setting;

		private ListBox listBoxUsers;
		private TextBox textBoxUser;
		private Button buttonAdd;
		private Button buttonRemove;

		public ControlSettingBlackList(FormTwitter.FormTwitterSetting setting)
		{
			_Setting = setting;
			InitializeComponent();
			foreach (string name in _Setting.Client.BlackListUsers)
			{
				listBoxUsers.Items.Add(name);
			}
		}

		/// <summary>
		/// 設定画面が閉じられた
		/// </summary>
		public void OnSettingFormClosed(SettingForm.CloseKind closeKind)
		{
			if (closeKind == SettingForm.CloseKind.OK)
			{
				_Setting.Client.BlackListUsers.Clear();
				foreach (string name in listBoxUsers.Items)
				{
					_Setting.Client.BlackListUsers.Add(name);
				}
			}
		}

		private void buttonAdd_Click(object sender, EventArgs e)
		{
			// Every '@' is removed and the text is trimmed, so "@name" and "name" become the same
			// entry. Empty names and exact duplicates are ignored, and the duplicate check is
			// case-sensitive. The text box is cleared in every case.
			string name = textBoxUser.Text.Replace("@", "").Trim();
			if (name.Length > 0 && !listBoxUsers.Items.Contains(name))
			{
				listBoxUsers.Items.Add(name);
			}
			textBoxUser.Text = "";
		}

		private void buttonRemove_Click(object sender, EventArgs e)
		{
			// With no selection the index is -1, and nothing is removed.
			if (listBoxUsers.SelectedIndex >= 0)
			{
				listBoxUsers.Items.RemoveAt(listBoxUsers.SelectedIndex);
			}
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			Label label = new Label();
			label.Text = "ツイートやDMを取り込まないユーザー（ScreenName）";
			label.AutoSize = true;
			label.Location = new Point(4, 4);
			textBoxUser = new TextBox();
			textBoxUser.Location = new Point(4, 24);
			textBoxUser.Width = 200;
			buttonAdd = new Button();
			buttonAdd.Text = "追加";
			buttonAdd.Location = new Point(210, 22);
			buttonAdd.Click += new EventHandler(buttonAdd_Click);
			listBoxUsers = new ListBox();
			listBoxUsers.Location = new Point(4, 52);
			listBoxUsers.Size = new Size(200, 200);
			listBoxUsers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			buttonRemove = new Button();
			buttonRemove.Text = "削除";
			buttonRemove.Location = new Point(210, 52);
			buttonRemove.Click += new EventHandler(buttonRemove_Click);
			this.Controls.AddRange(new Control[] { label, textBoxUser, buttonAdd, listBoxUsers, buttonRemove });
			this.Name = "ControlSettingBlackList";
			this.Size = new Size(300, 260);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
