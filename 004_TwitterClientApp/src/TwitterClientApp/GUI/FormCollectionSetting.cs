/*
 * A dialog that renames a folder or topic, starting from the provider's current alias. OK trims
 * the text, refuses an empty name, writes the name to the provider and closes with OK. Cancel
 * closes through the button's DialogResult and writes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// フォルダ・トピックの設定画面（ツリーに表示する名前）
	/// </summary>
	public class FormCollectionSetting : Form
	{
		private FormTwitter _Owner;
		private FormTwitter.ViewProviderCollection _ViewProvider;

		private TextBox textBoxAlias;
		private Button buttonOK;
		private Button buttonCancel;

		public FormCollectionSetting(FormTwitter owner, FormTwitter.ViewProviderCollection viewProvider)
		{
			_Owner = owner;
			_ViewProvider = viewProvider;
			InitializeComponent();
			textBoxAlias.Text = viewProvider.Alias;
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			string alias = textBoxAlias.Text.Trim();
			if (alias.Length == 0)
			{
				MessageBox.Show(this, "名前を入力してください。", "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			_ViewProvider.Alias = alias;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.Text = "フォルダの設定";
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ClientSize = new Size(320, 76);
			Label label = new Label();
			label.Text = "名前";
			label.AutoSize = true;
			label.Location = new Point(12, 15);
			textBoxAlias = new TextBox();
			textBoxAlias.Location = new Point(60, 12);
			textBoxAlias.Width = 248;
			buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.Location = new Point(146, 42);
			buttonOK.Click += new EventHandler(buttonOK_Click);
			buttonCancel = new Button();
			buttonCancel.Text = "キャンセル";
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.Location = new Point(232, 42);
			this.AcceptButton = buttonOK;
			this.CancelButton = buttonCancel;
			this.Controls.AddRange(new Control[] { label, textBoxAlias, buttonOK, buttonCancel });
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
