/*
 * A two-step PIN authorization dialog. The first button runs the client's step 1. If that throws,
 * success is judged by whether an authorize URL was still obtained. On success the URL is shown
 * for opening by hand, and the PIN box and OK are enabled. OK refuses a blank PIN and passes the
 * text to step 2. The dialog closes with OK only when step 2 succeeds; every failure leaves it
 * open with a message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// OAuth(API利用許可)の設定画面。
	/// 1.ブラウザでTwitterの許可ページを開く（開けない時はURLを表示する）
	/// 2.Twitterで表示された暗証番号(PIN)を入力してアクセストークンを取得する
	/// </summary>
	public class FormSetupOAuth : Form
	{
		private FormTwitter _Owner;

		private Button buttonOpen;
		private TextBox textBoxUrl;
		private TextBox textBoxPin;
		private Button buttonOK;
		private Button buttonCancel;
		private Label labelMessage;

		public FormSetupOAuth(FormTwitter owner)
		{
			_Owner = owner;
			InitializeComponent();
		}

		private void buttonOpen_Click(object sender, EventArgs e)
		{
			bool success;
			try
			{
				success = _Owner.Client.AuthorizationStep1();
			}
			catch (Exception)
			{
				// 許可ページは取得できたがブラウザを開けなかった
				success = _Owner.Client.Twitter.OAuth.AuthorizeUrl != null;
			}
			if (success)
			{
				textBoxUrl.Text = _Owner.Client.Twitter.OAuth.AuthorizeUrl;
				labelMessage.Text = "ブラウザでTwitterの許可ページを表示しました。許可した後に表示される暗証番号を入力してください。";
				textBoxPin.Enabled = true;
				buttonOK.Enabled = true;
				textBoxPin.Focus();
			}
			else
			{
				labelMessage.Text = "Twitterに接続できませんでした(RequestToken取得)。しばらくしてから再度お試しください。";
			}
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			if (textBoxPin.Text.Trim().Length == 0)
			{
				labelMessage.Text = "暗証番号を入力してください。";
				return;
			}
			if (_Owner.Client.AuthorizationStep2(textBoxPin.Text))
			{
				DialogResult = DialogResult.OK;
				Close();
			}
			else
			{
				labelMessage.Text = "TwitterのOAuth(API利用許可)に失敗しました(AccessToken取得)。暗証番号を確認してください。";
			}
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.Text = "Twitter-OAuth(API利用許可)の設定";
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ClientSize = new Size(480, 230);

			Label label1 = new Label();
			label1.Text = "Twitterの情報を取得するには許可が必要です。\n1.ボタンを押すとブラウザでTwitterを表示しますので、\n　そちらで許可の操作を行ってください。";
			label1.Location = new Point(12, 12);
			label1.Size = new Size(456, 46);
			buttonOpen = new Button();
			buttonOpen.Text = "1.ブラウザでTwitterの許可ページを開く";
			buttonOpen.Location = new Point(12, 60);
			buttonOpen.Size = new Size(260, 24);
			buttonOpen.Click += new EventHandler(buttonOpen_Click);
			textBoxUrl = new TextBox();
			textBoxUrl.ReadOnly = true;
			textBoxUrl.Location = new Point(12, 90);
			textBoxUrl.Width = 456;
			Label label2 = new Label();
			label2.Text = "2.暗証番号(PIN)";
			label2.AutoSize = true;
			label2.Location = new Point(12, 123);
			textBoxPin = new TextBox();
			textBoxPin.Location = new Point(120, 120);
			textBoxPin.Width = 150;
			textBoxPin.Enabled = false;
			labelMessage = new Label();
			labelMessage.Location = new Point(12, 150);
			labelMessage.Size = new Size(456, 40);
			labelMessage.ForeColor = Color.DarkRed;
			buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.Location = new Point(306, 196);
			buttonOK.Enabled = false;
			buttonOK.Click += new EventHandler(buttonOK_Click);
			buttonCancel = new Button();
			buttonCancel.Text = "キャンセル";
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.Location = new Point(392, 196);
			this.AcceptButton = buttonOK;
			this.CancelButton = buttonCancel;
			this.Controls.AddRange(new Control[] { label1, buttonOpen, textBoxUrl, label2, textBoxPin, labelMessage, buttonOK, buttonCancel });
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
