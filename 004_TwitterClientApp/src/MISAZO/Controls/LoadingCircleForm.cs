/*
 * A borderless 48×48 form holding a LoadingCircle, plus a helper that runs work while the spinner
 * turns over the centre of a given form. On the UI thread, LoadingAction shows the spinner
 * (modally, or through a DoEvents loop), starts the work on a background thread once the spinner
 * is shown, and closes the spinner when the work ends. Any exception from the work is rethrown to
 * the caller with its original stack. From another thread, the spinner is shown on the form's
 * thread while the work runs on the calling thread.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using MISAZO.Utility;

namespace MISAZO.Controls
{
	/// <summary>
	/// LoadingCircleだけを載せた枠なしの小さなフォーム(通信中の表示)
	/// </summary>
	public class LoadingCircleForm : Form
	{
		/// <summary>円のアニメーション</summary>
		public LoadingCircle LoadingCircleControl;

		public LoadingCircleForm()
		{
			LoadingCircleControl = new LoadingCircle();
			LoadingCircleControl.Dock = DockStyle.Fill;
			LoadingCircleControl.Name = "LoadingCircleControl";
			Controls.Add(LoadingCircleControl);
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			BackColor = Color.White;
			Size = new Size(48, 48);
		}

		protected override bool ShowWithoutActivation { get { return true; } }

		/// <summary>
		/// フォームの上に回る円を出しながら処理を行い、終わるまで待つ
		/// 処理は別スレッドで行い、その間もメッセージを処理する。処理中の例外は呼び出し元に投げ直す
		/// </summary>
		/// <param name="form">円を出す上のフォーム</param>
		/// <param name="modal">処理中はformを操作させない</param>
		/// <param name="action">処理</param>
		public static void LoadingAction(Form form, bool modal, DlgVoidVoid action)
		{
			ExceptionDispatchInfo error = null;
			// UIスレッド以外からはそのまま処理する(円はformのスレッドに出す)
			if (form != null && form.InvokeRequired)
			{
				LoadingCircleForm lcf = null;
				form.Invoke((MethodInvoker)delegate { lcf = Open(form); lcf.Show(form); });
				try
				{
					action();
				}
				finally
				{
					form.BeginInvoke((MethodInvoker)delegate { lcf.Close(); lcf.Dispose(); });
				}
				return;
			}
			using (LoadingCircleForm lcf = Open(form))
			{
				// The worker starts from Shown, so the Close it posts cannot arrive before the
				// spinner is up.
				lcf.Shown += delegate
				{
					Thread thread = new Thread(delegate()
					{
						try
						{
							action();
						}
						catch (Exception ex)
						{
							error = ExceptionDispatchInfo.Capture(ex);
						}
						finally
						{
							// Closing ends ShowDialog, or the wait loop below, on the UI thread.
							lcf.BeginInvoke((MethodInvoker)lcf.Close);
						}
					});
					thread.IsBackground = true;
					thread.Name = "LoadingAction";
					thread.Start();
				};
				if (modal)
					lcf.ShowDialog(form);
				else
				{
					lcf.Show(form);
					while (!lcf.IsDisposed && lcf.Visible)
					{
						Application.DoEvents();
						Thread.Sleep(10);
					}
				}
			}
			if (error != null)
				error.Throw();
		}

		private static LoadingCircleForm Open(Form form)
		{
			LoadingCircleForm lcf = new LoadingCircleForm();
			lcf.LoadingCircleControl.LoadingAnimation = true;
			if (form != null)
			{
				Rectangle b = form.Bounds;
				lcf.Location = new Point(b.Left + (b.Width - lcf.Width) / 2, b.Top + (b.Height - lcf.Height) / 2);
			}
			return lcf;
		}
	}
}
