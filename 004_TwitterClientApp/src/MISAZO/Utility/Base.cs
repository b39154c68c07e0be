using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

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
	}
}
