/*
 * Small helpers that locate the calling assembly on disk and run delegates on a control's UI
 * thread, either directly when already on it or through Invoke/BeginInvoke, plus a timed variant
 * built on DelayInvokeExHandle.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MISAZO.Utility
{
	/// <summary>
	/// よく使う処理をまとめたクラス
	/// </summary>
	public static class Base
	{
		/// <summary>
		/// 呼び出し元アセンブリのあるフォルダ(末尾に区切り文字つき)
		/// </summary>
		public static string CallAsmPath
		{
			// NoInlining keeps this getter as its own frame, so GetCallingAssembly reports the
			// assembly that read the property rather than one the getter was inlined into.
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) + Path.DirectorySeparatorChar; }
		}

		/// <summary>
		/// 呼び出し元アセンブリのファイル名(拡張子なし)
		/// </summary>
		public static string CallAsmName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return Path.GetFileNameWithoutExtension(Assembly.GetCallingAssembly().Location); }
		}

		/// <summary>
		/// コントロールのスレッドで同期実行する(既にそのスレッドならその場で実行)
		/// </summary>
		public static void SmartInvoke(this Control control, MethodInvoker method)
		{
			if (control.InvokeRequired)
			{
				control.Invoke(method);
			}
			else
			{
				method();
			}
		}

		/// <summary>
		/// コントロールのスレッドで非同期実行する(既にそのスレッドならその場で実行)
		/// </summary>
		public static void SmartBeginInvoke(this Control control, MethodInvoker method)
		{
			if (control.InvokeRequired)
			{
				control.BeginInvoke(method);
			}
			else
			{
				// On the UI thread the method runs before this returns, unlike BeginInvoke, so
				// callers cannot rely on it running later.
				method();
			}
		}

		/// <summary>
		/// 引数つきのデリゲートをコントロールのスレッドで非同期実行する(既にそのスレッドならその場で実行)
		/// </summary>
		public static void SmartBeginInvoke(this Control control, Delegate method, params object[] args)
		{
			if (control.InvokeRequired)
			{
				control.BeginInvoke(method, args);
			}
			else
			{
				method.DynamicInvoke(args);
			}
		}

		/// <summary>
		/// 指定ミリ秒後にコントロールのスレッドで実行する
		/// </summary>
		public static void DelayInvoke(int delay, Control control, MethodInvoker method)
		{
			// The handle is not kept here; it registers itself in a static set until its timer
			// fires.
			new DelayInvokeExHandle(delay, control, method);
		}
	}
}
