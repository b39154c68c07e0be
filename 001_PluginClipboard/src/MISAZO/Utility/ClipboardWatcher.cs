using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace MISAZO.Utility
{
	/// <summary>
	/// クリップボードに内容が変化したら通知するクラス
	/// 使い終わったらDisposeメソッドを呼び出すこと
	/// </summary>
	public class ClipboardWatcher : IDisposable
	{
		private WindowHook _Window;

		public event EventHandler ClipboardChanged;
		protected void OnClipboardChanged()
		{
			if (ClipboardChanged != null) {
				ClipboardChanged(this, new EventArgs());
			}
		}

		public bool Enable
		{
			set { _Enable = value; }
			get { return _Enable; }
		} protected bool _Enable = true;
		/// <summary>
		/// ClipboardWatcherクラスの新しいインスタンスを初期化します
		/// </summary>
		/// <param name="targetForm">ウィンドウメッセージを受け取るForm</param>
		public ClipboardWatcher(Form targetForm)
		{
			//ウィンドウを関連付ける
			this._Window = new WindowHook(targetForm, this);
		}

		/// <summary>
		/// ファイナライザ
		/// </summary>
		~ClipboardWatcher()
		{
			// The finalizer releases the hook as well, because Release runs whatever the disposing
			// flag is.
			this.Dispose(false);
		}

		/// <summary>
		/// ClipboardWatcher.Disposeメソッドを呼び出し、
		/// ClipboardWatcherが使用可能なアンマネージドリソースを開放します。
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// ClipboardWatcherのアンマネージドリソースを開放します。
		/// </summary>
		protected void Dispose(bool disposing)
		{
			// The null check lets Dispose run more than once without calling Release again.
			if (this._Window != null) {
				this._Window.Unhook();
				this._Window.Release();
				this._Window = null;
			}
		}

		/// <summary>
		/// WindowHookクラス
		/// Windowsフォームから通知を受けるクラス
		/// </summary>
		private class WindowHook : NativeWindow
		{
			/// <summary>
			/// クリップボードの内容が変化した通知メッセージ
			/// </summary>
			private const int WM_DRAWCLIPBOARD = 0x0308;

			/// <summary>
			/// クリップボードビューアチェーンが変更された通知メッセージ
			/// </summary>
			private const int WM_CHANGECBCHAIN = 0x030D;

			/// <summary>
			/// ウィンドウメッセージを受け取るForm
			/// </summary>
			private Form _Form;
			private IntPtr _FormHandle;

			private ClipboardWatcher _Watcher;

			/// <summary>
			/// クリップボードビューアチェーン上で次にあるウィンドウのハンドル
			/// </summary>
			private IntPtr _NextHandle;

			//登録されたかどうか
			private bool _Assigned;

			// フォームのハンドル作成・破棄に付いて行くハンドラ(Dispose時に外す)
			private EventHandler _HandleCreated, _HandleDestroyed;

			/// <summary>
			/// 呼び出し側ウィンドウを「クリップボードビューアチェーン」の先頭に追加します
			/// </summary>
			/// <param name="hWndNewViewer">
			/// 「クリップボードビューアチェーン」の先頭にクリップボード ビューア ウィンドウの
			/// ハンドルを指定します。
			/// ウィンドウ メッセージ WM_DRAWCLIPBOARD を受け取る機能のないウィンドウのハンドル
			/// を指定すると、ウィンドウ メッセージの連鎖は中断され、クリップボードは更新された
			/// クリップボードの内容に関する情報を受け取れなくなり、他のクリップボードビューアにも
			/// 影響を及ぼします。
			/// </param>
			/// <returns>
			/// 戻り値は「クリップボードビューアチェーン」上で、クリップボードビューア ウィンドウ
			/// の直後にあるウィンドウのハンドルです。
			/// </returns>
			[DllImport("User32.dll")]
			private extern static IntPtr SetClipboardViewer(IntPtr hWndNewViewer);

			/// <summary>
			/// 指定したウィンドウを「クリップボードビューアチェーン」から削除します
			/// </summary>
			/// <param name="hWndRemove">
			/// 「ビューアチェーン」から削除されるウィンドウのハンドルを指定します。
			/// このウィンドウは現在の「ビューアチェーン」中に存在している必要があります。
			/// </param>
			/// <param name="hWndNewNext">
			/// 「ビューアチェーン」内でこのウィンドウの直後に置かれるウィンドウのハンドルを指定します。
			/// </param>
			/// <returns>
			/// ウィンドウがクリップボードビューアチェーンから正常に削除された場合、戻り値は非0です。
			/// 削除されなかった場合の戻り値は 0 です。
			/// </returns>
			[DllImport("User32.dll")]
			private extern static bool ChangeClipboardChain(
				IntPtr hWndRemove,
				IntPtr hWndNewNext);

			/// <summary>
			/// 指定したウィンドウに対してwindowsメッセージを発行します
			/// </summary>
			/// <param name="hWnd">
			/// メッセージの送られるウィンドウプロシージャのハンドル
			/// </param>
			/// <param name="Msg">送信されるメッセージ</param>
			/// <param name="wParam">
			/// メッセージ依存の付加情報
			/// </param>
			/// <param name="lParam">
			/// メッセージ依存の付加情報
			/// </param>
			/// <returns>
			/// メッセージ処理の結果。
			/// この値はメッセージに依存した値になります。
			/// </returns>
			[DllImport("User32.dll")]
			private extern static int SendMessage(
				IntPtr hWnd,
				int Msg,
				IntPtr wParam,
				IntPtr lParam);


			/// <summary>
			/// WindowHookクラスの新しいインスタンスを初期化します
			/// </summary>
			/// <param name="targetForm">ウィンドウメッセージを受け取るForm</param>
			public WindowHook(Form targetForm, ClipboardWatcher cWatcher)
			{
				this._Form = targetForm;
				this._Watcher = cWatcher;

				//自分をセットする
				this._Form.HandleCreated += _HandleCreated = new EventHandler(delegate(object sender, EventArgs e)
				{
					Assign();
				}
				);

				this._Form.HandleDestroyed += _HandleDestroyed = new EventHandler(delegate(object sender, EventArgs e)
				{
					Release();
				}
				);
				// HandleCreated has already fired for an existing handle, so register now.
				if (_Form.IsHandleCreated) {
					Assign();
				}
			}
			
			/// <summary>
			/// ウィンドウメッセージの横取り準備
			/// </summary>
			public void Assign()
			{
				// The flag stops a second registration from the constructor and the event
				// together.
				if (!_Assigned) {
					_Assigned = true;
					//_FormがWindowsMessageを受け取れるように、
					//フォームをクリップボードビューアチェーンに入れる
					_NextHandle = SetClipboardViewer(_Form.Handle);
					// The handle is stored so that Release removes exactly the handle that was
					// registered.
					_FormHandle = _Form.Handle;
					this.AssignHandle(_FormHandle);
				}
			}
			/// <summary>
			/// フォームのハンドルに付いて行くのをやめる
			/// </summary>
			public void Unhook()
			{
				this._Form.HandleCreated -= _HandleCreated;
				this._Form.HandleDestroyed -= _HandleDestroyed;
			}

			/// <summary>
			/// ウィンドウメッセージの横取り解除
			/// </summary>
			public void Release()
			{
				if (_Assigned) {
					_Assigned = false;
					//フォームをクリップボードビューアチェーンから取り除く
					ChangeClipboardChain(_FormHandle, _NextHandle);
					this.ReleaseHandle();
				}
			}

			/// <summary>
			/// WndProcメッセージを処理するためにオーバーライドします
			/// </summary>
			/// <param name="m">ウィンドウメッセージ</param>
			protected override void WndProc(ref System.Windows.Forms.Message m)
			{
				switch (m.Msg) {
					case WM_DRAWCLIPBOARD:
						//クリップボードの内容が変更された
						if (this._Watcher.Enable) {
							_Watcher.OnClipboardChanged();
						}
						//次のクリップボードビューアーに伝える
						if (this._NextHandle != IntPtr.Zero) {
							SendMessage(this._NextHandle, m.Msg,
								m.WParam, m.LParam);
						}
						break;
					case WM_CHANGECBCHAIN:
						//クリップボードビューアチェーンが変更された
						if (m.WParam == this._NextHandle) {
							//_Formの次のクリップボードビューアーが
							//無効になったので、変わりに_m.LParamを記憶する
							this._NextHandle = m.LParam;
						} else if (this._NextHandle != IntPtr.Zero) {
							//次のクリップボードビューアーに伝える
							SendMessage(this._NextHandle, m.Msg,
								m.WParam, m.LParam);
						}
						break;
				}

				// Both clipboard messages still reach the form's own window procedure.
				base.WndProc(ref m);
			}
		}
	}
}
