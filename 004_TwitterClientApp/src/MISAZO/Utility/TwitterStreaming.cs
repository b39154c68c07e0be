/*
 * Keeps one long-lived streaming HTTP response open, reads it asynchronously in 32768-byte chunks,
 * cuts the bytes into "\r\n"-terminated JSON messages and raises events for limit notices,
 * deletions and statuses. Start begins the asynchronous connect and a 120-second timer. The
 * connect callback opens a buffered stream and issues the first BeginRead, and each
 * StreamingCallback issues the next, so only one read is outstanding at a time. The timer treats
 * an unchanged callback counter as a dead connection. Disconnect paths call the synchronized
 * Dispose, which releases everything once, and then raise TwitterDisconnected.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using MISAZO.JsonParser;

namespace MISAZO.Utility
{
	/// <summary>
	/// ユーザーストリーミング処理
	/// </summary>
	public class TwitterStreaming : IDisposable
	{
		#region -- Constructor --


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="owner">TwitterAPIを実行しているWebTwitter</param>
		/// <param name="request">Streamingを開始するためのHttpWebRequest</param>
		public TwitterStreaming(WebTwitter owner, HttpWebRequest request)
		{
			_Owner = owner;
			// Start needs this request; Dispose aborts it and sets the field to null.
			_Request = request;
		}


		/// <summary>
		/// デストラクタ
		/// </summary>
		~TwitterStreaming()
		{
			// Dispose(bool) does not branch on disposing, so finalization runs the same cleanup as
			// an explicit Dispose.
			Dispose(false);
		}


		/// <summary>
		/// オブジェクトを破棄
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// オブジェクトを破棄
		/// </summary>
		/// <param name="disposing">trueの場合は明示的な破棄</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected virtual void Dispose(bool disposing)
		{
			// Dispose can be reached from the keep-alive timer, the read callback, the connect
			// callback and the caller; it is synchronized, so only the first call releases.
			if (!_Disposed) 
			{
				//■ 何回呼ばれても1回しか実行しないこと ■
				_Disposed = true;
				// Clearing this first matters: a read callback still in flight then skips its
				// data, and its catch raises no second disconnect event.
				_Connected = false;


				// タイマーのDispose
				if (_KeepAliveTimer != null)
				{
					_KeepAliveTimer.Dispose();
					_KeepAliveTimer = null;
				}


				// ネットワーク関係のDispose
				if (_Request != null)
				{
					// Aborting cancels any pending asynchronous connect or read, whose callback
					// then fails into its catch.
					_Request.Abort();
					_Request = null;
				}
				if (_Response != null)
				{
					_Response.Close();
					_Response = null;
				}
				if (_StreamBuf != null)
				{
					_StreamBuf.Dispose();
					_StreamBuf = null;
				}
				if (_StreamOrg != null)
				{
					_StreamOrg.Dispose();
					_StreamOrg = null;
				}


				// データ関係のDispose
				if (_JoinBuffer != null)
				{
					_JoinBuffer.Dispose();
					_JoinBuffer = null;
				}
				// After this, a late StreamingCallback throws on the nulled fields, and its catch
				// ignores the error because _Connected is already false.
				_JsonParser = null;
				_Buffer = null;
			}
		}
		#endregion
		#region -- Public Method --


		/// <summary>
		/// ユーザーストリーミングへの接続
		/// </summary>
		/// <param name="waitConnect">接続が確立するまで待つか</param>
		public void Start(bool waitConnect)
		{
			System.Threading.ManualResetEvent waitEvent;

			// 接続処理開始中の設定
			_Starting = true;
			// The event is created only when the caller wants Start to block until the connect
			// callback has run.
			if (waitConnect)
				waitEvent = new System.Threading.ManualResetEvent(false);
			else
				waitEvent = null;


			// TwitterAPI用TimerのCallback関数を登録
			_KeepAliveTimer = new System.Threading.Timer(
				new System.Threading.TimerCallback(TimerCallback),null, 120000, 120000);

			// 【命名規約】
			// *Callback : コールバック関数
			// *Event : イベントハンドラ

			// HttpWebRequest用コールバック関数を登録
			System.AsyncCallback callback = new AsyncCallback(
				delegate(System.IAsyncResult ar)
				{
					try
					{
						// EndGetResponse throws when the connection fails or the request was
						// aborted; the catch then disposes and reports that exception.
						_Response = _Request.EndGetResponse(ar) as HttpWebResponse;
						_StreamOrg = _Response.GetResponseStream();
						// -1 means no timeout, so a read simply waits for the next data or
						// keep-alive; detecting a dead link is left to the timer.
						_StreamOrg.ReadTimeout = -1;
						_StreamOrg.WriteTimeout = -1;
						_StreamBuf = new BufferedStream(_StreamOrg);
						// This must be set before the first BeginRead, because StreamingCallback
						// only processes data while _Connected is true.
						_Connected = true;
						_Async = _StreamBuf.BeginRead(_Buffer, 0, BUFFERSIZE,
							new AsyncCallback(StreamingCallback), null);
					}
					catch (Exception ex)
					{
						try
						{
							// Wrapped so that a failure during cleanup cannot stop the disconnect
							// event from being raised.
							Dispose();
						}
						catch
						{
						}
						if (_TwitterDisconnected != null)
							_TwitterDisconnected(this, new TwitterDisconnectedEventArgs(ex));
					}
					finally
					{
						// Runs on success and failure alike, so a blocked Start is always released
						// once the callback ends.
						_Starting = false;
						if (waitEvent != null)
							waitEvent.Set();
					}
				});
			// The timeout is read first: a connection that fails at once is disposed by the
			// callback, which clears _Request.
			int timeout = _Request.Timeout;
			// Returns at once; the callback above runs on a thread-pool thread when the response
			// arrives or fails.
			_Request.BeginGetResponse(callback, null);


			// 接続するまで待つ場合は待機する
			// 接続が完了してWaitEventが発火するまでこのスレッドはWaitOneで寝ている
			if (waitEvent != null)
			{
				// This waits at most the request's own Timeout. If that runs out first, Start
				// returns with Connected still false, and the connect callback may still complete
				// later and set the event, so it is closed only once set.
				if (waitEvent.WaitOne(timeout, false))
					waitEvent.Close();
				waitEvent = null;
				// Cleared here as well so that Starting drops to false even when the wait timed
				// out before the callback ran.
				_Starting = false;
			}
		}


		#endregion
		#region -- Private Method --


		// KeepaliveのタイマをKickするメソッド
		// TwitterAPIのKeepAliveは30秒単位だが、Twitter社が指定する猶予を取って+90秒した
		protected void TimerCallback(object obj)
		{
			// With ticks every 120000 ms: the counter starts at -1, so the first tick never
			// matches; if it then saves 5 and the count is still 5 at the next tick, no callback
			// has run for 120 s and the stream is disposed.
			if (_CallbackCount == _CallbackCountPrv)
			{
				try
				{
					Dispose();
				}
				catch{}
				if (_TwitterDisconnected != null)
					_TwitterDisconnected(this, new TwitterDisconnectedEventArgs(TwitterDisconnectedEventArgs.KeepAlive));
			}
			this._CallbackCountPrv = this._CallbackCount;
		}


		// StreamingのAPIでレスポンスが発生する度に呼ばれる処理
		protected void StreamingCallback(IAsyncResult async)
		{
			int size = 0;

			try
			{
				// Start and Stop accumulate, so the stopwatch sums time spent across all
				// callbacks.
				_SwCallback.Start();

				// Counted before EndRead, so even a failed read counts as activity for the
				// keep-alive timer.
				_CallbackCount++;
				size = _StreamBuf.EndRead(async);
				// Once disposed, received data is dropped and no new BeginRead is issued, which
				// ends the read loop.
				if (_Connected)
				{
					// EndRead関数はデータが受信できない場合0を返す


					// 読み込みデータサイズ判定
					if (size <= 0)
					{
						// サーバーに切断を検知された場合
						try
						{
							// Zero bytes means the server closed the stream.
							Dispose();
						}
						catch { }
						if (_TwitterDisconnected != null)
							_TwitterDisconnected(this, new TwitterDisconnectedEventArgs(TwitterDisconnectedEventArgs.Disconnect));
					}
					else
					{
						string text;

						// 以下、Twitter社のAPI-WIKIを参照

						// TwitterAPIも改行は<"\r\n">で行う他、<"\r\n">はkeep-aliveのことなので、
						// 改行は"\n"でなければダメ
						if (_JoinNeed)
						{
							// 直前に取得したパケットが"\r\n"で終わっていなかったので、
							// 受信データを連結しつつ行末をチェック

							// 受信データを元にそろえた内部バッファに追加
							_JoinBuffer.Write(_Buffer, 0, size);

							// 行末書式の判定
							if ((size == 1 && _Buffer[0] == '\n') ||        // "\n"だけのキープアライブの場合
								(size >= 2 && _Buffer[size - 2] == '\r' && _Buffer[size - 1] == '\n'))    // 行末"\r\n"の場合
							{
								// 行末が"\r\n"の識別に変わったので、内部バッファを処理対象に指定
								_ReceiveDataCount++;
								// Example: a 40000-byte message arrives as 32768 bytes without a
								// trailing "\r\n" and then 7232 bytes ending in it; both are
								// joined here and decoded as one, so a UTF-8 character split
								// between reads stays intact.
								text = System.Text.Encoding.UTF8.GetString(
									_JoinBuffer.ToArray());
								// Empties the join buffer for reuse without reallocating it.
								_JoinBuffer.SetLength(0);
								_JoinNeed = false;
							}
							else
							{
								// The message is still incomplete; keep accumulating until a read
								// ends in "\r\n".
								text = null;
							}
						}
						else if (size >= 2 && _Buffer[size - 2] == '\r' && _Buffer[size - 1] == '\n')
						{
							// 最後に"\r\n"があった場合

							// 単独の"\r\n"ならキープアライブ
							// 他にデータがあればデータ受信
							if (size == 2)
							{
								// A read of exactly "\r\n" is a keep-alive and carries no message.
								_ReceiveKeepAliveCount++;
								text = null;
							}
							else
							{
								_ReceiveDataCount++;
								// Only the first size bytes are valid; the rest of _Buffer holds
								// stale data from earlier reads.
								text = System.Text.Encoding.UTF8.GetString(
									_Buffer, 0, size);
							}
						}
						else
						{
							// データ受信
							// ただしバッファサイズを超えていて、
							// このパケットの行末が"\r\n"でないので取りこぼしあり

							// 取りこぼしが無いようにバッファを内部に確保して、追加書込み
							_JoinBuffer.Write(_Buffer, 0, size);
							// This read ended mid-message; the next read is appended to it.
							_JoinNeed = true;
							text = null;
						}

						// テキストに何かデータがあれば解析開始
						// 本当はTwitterの仕様のStreamingAPIで考えられない気がするのだが・・・
						// A read can hold several messages, each ending in "\r\n": each is parsed alone.
						foreach (string line in (text ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
						{
							try
							{
								// パース実行
								_JsonParser.Parse(line);
								// A top value that is not an object gives null here, and the
								// NullReferenceException below is counted as a parse error.
								JsonObject jsonTag = _JsonParser.Top as JsonObject;

								// タグ識別処理
								if (jsonTag.ObjectEx.Count == 1)
								{
									//→ limitのチェック
									// JSONオブジェクトが1個でlimitだけの場合
									// [LimitNotice]イベントを送信
									foreach (var pair in jsonTag.ObjectEx)
									{
										// Single-key objects other than limit or delete are
										// dropped silently; any object with more keys is treated
										// as a status.
										switch (pair.Key)
										{
											case "limit":
												TwitterLimit limit = new TwitterLimit(pair.Value as JsonObject);
												// Holds only the latest track value and is
												// overwritten by each notice.
												_Limit = limit.Track;
												if (_TwitterLimitReceived != null)
												{
													this._TwitterLimitReceived(this,
														new TwitterLimitReceivedEventArgs(limit));
												}
												break;

											case "delete":
												if (_TwitterDeleteReceived != null)
												{
													_TwitterDeleteReceived(this,
														new TwitterDeleteReceivedEventArgs(
															new TwitterDelete(pair.Value as JsonObject)));
												}
												break;
										}
									}
								}
								else
								{
									// 状態変化イベントを送信
									if (_TwitterstatusReceived != null)
									{
										this._TwitterstatusReceived(this,
											new TwitterStatusReceivedEventArgs(new TwitterStatus(jsonTag)));
									}
								}
							}
							catch (Exception ex)
							{
								// Each failing line is counted and reported with its text, and
								// later lines in the same read are still parsed.
								_ParseError++;
								if (_TwitterStreamingError != null)
								{
									_TwitterStreamingError(this,
										new TwitterStreamingErrorEventArgs(
											TwitterStreamingErrorEventArgs.DataParse, line + "\n" + ex.ToString(), null));
								}
							}
						}

						// 次のパケット受信の為にコールを登録
						_Async = _StreamBuf.BeginRead(
							_Buffer, 0, BUFFERSIZE, new AsyncCallback(StreamingCallback), null);
					}
				}
			}
			catch (Exception ex)
			{
				// Only reported while connected, so a read that fails because Dispose already ran
				// raises no second event.
				if (_Connected)
				{
					// 接続中に切断関連のエラーを検出した場合
					try
					{
						Dispose();
					}
					catch { }
					if (_TwitterDisconnected != null)
						_TwitterDisconnected(this, new TwitterDisconnectedEventArgs(ex));
				}
			}
			finally
			{
				// In finally so the stopwatch stops even when the callback throws.
				_SwCallback.Stop();
			}
		}


		#endregion
		#region -- Private Field --


		// ネットワーク処理用の変数
		private const int BUFFERSIZE = 32768;
		private WebTwitter _Owner;
		/// <summary>
		/// Reused by every read; this is sound only because the next BeginRead is issued after the
		/// current data has been consumed.
		/// </summary>
		private byte[] _Buffer = new byte[BUFFERSIZE];
		private HttpWebRequest _Request;
		private HttpWebResponse _Response;
		private Stream _StreamOrg;
		private Stream _StreamBuf;
		private bool _JoinNeed;
		private IAsyncResult _Async;
		/// <summary>
		/// Holds bytes of a message spread over several reads until a read ends in "\r\n".
		/// </summary>
		private MemoryStream _JoinBuffer = new MemoryStream();
		private bool _Connected;


		// パース用の変数
		private Parser _JsonParser = new Parser();


		// コールバックの統計情報取得用
		private bool _Disposed;
		private bool _Starting;
		private int _CallbackCount ;
		/// <summary>
		/// Starts at -1 so it can never equal the counter on the first timer tick.
		/// </summary>
		private int _CallbackCountPrv = -1;
		private int _ReceiveDataCount;
		private int _ReceiveKeepAliveCount;
		private int _Limit ;
		private int _ParseError;
		private Stopwatch _SwCallback = new Stopwatch();


		// Twitterキープアライブ処理用の変数
		private System.Threading.Timer _KeepAliveTimer = null;


		#endregion
		#region -- Event --

		/// <summary>
		/// つぶやきモニターイベント(Streaming専用イベント)
		/// Twitterのユーザー状態が変化した場合に発火するイベント
		/// </summary>
		public event TwitterStatusReceivedEventHandler TwitterStatusReceived
		{
			// Synchronized instance accessors lock on this object, the same lock Dispose takes.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _TwitterstatusReceived += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _TwitterstatusReceived -= value; }
		}
		private TwitterStatusReceivedEventHandler _TwitterstatusReceived;

		/// <summary>
		/// つぶやき削除モニターイベント(Streaming専用イベント)
		/// Twitterのユーザー状態が変化した場合に発火するイベント
		/// </summary>
		public event TwitterDeleteReceivedEventHandler TwitterDeleteReceived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _TwitterDeleteReceived += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _TwitterDeleteReceived -= value; }
		}
		private TwitterDeleteReceivedEventHandler _TwitterDeleteReceived;


		/// <summary>
		/// 制限通知モニターイベント(Streaming専用イベント)
		/// Twitterの制限通知が指示された場合に発火するイベント
		/// </summary>
		public event TwitterLimitReceivedEventHandler TwitterLimitReceived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _TwitterLimitReceived += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _TwitterLimitReceived -= value; }
		}
		private TwitterLimitReceivedEventHandler _TwitterLimitReceived;


		/// <summary>
		/// 切断検出イベント(Streaming専用イベント)
		/// </summary>
		public event TwitterDisconnectedEventHandler TwitterDisconnected
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _TwitterDisconnected += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _TwitterDisconnected -= value; }
		}
		private TwitterDisconnectedEventHandler _TwitterDisconnected;


		/// <summary>
		/// ストリーミングエラーイベント(Streaming専用イベント)
		/// パースエラー
		/// </summary>
		public event TwitterStreamingErrorEventHandler TwitterStreamingError
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _TwitterStreamingError += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _TwitterStreamingError -= value; }
		}
		private TwitterStreamingErrorEventHandler _TwitterStreamingError;

		#endregion
		#region -- プロパティ --


		// ユーザー統計情報
		/// <summary>
		/// StreamingAPIのコールバック実行回数
		/// </summary>
		public int CallbackCount
		{
			get { return _CallbackCount; }
		}


		/// <summary>
		/// StreamingAPIのデータ取得回数
		/// </summary>
		public int ReceiveDataCount
		{
			get { return _ReceiveDataCount; }
		}


		/// <summary>
		/// StreamingAPIのKeepalive受信回数
		/// </summary>
		public int ReceiveKeepAliveCount
		{
			get { return _ReceiveKeepAliveCount; }
		}


		/// <summary>
		/// StreamingAPIの制限通知を受けた際のトラック回数
		/// </summary>
		public int Limit
		{
			get { return _Limit; }
		}


		/// <summary>
		/// StreamingAPIの受信データのJSONパースエラー回数
		/// </summary>
		public int ParseError
		{
			get { return _ParseError; }
		}


		/// <summary>
		/// StreamingAPIのコールバック時間の累計
		/// </summary>
		public long CallbackTotalTime
		{
			// Total milliseconds summed over all callbacks, not wall time since Start.
			get { return _SwCallback.ElapsedMilliseconds; }
		}


		/// <summary>
		/// StreamingAPIの接続状態
		/// </summary>
		public bool Connected
		{
			// True from a successful connect until Dispose.
			get { return _Connected; }
		}
		

		/// <summary>
		/// StreamingAPIのオブジェクト破棄実行有無
		/// </summary>
		public bool Disposed
		{
			get { return _Disposed; }
		}


		/// <summary>
		/// StreamingAPIのオブジェクト接続実行有無
		/// </summary>
		public bool Starting
		{
			// True from Start until the connect callback finishes or the blocking wait ends.
			get { return _Starting; }
		}
		#endregion
	}
}
