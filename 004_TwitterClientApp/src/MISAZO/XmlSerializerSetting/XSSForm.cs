/*
 * Keeps a form's position, size and window state in public fields for XmlSerializer. ReadSetting
 * captures them from a form, and WriteSetting applies them to one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MISAZO.XmlSerializerSetting
{
	/// <summary>
	/// フォームの位置・サイズ・状態を保存する設定クラス(XmlSerializer用)
	/// </summary>
	public class XSSForm
	{
		public int Left = 0;
		public int Top = 0;
		public int Width = 0;
		public int Height = 0;
		public FormWindowState WindowState = FormWindowState.Normal;

		/// <summary>
		/// フォームから設定を読み込む
		/// ※最大化・最小化中は元のサイズを保存し、最小化は通常状態として保存する
		/// </summary>
		public void ReadSetting(Form form)
		{
			// While the form is maximized or minimized, Bounds is the current window, so
			// RestoreBounds supplies the normal-size rectangle instead.
			Rectangle bounds = (form.WindowState == FormWindowState.Normal) ? form.Bounds : form.RestoreBounds;
			Left = bounds.Left;
			Top = bounds.Top;
			Width = bounds.Width;
			Height = bounds.Height;
			WindowState = (form.WindowState == FormWindowState.Minimized) ? FormWindowState.Normal : form.WindowState;
		}

		/// <summary>
		/// 設定をフォームに反映する
		/// ※一度もフォームから読み込んでいない設定(大きさ0)なら、フォーム自身の配置のままにする
		/// </summary>
		public void WriteSetting(Form form)
		{
			if (Width == 0 && Height == 0)
				return;
			form.StartPosition = FormStartPosition.Manual;
			// The bounds are set in Normal state before the saved state is applied, so a form
			// saved as maximized returns to the saved size when it is restored.
			form.WindowState = FormWindowState.Normal;
			form.Bounds = new Rectangle(Left, Top, Width, Height);
			form.WindowState = WindowState;
		}
	}
}
