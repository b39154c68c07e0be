/*
 * Collects the main window's helper operations: an ordered shutdown that saves window, splitter
 * and tree state before releasing resources, bringing the window forward, routing URLs to the
 * inner browser or the shell, quick-view browser windows, sounds, status messages and showing a
 * user's timeline. Terminate copies live control state into _Setting and saves it before it
 * disposes the client and other resources. CloseEx detaches the FormClosing handler before
 * closing. ShowUser by screen name resolves the name to an id, fetching the user if needed, then
 * hands off to the id overload, which reuses an open user view or creates a temporary one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.Media;
using MISAZO.BouyomiChanApp;
using MISAZO.Utility;
using MISAZO.IEController;
using MISAZO.Controls;
using TwitterClientApp.Model;
using TwitterClientApp.GUI;
using MISAZO.XmlSerializerSetting;

namespace TwitterClientApp.GUI
{
	public sealed partial class FormTwitter : Form
	{
		#region メソッド
		/// <summary>
		/// Shuts down in a fixed order: freeze the tree, stop the timer and the latest form, write
		/// layout and tree into _Setting and save it, then unhook and dispose the client, browser
		/// and drawing objects, release the mutex, and optionally delete database files on a worker
		/// thread.
		/// </summary>
		internal void Terminate()
		{
			// Errors are swallowed so shutdown continues even if the tree view can no longer be
			// updated.
			try
			{
				this.treeView.BeginUpdate();
				this.treeView.Visible = false;
			}
			catch{}

			if (this._SecTimer != null)
			{
				this._SecTimer.Dispose();
				this._SecTimer = null;
			}

			if (this._LatestForm != null)
			{
				this._LatestForm.CloseEx();
				this._LatestForm = null;
			}

			if (this._Setting.RecentSearchClear)
			{
				this._Setting.RecentSearch.Clear();
			}

			this._Setting.Form.ReadSetting(this);
			this._Setting.PanelNotice.ReadSetting(this.adsPanel);
			this._Setting.SplitterA = this.splitContainerA.SplitterDistance;
			this._Setting.SplitterB = this.splitContainerB.SplitterDistance;
			this._Setting.SplitterC = this.splitContainerC.SplitterDistance;

			// The delegate is declared as null first so the anonymous method can call itself for
			// child nodes. Nodes without a TvTagItem tag are skipped. Target views become leaves,
			// folders and topics recurse into their children, and any other provider is logged and
			// dropped together with its subtree.
			DlgVoid<TreeNodeCollection, List<SettingTreeNode>> ConvertToSetting = null;
			ConvertToSetting = delegate(TreeNodeCollection view, List<SettingTreeNode> save)
			{
				foreach (TreeNode node in view)
				{
					if (node.Tag == null) continue;
					TvTagItem tag = node.Tag as TvTagItem;
					if (tag == null) continue;
					SettingTreeNode stn;
					bool childrens;
					{
						ViewProviderTarget vp1 = tag.ViewProvider as ViewProviderTarget;
						if (vp1 != null)
						{
							stn = new SettingTreeTarget(vp1.Alias, vp1.Target);
							childrens = false;
						}
						else
						{
							ViewProviderFolder vp2 = tag.ViewProvider as ViewProviderFolder;
							if (vp2 != null)
							{
								stn = new SettingTreeFolder(vp2.Alias);
								childrens = true;
							}
							else
							{
								ViewProviderTopic vp3 = tag.ViewProvider as ViewProviderTopic;
								if (vp3 != null)
								{
									stn = new SettingTreeTopic(vp3.Alias, vp3.TopicId);
									childrens = true;
								}
								else
								{
									Log.Add("設定保存", "TreeViewを正しく保存できませんでした。");
									stn = null;
									childrens = false;
								}
							}
						}
					}
					
					// The expanded state is stored so the restored tree reopens the same branches.
					if (stn != null)
					{
						stn.Expanded = node.IsExpanded;
						save.Add(stn);
						if (childrens)
						{
							ConvertToSetting(node.Nodes, stn.Nodes);
						}
					}
				}
			};
			// A fresh root replaces the previous tree each time, so earlier saved entries cannot
			// accumulate.
			this._Setting.TreeItems = new SettingTreeNode();
			ConvertToSetting(this.treeView.Nodes, this._Setting.TreeItems.Nodes);

			// Called before Save so whatever it writes into _Setting is included in the saved
			// file.
			this.ReflectUrlExpandExtensionsObjectToSetting();
			this._Setting.Client.Terminate();
			this._Setting.Save(this._SettingFile);

			// Every handler is removed before Dispose, so client events no longer reach this form
			// once teardown has started.
			if (this._Client != null)
			{
				this._Client.StreamingConnected -= this._Client_StreamingConnected;
				this._Client.StreamingDisconnected -= this._Client_StreamingDisconnected;
				this._Client.ApiOAuthUpdated -= this._Client_ApiOAuthUpdated;
				this._Client.ApiNormalUpdated -= this._Client_ApiNormalUpdated;
				this._Client.UpdateTimer.PauseChanged -= this._Client_UpdateTimer_PauseChanged;
				this._Client.TalkBegin -= this._Client_TalkBegin;
				this._Client.TalkEnd -= this._Client_TalkEnd;
				this._Client.BeforeProcessStreamingQueue -= this._Client_BeforeProcessStreamingQueue;
				this._Client.AfterProcessStreamingQueue -= this._Client_AfterProcessStreamingQueue;
				this._Client.UpdateTimer.CheckGetFailed -= this._Client_UpdateTimer_CheckGetFailed;
				this._Client.UserUpdated -= this._Client_UserUpdated;
				this._Client.Dispose();
				this._Client = null;
			}

			if (this._IE != null)
			{
				// _IE is checked again under _IESync because another thread may clear it between
				// the outer check and taking the lock.
				lock (this._IESync)
				{
					if (this._IE != null)
					{
						this._IE.Dispose();
						this._IE = null;
					}
				}
			}

			// The bold styles have their Font disposed here, while _StyleTalking and _StyleLight
			// are only cleared.
			if (this._StyleBold != null)
			{
				this._StyleBold.Font.Dispose();
				this._StyleBold = null;
			}

			if (this._StyleTalking != null)
			{
				this._StyleTalking = null;
			}

			if (this._StyleTalkingBold != null)
			{
				this._StyleTalkingBold.Font.Dispose();
				this._StyleTalkingBold = null;
			}

			if (this._StyleLight != null)
			{
				this._StyleLight = null;
			}

			if (this._StyleLightBold != null)
			{
				this._StyleLightBold.Font.Dispose();
				this._StyleLightBold = null;
			}

			if (this._StringFormatLC != null)
			{
				this._StringFormatLC.Dispose();
				this._StringFormatLC = null;
			}

			if (this._ToolStripBrush != null)
			{
				this._ToolStripBrush.Dispose();
				this._ToolStripBrush = null;
			}

			if (this._ImageFiles != null)
			{
				this._ImageFiles.Dispose();
				this._ImageFiles = null;
			}

			if (this._UserInfoToolTip != null)
			{
				this._UserInfoToolTip.Dispose();
				this._UserInfoToolTip = null;
			}

			if (this._SoundShortNotice != null)
			{
				this._SoundShortNotice.Dispose();
				this._SoundShortNotice = null;
			}

			if (this._LoadingCircleForm != null)
			{
				this._LoadingCircleForm.Dispose();
				this._LoadingCircleForm = null;
			}

			if (this._MutexTwitter != null)
			{
				// ReleaseMutex throws if this thread does not own the mutex, and that is ignored
				// so shutdown continues.
				try
				{
					this._MutexTwitter.ReleaseMutex();
				}
				catch
				{
				}
				this._MutexTwitter = null;
			}

			if (this._ExitRemoveTweetDB || this._ExitRemoveImageDB || this._ExitRemoveShortUrlDB)
			{
				// Deleting the files runs on a pool thread so the form does not wait for locked
				// files to be released.
				ThreadPool.QueueUserWorkItem
				(
					delegate(object obj)
					{
						// Pool threads are background threads by default. Making this one a
						// foreground thread keeps the process alive until the deletions finish.
						Thread.CurrentThread.IsBackground = false;

						DlgVoid<string> RemoveFile = delegate(string file)
						{
							if (File.Exists(file))
							{
								// Up to 50 attempts, 100 ms apart, give a locked file about 5
								// seconds to be released. Only an IOException triggers a retry.
								for (int i=0; i<50; i++)
								{
									try
									{
										File.Delete(file);
									}
									catch (IOException)
									{
										Thread.Sleep(100);
										continue;
									}
									break;
								}
							}
						};

						if (this._ExitRemoveTweetDB)
						{
							RemoveFile(TwitterClient._FileNameTweetDB);
						}
						if (this._ExitRemoveImageDB)
						{
							RemoveFile(TwitterClient._FileNameImageDB);
						}
						if (this._ExitRemoveShortUrlDB)
						{
							RemoveFile(TwitterClient._FileNameShortUrlDB);
						}
					}
				);
			}
		}

		/// <summary>
		/// Sets _Closing and detaches FormTwitter_FormClosing, so that handler does not run for
		/// this close, then closes and disposes the form.
		/// </summary>
		internal void CloseEx()
		{
			this._Closing = true;
			this.FormClosing -= this.FormTwitter_FormClosing;
			this.Close();
			this.Dispose();
		}

		/// <summary>
		/// Shows the window if it is hidden and restores it if it is minimized before activating
		/// it.
		/// </summary>
		internal void ActivateEx()
		{
			bool needTopmost = false;

			if (this.Visible == false)
			{
				this.Visible = true;
				needTopmost = true;
			}

			if (this.WindowState == FormWindowState.Minimized)
			{
				this.WindowState = FormWindowState.Normal;
				needTopmost = true;
			}

			// Setting TopMost on and then off raises the window to the top of the z-order without
			// leaving it always on top.
			if (needTopmost)
			{
				this.TopMost = true;
				this.TopMost = false;
			}
			
			this.Activate();
		}

		/// <summary>
		/// The setting picks the inner or external browser. With SpecificUrl, the inner browser is
		/// used when any pattern matches case-insensitively, and invalid patterns are logged and
		/// skipped. The modifier keys override the setting: with NotUse and Shift held the inner
		/// browser opens, and Shift wins when Ctrl is also held.
		/// </summary>
		internal void OpenBrowser(string url)
		{
			bool inner = false;
			switch (this._Setting.InnerBrowserUse)
			{
				case FormTwitterSetting.InnerBrowserUseEnum.NotUse:
					inner = false;
					break;
				case FormTwitterSetting.InnerBrowserUseEnum.AllUrl:
					inner = true;
					break;
				case FormTwitterSetting.InnerBrowserUseEnum.SpecificUrl:
					inner = false;
					foreach (var item in this._Setting.InnerBrowserUseRegexs)
					{
						try
						{
							if (Regex.IsMatch(url, item, RegexOptions.IgnoreCase))
							{
								inner = true;
								break;
							}
						}
						catch (Exception ex)
						{
							Log.Add("内蔵ブラウザで開くURLの判別["+item+"]", ex.ToString(), LogType.Error);
						}
					}
					break;
			}
			if ((Control.ModifierKeys & Keys.Shift) != 0)
			{
				inner = true;
			}
			else if ((Control.ModifierKeys & Keys.Control) != 0)
			{
				inner = false;
			}
			if (inner)
			{
				DifferenceModel.BrowserOpen(url);
			}
			else
			{
				// Process.Start hands the URL to the shell, which opens it with the default
				// handler.
				Process.Start(url);
			}
		}

		internal void OpenBrowserSearch(string keyword)
		{
			// The keyword is percent-escaped, so "a b&c" becomes "a%20b%26c" and cannot break the
			// query string.
			this.OpenBrowser(string.Format("http://www.google.com/search?q={0}", Uri.EscapeDataString(keyword)));
		}

		internal void OpenQuickView(int width, int height, string title, string url)
		{
			this.OpenQuickView(() => new WebBrowserSingle(width, height, title, url, true));
		}

		internal void OpenQuickView(int width, int height, string html, bool useTempFile)
		{
			this.OpenQuickView(() => new WebBrowserSingle(width, height, html, useTempFile, true));
		}

		/// <summary>
		/// Takes a factory so the window is created on the thread that runs its message loop.
		/// Otherwise the window runs under its own Application.Run on an STA background thread, as
		/// the ActiveX browser requires, and that thread does not keep the process alive. On both
		/// paths, new-window requests are cancelled and passed to BeforeNavigateAction on the main
		/// form's thread.
		/// </summary>
		internal void OpenQuickView(Dlg<WebBrowserSingle> createWebBrowser)
		{
			// Monoでは2つ目のUIスレッドがX11のイベントを横取りしてメインスレッドが固まるので、メインウインドウのスレッドで表示する(閉じると破棄される)
			if (Type.GetType("Mono.Runtime") != null)
			{
				WebBrowserSingle frm = createWebBrowser();
				frm.Browser.BeforeNewWindow += delegate(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
				{
					e.cancel = true;
					this.BeginInvoke((MethodInvoker)delegate() { this.BeforeNavigateAction(e, frm.Browser.Browser); });
				};
				frm.Icon = IconUtility.FromImage(Properties.Resources.ImgMonitor, 16, 16);
				frm.Show();
				return;
			}
			Thread thread = new Thread
			(
				delegate()
				{
					// Logs unhandled exceptions raised in this window's message loop. The handler
					// is removed in the finally block when the window closes.
					ThreadExceptionEventHandler ehandle = delegate(object obj, ThreadExceptionEventArgs arg)
					{
						Log.Add("QuickView-ハンドルされない例外", arg.Exception.ToString(), LogType.Error);
					};
					try
					{
						Application.ThreadException += ehandle;

						BeforeNavigate2EventHandler beforeNewWindow = null;
						using (WebBrowserSingle frm = createWebBrowser())
						{
							if (beforeNewWindow == null)
							{
								beforeNewWindow = delegate(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
								{
									e.cancel = true;
									this.BeginInvoke
									(
										(MethodInvoker)delegate()
										{
											this.BeforeNavigateAction(e, frm.Browser.Browser);
										}
									);
								};
							}
							try
							{
								frm.Browser.BeforeNewWindow += beforeNewWindow;
								frm.Icon = IconUtility.FromImage(Properties.Resources.ImgMonitor, 16, 16);
								Application.Run(frm);
							}
							finally
							{
								// The handler is detached before the using block disposes the
								// window.
								frm.Browser.BeforeNewWindow -= beforeNewWindow;
							}
						}
					}
					finally
					{
						Application.ThreadException -= ehandle;
					}
				}
			);
			thread.IsBackground = true;
			thread.Name = "QuickView";
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		/// <summary>
		/// Maps each kind to a system sound. ShortNotice plays only when that sound is loaded, and
		/// any other value does nothing. All exceptions are swallowed so a sound failure never
		/// reaches the caller.
		/// </summary>
		internal void PlaySound(PlaySoundKind kind)
		{
			try
			{
				switch(kind)
				{
					case PlaySoundKind.Asterisk:
						SystemSounds.Asterisk.Play();
						break;
					case PlaySoundKind.Beep:
						SystemSounds.Beep.Play();
						break;
					case PlaySoundKind.Exclamation:
						SystemSounds.Exclamation.Play();
						break;
					case PlaySoundKind.Hand:
						SystemSounds.Hand.Play();
						break;
					case PlaySoundKind.Question:
						SystemSounds.Question.Play();
						break;
					case PlaySoundKind.ShortNotice:
						if(this._SoundShortNotice != null)
						{
							this._SoundShortNotice.Play();
						}
						break;
				}
			}
			catch {}
		}

		/// <summary>
		/// Marshals onto the latest form's thread and calls Popup only when that form's Opacity is
		/// below 0.5.
		/// </summary>
		internal void PopupLatestForm()
		{
			if (this._LatestForm != null)
			{
				Base.SmartBeginInvoke
				(
					this._LatestForm,
					delegate()
					{
						if (this._LatestForm.Opacity < 0.5)
						{
							this._LatestForm.Popup();
						}
					}
				);
			}
		}

		/// <summary>
		/// A single '&amp;' in a ToolStrip label is read as a mnemonic prefix, so it is doubled:
		/// "A&amp;B" becomes "A&amp;&amp;B" and displays as "A&amp;B". The clear time is set 10
		/// seconds ahead.
		/// </summary>
		internal void SetMessageA(string text)
		{
			if (text != null)
			{
				text = text.Replace("&", "&&");
			}
			this.toolStripLabelMessageA.Text = text;
			this._MessageClearTimeA = DateTime.Now.AddSeconds(10);
		}

		/// <summary>
		/// Same escaping as SetMessageA, but the clear time is set 30 seconds ahead.
		/// </summary>
		internal void SetMessageB(string text)
		{
			if (text != null)
			{
				text = text.Replace("&", "&&");
			}
			this.toolStripStatusLabelMessageB.Text = text;
			this._MessageClearTimeB = DateTime.Now.AddSeconds(30);
		}

		/// <summary>
		/// NameDic is keyed by lowercase screen name, so screenName must not be null. On a miss the
		/// user is fetched and added through the client, and any exception is ignored. If the user
		/// is still unknown, nothing is shown.
		/// </summary>
		internal void ShowUser(string screenName, bool reload)
		{
			OdbUser ou = null;
			if (this._Client.NameDic.TryGetValue(screenName.ToLower(), out ou) == false)
			{
				try
				{
					WebExceptionHandlingInvoke(this, "ユーザーのツイート一覧取得", null, null, null,
						delegate()
						{
							this._Client.TryGetAndAddUser(screenName, out ou);
						}
					);
				}
				catch (Exception)
				{
				}
			}

			if (ou != null)
			{
				this.ShowUser(ou.Id, reload);
			}
		}

		/// <summary>
		/// Ids of zero or less are ignored. If a user view for the id already exists it is reused;
		/// otherwise a temporary view is created.
		/// </summary>
		internal void ShowUser(long userId, bool reload)
		{
			if (userId > 0)
			{
				ViewProvider vp = this._ViewProviders.Find
				(
					delegate(ViewProvider item)
					{
						ViewProviderUser vpu = item as ViewProviderUser;
						if (vpu != null && (vpu.Target as TargetUser).UserId == userId)
						{
							return true;
						}
						return false;
					}
				);
				if (vp == null)
				{
					TreeNode node = new TreeNode();
					TargetUser target = new TargetUser(true, userId, false, false, 3600, 0, -99, 0, -99, 0, -99);
					target.Initialize(this._Client);
					ViewProviderUser vp2 = new ViewProviderUser(this, node, target.ScreenName, target);
					vp2.IsTemp = true;
					// The temporary view terminates itself when it is left, so it is not kept
					// among the tree's views.
					vp2.Leaved +=
						delegate(object sndr, EventArgs arg)
						{
							vp2.Terminate();
						};
					this.EnterViewProvider(vp2);
					this.treeView.SelectedNode = null;
				}
				else if (vp != this._NowViewProvider)
				{
					// Selecting a node that is already selected raises no selection change, so the
					// User topic node is selected first to force the switch back to this view.
					if (this.treeView.SelectedNode == vp.Node)
					{
						this.treeView.SelectedNode = this._TopicNodes[TopicIds.User];
					}
					this.treeView.SelectedNode = vp.Node;
					vp.Node.EnsureVisible();
				}

				// A reload is triggered by clicking the reload button, unless Shift is held.
				if (reload && (Control.ModifierKeys & Keys.Shift) == 0)
				{
					this.toolStripButtonViewReload.PerformClick();
				}
			}
		}
		#endregion
	}
}
