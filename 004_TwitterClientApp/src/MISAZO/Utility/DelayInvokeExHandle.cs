/*
 * Runs a delegate once on a control's thread after a delay, using a one-shot thread pool timer
 * that is kept alive by a static set of pending handles.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace MISAZO.Utility
{
	/// <summary>
	/// 遅延実行(Base.DelayInvoke)の一件分。時間が来たらコントロールのスレッドで処理を実行する
	/// </summary>
	public sealed class DelayInvokeExHandle
	{
		//実行待ちのハンドル(タイマーが回収されないように保持)
		private static HashSet<DelayInvokeExHandle> _Waitings = new HashSet<DelayInvokeExHandle>();

		private System.Threading.Timer _Timer;
		private Control _Control;
		private MethodInvoker _Method;

		internal DelayInvokeExHandle(int delay, Control control, MethodInvoker method)
		{
			_Control = control;
			_Method = method;
			lock (_Waitings)
			{
				_Waitings.Add(this);
				// The due time is the delay in milliseconds and the period is infinite, so the
				// callback fires once.
				_Timer = new System.Threading.Timer(TimerCallback, null, delay, Timeout.Infinite);
			}
		}

		/// <summary>
		/// まだ実行されていなければ取り消す
		/// </summary>
		public void Cancel()
		{
			lock (_Waitings)
			{
				_Waitings.Remove(this);
				_Timer.Dispose();
			}
		}

		private void TimerCallback(object state)
		{
			lock (_Waitings)
			{
				// Removal under the lock settles the race with Cancel: if Cancel already removed
				// the handle, the method is not run.
				if (!_Waitings.Remove(this))
				{
					return;
				}
				_Timer.Dispose();
			}
			try
			{
				// The control may be disposed while the timer waits; checking first and catching
				// the exceptions below drops the call instead of throwing on a pool thread.
				if (!_Control.IsDisposed)
				{
					_Control.SmartBeginInvoke(_Method);
				}
			}
			catch (ObjectDisposedException)
			{
				//待っている間にコントロールが破棄された
			}
			catch (InvalidOperationException)
			{
				//ウィンドウハンドルがもう無い
			}
		}
	}
}
