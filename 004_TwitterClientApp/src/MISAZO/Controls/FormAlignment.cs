/*
 * Places a form at a fixed spot in the working area of the screen it is on; StartPosition becomes
 * Manual so the computed Location is kept when the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MISAZO.Controls
{
	/// <summary>フォームを置く位置</summary>
	public enum FormLocation
	{
		/// <summary>画面の中央</summary>
		Center,
	}

	/// <summary>
	/// フォームを画面(作業領域)の決まった位置に置く
	/// </summary>
	public static class FormAlignment
	{
		public static void SetFormLocation(Form form, FormLocation location)
		{
			Rectangle area = Screen.FromControl(form).WorkingArea;
			form.StartPosition = FormStartPosition.Manual;
			switch (location)
			{
				case FormLocation.Center:
					form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
					break;
			}
		}
	}
}
