/*
 * Defines the settings data and the tree-view "view providers" behind the Twitter form's
 * navigation tree. SBlackList builds its settings page only while the settings form is open.
 * Settings_Twitter and the SettingTreeNode family are plain public-field classes that
 * XmlSerializer reads and writes. Each ViewProvider ties one TreeNode to a feed: Enter fills the
 * form's grid, NextPage and PrevPage replace it around the newest or oldest shown CreatedAt, and
 * Leave clears it. Target-backed providers relay fetch start and finish and added or opened items
 * into node icon, text and grid updates, batched through the form's _UpdateListViewNodes
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Web;
using System.Xml.Serialization;
using System.Linq;

using TwitterClientApp.Model;
using MISAZO.Utility;

namespace TwitterClientApp.GUI
{
	using MISAZO.XmlSerializerSetting;

	public sealed partial class FormTwitter : Form
	{
		public partial class FormTwitterSettingFormData : ISettingFormData
		{
			/// <summary>
			/// Settings page adapter: the ControlSettingBlackList exists only between
			/// OnSettingFormShown and OnSettingFormClosed, so GetUserControl returns null outside
			/// that window.
			/// </summary>
			public class SBlackList : ISettingUserControl
			{
				/// <summary>
				/// Kept so the control can be rebuilt from the same settings object each time the
				/// form opens.
				/// </summary>
				FormTwitter.FormTwitterSetting _Setting;
				ControlSettingBlackList _Control;

				public SBlackList( FormTwitter.FormTwitterSetting setting )
				{
					_Setting = setting;
				}

				public string GetName()
				{
					return "ブラックリスト";
				}

				public Control GetUserControl()
				{
					return _Control;
				}

				public void OnSettingFormShown( SettingForm form )
				{
					// A fresh control per showing, so edits abandoned in a previous session are
					// not carried over.
					_Control = new ControlSettingBlackList( _Setting );
				}

				public void OnSettingFormClosed( SettingForm.CloseKind closeKind )
				{
					// The null check makes a second close, or a close without a prior show, do
					// nothing.
					if( _Control != null )
					{
						// The control is told how the form closed before it is disposed, so it can
						// still read its own state.
						_Control.OnSettingFormClosed( closeKind );
						_Control.Dispose();
						_Control = null;
					}
				}
			}
		}

		// この設定項目は『Twitter専用設定』とアクセストークンを保存するのに使用します
		public class Settings_Twitter : SettingsBase
		{
			/// <summary>
			/// Public fields with a parameterless constructor are what XmlSerializer needs to
			/// round-trip this class.
			/// </summary>
			public List<StreamingTrack> StreamingFilterTrack;
			public List<StreamingFollow> StreamingFilterFollow;
			public List<StreamingLocation> StreamingFilterLocation;
			public byte[] AccessTokenKey;
			public byte[] AccessTokenSecret;
			public byte[] ScreenName;
			public byte[] UserId;

			public Settings_Twitter()
			{
			}

			/// <summary>
			/// The parameterless constructors on these nested classes exist for XmlSerializer; the
			/// other constructors are for code.
			/// </summary>
			public class StreamingTrack
			{
				public bool Enabled;
				public string Keyword;

				public StreamingTrack()
				{
				}

				public StreamingTrack( bool enabled, string keyword )
				{
					Enabled = enabled;
					Keyword = keyword;
				}
			}

			public class StreamingFollow
			{
				public bool Enabled;
				public long Id;
				public string ScreenName;

				public StreamingFollow()
				{
				}

				public StreamingFollow( bool enabled, long id, string screenName )
				{
					Enabled = enabled;
					Id = id;
					ScreenName = screenName;
				}
			}

			public class StreamingLocation
			{
				public bool Enabled;
				public string Name;
				/// <summary>
				/// A RectangleF region; its axis meaning is fixed by whatever consumes it, not
				/// here.
				/// </summary>
				public RectangleF Rect;

				public StreamingLocation()
				{
				}

				public StreamingLocation( bool enabled, string name, RectangleF rect )
				{
					Enabled = enabled;
					Name = name;
					Rect = rect;
				}
			}
		}

		/// <summary>
		/// XmlInclude lets the serializer write and read the derived node kinds stored in the Nodes
		/// list of a base-typed tree.
		/// </summary>
		[XmlInclude( typeof( SettingTreeTarget ) )]
		[XmlInclude( typeof( SettingTreeTopic ) )]
		[XmlInclude( typeof( SettingTreeFolder ) )]
		public class SettingTreeNode
		{
			public string Alias;
			/// <summary>
			/// New nodes default to expanded, so a node saved before this field existed loads
			/// expanded.
			/// </summary>
			public bool Expanded = true;
			public List<SettingTreeNode> Nodes = new List<SettingTreeNode>();

			public SettingTreeNode()
			{
			}

			public SettingTreeNode( string text )
			{
				Alias = text;
			}
		}

		public class SettingTreeTopic : SettingTreeNode
		{
			public TopicIds TopicId;

			public SettingTreeTopic()
			{
			}

			public SettingTreeTopic( string text, TopicIds topicId )
				: base( text )
			{
				TopicId = topicId;
			}
		}

		public class SettingTreeFolder : SettingTreeNode
		{
			public SettingTreeFolder()
			{
			}

			public SettingTreeFolder( string text )
				: base( text )
			{
			}
		}

		/// <summary>
		/// Every concrete Target kind that can sit in the Target field must be listed here,
		/// otherwise XmlSerializer cannot handle it.
		/// </summary>
		[XmlInclude( typeof( TargetKeyword ) )]
		[XmlInclude( typeof( TargetUser ) )]
		[XmlInclude( typeof( TargetGeo ) )]
		[XmlInclude( typeof( NoneFilter ) )]
		[XmlInclude( typeof( JapaneseFilter ) )]
		[XmlInclude( typeof( TargetMe ) )]
		[XmlInclude( typeof( TargetList ) )]
		[XmlInclude( typeof( Target ) )]
		[XmlInclude( typeof( TargetStatus ) )]
		[XmlInclude( typeof( TargetAll ) )]
		[XmlInclude( typeof( TargetDM ) )]
		[XmlInclude( typeof( TargetHomeTL ) )]
		[XmlInclude( typeof( TargetPublicTL ) )]
		[XmlInclude( typeof( TargetDMRecv ) )]
		[XmlInclude( typeof( TargetDMSend ) )]
		public class SettingTreeTarget : SettingTreeNode
		{
			public Target Target;

			public SettingTreeTarget()
			{
			}

			public SettingTreeTarget( string text, Target target )
				: base( text )
			{
				Target = target;
			}
		}

		/// <summary>
		/// Base for one tree entry: it owns the TreeNode's Tag, registers itself in the form's
		/// _ViewProviders, and must be released with Terminate.
		/// </summary>
		public abstract class ViewProvider
		{
			protected FormTwitter _Form;
			protected TwitterClient _Client;
			protected TreeNode _Node;

			protected string _Alias;
			/// <summary>
			/// True between Enter and Leave; event handlers use it to skip grid work while this
			/// view is not displayed.
			/// </summary>
			protected bool _Shown = false;

			/// <summary>
			/// Paging flags are set only by Enter/NextPage/PrevPage code in subclasses; the base
			/// never changes them.
			/// </summary>
			protected bool _HasNextPage = false;
			protected bool _HasPrevPage = false;

			protected bool _IsTemp = false;

			/// <summary>
			/// Snapshot of the form's _NowViewProviderNum at Enter, compared later to drop events
			/// that arrive after a different view has taken over the grid.
			/// </summary>
			protected int _EnterViewProviderNum;

			/// <summary>
			/// Raised at the end of Leave, after the grid has been cleared.
			/// </summary>
			public event EventHandler Leaved;

			public TreeNode Node { get { return _Node; } }
			public abstract bool Removeable { get; }
			public bool HasNextPage { get { return _HasNextPage; } }
			public bool HasPrevPage { get { return _HasPrevPage; } }
			public abstract bool HasSettingForm { get; }
			public bool IsTemp { get { return _IsTemp; } set { _IsTemp = value; } }

			public virtual string Alias
			{
				get { return _Alias; }
				set { _Alias = value; }
			}

			public abstract string NodeText { get; }

			/// <summary>
			/// Starts at -1 so the first UpdateNode sees a change and sets the image index, unless
			/// NodeImage itself returns -1.
			/// </summary>
			protected TreeImage _PrvNodeImage = (TreeImage)( -1 );

			public abstract TreeImage NodeImage { get; }
			public abstract TreeFont NodeFont { get; }
			public abstract Color NodeForeColor { get; }
			public abstract Color NodeBackColor { get; }

			/// <summary>
			/// Runs UpdateNode before a subclass constructor body runs, so overridden properties
			/// see subclass fields still unset; ViewProviderTarget's NodeImage returns
			/// TreeImage.None at that point because _Target is null.
			/// </summary>
			public ViewProvider( FormTwitter form, TreeNode node, string alias, bool dragable )
			{
				_Form = form;
				_Node = node;
				_Alias = alias;
				_Client = form._Client;

				// The Tag links the node back to this provider; Terminate clears it.
				node.Tag = new TvTagItem( dragable, this );
				node.Text = _Alias + "     ";

				_Form._ViewProviders.Add( this );

				UpdateNode();
			}

			/// <summary>
			/// Reverses the constructor's registration; after this the fields are null and any
			/// other member that uses them will throw.
			/// </summary>
			public virtual void Terminate()
			{
				_Form._ViewProviders.Remove( this );

				_Node.Tag = null;
				_Node = null;
				_Form = null;
				_Alias = null;
				_Client = null;
			}

			public abstract object CheckGet();
			public abstract void CheckUpdate( object getData, bool disableAlert );

			/// <summary>
			/// Records which view generation this is, so StatusAdded and AddDirectMessageToView can
			/// reject rows meant for an earlier Enter.
			/// </summary>
			public virtual void Enter()
			{
				_Shown = true;
				_EnterViewProviderNum = _Form._NowViewProviderNum;
			}

			public virtual void Leave()
			{
				_Shown = false;
				// The grid is cleared before Leaved fires, so listeners see an empty grid.
				_Form.ClearRows();

				if( Leaved != null )
					Leaved( this, EventArgs.Empty );
			}

			public virtual void NextPage()
			{
			}

			public virtual void PrevPage()
			{
			}

			public abstract void OpenAllNotReads();

			public abstract Form CreateSettingForm();

			/// <summary>
			/// Outside a batch it repaints now; inside one it only records this provider in
			/// _UpdateListViewNodes with true, meaning the icon must also be refreshed.
			/// </summary>
			public void UpdateNode()
			{
				if( _Form._UpdateListViewNodesNow == false )
				{
					TreeImage nodeImage = NodeImage;
					if( nodeImage != _PrvNodeImage )	// タイアイコン変更時のみ実行
					{
						// After an icon change it returns without calling treeView.UpdateNode.
						_PrvNodeImage = nodeImage;
						_Node.ImageIndex = _Node.SelectedImageIndex = (int)nodeImage;
						return;
					}

					// Invisible nodes are skipped; they are redrawn once expanded into view.
					if( _Node.IsVisible )
						_Form.treeView.UpdateNode( _Node );
				}
				else
				{
					// An existing false entry (text only) is upgraded to true, but a true entry is
					// never downgraded.
					bool isImageUpdated;
					if( _Form._UpdateListViewNodes.TryGetValue( this, out isImageUpdated ) )
					{
						if( !isImageUpdated )
							_Form._UpdateListViewNodes[this] = true;
					}
					else
						_Form._UpdateListViewNodes.Add( this, true );
				}
			}

			/// <summary>
			/// Text-only counterpart of UpdateNode: inside a batch it adds a false entry and leaves
			/// any existing entry, so a pending icon refresh is kept.
			/// </summary>
			public void UpdateNodeText()
			{
				if( _Form._UpdateListViewNodesNow == false )
				{
					if( _Node.IsVisible == false )
						return;

					_Form.treeView.UpdateNode( _Node );
				}
				else
				{
					if( _Form._UpdateListViewNodes.ContainsKey( this ) == false )
						_Form._UpdateListViewNodes.Add( this, false );
				}
			}
		}

		/// <summary>
		/// Adds a Target: unread ids drive the node text and font, and the target's fetch events
		/// drive the loading look and batched node updates.
		/// </summary>
		public abstract class ViewProviderTarget : ViewProvider
		{
			/// <summary>
			/// Set and cleared on the UI thread by CheckStartedFunc/CheckFinishedFunc; while true
			/// the node shows the Loading image and a pink background.
			/// </summary>
			protected bool _CheckUpdateNow = false;
			protected Target _Target;

			public override string NodeText
			{
				get
				{
					// With 3 unread ids and alias "Home" the text becomes "Home (3)".
					if( NotReadIds.Count != 0 )
						return _Alias + " (" + NotReadIds.Count + ")";
					
					return _Alias;
				}
			}

			public override TreeImage NodeImage
			{
				get
				{
					// Decision table: streaming and timer both active give StreamingAndTimer, only
					// streaming gives Streaming, only timer gives Timer, neither gives Fix; each
					// flag counts only when its Is...Check capability is also true.
					if( _CheckUpdateNow == false )
					{
						if( Target != null )
						{
							if( Target.IsStreamingCheck && Target.StreamingCheck )
							{
								if( Target.IsTimerCheck && Target.TimerCheck )
									return TreeImage.StreamingAndTimer;
								else
									return TreeImage.Streaming;
							}
							else
							{
								if( Target.IsTimerCheck && Target.TimerCheck )
									return TreeImage.Timer;
								else
									return TreeImage.Fix;
							}
						}
						else
							return TreeImage.None;
					}
					else
						return TreeImage.Loading;
				}
			}

			public override TreeFont NodeFont
			{
				get
				{
					if( NotReadIds.Count != 0 )
						return TreeFont.Bold;
					else
						return TreeFont.Normal;
				}
			}

			public override Color NodeForeColor
			{
				get { return Color.Empty; }
			}

			public override Color NodeBackColor
			{
				get
				{
					if( !_CheckUpdateNow )
					{
						return Color.Empty;
					}
					else
					{
						return Color.Pink;
					}
				}
			}

			public Target Target{ get{ return _Target; } }
			/// <summary>
			/// Virtual so a subclass can count unread items from another set; the base reads the
			/// target's own set.
			/// </summary>
			public virtual HashSetEx<long> NotReadIds { get { return _Target.NotReadIds; } }

			public ViewProviderTarget( FormTwitter form, TreeNode node, string alias, bool dragable, Target target )
				:base( form, node, alias, dragable )
			{
				_Target = target;

				// Each fetch is wrapped in BeginUpdateListViewNodes/EndUpdateListViewNodes, so
				// node refreshes made during it are batched.
				_Target.CheckUpdateStarted += new EventHandler(_Target_CheckUpdateStarted);
				_Target.CheckUpdateFinished += new EventHandler(_Target_CheckUpdateFinished);
			}

			public override void Terminate()
			{
				// Removing a new delegate instance works because delegates compare equal by target
				// object and method.
				_Target.CheckUpdateStarted -= new EventHandler(_Target_CheckUpdateStarted);
				_Target.CheckUpdateFinished -= new EventHandler( _Target_CheckUpdateFinished );

				// Handlers are detached before the target is terminated, so its shutdown cannot
				// call back into this provider.
				_Target.Terminate();

				base.Terminate();
			}

			/// <summary>
			/// First half of a manual reload; the result is passed to CheckUpdate. Returns null
			/// when reloads are throttled.
			/// </summary>
			public override object CheckGet()
			{
				object result;

				TimeSpan span = DateTime.Now - _Target.TimerCheckPrev;

				// Example: last check 12 seconds ago gives span 12 s, under the 30 s limit, so the
				// message reads 18 seconds remaining and nothing is fetched.
				if( span < TimeSpan.FromSeconds( 30 ) )
				{
					result = null;

					// The message box is shown 100 ms later on the form rather than immediately.
					Base.DelayInvoke( 100, _Form, new MethodInvoker( delegate()	// 少し遅延しないとダメ
						{
							MessageBox.Show( string.Format( "リロード制限"
								+ "（{0}秒後に解除）", (30-(int)span.TotalSeconds).ToString() ) );
						} ) );
					return result;
				}

				result = _Target.CheckGetStart();

				// Stamping the time here is what the 30-second check above measures against next
				// time.
				_Target.TimerCheckPrev = DateTime.Now;

				// A timer-checked target is removed and re-added to the client's UpdateTimer after
				// a manual fetch.
				if( _Target.TimerCheck )
				{
					_Client.UpdateTimer.Remove( _Target );
					_Client.UpdateTimer.Add( _Target );
				}

				return result;
			}

			/// <summary>
			/// Takes whatever CheckGet returned for this provider; the disableAlert flag is passed
			/// through unchanged.
			/// </summary>
			public override void CheckUpdate( object getData, bool disableAlert )
			{
				_Target.CheckUpdateStart( getData, disableAlert );
			}

			/// <summary>
			/// Can be called from any thread; the UI changes are marshalled to the form through
			/// SmartBeginInvoke.
			/// </summary>
			protected void CheckStartedFunc( string message )
			{
				Base.SmartBeginInvoke( _Form, new MethodInvoker( delegate()
				{
					_Form.SetMessageA( "取得中：" + message );
					_CheckUpdateNow = true;
					UpdateNode();
				} ) );
			}

			protected void CheckFinishedFunc()
			{
				Base.SmartBeginInvoke( _Form, new MethodInvoker( delegate()
				{
					// Passing null to SetMessageA clears the fetching message set by
					// CheckStartedFunc.
					_Form.SetMessageA( null );
					_CheckUpdateNow = false;
					UpdateNode();
				} ) );
			}

			void _Target_CheckUpdateStarted( object sender, EventArgs e )
			{
				_Form.BeginUpdateListViewNodes();
			}

			void _Target_CheckUpdateFinished( object sender, EventArgs e )
			{
				_Form.EndUpdateListViewNodes();
			}
		}

		public abstract class ViewProviderTargetStatuses : ViewProviderTarget
		{
			public ViewProviderTargetStatuses( FormTwitter form, TreeNode node, string alias, bool dragable, Target target )
				:base( form, node, alias, dragable, target )
			{
			}

			/// <summary>
			/// Opens the grid rows first, then every id in the unread set that is not yet opened,
			/// then empties the set; node updates are batched and the batch is always ended in
			/// finally.
			/// </summary>
			public override void OpenAllNotReads()
			{
				try
				{
					_Form.BeginUpdateListViewNodes();

					foreach( DataGridViewRow row in _Form.dataGridView.Rows )
					{
						DgvTagItem item = row.Tag as DgvTagItem;
						if( item != null && !item.Opened )
						{
							item.Open( _Form );
							_Form.SetCellStyle( row );
						}
					}

					// Iterates a snapshot array, so changes OpenStatus might make to the set do
					// not disturb the loop.
					long[] notReadIds = new long[NotReadIds.Count];
					NotReadIds.CopyTo( notReadIds, 0 );

					foreach( long statusId in notReadIds )
					{
						OdbStatus status;
						// Ids missing from StatusDic are skipped but still removed by the Clear
						// below.
						if( _Client.StatusDic.TryGetValue( statusId, out status ) && !status.Opened )
							_Client.OpenStatus( status );
					}

					NotReadIds.Clear();
				}
				finally
				{
					_Form.EndUpdateListViewNodes();
				}
			}

			/// <summary>
			/// Loads the first page with long.MaxValue as the time bound; a full page of _RowsMax
			/// rows enables only PrevPage, and a short page disables both.
			/// </summary>
			protected void EnterAction( MISAZO.ObjectDB.OdbSearchTreeLongKey<OdbStatus> list )
			{
				List<DataGridViewRow> rows = _Form.CreateStatusRows( list, long.MaxValue, false );
				_Form.AddRows( rows );

				UpdateNode();

				if( rows.Count == _RowsMax )
				{
					_HasNextPage = false;
					_HasPrevPage = true;
				}
				else
				{
					_HasNextPage = false;
					_HasPrevPage = false;
				}
			}

			/// <summary>
			/// Pages from the latest CreatedAt currently shown; if the grid was empty the time is
			/// 0, the grid stays cleared and the flags keep their old values.
			/// </summary>
			protected void NextPageAction( MISAZO.ObjectDB.OdbSearchTreeLongKey<OdbStatus> list )
			{
				long time = GetLastRowDateTime();
				_Form.ClearRows();

				if( time != 0 )
				{
					List<DataGridViewRow> rows = _Form.CreateStatusRows( list, time, true );
					_Form.AddRows( rows );

					UpdateNode();

					// Coming from a previous page means one exists, so HasPrevPage is true in both
					// outcomes; only a full page suggests a further next page.
					if( rows.Count == _RowsMax )
					{
						_HasNextPage = true;
						_HasPrevPage = true;
					}
					else
					{
						_HasNextPage = false;
						_HasPrevPage = true;
					}
				}
			}

			/// <summary>
			/// Mirror of NextPageAction using the earliest shown CreatedAt; HasNextPage is always
			/// true afterwards.
			/// </summary>
			protected void PrevPageAction( MISAZO.ObjectDB.OdbSearchTreeLongKey<OdbStatus> list )
			{
				long time = GetFirstRowDateTime();
				_Form.ClearRows();

				if( time != 0 )
				{
					List<DataGridViewRow> rows = _Form.CreateStatusRows( list, time, false );
					_Form.AddRows( rows );

					UpdateNode();

					if( rows.Count == _RowsMax )
					{
						_HasNextPage = true;
						_HasPrevPage = true;
					}
					else
					{
						_HasNextPage = true;
						_HasPrevPage = false;
					}
				}
			}

			/// <summary>
			/// Returns the newest row CreatedAt as DateTime.ToBinary, or 0 for an empty grid; the 0
			/// is what the paging methods test for.
			/// </summary>
			protected long GetLastRowDateTime()
			{
				if( _Form.dataGridView.Rows.Count > 0 )
				{
					DateTime targetTime = DateTime.MinValue;

					foreach( DataGridViewRow row in _Form.dataGridView.Rows )
					{
						DgvTagItemStatus item = row.Tag as DgvTagItemStatus;
						// Every row is expected to carry a DgvTagItemStatus tag.
						if( item.OdbStatus.CreatedAt > targetTime )
							targetTime = item.OdbStatus.CreatedAt;
					}

					return targetTime.ToBinary();
				}
				else
				{
					return 0;
				}
			}

			/// <summary>
			/// Returns the oldest row CreatedAt in the same encoding, starting from
			/// DateTime.MaxValue so any row lowers it.
			/// </summary>
			protected long GetFirstRowDateTime()
			{
				if( _Form.dataGridView.Rows.Count > 0 )
				{
					DateTime targetTime = DateTime.MaxValue;

					foreach( DataGridViewRow row in _Form.dataGridView.Rows )
					{
						DgvTagItemStatus item = row.Tag as DgvTagItemStatus;
						if( item.OdbStatus.CreatedAt < targetTime )
							targetTime = item.OdbStatus.CreatedAt;
					}

					return targetTime.ToBinary();
				}
				else
				{
					return 0;
				}
			}

			/// <summary>
			/// Handler for a target's StatusAdded: the node text is refreshed even when hidden so
			/// the unread count stays current, then the status is added to the grid only if this
			/// view is shown.
			/// </summary>
			protected void StatusAdded( object sender, OdbStatusAddedEventArgs arg )
			{
				UpdateNodeText();

				if( !_Shown )
					return;

				if( arg.Status == null )
					return;

				// Deleted statuses appear only when the matching menu option is checked.
				if( arg.Status.Deleted && !_Form.ToolStripMenuItem削除フラグ付きツイートも一覧に表示.Checked )
					return;

				// Drops events raised for an earlier Enter of this view after the grid has been
				// refilled by another.
				if( _EnterViewProviderNum != _Form._NowViewProviderNum )
					return;
				
				DgvTagItemStatus item = new DgvTagItemStatus( arg.Status );
				DataGridViewRow row = item.CreateRow( _Form );

				try
				{
					// _RowStatusDic maps status Id to grid row and keeps a status from being shown
					// twice.
					if( !_Form._RowStatusDic.ContainsKey( arg.Status.Id ) )
					{
						_Form._RowStatusDic.Add( arg.Status.Id, row );

						// The AddToLastLine setting chooses appending at the bottom or inserting
						// at the top.
						if( _Form._Setting.AddToLastLine )
							_Form.dataGridView.Rows.Add( row );
						else
							_Form.dataGridView.Rows.Insert( 0, row );

						// The image column cell is refreshed once the row has an index in the
						// grid.
						_Form.dataGridView.UpdateCellValue( (int)Columns.画像, row.Index );

						item.SizeFited = true;
					}
				}
				catch( Exception )
				{
					// 例外を握り潰します
					
					// Insert時にInvalidOperationExceptionが発生する場合があり
					// それは既に追加しているツイートを再度追加しようとしたからのようです
					// グリッドに入らなかった行は辞書からも外す
					if( row.DataGridView == null )
						_Form._RowStatusDic.Remove( arg.Status.Id );
				}
			}

			/// <summary>
			/// Only restyles an already shown row; statuses without a row are ignored.
			/// </summary>
			protected void StatusOpened( object sender, OdbStatusOpenedEventArgs arg )
			{
				UpdateNodeText();

				if( !_Shown )
					return;

				if( arg.Status == null )
					return;

				DataGridViewRow row;
				if( _Form._RowStatusDic.TryGetValue( arg.Status.Id, out row ) )
					_Form.SetCellStyle( row );
			}
		}

		public abstract class ViewProviderTargetDirectMessages : ViewProviderTarget
		{
			public ViewProviderTargetDirectMessages( FormTwitter form, TreeNode node, string alias, bool dragable, Target target )
				:base( form, node, alias, dragable, target )
			{
			}

			/// <summary>
			/// Unlike the status version, this opens every tagged row and every direct message
			/// found, without checking whether it is already opened.
			/// </summary>
			public override void OpenAllNotReads()
			{
				try
				{
					_Form.BeginUpdateListViewNodes();

					foreach( DataGridViewRow row in _Form.dataGridView.Rows )
					{
						DgvTagItem item = row.Tag as DgvTagItem;
						if( item != null )
						{
							item.Open( _Form );
							_Form.SetCellStyle( row );
						}
					}

					long[] notReadIds = new long[NotReadIds.Count];
					NotReadIds.CopyTo( notReadIds, 0 );

					// Walks a copy of the unread ids, so changes made during OpenDirectMessage do
					// not affect iteration.
					foreach( long directMessageId in notReadIds )
					{
						OdbDirectMessage directMessage;
						if( _Client.DirectMessageDic.TryGetValue( directMessageId, out directMessage ) )
							_Client.OpenDirectMessage( directMessage );
					}

					NotReadIds.Clear();
				}
				finally
				{
					_Form.EndUpdateListViewNodes();
				}
			}

			/// <summary>
			/// The send flag is passed through to CreateDirectMessageRows; paging flags follow the
			/// same rules as the status version.
			/// </summary>
			protected void EnterAction( MISAZO.ObjectDB.OdbSearchTreeLongKey<OdbDirectMessage> list, bool send )
			{
				List<DataGridViewRow> rows = _Form.CreateDirectMessageRows( list, send, long.MaxValue, false );
				_Form.AddRows( rows );

				UpdateNode();

				if( rows.Count == _RowsMax )
				{
					_HasNextPage = false;
					_HasPrevPage = true;
				}
				else
				{
					_HasNextPage = false;
					_HasPrevPage = false;
				}
			}

			protected void NextPageAction( MISAZO.ObjectDB.OdbSearchTreeLongKey<OdbDirectMessage> list, bool send )
			{
				long time = GetLastRowDateTime();
				_Form.ClearRows();

				if( time != 0 )
				{
					List<DataGridViewRow> rows = _Form.CreateDirectMessageRows( list, send, time, true );
					_Form.AddRows( rows );

					UpdateNode();

					if( rows.Count == _RowsMax )
					{
						_HasNextPage = true;
						_HasPrevPage = true;
					}
					else
					{
						_HasNextPage = false;
						_HasPrevPage = true;
					}
				}
			}

			protected void PrevPageAction( MISAZO.ObjectDB.OdbSearchTreeLongKey<OdbDirectMessage> list, bool send )
			{
				long time = GetFirstRowDateTime();
				_Form.ClearRows();

				if( time != 0 )
				{
					List<DataGridViewRow> rows = _Form.CreateDirectMessageRows( list, send, time, false );
					_Form.AddRows( rows );

					UpdateNode();

					if( rows.Count == _RowsMax )
					{
						_HasNextPage = true;
						_HasPrevPage = true;
					}
					else
					{
						_HasNextPage = true;
						_HasPrevPage = false;
					}
				}
			}

			/// <summary>
			/// Same gates as StatusAdded, except deleted messages are always hidden.
			/// </summary>
			protected void AddDirectMessageToView( OdbDirectMessage directMessage )
			{
				if( !_Shown )
					return;

				if( directMessage == null )
					return;

				if( directMessage.Deleted )
					return;

				if( _EnterViewProviderNum != _Form._NowViewProviderNum )
					return;
				
				DgvTagItemDirectMessage item = new DgvTagItemDirectMessage( directMessage );
				DataGridViewRow row = item.CreateRow( _Form );

				try
				{
					// Dictionary.Add throws on a duplicate Id before the row reaches the grid; the
					// catch below swallows it.
					_Form._RowDirectMessageDic.Add( directMessage.Id, row );

					if( _Form._Setting.AddToLastLine )
						_Form.dataGridView.Rows.Add( row );
					else
						_Form.dataGridView.Rows.Insert( 0, row );

					_Form.dataGridView.UpdateCellValue( (int)Columns.画像, row.Index );

					item.SizeFited = true;
				}
				catch( Exception )
				{
					// 例外を握り潰します

					// Insert時にInvalidOperationExceptionが発生する場合があり
					// それは既に追加しているツイートを再度追加しようとしたからのようです
				}
			}

			/// <summary>
			/// Same as the status version but expects DgvTagItemDirectMessage tags on every row.
			/// </summary>
			protected long GetLastRowDateTime()
			{
				if( _Form.dataGridView.Rows.Count > 0 )
				{
					DateTime targetTime = DateTime.MinValue;

					foreach( DataGridViewRow row in _Form.dataGridView.Rows )
					{
						DgvTagItemDirectMessage item = row.Tag as DgvTagItemDirectMessage;
						if( item.OdbDirectMessage.CreatedAt > targetTime )
							targetTime = item.OdbDirectMessage.CreatedAt;
					}

					return targetTime.ToBinary();
				}
				else
				{
					return 0;
				}
			}

			protected long GetFirstRowDateTime()
			{
				if( _Form.dataGridView.Rows.Count > 0 )
				{
					DateTime targetTime = DateTime.MaxValue;

					foreach( DataGridViewRow row in _Form.dataGridView.Rows )
					{
						DgvTagItemDirectMessage item = row.Tag as DgvTagItemDirectMessage;
						if( item.OdbDirectMessage.CreatedAt < targetTime )
							targetTime = item.OdbDirectMessage.CreatedAt;
					}

					return targetTime.ToBinary();
				}
				else
				{
					return 0;
				}
			}

			/// <summary>
			/// Refreshes the count first, then adds the message to the grid only when this view is
			/// shown.
			/// </summary>
			protected void DirectMessageAdded( object sender, OdbDirectMessageAddedEventArgs arg )
			{
				UpdateNodeText();

				AddDirectMessageToView( arg.DirectMessage );
			}

			/// <summary>
			/// Only the node text changes; the direct-message grid rows are not restyled here.
			/// </summary>
			protected void DirectMessageOpened( object sender, OdbDirectMessageOpenedEventArgs arg )
			{
				UpdateNodeText();
			}
		}

		/// <summary>
		/// Fixed, non-removable node for the target's unread set, registered in _FixedNodes under
		/// AllNotRead.
		/// </summary>
		public class ViewProviderAll : ViewProviderTargetStatuses
		{
			public ViewProviderAll( FormTwitter form, TreeNode node, string alias, TargetAll target )
				: base( form, node, alias, true, target )
			{
				_Form._FixedNodes.Add( FixedIds.AllNotRead, node );

				// Subscribed here and removed in Terminate before base.Terminate runs.
				target.StatusAdded += new OdbStatusAddedEventHandler( StatusAdded );
				target.StatusOpened += new OdbStatusOpenedEventHandler( StatusOpened );
			}

			public override bool Removeable
			{
				get { return false; }
			}

			public override bool HasSettingForm
			{
				get { return true; }
			}

			public override void Terminate()
			{
				(_Target as TargetAll).StatusAdded -= new OdbStatusAddedEventHandler( StatusAdded );
				(_Target as TargetAll).StatusOpened -= new OdbStatusOpenedEventHandler( StatusOpened );

				base.Terminate();
			}

			/// <summary>
			/// Builds rows from a sorted snapshot of the unread ids instead of a search tree, with
			/// long.MaxValue as the time bound.
			/// </summary>
			public override void Enter()
			{
				base.Enter();

				long[] notReadIds = new long[_Target.NotReadIds.Count];
				_Target.NotReadIds.CopyTo( notReadIds, 0 );
				// Sorting gives CreateStatusRows the ids in ascending order.
				Array.Sort<long>( notReadIds );

				List<DataGridViewRow> rows = _Form.CreateStatusRows( notReadIds, long.MaxValue, false );
				_Form.AddRows( rows );

				UpdateNode();

				if( rows.Count == _RowsMax )
				{
					_HasNextPage = false;
					_HasPrevPage = true;
				}
				else
				{
					_HasNextPage = false;
					_HasPrevPage = false;
				}
			}

			/// <summary>
			/// Uses the same unread-id snapshot, bounded by the newest shown CreatedAt.
			/// </summary>
			public override void NextPage()
			{
				base.NextPage();

				long time = GetLastRowDateTime();
				_Form.ClearRows();

				if( time != 0 )
				{
					long[] notReadIds = new long[_Target.NotReadIds.Count];
					_Target.NotReadIds.CopyTo( notReadIds, 0 );
					Array.Sort<long>( notReadIds );

					List<DataGridViewRow> rows = _Form.CreateStatusRows( notReadIds, time, true );
					_Form.AddRows( rows );

					UpdateNode();

					if( rows.Count == _RowsMax )
					{
						_HasNextPage = true;
						_HasPrevPage = true;
					}
					else
					{
						_HasNextPage = false;
						_HasPrevPage = true;
					}
				}
			}

			public override void PrevPage()
			{
				base.NextPage();

				long time = GetFirstRowDateTime();
				_Form.ClearRows();

				if( time != 0 )
				{
					long[] notReadIds = new long[_Target.NotReadIds.Count];
					_Target.NotReadIds.CopyTo( notReadIds, 0 );
					Array.Sort<long>( notReadIds );

					List<DataGridViewRow> rows = _Form.CreateStatusRows( notReadIds, time, false );
					_Form.AddRows( rows );

					UpdateNode();

					if( rows.Count == _RowsMax )
					{
						_HasNextPage = true;
						_HasPrevPage = true;
					}
					else
					{
						_HasNextPage = true;
						_HasPrevPage = false;
					}
				}
			}

			/// <summary>
			/// Returns a settings form built around this provider, with a fixed title and
			/// description.
			/// </summary>
			public override System.Windows.Forms.Form CreateSettingForm()
			{
				return new FormTargetSetting( _Form,
					new ControlTargetSetting( this, "未読すべて", "未読のツイートが全て抽出されます。" ) );
			}
		}

		/// <summary>
		/// Fixed, non-removable node for statuses concerning the user, registered in _FixedNodes
		/// under AllAboutMe.
		/// </summary>
		public class ViewProviderMe : ViewProviderTargetStatuses
		{
			public ViewProviderMe( FormTwitter form, TreeNode node, string alias, TargetMe target )
				: base( form, node, alias, true, target )
			{
				_Form._FixedNodes.Add( FixedIds.AllAboutMe, node );

				target.StatusAdded += new OdbStatusAddedEventHandler( StatusAdded );
				target.StatusOpened += new OdbStatusOpenedEventHandler( StatusOpened );
			}

			public override bool Removeable
			{
				get { return false; }
			}

			public override bool HasSettingForm
			{
				get { return true; }
			}

			public override void Terminate()
			{
				(_Target as TargetMe).StatusAdded -= new OdbStatusAddedEventHandler( StatusAdded );
				(_Target as TargetMe).StatusOpened -= new OdbStatusOpenedEventHandler( StatusOpened );

				base.Terminate();
			}

			public override void Enter()
			{
				base.Enter();
				
				// All three paging entry points read the client's AllMe tree through the shared
				// status paging helpers.
				EnterAction( _Client.AllMe );
			}

			public override void NextPage()
			{
				base.NextPage();

				NextPageAction( _Client.AllMe );
			}

			public override void PrevPage()
			{
				base.PrevPage();

				PrevPageAction( _Client.AllMe );
			}

			public override System.Windows.Forms.Form CreateSettingForm()
			{
				return new FormTargetSetting( _Form,
					new ControlTargetSetting( this, "自分関連すべて", "自分に関連するツイートが全て抽出されます。\r\nタイマーにより定期的にMentionsを取得できます。" ) );
			}
		}
	}
}
