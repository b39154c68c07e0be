/*
 * Subclasses a form's window through NativeWindow and follows handle recreation: it attaches on
 * HandleCreated, detaches on HandleDestroyed, and attaches at once if the handle already exists.
 */
using System;
using System.Windows.Forms;

namespace MISAZO.Utility
{
	/// <summary>
	/// Formのウィンドウメッセージを横取りするクラス
	/// Formのハンドルが作り直されても付いて行く。WndProcをオーバーライドして使う
	/// 使い終わったらDisposeメソッドを呼び出すこと
	/// </summary>
	public class HookWindow : NativeWindow, IDisposable
	{
		private Form _Form;

		public HookWindow(Form targetForm)
		{
			this._Form = targetForm;

			this._Form.HandleCreated += new EventHandler(Form_HandleCreated);
			this._Form.HandleDestroyed += new EventHandler(Form_HandleDestroyed);

			// 既にハンドルがあればHandleCreatedは来ないので、ここで割り当てる
			if (this._Form.IsHandleCreated)
				this.AssignHandle(this._Form.Handle);
		}

		private void Form_HandleCreated(object sender, EventArgs e)
		{
			this.AssignHandle(((Form)sender).Handle);
		}

		private void Form_HandleDestroyed(object sender, EventArgs e)
		{
			this.ReleaseHandle();
		}

		public void Dispose()
		{
			if (this._Form != null) {
				// A new delegate instance still unsubscribes, because delegate equality compares
				// target and method.
				this._Form.HandleCreated -= new EventHandler(Form_HandleCreated);
				this._Form.HandleDestroyed -= new EventHandler(Form_HandleDestroyed);
				this._Form = null;
			}
			// ReleaseHandle is skipped when no handle is assigned, for example after the form's
			// handle was destroyed.
			if (this.Handle != IntPtr.Zero)
				this.ReleaseHandle();
		}
	}
}
