/*
 * Connects a Windows Forms app to Skype through window messages. Connect broadcasts a discover
 * message carrying the owner form's handle, and the hook window waits for the attach reply, then
 * stores the sender's handle, sends "PROTOCOL 5" and raises Attached. Commands go out as
 * NUL-terminated UTF-8 text in WM_COPYDATA, and replies arriving the same way from the stored
 * handle are decoded and raised through Received. That stored handle is the shared state, and a
 * failed send, a vanished window or a logged-out status clears it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MISAZO.Utility {
	public class SkypeController:IDisposable {
		public static class WinAPI {
			[DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern uint RegisterWindowMessage(string lpString);

			[DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto, SetLastError = true)]
			public extern static IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

			[DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto, SetLastError = true)]
			public extern static bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

			[DllImport("user32.dll", EntryPoint = "IsWindow")]
			public extern static bool IsWindow(IntPtr hWnd);
			
			/// <summary>
			/// Both message ids are registered by name, so they match the ids any other process
			/// registers under the same strings.
			/// </summary>
			public static uint WM_SKYPECONTROL_DISCOVER = RegisterWindowMessage("SkypeControlAPIDiscover");
			public static uint WM_SKYPECONTROL_ATTACH = RegisterWindowMessage("SkypeControlAPIAttach");
			public const uint HWND_BROADCAST = 0xffff;
			public const uint WM_COPYDATA = 0x004a;
			
			public struct COPYDATASTRUCT {
				public IntPtr dwData;
				public int cbData;
				public IntPtr lpData;
				public static int Size = Marshal.SizeOf(typeof(WinAPI.COPYDATASTRUCT));
			};
		}
		
		public class SkypeHookWindow:HookWindow {
			SkypeController _Owner;
			public SkypeHookWindow(SkypeController owner):base(owner._Owner) {
				this._Owner = owner;
			}
			
			protected override void WndProc(ref Message m) {
				// Copy data is taken only from the attached window; other messages that are not
				// attach replies fall through to the base handler.
				if(m.Msg == WinAPI.WM_COPYDATA && m.WParam == _Owner._SkypeHWND) {
					WinAPI.COPYDATASTRUCT cds = (WinAPI.COPYDATASTRUCT)m.GetLParam(typeof(WinAPI.COPYDATASTRUCT));
					// The last byte is dropped because the sender ends the text with a NUL, as
					// Send does here; for example, a cbData of 11 gives 10 text bytes.
					byte[] buffer = new byte[cds.cbData-1];
					Marshal.Copy(cds.lpData, buffer, 0, cds.cbData-1);
					string text = Encoding.UTF8.GetString(buffer);
					
					// A nonzero result tells the sender the data was accepted.
					m.Result = (IntPtr)1;
					_Owner.OnReceived(text);
				} else if(m.Msg == WinAPI.WM_SKYPECONTROL_ATTACH)
				switch((int)m.LParam) {
					case 0:
						if(!_Owner.Connected) {
							// Status 0 is the only case that attaches. WParam holds the replying
							// window, which becomes the target of Send, and a reply that arrives
							// while still connected is ignored.
							_Owner._SkypeHWND = m.WParam;
							_Owner.Send("PROTOCOL 5");
							_Owner.OnAttached();
							m.Result = (IntPtr)1;
						}
						break;
					case 1:
						break;
					case 2:
						break;
					case 3:
						break;
					// This status restarts discovery by broadcasting again.
					case 0x8001:
						_Owner.Connect();
						break;
				}
				else {
					base.WndProc(ref m);
				}
			}
		}
		
		public event EventHandler Attached;
		public event EventHandler Detached;
		public event SkypeMessageEventHandler Received;
		
		internal Form _Owner;
		internal SkypeHookWindow _Hook;
		internal IntPtr _SkypeHWND = IntPtr.Zero;
		
		public SkypeController(Form owner) {
			this._Owner = owner;
			this._Hook = new SkypeHookWindow(this);
			this.Connect();
		}
		
		~SkypeController() {
			Dispose(false);
		}
		
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		protected void Dispose(bool disposing) {
			if(_Hook!=null) {
				_Hook.Dispose();
				_Hook = null;
			}
		}
		
		public bool Connect() {
			// The old handle is cleared first, so Connected reads false until a new attach reply
			// arrives.
			_SkypeHWND = IntPtr.Zero;
			return WinAPI.PostMessage((IntPtr)WinAPI.HWND_BROADCAST, WinAPI.WM_SKYPECONTROL_DISCOVER, _Owner.Handle, IntPtr.Zero);
		}
		
		public bool Connected {
			get{
				if(_SkypeHWND == IntPtr.Zero)
					return false;
				if(WinAPI.IsWindow(_SkypeHWND))
					return true;
				// A stored handle whose window no longer exists is cleared here, so later checks
				// return false without calling IsWindow.
				_SkypeHWND = IntPtr.Zero;
				return false;
			}
		}

		public bool Send(string command) {
			if(_SkypeHWND!=IntPtr.Zero) {
				// For example, "PROTOCOL 5" becomes 11 bytes with the NUL, and cbData is 11.
				byte[] lpData = Encoding.UTF8.GetBytes(command+"\0");
				IntPtr lpPtrData = Marshal.AllocHGlobal(lpData.Length);
				Marshal.Copy(lpData, 0, lpPtrData, lpData.Length);

				WinAPI.COPYDATASTRUCT cds;
				cds.dwData = IntPtr.Zero;
				cds.lpData = lpPtrData;
				cds.cbData = lpData.Length;
				IntPtr ptrCds = Marshal.AllocHGlobal(WinAPI.COPYDATASTRUCT.Size);
				Marshal.StructureToPtr(cds, ptrCds, true);

				// SendMessage blocks until the target handles the message, so both buffers can be
				// freed right after it returns; a zero result is treated as loss of the link.
				IntPtr r = WinAPI.SendMessage(_SkypeHWND, WinAPI.WM_COPYDATA, _Owner.Handle, ptrCds);
				
				Marshal.FreeHGlobal(ptrCds);
				Marshal.FreeHGlobal(lpPtrData);
				if(r==IntPtr.Zero) {
					OnDetached();
					return false;
				}
				
				return true;
			}
			return false;
		}
		
		protected virtual void OnAttached() {
			if(Attached!=null)
				Attached(this, EventArgs.Empty);
		}
		
		protected virtual void OnDetached() {
			_SkypeHWND = IntPtr.Zero;
			if(Detached!=null)
				Detached(this, EventArgs.Empty);
		}
		
		protected virtual void OnReceived(string sMessage) {
			if(Received!=null) {
				SkypeMessageEventArgs args = new SkypeMessageEventArgs(sMessage);
				// "CONNSTATUS LOGGEDOUT" clears the handle and raises Detached before Received
				// sees the message; this check runs only when Received has a subscriber.
				if(args.Args!=null && args.Args.Length>=2) {
					switch(args.Args[0]) {
						case "CONNSTATUS":
							if(args.Args[1]=="LOGGEDOUT")
								OnDetached();
							break;
					}
				}
				Received(this, args);
			}
		}
	}

	public class SkypeMessageEventArgs : EventArgs {
		public string Message;
		public string[] Args;

		public SkypeMessageEventArgs(string sMessage) {
			this.Message = sMessage;
			// Splitting on single spaces keeps empty entries where spaces repeat; a null message
			// leaves Args null.
			if(Message!=null)
				this.Args = Message.Split(' ');
		}
	}
}
