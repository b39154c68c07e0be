using System;
using System.Runtime.InteropServices;

namespace MISAZO.IEController
{
	/// <summary>
	/// IEコントロールの機能制御(urlmon.dll CoInternetSetFeatureEnabled)
	/// </summary>
	public static class IEFeature
	{
		/// <summary>INTERNETFEATURELIST</summary>
		public enum FEATURE
		{
			/// <summary>ナビゲーション音</summary>
			FEATURE_DISABLE_NAVIGATION_SOUNDS = 21,
		}

		/// <summary>設定の範囲</summary>
		[Flags]
		public enum SET_FEATURE : uint
		{
			/// <summary>このプロセス</summary>
			SET_FEATURE_ON_PROCESS = 0x00000002,
		}

		[DllImport("urlmon.dll", EntryPoint = "CoInternetSetFeatureEnabled")]
		private static extern int NativeCoInternetSetFeatureEnabled(FEATURE featureEntry, [MarshalAs(UnmanagedType.U4)] SET_FEATURE dwFlags, bool fEnable);

		/// <summary>
		/// 機能の有効/無効を設定する(Windows以外ではIEが無いので何もしない)
		/// </summary>
		public static void CoInternetSetFeatureEnabled(FEATURE featureEntry, SET_FEATURE dwFlags, bool fEnable)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return;
			NativeCoInternetSetFeatureEnabled(featureEntry, dwFlags, fEnable);
		}
	}
}
