/*
 * Debug screen: the JSON text typed in is parsed, and its top object is wrapped in a
 * TwitterStatus. That status is passed to the owner client's TryAddAndGetStatus, and the result
 * label says whether the status was already present and shows its Id. A parse or add error is
 * shown in the label and also logged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MISAZO.JsonParser;
using MISAZO.Utility;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// テストデータ入力画面（デバッグ用）。
	/// APIと同じ形のステータスのJSONを、ストリーミングで受け取った時と同じようにクライアントへ取り込む
	/// </summary>
	public class FormTestInput : Form
	{
		private FormTwitter _Owner;

		private TextBox textBoxJson;
		private Button buttonAdd;
		private Label labelResult;

		public FormTestInput(FormTwitter owner)
		{
			_Owner = owner;
			InitializeComponent();
		}

		private void buttonAdd_Click(object sender, EventArgs e)
		{
			try
			{
				Parser parser = new Parser(textBoxJson.Text);
				JsonObject jo = parser.Top as JsonObject;
				// Arrays or bare values parse without error, but they are rejected here.
				if (jo == null)
				{
					labelResult.Text = "ステータスのJSON(オブジェクト)を入力してください";
					return;
				}
				TwitterStatus ts = new TwitterStatus(jo);
				OdbStatus os;
				// The return value is read as "already existed". The flag arguments are passed as
				// they stand.
				bool existed = _Owner.Client.TryAddAndGetStatus(ts, out os, false, true, false, null);
				labelResult.Text = (existed ? "追加済みです: " : "追加しました: ") + os.Id;
			}
			catch (Exception ex)
			{
				labelResult.Text = "失敗しました: " + ex.Message;
				Log.Add("テストデータ入力", ex.ToString(), LogType.Error);
			}
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.Text = "テストデータ入力";
			this.ClientSize = new Size(480, 320);
			Label label = new Label();
			label.Text = "ステータスのJSON（APIの応答と同じ形）";
			label.AutoSize = true;
			label.Location = new Point(8, 8);
			textBoxJson = new TextBox();
			textBoxJson.Multiline = true;
			textBoxJson.ScrollBars = ScrollBars.Both;
			textBoxJson.Location = new Point(8, 28);
			textBoxJson.Size = new Size(464, 240);
			textBoxJson.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			buttonAdd = new Button();
			buttonAdd.Text = "取り込む";
			buttonAdd.Location = new Point(8, 280);
			buttonAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			buttonAdd.Click += new EventHandler(buttonAdd_Click);
			labelResult = new Label();
			labelResult.Location = new Point(92, 284);
			labelResult.Size = new Size(380, 30);
			labelResult.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.Controls.AddRange(new Control[] { label, textBoxJson, buttonAdd, labelResult });
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
