/*
 * Flashes a control's background between a given color and its original color on a 100 ms WinForms
 * timer, then restores the original. A static set allows only one blink per control at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MISAZO.Controls
{
	/// <summary>
	/// コントロールを点滅させて注意を引く
	/// </summary>
	public static class ControlBlinker
	{
		/// <summary>点滅中のコントロール</summary>
		private static HashSet<Control> _Blinking = new HashSet<Control>();

		/// <summary>
		/// 背景色を指定色と元の色で数回切り替えて、元の色に戻す(UIスレッドから呼ぶ)
		/// </summary>
		public static void BlinkBackGround(Control control, Color color)
		{
			lock (_Blinking)
			{
				// 点滅中なら、そのまま続ける
				if (!_Blinking.Add(control))
					return;
			}
			// Captured before the first change, so the final tick can restore it.
			Color original = control.BackColor;
			int count = 0;
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				count++;
				// Six ticks: odd counts show the blink color and even counts the original, about
				// 0.6 s in total.
				bool end = count >= 6 || control.IsDisposed;
				if (!control.IsDisposed)
					control.BackColor = (end || (count % 2) == 0) ? original : color;
				if (end)
				{
					timer.Stop();
					timer.Dispose();
					lock (_Blinking)
						_Blinking.Remove(control);
				}
			};
			control.BackColor = color;
			timer.Start();
		}
	}
}
