/*
 * Modal single-line text prompt. The static Show builds the dialog, runs it and returns the text
 * on OK, or null otherwise. OK and Cancel carry DialogResult values and are also the Accept and
 * Cancel buttons, so Enter and Esc close the dialog without click handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MISAZO.Controls
{
	/// <summary>
	/// 1行の文字列を入力させる小さなモーダルダイアログ
	/// </summary>
	public class InputBox : Form
	{
		private Label _Label;
		private TextBox _TextBox;
		private Button _ButtonOK;
		private Button _ButtonCancel;

		/// <summary>
		/// Private, so dialogs are created only through Show.
		/// </summary>
		private InputBox(string title, string prompt, string defaultText)
		{
			_Label = new Label();
			_Label.AutoSize = false;
			_Label.SetBounds(12, 12, 296, 20);
			_Label.Text = prompt;

			_TextBox = new TextBox();
			_TextBox.SetBounds(12, 36, 296, 20);
			_TextBox.Text = defaultText;

			_ButtonOK = new Button();
			_ButtonOK.SetBounds(146, 66, 78, 24);
			_ButtonOK.Text = "OK";
			_ButtonOK.DialogResult = DialogResult.OK;

			_ButtonCancel = new Button();
			_ButtonCancel.SetBounds(230, 66, 78, 24);
			_ButtonCancel.Text = "キャンセル";
			_ButtonCancel.DialogResult = DialogResult.Cancel;

			Text = title;
			ClientSize = new Size(320, 100);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			AcceptButton = _ButtonOK;
			CancelButton = _ButtonCancel;
			Controls.Add(_Label);
			Controls.Add(_TextBox);
			Controls.Add(_ButtonOK);
			Controls.Add(_ButtonCancel);
		}

		/// <summary>
		/// 入力させる。OKなら入力された文字列、キャンセルならnullを返す
		/// </summary>
		public static string Show(string title, string prompt, string defaultText)
		{
			using (InputBox box = new InputBox(title, prompt, defaultText))
			{
				// The text is read before the using block disposes the dialog. Closing the dialog
				// from the title bar returns Cancel, so that also yields null.
				if (box.ShowDialog() == DialogResult.OK)
					return box._TextBox.Text;
				return null;
			}
		}
	}
}
