// Stand-in for the public plug-in API of the text-to-speech program BouyomiChan (Pub, VoiceType)
// and for its speech: a queue whose current task "plays" for a time that grows with its text.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace MISAZO.BouyomiChanApp
{
	public enum VoiceType { Default, Female1, Female2, Male1, Male2, Imd1, Robot1, Machine1, Machine2 }

	public static class Pub
	{
		public static FormMain FormMain { get; internal set; }
		public static ToolStrip ToolStrip { get { return FormMain.toolStrip; } }
		public static int AddTalkTask(string text) { return AddTalkTask(text, -1, -1, VoiceType.Default); }
		/// <summary>
		/// The speed, volume and voice type are ignored in this stub: every task is queued as its
		/// text alone and "plays" for a time set only by its length. The host program reads the
		/// task with the given voice settings.
		/// </summary>
		public static int AddTalkTask(string text, int speed, int volume, VoiceType type) { return FormMain.Talk.Add(text); }
		public static void ClearTalkTasks() { FormMain.Talk.Clear(); }
		public static void SkipTalkTask() { FormMain.Talk.Skip(); }
		public static int NowTaskId { get { return FormMain.Talk.NowTaskId; } }
		public static bool NowPlaying { get { return FormMain.Talk.NowPlaying; } }
		public static int TalkTaskCount { get { return FormMain.Talk.Count; } }
		public static void BrowserOpen(string url) { Console.WriteLine("browser: " + url); }
		/// <summary>Set by ExitApplication(true): the host starts itself again once its window has closed (Program.Main).</summary>
		internal static bool Reboot { get; private set; }
		public static void ExitApplication(bool reboot)
		{
			Console.WriteLine("exit" + (reboot ? " (reboot)" : ""));
			Reboot = reboot;
			FormMain.BeginInvoke((MethodInvoker)FormMain.Close);
		}
	}

	/// <summary>The speech queue: one thread plays the tasks in turn and reports each as it starts.</summary>
	public class TalkQueue
	{
		public const int MsBase = 200, MsPerChar = 40;
		private readonly object _Lock = new object();
		private readonly Queue<KeyValuePair<int, string>> _Tasks = new Queue<KeyValuePair<int, string>>();
		private readonly Action<int, string> _Spoken;
		private int _LastId, _NowTaskId;
		private bool _Playing, _Stop, _Closed;

		public TalkQueue(Action<int, string> spoken)
		{
			_Spoken = spoken;
			Thread t = new Thread(Run);
			t.IsBackground = true;
			t.Start();
		}
		public int NowTaskId { get { lock (_Lock) return _NowTaskId; } }
		public bool NowPlaying { get { lock (_Lock) return _Playing; } }
		public int Count { get { lock (_Lock) return _Tasks.Count; } }
		public int Add(string text)
		{
			lock (_Lock) {
				_Tasks.Enqueue(new KeyValuePair<int, string>(++_LastId, text));
				Monitor.PulseAll(_Lock);
				return _LastId;
			}
		}
		public void Clear() { lock (_Lock) { _Tasks.Clear(); _Stop = true; Monitor.PulseAll(_Lock); } }
		public void Skip() { lock (_Lock) { _Stop = true; Monitor.PulseAll(_Lock); } }
		public void Close() { lock (_Lock) { _Tasks.Clear(); _Stop = _Closed = true; Monitor.PulseAll(_Lock); } }

		private void Run()
		{
			while (true) {
				KeyValuePair<int, string> task;
				lock (_Lock) {
					while (_Tasks.Count == 0 && !_Closed) Monitor.Wait(_Lock);
					if (_Closed) return;
					task = _Tasks.Dequeue();
					_NowTaskId = task.Key;
					_Playing = true;
					_Stop = false;
				}
				_Spoken(task.Key, task.Value);
				DateTime end = DateTime.UtcNow.AddMilliseconds(MsBase + MsPerChar * task.Value.Length);
				lock (_Lock) {
					TimeSpan left;
					while (!_Stop && (left = end - DateTime.UtcNow) > TimeSpan.Zero) Monitor.Wait(_Lock, left);
					_Playing = false;
				}
			}
		}
	}
}
