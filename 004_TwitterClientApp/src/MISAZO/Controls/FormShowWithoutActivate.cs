/*
 * Shows a form, then reactivates the previously active form if it is still open and visible, so
 * the user keeps focus.
 */
using System;
using System.Windows.Forms;

namespace MISAZO.Controls
{
	/// <summary>
	/// フォームをアクティブにせずに表示する
	/// </summary>
	public static class FormShowWithoutActivate
	{
		/// <summary>
		/// フォームを表示し、それまでアクティブだったフォームをアクティブに戻す
		/// </summary>
		public static void Show(Form form)
		{
			Form active = Form.ActiveForm;
			form.Show();
			if (active != null && active != form && !active.IsDisposed && active.Visible)
				active.Activate();
		}
	}
}
