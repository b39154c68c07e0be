/*
 * Modal progress dialog that is shown on one thread while a worker thread drives it. The
 * constructing thread is recorded, and the Title, LabelText and ProgressValue setters marshal to
 * the form's thread when needed. Dispose from another thread does not destroy the form. Instead it
 * records a close request under _Sync: it closes the dialog now if shown, otherwise OnShown closes
 * it or ShowDialog returns at once. The real dispose happens on the constructing thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MISAZO.Controls
{
	/// <summary>PleaseWaitBoxのボタン</summary>
	public enum PleaseWaitBoxMode
	{
		/// <summary>ボタンなし</summary>
		None,
		/// <summary>キャンセルボタンあり</summary>
		Cancel,
	}

	/// <summary>
	/// 処理中を表示するモーダルダイアログ
	/// 作業スレッドを動かしてからShowDialogで表示し、作業スレッドが終わったらDisposeすると閉じる。
	/// Title/LabelText/ProgressValueは作業スレッドから設定してよい
	/// </summary>
	public class PleaseWaitBox : Form
	{
		private Label _Label;
		private ProgressBar _ProgressBar;
		private Button _ButtonCancel;
		private readonly Thread _UiThread;
		private readonly object _Sync = new object();
		/// <summary>
		/// _Shown and _DisposeRequested are read and written only under _Sync, so either OnShown
		/// sees the request or Dispose sees that the dialog is shown.
		/// </summary>
		private bool _Shown;
		private bool _DisposeRequested;

		/// <summary>キャンセルボタンが押された</summary>
		public event EventHandler CancelButtonClicked;

		public PleaseWaitBox(string title, string text, PleaseWaitBoxMode mode)
		{
			_UiThread = Thread.CurrentThread;

			_Label = new Label();
			_Label.AutoSize = false;
			_Label.TextAlign = ContentAlignment.MiddleCenter;
			_Label.SetBounds(12, 12, 296, 36);
			_Label.Text = text;

			_ProgressBar = new ProgressBar();
			_ProgressBar.SetBounds(12, 54, 296, 18);
			_ProgressBar.Minimum = 0;
			_ProgressBar.Maximum = 100;

			_ButtonCancel = new Button();
			_ButtonCancel.SetBounds(120, 82, 80, 24);
			_ButtonCancel.Text = "キャンセル";
			_ButtonCancel.Visible = (mode == PleaseWaitBoxMode.Cancel);
			_ButtonCancel.Click += delegate
			{
				// Disabled after one click, so CancelButtonClicked is raised at most once.
				_ButtonCancel.Enabled = false;
				if (CancelButtonClicked != null)
					CancelButtonClicked(this, EventArgs.Empty);
			};

			Text = title;
			ClientSize = new Size(320, (mode == PleaseWaitBoxMode.Cancel) ? 116 : 84);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Controls.Add(_Label);
			Controls.Add(_ProgressBar);
			Controls.Add(_ButtonCancel);
		}

		/// <summary>タイトル</summary>
		public string Title
		{
			get { return Text; }
			set { SafeInvoke(delegate { Text = value; }); }
		}

		/// <summary>表示する文字列</summary>
		public string LabelText
		{
			get { return _Label.Text; }
			set { SafeInvoke(delegate { _Label.Text = value; }); }
		}

		/// <summary>進捗(0～100)</summary>
		public int ProgressValue
		{
			get { return _ProgressBar.Value; }
			// Clamped to the bar's 0–100 range; for example, 150 shows as 100.
			set { SafeInvoke(delegate { _ProgressBar.Value = Math.Max(0, Math.Min(100, value)); }); }
		}

		/// <summary>
		/// モーダル表示する。作業スレッドがDisposeすると戻る(表示前にDisposeされていたらすぐ戻る)
		/// </summary>
		public new DialogResult ShowDialog(IWin32Window owner)
		{
			lock (_Sync)
			{
				if (_DisposeRequested)
					return DialogResult.Cancel;
			}
			return base.ShowDialog(owner);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			lock (_Sync)
			{
				_Shown = true;
				if (_DisposeRequested)
					Close();
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Thread identity, not InvokeRequired, decides here, so a worker's Dispose is caught
			// even before the handle exists.
			if (disposing && Thread.CurrentThread != _UiThread)
			{
				// 作業スレッドからのDisposeは閉じる要求にする(本当の破棄は表示したスレッドで行う)
				lock (_Sync)
				{
					_DisposeRequested = true;
					if (_Shown)
						BeginInvoke((MethodInvoker)Close);
				}
				return;
			}
			base.Dispose(disposing);
		}

		private void SafeInvoke(MethodInvoker action)
		{
			if (InvokeRequired)
				BeginInvoke(action);
			else
				action();
		}
	}
}
