/*
 * Schedules fetches for watch targets. Each registered Target gets a one-shot
 * System.Threading.Timer. When a timer fires, the callback either runs the fetch itself or queues
 * the target behind the one already running, so fetches happen one at a time. A fetch calls
 * CheckGetStart on the pool thread, then hands any returned data to the UI thread through
 * SmartBeginInvoke for CheckUpdateStart. After each fetch, the target's timer is re-armed for
 * TimerCheckSpan seconds when TimerCheck is set.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using MISAZO.Utility;
using System.Runtime.CompilerServices;
using Timer = System.Threading.Timer;

namespace TwitterClientApp.Model
{
	public class TargetUpdateTimer : IDisposable
	{
		private TwitterClient _Client;
		/// <summary>
		/// Control whose thread runs CheckUpdateStart and its CheckUpdateStarted event.
		/// </summary>
		private Control _InvokeControl;

		/// <summary>
		/// The target currently being fetched; null means no runner is active. It is handed over
		/// only under lock(_GetQueue).
		/// </summary>
		private Target _NowTarget;

		//更新の一時停止
		private bool _Pause;
		public bool Pause
		{
			get { return _Pause; }
			set
			{
				_Pause = value;
				if (PauseChanged != null)
				{
					PauseChanged(this, EventArgs.Empty);
				}
			}
		}

		//一時停止状態の変更
		public event EventHandler PauseChanged;

		public event TargetEventHandler CheckGetStarted;
		public event TargetEventHandler CheckUpdateStarted;

		public event TargetExceptionEventHandler CheckGetFailed;

		private Dictionary<Target, Timer> _Timers = new Dictionary<Target, Timer>();
		/// <summary>
		/// Holds targets whose timers fired while another target was running; the running callback
		/// drains it.
		/// </summary>
		private Queue<Target> _GetQueue = new Queue<Target>();

		private bool _Disposed;

		public TargetUpdateTimer(TwitterClient client, Control invokeControl)
		{
			_Client = client;
			_InvokeControl = invokeControl;
			// Starts paused: a fired callback sleeps in 200 ms steps until Pause is cleared or the
			// object is disposed.
			_Pause = true;
		}

		public void Dispose()
		{
			//_GetQueueを停止させてから、Timerも停止
			lock (_GetQueue)
			{
				_GetQueue.Clear();
			}
			foreach (KeyValuePair<Target, Timer> kvp in _Timers)
			{
				kvp.Value.Dispose();
			}
			// Clearing _Pause lets a callback waiting in its pause loop exit; because _Disposed is
			// set, it then skips the fetch.
			_Pause = false;
			_Disposed = true;
		}

		//取得対象を新規登録する
		public void Add(Target target)
		{
			if (_Timers.ContainsKey(target))
			{
				throw new ArgumentException("指定された監視対象は既に登録済みです。", "target");
			}

			//中途半端な次実行時間を計算し、最初に実行されるタイマーを作成
			int elapsed = (int)(DateTime.Now - target.TimerCheckPrev).TotalSeconds;
			long dueTime;
			if (elapsed <= 0 || elapsed > target.TimerCheckSpan)
			{
				dueTime = 5000;	//適当な時間
			}
			else
			{
				dueTime = (target.TimerCheckSpan - elapsed) * 1000;
			}
			// A period of Timeout.Infinite makes the timer fire once; the callback re-arms it with
			// Change after each run.
			Timer timer = new Timer(new TimerCallback(Callback), target, dueTime, Timeout.Infinite);
			// _Timers is also read by the callbacks on pool threads.
			lock (_Timers) _Timers.Add(target, timer);
		}
		//取得対象を登録解除する。
		public void Remove(Target target)
		{
			if (_Timers.ContainsKey(target))
			{
				_Timers[target].Dispose();
				lock (_Timers) _Timers.Remove(target);
			}
			else
			{
				throw new ArgumentException("指定された監視対象は登録されていません。", "target");
			}
		}
		//指定した取得対象を保持しているか。
		public bool Contains(Target target)
		{
			return _Timers.ContainsKey(target);
		}

		//全ての登録済み対象について、いったん登録解除し、もう一度登録し直す。
		public void UpdateAllTimer()
		{
			// Keys are copied first because Remove and Add modify the dictionary inside the loop.
			// Each re-Add recomputes the due time from TimerCheckPrev, and a failure for one
			// target is swallowed so the rest continue.
			Target[] targets = new Target[_Timers.Keys.Count];
			_Timers.Keys.CopyTo(targets, 0);

			foreach (Target target in targets)
			{
				try
				{
					Remove(target);
					Add(target);
				}
				catch (Exception)
				{
				}
			}
		}

		//タイマー発動時の処理
		private void Callback(object obj)
		{
			try
			{
				Target target = obj as Target;
				if (target != null && target.IsTerminated == false)
				{
					bool isRun;
					lock (_GetQueue)
					{
						// Only one callback becomes the runner. Any other callback enqueues its
						// target and returns, and the runner's loop processes that target later.
						if (_NowTarget == null)
						{
							_NowTarget = target;
							isRun = true;
						}
						else
						{
							_GetQueue.Enqueue(target);
							isRun = false;
						}
					}
					if (isRun)
					{
						bool again = false;
						bool bUpdating = false;
						// Each pass handles _NowTarget, then takes the next queued target until
						// the queue is empty.
						do
						{
							try
							{
								while (_Pause && _Disposed == false)
								{
									Thread.Sleep(200);
								}
								if (_NowTarget != null && _NowTarget.IsTerminated == false)
								{
									if (_Disposed == false)
									{
										{
											string targetName = null;
											object dat = null;
											// targetName only labels the GUI-side error log entry;
											// other target types leave it null.
											if (_NowTarget is TargetUser)
											{
												TargetUser user = (TargetUser)_NowTarget;
												targetName = user.ScreenName;
											}
											else if (_NowTarget is TargetList)
											{
												TargetList list = (TargetList)_NowTarget;
												targetName = list.ListId;
											}
											else if (_NowTarget is TargetKeyword)
											{
												TargetKeyword keyword = (TargetKeyword)_NowTarget;
												targetName = keyword.Keyword;
											}
											try
											{
												if (CheckGetStarted != null)
												{
													CheckGetStarted(this, new TargetEventArgs(_NowTarget));
												}
												dat = _NowTarget.CheckGetStart();
											}
											catch (WebException we)
											{
												HttpWebResponse response = we.Response as HttpWebResponse;
												if (response != null)
												{
													//リトライ
													if (response.StatusCode == HttpStatusCode.BadGateway
														|| response.StatusCode == HttpStatusCode.ServiceUnavailable
														|| response.StatusCode == HttpStatusCode.InternalServerError
														|| response.StatusCode == HttpStatusCode.GatewayTimeout)
													{
														try
														{
															Thread.Sleep(3000);
															dat = _NowTarget.CheckGetStart();
														}
														catch (Exception we2)
														{
															if (CheckGetFailed != null)
															{
																CheckGetFailed(this, new TargetExceptionEventArgs(_NowTarget, we2));
															}
														}
													}
													else
													{
														if (CheckGetFailed != null)
														{
															CheckGetFailed(this, new TargetExceptionEventArgs(_NowTarget, we));
														}
													}
												}
												else
												{
													if (CheckGetFailed != null)
													{
														CheckGetFailed(this, new TargetExceptionEventArgs(_NowTarget, we));
													}
												}
											}
											catch (Exception ex)
											{
												if (CheckGetFailed != null)
												{
													CheckGetFailed(this, new TargetExceptionEventArgs(_NowTarget, ex));
												}
											}

											if (dat != null)
											{
												// Waits up to 1000 × 10 ms = 10 s for the previous
												// UI update to clear bUpdating, then continues
												// whether or not it has finished.
												for (int i = 0; i < 1000; i++)
												{
													if (!bUpdating) break;
													Thread.Sleep(10);
												}
												bUpdating = true;
												// The target and the data are passed as arguments,
												// so the UI delegate works on this pass's values
												// even after _NowTarget moves to the next queued
												// target.
												_InvokeControl.SmartBeginInvoke(new DlgVoid<Target, object>(
													delegate(Target tgt, object dt)
													{
														try
														{
															if (tgt.IsTerminated == false)
															{
																if (CheckUpdateStarted != null)
																{
																	CheckUpdateStarted(this, new TargetEventArgs(tgt));
																}
																tgt.CheckUpdateStart(dt, false);
															}
														}
														catch (Exception ex2)
														{
															Log.Add("自動更新で例外発生-GUI:" + targetName, ex2.ToString(), LogType.Error);
														}
														finally
														{
															bUpdating = false;
														}
													}
												), _NowTarget, dat);
											}
										}
										try
										{
											// TimerCheckPrev is set even when the fetch failed, so
											// the next due time counts from this attempt.
											_NowTarget.TimerCheckPrev = DateTime.Now;
											if (_NowTarget.TimerCheck)
											{
												// Re-arms the timer as one-shot. If the target was
												// removed meanwhile, the lookup or Change throws,
												// the empty catch ignores it, and the target stays
												// unscheduled.
												lock (_Timers) _Timers[_NowTarget].Change(_NowTarget.TimerCheckSpan * 1000, Timeout.Infinite);
											}
										}
										catch(ObjectDisposedException)
										{
										}
										catch (Exception)
										{
										}
									}
								}
							}
							catch (Exception ex)
							{
								Log.Add("TargetUpdateTimer-B", ex.ToString());
							}
							// The hand-off happens under the same lock used for enqueueing. A
							// target that fires during this step is therefore either dequeued here
							// or, once _NowTarget is null, starts its own run.
							lock (_GetQueue)
							{
								if (_GetQueue.Count > 0)
								{
									_NowTarget = _GetQueue.Dequeue();
									again = true;
								}
								else
								{
									_NowTarget = null;
									again = false;
								}
							}
						}
						while (again);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Add("TargetUpdateTimer-A", ex.ToString());
			}
		}
	}
}
