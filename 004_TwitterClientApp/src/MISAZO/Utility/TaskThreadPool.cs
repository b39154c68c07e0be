/*
 * Runs queued items through TaskAction on at most MaxThreadCount background threads. EnqueueTask
 * starts a new thread only while fewer than the limit are running. Each worker takes items until
 * it finds the queue empty, then lowers the count and exits. The queue object is also the lock
 * that guards _ThreadCount, so the increment here and the check-and-decrement in Worker cannot
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MISAZO.Utility
{
	/// <summary>
	/// 積まれた作業を最大MaxThreadCount本のバックグラウンドスレッドで順に処理する。
	/// スレッドは作業があるときだけ動き、キューが空になれば終わる
	/// </summary>
	public class TaskThreadPool<T>
	{
		public delegate void TaskActionDelegate(T item);

		private TaskActionDelegate _TaskAction;
		private int _MaxThreadCount = 1;
		private int _ThreadCount;
		private Queue<T> _Queue = new Queue<T>();

		/// <summary>
		/// 作業ごとに作業スレッドから呼ばれる処理
		/// </summary>
		public TaskActionDelegate TaskAction
		{
			get { return _TaskAction; }
			set { _TaskAction = value; }
		}

		/// <summary>
		/// 同時に動かすスレッドの最大数
		/// </summary>
		public int MaxThreadCount
		{
			get { return _MaxThreadCount; }
			set { _MaxThreadCount = value; }
		}

		/// <summary>
		/// 作業を積む。空きがあれば作業スレッドを起こす
		/// </summary>
		public void EnqueueTask(T item)
		{
			lock (_Queue)
			{
				_Queue.Enqueue(item);
				if (_ThreadCount < _MaxThreadCount)
				{
					_ThreadCount++;
					Thread thread = new Thread(Worker);
					thread.IsBackground = true;
					thread.Start();
				}
			}
		}

		private void Worker()
		{
			while (true)
			{
				T item;
				lock (_Queue)
				{
					if (_Queue.Count == 0)
					{
						_ThreadCount--;
						return;
					}
					item = _Queue.Dequeue();
				}
				try
				{
					// An exception from one item is logged, and the worker goes on to the next
					// item instead of dying.
					_TaskAction(item);
				}
				catch (Exception ex)
				{
					Log.Add("TaskThreadPool", ex.ToString(), LogType.Error);
				}
			}
		}
	}
}
