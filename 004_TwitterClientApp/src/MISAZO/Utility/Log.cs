/*
 * Formats each entry with a local timestamp and its type, writes it to Trace, and when FILE is set
 * also appends it to a log file beside the calling assembly. The public overloads capture the
 * caller's assembly and pass it down, and a single lock serializes all output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace MISAZO.Utility
{
	/// <summary>
	/// ログの種類。FILEを付けるとログファイルにも書き出す
	/// </summary>
	[Flags]
	public enum LogType
	{
		Information = 0x01,
		Warning = 0x02,
		Error = 0x04,
		Exception = 0x08,
		FILE = 0x100,
	}

	/// <summary>
	/// ログ出力。トレースに書き、FILE指定時は呼び出し元アセンブリの横の「アセンブリ名.log」に追記する
	/// </summary>
	public static class Log
	{
		private static object _Sync = new object();

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Add(string title, string text)
		{
			Write(Assembly.GetCallingAssembly(), title, text, LogType.Information);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Add(string title, string text, LogType type)
		{
			Write(Assembly.GetCallingAssembly(), title, text, type);
		}

		private static void Write(Assembly caller, string title, string text, LogType type)
		{
			// Masking out FILE keeps it from the printed type, so Error|FILE prints as Error.
			string line = string.Format("[{0:yyyy/MM/dd HH:mm:ss}][{1}] {2}{3}{4}",
				DateTime.Now, type & ~LogType.FILE, title, Environment.NewLine, text);

			lock (_Sync)
			{
				Trace.WriteLine(line);

				if ((type & LogType.FILE) != 0)
				{
					// For an assembly App.dll the file is App.log in the same folder.
					string file = Path.Combine(Path.GetDirectoryName(caller.Location), Path.GetFileNameWithoutExtension(caller.Location) + ".log");
					try
					{
						File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
					}
					catch (IOException)
					{
						//書けなければトレースだけで諦める(例外処理中から呼ばれるため)
					}
					catch (UnauthorizedAccessException)
					{
					}
				}
			}
		}
	}
}
