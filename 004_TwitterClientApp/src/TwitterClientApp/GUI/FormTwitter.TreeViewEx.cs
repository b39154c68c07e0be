/*
 * Turns statuses, direct messages and users into DataGridView rows, provides an owner-drawn
 * TreeView for the form's view tree, and loads the small arrow and close images. Each row item
 * fills seven cells in a fixed column order, tags the row with itself and sets its Talking flag
 * when its object is the client's current talk item. Status and message rows also set Light when a
 * unified field contains the form's search text, and only then call SetCellStyle. TreeViewEx
 * copies width, visibility, fonts and brushes into fields in OnHandleCreated, which must run
 * before any node is drawn, and OnDrawNode paints each node from its ViewProvider. Missing user
 * images are fetched by a worker pool that tracks pending and failed nodes under one lock and asks
 * the owner to redraw the node when done, while nodes are reordered with Ctrl+Up/Down or by
 * dragging, where OnDragOver selects the hovered node that OnItemDrag then uses as the drop
 * target.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Web;
using System.Reflection;
using MISAZO.Utility;
using TwitterClientApp.Plugin;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// Twitterクライアント
	/// </summary>
	public sealed partial class FormTwitter : Form
	{
		/// <summary>
		/// ステータスを表すDataGridViewの1行に対応するタグオブジェクトです。
		/// </summary>
		private partial class DgvTagItemStatus : DgvTagItem
		{
			/// <summary>
			/// Builds the grid row for a status: date, an empty column 1, display name, screen
			/// name, decoded text, decoded source and a type label made of "|"-joined parts.
			/// </summary>
			public override DataGridViewRow CreateRow(FormTwitter form)
			{
				var row = new DataGridViewRow();
				string screenName, name;
				var text = HttpUtility.HtmlDecode(OdbStatus.TextEx);
				// Every match of _RegexTag is removed before decoding, so only the text between
				// the source's tags reaches the grid.
				string source = HttpUtility.HtmlDecode(_RegexTag.Replace(OdbStatus.Source, ""));
				// A user id of 0 means the status carries no user details, so the names are taken
				// from the client's short-user dictionary by FromUserId. Both columns then get
				// that entry's screen name, and an id missing from the dictionary shows "不明" in
				// both.
				if (OdbStatus.User.Id == 0)
				{
					OdbUserShort odbUserShort;
					if (form._Client.UserShortDic.TryGetValue(OdbStatus.FromUserId, out odbUserShort))
					{
						screenName = odbUserShort.ScreenName;
						name = odbUserShort.ScreenName;
					}
					else
					{
						screenName = "不明";
						name = "不明";
					}
				}
				else
				{
					name = HttpUtility.HtmlDecode(OdbStatus.User.Name);
					screenName = OdbStatus.User.ScreenName;
				}
				string attrib;
				// Statuses without full information are labelled as search results; all others are
				// classified by who they reply to, checked in this order: own post, no reply
				// target, reply to self, reply to a Setting.Friends id, reply to a TargetUsers
				// key, anyone else.
				if (OdbStatus.FullInformation)
				{
					if (OdbStatus.User.Id == form._Client.UserId)
					{	// 自分発言
						attrib = "自分";
					}
					else if (OdbStatus.InReplyToUserId == 0)
					{	// 普通の発言
						// The mention test is a case-sensitive substring search for "@" followed
						// by the client's own screen name.
						if (text.Contains("@" + form._Client.ScreenName))
						{	// 言及
							attrib = "言及";
						}
						else
						{	// 普通の発言
							attrib = "";
						}
					}
					else if (OdbStatus.InReplyToUserId == form._Client.UserId)
					{	// 自分宛
						// A reply whose InReplyToStatusId is 0 gets a trailing "." after its
						// label, e.g. "自分宛." instead of "自分宛".
						if (OdbStatus.InReplyToStatusId == 0)
							attrib = "自分宛" + (OdbStatus.InReplyToStatusId == 0 ? "." : "");
						else
							attrib = "自分宛";
					}
					else if (form._Client.Setting.Friends.Contains(OdbStatus.InReplyToUserId))
					{	// 知人宛
						if (OdbStatus.InReplyToStatusId == 0)
							attrib = "知人宛" + (OdbStatus.InReplyToStatusId == 0 ? "." : "");
						else
							attrib = "知人宛";
						if (text.Contains("@" + form._Client.ScreenName))
						{	// 言及
							// Example: a reply to a friend with InReplyToStatusId 0 that also
							// mentions the user becomes "知人宛." and then "知人宛.|言及".
							attrib += (attrib.Length == 0 ? "言及" : "|言及");
						}
					}
					else if (form._Client.TargetUsers.ContainsKey(OdbStatus.InReplyToUserId))
					{	// フォロー知人宛
						if (OdbStatus.InReplyToStatusId == 0)
							attrib = "知人宛_" + (OdbStatus.InReplyToStatusId == 0 ? "." : "");
						else
							attrib = "知人宛_";
						if (text.Contains("@" + form._Client.ScreenName))
						{	// 言及
							attrib += (attrib.Length == 0 ? "言及" : "|言及");
						}
					}
					else
					{	// 知らない宛
						// Replies to users in neither list get "不明宛", plus "." when
						// InReplyToStatusId is 0.
						attrib = (OdbStatus.InReplyToStatusId == 0 ? "不明宛" : "不明宛") + (OdbStatus.InReplyToStatusId == 0 ? "." : "");
						if (text.Contains("@" + form._Client.ScreenName))
						{	// 言及
							attrib += (attrib.Length == 0 ? "言及" : "|言及");
						}
					}
					// The retweet part is appended after the reply classification, so a retweeted
					// reply reads like "知人宛|ＲＴ".
					if (OdbStatus.RetweetedStatus != null)
					{	// RT
						attrib += (attrib.Length == 0 ? "ＲＴ" : "|ＲＴ");
					}
				}
				else
				{	// 検索結果
					// Search results skip the reply classification, so any favourite or deleted
					// part added below follows this label after a "|".
					attrib = "検索 ";
				}
				// お気に入りの設定
				if (OdbStatus.Favorited) attrib += (attrib.Length == 0 ? "お気に入り" : "|お気に入り");
				// The favourite and deleted parts apply to both branches above and come last, in
				// this order.
				if (OdbStatus.Deleted) attrib += (attrib.Length == 0 ? "削除" : "|削除");
				// _Talking is only ever set to true here; rebuilding the row does not clear it.
				if (form.Client.NowTalkingItem != null)
				{
					if (form.Client.NowTalkingItem.TalkItem == OdbStatus)
					{
						_Talking = true;
					}
				}
				// The cell order must match the grid's column order; column 1 is passed null.
				row.CreateCells(form.dataGridView,
					OdbStatus.CreatedAt.ToString("MM/dd\nHH:mm"),	// 0:日時
					null,
					name,											// 2:名前
					screenName,										// 3:ユーザ名
					text,											// 4:TEXT
					source,											// 5:send from
					attrib);										// 6:タイプ
				// 27 pixels leaves room for the two-line date written as "MM/dd" and "HH:mm".
				row.MinimumHeight = 27;
				// Storing the item in Tag is how grid code gets from a row back to its item, e.g.
				// to call Open.
				row.Tag = this;
				if (form._SearchViewText != null)
				{	// 検索する場合は色を変える
					// Only the row's fields pass through StringUtility.Unify; _SearchViewText is
					// compared as it stands, so it has to be in unified form already. Light is set
					// to true on any match and never cleared here.
					if (StringUtility.Unify(screenName).Contains(form._SearchViewText) ||
						StringUtility.Unify(name).Contains(form._SearchViewText) ||
						StringUtility.Unify(text).Contains(form._SearchViewText) ||
						StringUtility.Unify(source).Contains(form._SearchViewText) ||
						StringUtility.Unify(attrib).Contains(form._SearchViewText))
					{
						Light = true;
					}
				}
				// Runs after Light and _Talking are set and Tag is assigned, so the style is
				// chosen with the row's final flags.
				form.SetCellStyle(row);
				return row;
			}

			/// <summary>
			/// Opening a status is handed to the client with the underlying OdbStatus.
			/// </summary>
			public override void Open(FormTwitter form)
			{
				form.Client.OpenStatus(OdbStatus);
			}
		}

		/// <summary>
		/// ダイレクトメッセージを表すDataGridViewの1行に対応するタグオブジェクトです。
		/// </summary>
		private class DgvTagItemDirectMessage : DgvTagItem
		{
			/// <summary>
			/// The direct message shown by this row; Opened and CreatedAt read straight from it.
			/// </summary>
			public OdbDirectMessage OdbDirectMessage;

			public DgvTagItemDirectMessage(OdbDirectMessage odbDirectMessage)
			{
				OdbDirectMessage = odbDirectMessage;
			}

			internal bool _Talking;

			public override bool Talking { get { return _Talking; } }
			public override bool Opened { get { return OdbDirectMessage.Opened; } }
			public override DateTime CreatedAt { get { return OdbDirectMessage.CreatedAt; } }

			/// <summary>
			/// Builds the row for a direct message, showing the other party's names, the direction
			/// in column 5 and the fixed "ＤＭ" label in column 6.
			/// </summary>
			public override DataGridViewRow CreateRow(FormTwitter form)
			{
				var row = new DataGridViewRow();
				string screenName = null, name = null, attrib = null;
				var text = HttpUtility.HtmlDecode(OdbDirectMessage.Text);
				string source = "ＤＭ";
				// The sender test runs first, so a message whose sender and recipient are both the
				// user shows as sent. If neither id matches the user, the names and direction stay
				// null.
				if (form._Client.UserId == OdbDirectMessage.Sender.Id)
				{
					screenName = OdbDirectMessage.Recipient.ScreenName;
					name = HttpUtility.HtmlDecode(OdbDirectMessage.Recipient.Name);
					attrib = "送信";
				}
				else if (form._Client.UserId == OdbDirectMessage.Recipient.Id)
				{
					screenName = OdbDirectMessage.Sender.ScreenName;
					name = HttpUtility.HtmlDecode(OdbDirectMessage.Sender.Name);
					attrib = "受信";
				}
				// As with statuses, _Talking is only set to true when this message is the client's
				// current talk item.
				if (form.Client.NowTalkingItem != null)
				{
					if (form.Client.NowTalkingItem.TalkItem == OdbDirectMessage)
					{
						_Talking = true;
					}
				}
				row.CreateCells(form.dataGridView,
					OdbDirectMessage.CreatedAt.ToString("MM/dd\nHH:mm"),	// 0:日時
					null,
					name,													// 2:名前
					screenName,												// 3:ユーザ名
					text,													// 4:TEXT
					attrib,													// 5:send from
					source);												// 6:タイプ
				row.MinimumHeight = 27;
				row.Tag = this;
				// Uses the same highlighting rule as status rows, over the names, text, direction
				// and "ＤＭ" label.
				if (form._SearchViewText != null)
				{	// 検索する場合は色を変える
					if (StringUtility.Unify(screenName).Contains(form._SearchViewText) ||
						StringUtility.Unify(name).Contains(form._SearchViewText) ||
						StringUtility.Unify(text).Contains(form._SearchViewText) ||
						StringUtility.Unify(attrib).Contains(form._SearchViewText) ||
						StringUtility.Unify(source).Contains(form._SearchViewText))
					{
						Light = true;
					}
				}
				form.SetCellStyle(row);
				return row;
			}

			public override void Open(FormTwitter form)
			{
				form.Client.OpenDirectMessage(OdbDirectMessage);
			}
		}

		/// <summary>
		/// ユーザを表すDataGridViewの1行に対応するタグオブジェクトです。
		/// </summary>
		private class DgvTagItemUser : DgvTagItem
		{
			/// <summary>
			/// The user shown by this row; its CreatedAt is the user's creation time, and Opened is
			/// always true.
			/// </summary>
			public OdbUser OdbUser;

			public DgvTagItemUser(OdbUser odbUser)
			{
				OdbUser = odbUser;
			}

			internal bool _Talking;

			public override bool Talking { get { return _Talking; } }
			public override bool Opened { get { return true; } }
			public override DateTime CreatedAt { get { return OdbUser.CreatedAt; } }

			/// <summary>
			/// Builds a user row whose text column holds the description, followed by the URL on a
			/// new line when Url is not null or empty; both are HTML-decoded together. This row
			/// gets no search highlighting and no SetCellStyle call.
			/// </summary>
			public override DataGridViewRow CreateRow(FormTwitter form)
			{
				var row = new DataGridViewRow();
				if (form.Client.NowTalkingItem != null)
				{
					if (form.Client.NowTalkingItem.TalkItem == OdbUser)
					{
						_Talking = true;
					}
				}
				row.CreateCells(form.dataGridView,
					OdbUser.CreatedAt.ToString("MM/dd\nHH:mm"),					// 0:日時
					null,
					HttpUtility.HtmlDecode(OdbUser.Name),						// 2:名前
					OdbUser.ScreenName,											// 3:ユーザ名
					HttpUtility.HtmlDecode(OdbUser.Description + (string.IsNullOrEmpty(OdbUser.Url) ? "" : "\r\n" + OdbUser.Url)),	// 4:TEXT
					"",															// 5:send from
					"ユーザー");													// 6:タイプ
				row.MinimumHeight = 27;
				row.Tag = this;
				return row;
			}

			/// <summary>
			/// Opening a user row has no effect.
			/// </summary>
			public override void Open(FormTwitter form)
			{
			}
		}

		/// <summary>
		/// 各種処理の前後にスレッドロックがかかる拡張TreeViewクラスです。
		/// </summary>
		internal class TreeViewEx : TreeView
		{
			/// <summary>
			/// 表示用の小さな画像ファイルを非同期的に受け取る処理です。
			/// </summary>
			private class TaskThreadEx : TaskThreadPool<TaskItem>
			{
				/// <summary>
				/// 所有者であるFormTwitterです。
				/// </summary>
				private FormTwitter _Owner;
				/// <summary>
				/// 画像の取得処理中のTreeNodeセットです。
				/// </summary>
				private HashSetEx<TreeNode> _Downloadings = new HashSetEx<TreeNode>();
				/// <summary>
				/// 画像の取得に失敗したTreeNodeのキャッシュです。
				/// </summary>
				private CacheDictionary<TreeNode, int> _DownloadFails = new CacheDictionary<TreeNode, int>(64);

				/// <summary>
				/// 所有者を指定するコンストラクタです。
				/// </summary>
				/// <param name="owner"></param>
				public TaskThreadEx(FormTwitter owner)
				{
					// Installs TaskActionFunc as the work run for each queued item, with
					// MaxThreadCount set to 2.
					_Owner = owner;
					TaskAction = new TaskActionDelegate(TaskActionFunc);
					MaxThreadCount = 2;
				}

				/// <summary>
				/// 要素を追加する場合にはこのメソッドを利用してください。
				/// </summary>
				/// <param name="item"></param>
				public void AddTask(TaskItem item)
				{
					// One lock on _Downloadings guards both sets. A node is queued only when it is
					// neither pending nor in the failure cache, so repeated draws of the same node
					// while its image is missing queue it once. Entries are keyed by TreeNode, not
					// by URL.
					lock (_Downloadings)
					{
						if (!_Downloadings.Contains(item.Node) &&
							!_DownloadFails.Contains(item.Node))
						{
							_Downloadings.Add(item.Node);
							EnqueueTask(item);
						}
					}
				}

				/// <summary>
				/// 非同期作業を行うスレッドから呼ばれる処理です。
				/// </summary>
				/// <param name="item"></param>
				private void TaskActionFunc(TaskItem item)
				{
					// Any exception from GetCacheOrWeb is swallowed and leaves img null, so the
					// node is then treated as failed.
					Bitmap img = null;
					try
					{
						img = _Owner._Client.ImageCache.GetCacheOrWeb(item.Url, _Owner.GetWebImageAction);
					}
					catch (System.Exception) { }
					finally
					{
						try
						{
							lock (_Downloadings)
							{
								// The node leaves the pending set on success and failure alike, so
								// a later AddTask can queue it again unless it is now in the
								// failure cache.
								_Downloadings.Remove(item.Node);
								if (img == null)
								{
									// 失敗したノードを保存する: 画像が有効かの確認はしない
									_DownloadFails.Add(item.Node, 0);
									// After a failure the node is still redrawn, without its
									// image, and the URL is reported through SetMessageB.
									_Owner.SmartBeginInvoke((MethodInvoker)delegate
									{
										_Owner.treeView.UpdateNode(item.Node);
										_Owner.SetMessageB("ツリー画像DL失敗:" + item.Url);
									});
								}
								else
								{
									// On success the redraw makes OnDrawNode look the image up
									// again, and it is now found in the client's image cache.
									_Owner.SmartBeginInvoke((MethodInvoker)delegate
									{
										_Owner.treeView.UpdateNode(item.Node);
										_Owner.SetMessageB("ツリー画像DL完了:" + item.Url);
									});
								}
							}
						}
						catch (System.Exception) { }
					}
				}
			}

			/// <summary>
			/// 画像の取得対象ノード情報を表すクラスです。
			/// </summary>
			private class TaskItem
			{
				/// <summary>
				/// The image URL to fetch and the tree node to redraw once the fetch ends.
				/// </summary>
				public string Url;
				public TreeNode Node;

				public TaskItem(string url, TreeNode node)
				{
					Url = url;
					Node = node;
				}
			}

			/// <summary>
			/// 所有者であるFormTwitterです。
			/// </summary>
			private FormTwitter _Owner;
			/// <summary>
			/// Twitterクライアントインスタンスです。
			/// </summary>
			private TwitterClient _Client;
			/// <summary>
			/// The node being dragged; OnDrawNode paints it with a yellow background.
			/// </summary>
			private TreeNode _DragingNode;
			/// <summary>
			/// While true, OnAfterSelect does not raise AfterSelect, so the selection changes made
			/// during a drag fire no events.
			/// </summary>
			private bool _DisableAfterSelect;
			/// <summary>
			/// 描画処理などのスレッド同期様のフラグです。
			/// </summary>
			private bool _Visible;
			/// <summary>
			/// 描画処理などのスレッド同期様の幅です。
			/// </summary>
			private int _Width;
			/// <summary>
			/// 描画処理などのスレッド同期様の画像サイズです。
			/// </summary>
			private int _ImgPixel;
			/// <summary>
			/// 描画処理などのスレッド同期様のブラシです。
			/// </summary>
			private Brush _BrushFore, _BrushBack, _BrushFocusFore, _BrushFocusBack, _BrushSelectFore, _BrushSelectBack;
			/// <summary>
			/// 描画処理などのスレッド同期様のフォントです。
			/// </summary>
			private Font _Font, _FontUL, _FontBold, _FontBoldUL, _FontBig, _FontBigUL, _FontBigBold, _FontBigBoldUL;
			/// <summary>
			/// 画像キャッシュです。
			/// </summary>
			private CacheDictionary<long, Image> _ImageCache;
			/// <summary>
			/// 非同期画像取得スレッド処理です。
			/// </summary>
			private TaskThreadEx _ImageDownloader;

			/// <summary>
			/// 引数無しのコンストラクタです。
			/// </summary>
			public TreeViewEx()
			{
				AllowDrop = true;
				// Only the text part of each node is custom drawn, through OnDrawNode.
				base.DrawMode = TreeViewDrawMode.OwnerDrawText;
				// Holds up to 128 scaled user images keyed by user id. The callback passed to the
				// cache disposes the Image it receives and ignores any error.
				_ImageCache = new CacheDictionary<long, Image>(128, delegate(long id, Image img)
				{
					try
					{
						img.Dispose();
					}
					catch { }
				});
			}

			/// <summary>
			/// Disposeです。
			/// </summary>
			/// <param name="disposing"></param>
			protected override void Dispose(bool disposing)
			{
				// Releases the brushes and fonts made in OnHandleCreated; the null checks cover a
				// control that never got past design mode.
				if (_BrushFore != null) { _BrushFore.Dispose(); _BrushFore = null; }
				if (_BrushBack != null) { _BrushBack.Dispose(); _BrushBack = null; }
				if (_BrushFocusFore != null) { _BrushFocusFore.Dispose(); _BrushFocusFore = null; }
				if (_BrushFocusBack != null) { _BrushFocusBack.Dispose(); _BrushFocusBack = null; }
				if (_BrushSelectFore != null) { _BrushSelectFore.Dispose(); _BrushSelectFore = null; }
				if (_BrushSelectBack != null) { _BrushSelectBack.Dispose(); _BrushSelectBack = null; }
				if (_Font != null) { _Font.Dispose(); _Font = null; }
				if (_FontUL != null) { _FontUL.Dispose(); _FontUL = null; }
				if (_FontBold != null) { _FontBold.Dispose(); _FontBold = null; }
				if (_FontBoldUL != null) { _FontBoldUL.Dispose(); _FontBoldUL = null; }
				if (_FontBig != null) { _FontBig.Dispose(); _FontBig = null; }
				if (_FontBigUL != null) { _FontBigUL.Dispose(); _FontBigUL = null; }
				if (_FontBigBold != null) { _FontBigBold.Dispose(); _FontBigBold = null; }
				if (_FontBigBoldUL != null) { _FontBigBoldUL.Dispose(); _FontBigBoldUL = null; }
				base.Dispose(disposing);
			}

			/// <summary>
			/// ハンドルが生成された時点に呼ばれる処理です。
			/// </summary>
			/// <param name="e"></param>
			protected override void OnHandleCreated(EventArgs e)
			{
				// In design mode nothing is set up, so _Owner, the brushes, the fonts and the
				// downloader stay null.
				if (!DesignMode)
				{
					// The control must sit on a FormTwitter by the time its handle is created,
					// since _Owner and _Client are read from that form.
					_Owner = Parent.FindForm() as FormTwitter;
					_Client = _Owner._Client;
					// The user image is one pixel smaller than a row and at most 24 pixels:
					// ItemHeight 20 gives 19, ItemHeight 30 gives 24.
					_ImgPixel = ItemHeight - 1;
					if (_ImgPixel > 24)	// 多分反映されない
						_ImgPixel = 24;
					_Width = Width;
					_BrushFore = new SolidBrush(ForeColor);
					_BrushBack = new SolidBrush(BackColor);
					_BrushFocusFore = new SolidBrush(SystemColors.HotTrack);
					_BrushFocusBack = new SolidBrush(BackColor);
					_BrushSelectFore = new SolidBrush(Color.White);
					_BrushSelectBack = new SolidBrush(SystemColors.Highlight);
					_Font = new Font(Font, FontStyle.Regular);
					_FontUL = new Font(Font, FontStyle.Underline);
					_FontBold = new Font(Font, FontStyle.Bold);
					_FontBoldUL = new Font(Font, FontStyle.Bold | FontStyle.Underline);
					// The big fonts are 1.15 times the control's font size, e.g. 9pt becomes
					// 10.35pt.
					_FontBig = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Regular);
					_FontBigUL = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Underline);
					_FontBigBold = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Bold);
					_FontBigBoldUL = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Bold | FontStyle.Underline);
					_ImageDownloader = new TaskThreadEx(_Owner);
				}
				base.OnHandleCreated(e);
			}

			/// <summary>
			/// キーダウンを処理します。
			/// </summary>
			/// <param name="e"></param>
			protected override void OnKeyDown(KeyEventArgs e)
			{
				// Ctrl+Up or Ctrl+Down moves the selected node one place among its siblings and
				// keeps it selected. Example: a node at index 2 with Ctrl+Down is removed and
				// reinserted at 3, landing after the sibling that slid down to 2. Root nodes and
				// moves past either end are ignored.
				if (SelectedNode != null)
				{
					if (e.Control)
					{
						switch (e.KeyCode)
						{
							case Keys.Up:
							case Keys.Down:
								{
									TreeNode node = SelectedNode;
									TreeNode parent = SelectedNode.Parent;
									int index = node.Index + (e.KeyCode == Keys.Up ? -1 : 1);
									if (parent != null && node != null && index >= 0 && index < parent.Nodes.Count)
									{
										node.Remove();
										parent.Nodes.Insert(index, node);
										SelectedNode = node;
									}
								}
								// MonoのTreeViewはCtrlが押されていてもUp/Downで選択を動かすので、渡さない(移したノードを選んだままにする)
								if (Type.GetType("Mono.Runtime") != null)
									return;
								break;
						}
					}
				}
				base.OnKeyDown(e);
			}

			/// <summary>
			/// TreeNodeのドラッグを処理します。
			/// </summary>
			/// <param name="e"></param>
			protected override void OnItemDrag(ItemDragEventArgs e)
			{
				// DoDragDrop blocks until the drop ends. Meanwhile OnDragOver selects the node
				// under the pointer, so afterwards SelectedNode is the drop target and its tag
				// decides how the dragged node is moved.
				TreeNode node = e.Item as TreeNode;
				bool nodeSelected = false;
				try
				{
					_DragingNode = node;
					UpdateNode(node);
					_DisableAfterSelect = true;
					SelectedNode = node;
					this.Focus();
					DragDropEffects effect = DoDragDrop(e.Item, DragDropEffects.Move);
					if ((effect & DragDropEffects.Move) == DragDropEffects.Move)
					{
						// For a collection provider the dragged node becomes the target's first
						// child; for a target provider it is placed among the target's siblings.
						TvTagItem tag = SelectedNode.Tag as TvTagItem;
						if (tag != null)
						{
							if (tag.ViewProvider is ViewProviderCollection)	// フィルター設定の場合
							{
								node.Remove();
								SelectedNode.Nodes.Insert(0, node);
								SelectedNode = node;
								nodeSelected = true;
							}
							else if (tag.ViewProvider is ViewProviderTarget)	// フォロー設定の場合
							{
								int index;
								// For neighbours the two always swap, whatever the pointer
								// position: node 3 dropped on target 2 is inserted at 2, above it;
								// node 1 dropped on target 2 is inserted at 2 after removal has
								// shifted the target to 1, below it.
								if (node.Index - SelectedNode.Index == 1)
								{	// ドロップ位置が移動先の1つ上だった場合
									index = SelectedNode.Index;
								}
								else if (node.Index - SelectedNode.Index == -1)
								{	// ドロップ位置が移動先の1つ下だった場合
									index = SelectedNode.Index;
								}
								else
								{
									// The node goes above or below the target depending on the
									// target's vertical midpoint. With Top 40 and Bottom 60, half
									// is 50: y 45 inserts at the target's index and y 55 inserts
									// one after it; one less when the node comes from above the
									// target in the same folder, whose index drops on its removal.
									int y = PointToClient(Control.MousePosition).Y;
									int half = SelectedNode.Bounds.Top + (SelectedNode.Bounds.Bottom - SelectedNode.Bounds.Top) / 2;
									if (y < half)
									{	// ドロップ位置が移動先の上半分の場合
										index = SelectedNode.Index;
									}
									else
									{	// ドロップ位置が弄ってる場所の下半分だった場合
										index = SelectedNode.Index + 1;
									}
									if (node.Parent == SelectedNode.Parent && node.Index < SelectedNode.Index)
										index--;
								}
								node.Remove();
								SelectedNode.Parent.Nodes.Insert(index, node);
								SelectedNode = node;
								nodeSelected = true;
							}
						}
					}
				}
				finally
				{
					// The drag state is cleared and the node redrawn even if the drop throws.
					// AfterSelect is raised once here for the final selection only when no move
					// selected the node; after a move no AfterSelect is raised, because the moved
					// node was selected while events were still suppressed.
					_DragingNode = null;
					UpdateNode(node);
					_DisableAfterSelect = false;
					if (!nodeSelected)
					{
						OnAfterSelect(new TreeViewEventArgs(SelectedNode));
					}
				}
				base.OnItemDrag(e);
			}

			/// <summary>
			/// ドラッグ中の挙動を処理します。
			/// </summary>
			/// <param name="e"></param>
			protected override void OnDragOver(DragEventArgs e)
			{
				// A move is offered only for a dragged TreeNode whose source allows moving, then
				// narrowed to distinct nodes with TvTagItem tags that both report Dragable.
				DragDropEffects effect = DragDropEffects.None;
				if (e.Data.GetDataPresent(typeof(TreeNode)) && (e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
				{
					effect = DragDropEffects.Move;
				}
				if (effect == DragDropEffects.Move)
				{
					TreeNode itemDrag = e.Data.GetData(typeof(TreeNode)) as TreeNode;
					TreeNode itemDrop = GetNodeAt(PointToClient(new Point(e.X, e.Y)));
					TvTagItem dragTag = itemDrag != null ? itemDrag.Tag as TvTagItem : null;
					TvTagItem dropTag = itemDrop != null ? itemDrop.Tag as TvTagItem : null;
					effect = DragDropEffects.None;
					if (dragTag != null && dropTag != null && itemDrag != null && itemDrop != null && itemDrop != itemDrag && dragTag.Dragable && dropTag.Dragable)
					{
						if (dragTag.ViewProvider is ViewProviderCollection)	// フィルター設定の場合
						{
							// Both nodes must share the same top-level node, and the hovered node
							// must not lie inside the dragged node's subtree. Selecting the
							// hovered node is what tells OnItemDrag where the drop went.
							if (IsSameCategoryNode(itemDrag, itemDrop) && !IsChildNode(itemDrag, itemDrop))
							{
								effect = DragDropEffects.Move;
								if (!itemDrop.IsSelected)
									SelectedNode = itemDrop;
							}
						}
						else if (dragTag.ViewProvider is ViewProviderTarget)	// フォロー設定の場合
						{
							if (IsSameCategoryNode(itemDrag, itemDrop) && !IsChildNode(itemDrag, itemDrop))
							{
								effect = DragDropEffects.Move;
								if (!itemDrop.IsSelected)
									SelectedNode = itemDrop;
							}
						}
					}
				}
				e.Effect = effect;
				base.OnDragOver(e);
			}

			/// <summary>
			/// Drops AfterSelect events while a drag is under way.
			/// </summary>
			protected override void OnAfterSelect(TreeViewEventArgs e)
			{
				if (!_DisableAfterSelect)
					base.OnAfterSelect(e);
			}

			protected override void OnSizeChanged(EventArgs e)
			{
				// OnDrawNode reads this copy to stretch each node's background to the control's
				// full width.
				_Width = Width;
				base.OnSizeChanged(e);
			}

			protected override void OnBackColorChanged(EventArgs e)
			{
				// Both background brushes follow the new BackColor; the focused background uses
				// the same colour as the normal one.
				if (_BrushBack != null) _BrushBack.Dispose();
				if (_BrushFocusBack != null) _BrushFocusBack.Dispose();
				_BrushBack = new SolidBrush(BackColor);
				_BrushFocusBack = new SolidBrush(BackColor);
				base.OnBackColorChanged(e);
			}

			/// <summary>
			/// マウスダウンを処理します。
			/// </summary>
			/// <param name="e"></param>
			protected override void OnMouseDown(MouseEventArgs e)
			{
				// A left click anywhere right of a node's left edge selects it on mouse down,
				// before the base class handles the click.
				if (e.Button == MouseButtons.Left)
				{
					TreeNode node = GetNodeAt(e.X, e.Y);
					if (node != null && SelectedNode != node)
					{
						if (node.Bounds.X < e.X)
						{	// アイコンの領域であった場合、早期選択する
							SelectedNode = node;
						}
					}
				}
				base.OnMouseDown(e);
			}

			/// <summary>
			/// Visible状態の変更を処理します。
			/// </summary>
			/// <param name="e"></param>
			protected override void OnVisibleChanged(EventArgs e)
			{
				// OnDrawNode checks this copy and draws nothing while the control is hidden.
				_Visible = Visible;
				base.OnVisibleChanged(e);
			}

			/// <summary>
			/// 子要素を描画します。
			/// </summary>
			/// <param name="e"></param>
			protected override void OnDrawNode(DrawTreeNodeEventArgs e)
			{
				// Any exception while drawing is swallowed. Nodes whose provider is temporary are
				// left undrawn, and the base drawing is never called.
				try
				{
					// スレッド同期対応の都合上__Visibleフラグを利用する
					if (_Visible)
					{
						TvTagItem tag = e.Node.Tag as TvTagItem;
						ViewProvider vp = tag.ViewProvider;
						if (!vp.IsTemp)
						{
							Rectangle rect = e.Bounds;
							// The background runs to the control's right edge: a node at X 40 in a
							// 200-pixel-wide control gets a 160-pixel rectangle.
							rect.Width = _Width - rect.X;
							Color fore = vp.NodeForeColor, back = vp.NodeBackColor;
							Brush brushFore, brushBack;
							Font font;
							int dx = 0;
							int dy = 0;
							bool selected = ((e.State & TreeNodeStates.Selected) != 0);
							bool hot = ((e.State & TreeNodeStates.Hot) != 0);
							bool userImageVisible = _Owner._Setting.ShowUserImageOnTree;
							// Colours are chosen in this priority: dragged node, selected, hot,
							// then the provider's own colours. The cases that use shared brushes
							// set fore and back to Color.Empty, so the end of the method disposes
							// only brushes created here, such as the yellow background of a
							// dragged node.
							if (e.Node == _DragingNode)
							{
								fore = Color.Empty;
								back = Color.Yellow;
								brushFore = _BrushFore;
								brushBack = new SolidBrush(back);
							}
							else if (selected)
							{
								brushFore = _BrushSelectFore;
								brushBack = _BrushSelectBack;
								fore = back = Color.Empty;
							}
							else if (hot)
							{
								brushFore = _BrushFocusFore;
								brushBack = _BrushFocusBack;
								fore = back = Color.Empty;
							}
							else
							{
								if (fore.IsEmpty)
								{
									brushFore = _BrushFore;
								}
								else
								{
									brushFore = new SolidBrush(fore);
								}
								if (back.IsEmpty)
								{
									brushBack = _BrushBack;
								}
								else
								{
									brushBack = new SolidBrush(back);
								}
							}
							// Normal-sized fonts sit 3 pixels down and the bigger ones 2; a hot
							// node uses the underlined font of the same kind.
							switch (vp.NodeFont)
							{
								case TreeFont.Normal:
									dy = 3;
									font = hot ? _FontUL : _Font;
									break;
								case TreeFont.Bold:
									dy = 3;
									font = hot ? _FontBoldUL : _FontBold;
									break;
								case TreeFont.Big:
									dy = 2;
									font = hot ? _FontBigUL : _FontBig;
									break;
								case TreeFont.BigBold:
									dy = 2;
									font = hot ? _FontBigBoldUL : _FontBigBold;
									break;
								default:
									dy = 0;
									font = _Font;
									break;
							}
							ViewProviderUser vpu = null;
							// Only nodes of a ViewProviderUser get an image, and their text shifts
							// right by one pixel more than the image, e.g. 20 pixels for a
							// 19-pixel image.
							if (userImageVisible)
							{
								if ((vpu = vp as ViewProviderUser) != null)
								{
									dx = _ImgPixel + 1;
								}
								else
								{
									userImageVisible = false;
								}
							}
							e.Graphics.FillRectangle(brushBack, rect);
							e.Graphics.DrawString(vp.NodeText, font, brushFore, e.Bounds.X + dx, e.Bounds.Y + dy);
							if (userImageVisible)
							{
								TargetUser target = vpu.Target as TargetUser;
								Image img;
								// On a local cache miss the user's profile image URL has
								// "_normal." changed to "_mini." and is looked up in the client's
								// image cache. If it is not there, a download is queued and the
								// node is drawn without an image until the downloader redraws it;
								// if it is, a copy scaled to _ImgPixel square is kept by user id.
								// Users missing from UserDic get no image.
								if (!_ImageCache.TryGetValue(target.UserId, out img))
								{
									OdbUser user;
									if (_Client.UserDic.TryGetValue(target.UserId, out user))
									{
										string url = user.ProfileImageUrl.Replace("_normal.", "_mini.");
										using (Bitmap bmp = _Client.ImageCache.GetCache(url))
										{
											if (bmp == null)
											{	// 画像がロカろうしてなかったら、ダウンロードタスクを開始する
												_ImageDownloader.AddTask(new TaskItem(url, e.Node));
											}
											else
											{
												img = new Bitmap(bmp, _ImgPixel, _ImgPixel);
												_ImageCache.Add(target.UserId, img);
											}
										}
									}
								}
								if (img != null)
								{
									e.Graphics.DrawImageUnscaled(img, e.Bounds.X, e.Bounds.Y);
								}
							}
							// A non-empty colour here means the brush was created in this call, so
							// only such brushes are disposed.
							if (!fore.IsEmpty)
							{
								brushFore.Dispose();
							}
							if (!back.IsEmpty)
							{
								brushBack.Dispose();
							}
						}
					}
				}
				catch (System.Exception) { }
			}

			/// <summary>
			/// 指定したノードの表示を更新します。
			/// </summary>
			/// <param name="node"></param>
			public void UpdateNode(TreeNode node)
			{
				// Redraws a node at once by calling OnDrawNode with the control's own Graphics;
				// hidden nodes are skipped. The state passed is only Selected or Default, so hot
				// styling is not drawn this way.
				if (node.IsVisible)
				{
					using (Graphics g = CreateGraphics())
					{
						Rectangle rect = node.Bounds;
						rect.X -= 1;
						OnDrawNode(new DrawTreeNodeEventArgs(g, node, rect, node.IsSelected ? TreeNodeStates.Selected : TreeNodeStates.Default));
					}
				}
			}

			/// <summary>
			/// 指定したノードが指定した親ノードの一階層下にあるか確認します。
			/// </summary>
			/// <param name="parent"></param>
			/// <param name="child"></param>
			/// <returns></returns>
			private bool IsChildNode(TreeNode parent, TreeNode child)
			{
				// Walks up from child one parent at a time, so this is true for any depth below
				// parent: a grandchild counts, and so does a child.
				if (child.Parent == parent)
					return true;
				return child.Parent != null && IsChildNode(parent, child.Parent);
			}

			/// <summary>
			/// 指定した2つのノードの親が同じか確認します。
			/// </summary>
			/// <param name="nodeA"></param>
			/// <param name="nodeB"></param>
			/// <returns></returns>
			private bool IsSameCategoryNode(TreeNode nodeA, TreeNode nodeB)
			{
				// Follows each node up to its top-level node and compares the two, so a top-level
				// node and any of its descendants count as the same category.
				TreeNode cat1 = nodeA;
				for (; cat1.Parent != null; cat1 = cat1.Parent) ;
				TreeNode cat2 = nodeB;
				for (; cat2.Parent != null; cat2 = cat2.Parent) ;
				return cat1 == cat2;
			}
		}

		/// <summary>
		/// かなりしょぼい画像群を管理するクラスです。
		/// </summary>
		public class ImageFileData : IDisposable
		{
			/// <summary>
			/// The five images are loaded in the constructor and disposed by Dispose or the
			/// finalizer; after disposal each property returns null.
			/// </summary>
			private Image _WayZero, _WayOneU, _WayOneD, _WayTwo, _Close;

			/// <summary>
			///上り(\)方向の矢印画像を返します。
			/// </summary>
			public Image WayZero { get { return _WayZero; } }

			/// <summary>
			///下(↑)方向の矢印画像を返します。
			/// </summary>
			public Image WayOneU { get { return _WayOneU; } }

			/// <summary>
			/// 下(↓)方向の矢印画像を返します。
			/// </summary>
			public Image WayOneD { get { return _WayOneD; } }

			/// <summary>
			/// 下(漢字の"二")方向の矢印の画像を返します。
			/// </summary>
			public Image WayTwo { get { return _WayTwo; } }

			/// <summary>
			/// 閉じるの"×"画像を返します。
			/// </summary>
			public Image Close { get { return _Close; } }

			/// <summary>
			/// コンストラクタです。
			/// </summary>
			/// <param name="owner"></param>
			public ImageFileData(FormTwitter owner)
			{
				LoadFile(ref _WayZero, "WayZero.png");
				LoadFile(ref _WayOneD, "WayOneD.png");
				LoadFile(ref _WayOneU, "WayOneU.png");
				LoadFile(ref _WayTwo, "WayTwo.png");
				LoadFile(ref _Close, "Close.png");
			}

			~ImageFileData()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			protected virtual void Dispose(bool disposing)
			{
				if (_WayZero != null) { _WayZero.Dispose(); _WayZero = null; }
				if (_WayOneU != null) { _WayOneU.Dispose(); _WayOneU = null; }
				if (_WayOneD != null) { _WayOneD.Dispose(); _WayOneD = null; }
				if (_WayTwo != null) { _WayTwo.Dispose(); _WayTwo = null; }
				if (_Close != null) { _Close.Dispose(); _Close = null; }
			}

			private void LoadFile(ref Image img, string name)
			{
				try
				{
					// Files are read from an "img" folder under Common.HtmlRoot.
					img = Image.FromFile(System.IO.Path.Combine(Common.HtmlRoot, "img", name));
				}
				catch
				{
					// Any failure is logged as a warning and replaced by a 16 by 16 bitmap with a
					// red square from (2,2) to its far edges, so each property holds an image
					// until disposal.
					Log.Add("ImageFileData.LoadFile", "画像[" + name + "]を読み込めませんでした。", LogType.Warning);
					img = new Bitmap(16, 16);
					using (var g = Graphics.FromImage(img))
					{
						g.FillRectangle(Brushes.Red, 2, 2, 14, 14);
					}
				}
			}
		}
	}
}
