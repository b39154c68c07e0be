/*
 * Handles the form's menu clicks: copying fields and URLs of a tweet or direct message, reading
 * items aloud, choosing a search mode, sending browser-selected text to a search, and maintenance
 * commands such as showing cache counts, resetting fetch state, looking up a user or status, and
 * checking the DB dictionaries. The context-menu handlers read state set elsewhere on the form
 * when a menu opened: the status or direct message under the menu in _NowContextMenuOdbStatus or
 * _NowContextMenuOdbDirectMessage, and the browser selection in _NowWebSelectionLink,
 * _NowWebSelectionText and _NowWebSelectionLine. The browser search handlers drive the search
 * toolbar in a fixed order: set the combo text, click a mode item, then click the split button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using AxSHDocVw;
using MISAZO.Utility;
using MISAZO.IEController;
using MISAZO.Controls;
using MISAZO.ObjectDB;
using TwitterClientApp.Plugin;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	public sealed partial class FormTwitter : Form
	{
		/// <summary>
		/// Builds every copyable value for the item under the context menu first, then picks the
		/// one matching the clicked menu item. A status takes precedence over a direct message when
		/// both are set.
		/// </summary>
		private void ToolStripMenuItemCopy_Click( object sender, EventArgs e )
		{
			string text = null;
			string textView = null;
			string screenName = null;
			string userName = null;
			long statusId = 0;
			OdbUser odbUser = null;

			if( this._NowContextMenuOdbStatus != null )
			{// ステータスからコピー生成
				odbUser = this._NowContextMenuOdbStatus.User;
				screenName = GetScreenName( this._NowContextMenuOdbStatus );
				// Falls back to the screen name when the user has no display name, so the name
				// copy never yields an empty string for a status.
				userName = string.IsNullOrEmpty( this._NowContextMenuOdbStatus.User.Name ) ? screenName : this._NowContextMenuOdbStatus.User.Name;
				textView = this._NowContextMenuOdbStatus.TextEx;
				statusId = this._NowContextMenuOdbStatus.Id;
			}
			else if( this._NowContextMenuOdbDirectMessage != null )
			{// DMからコピー生成
				// For a direct message the user of interest is the other party: the sender unless
				// the sender is the logged-in account, in which case the recipient.
				odbUser = this._NowContextMenuOdbDirectMessage.Sender.Id != _Client.UserId ? this._NowContextMenuOdbDirectMessage.Sender : this._NowContextMenuOdbDirectMessage.Recipient;
				screenName = odbUser.ScreenName;
				userName = odbUser.Name;
				textView = this._NowContextMenuOdbDirectMessage.Text;
				// Direct messages have no status URL; a zero id makes the tweet-URL item produce
				// null below.
				statusId = 0;
			}

			if( sender != null )
			{
				if( sender == this.ToolStripMenuItemCopyスクリーンネーム )
				{
					text = "@" + screenName;
				}
				else if( sender == this.ToolStripMenuItemCopy名前 )
				{
					text = userName;
				}
				else if( sender == this.ToolStripMenuItemCopyツイート本文 )
				{
					text = textView;
				}
				else if( sender == this.ToolStripMenuItemCopy自己紹介文 )
				{
					text = odbUser.Description;
				}
				else if( sender == this.ToolStripMenuItemCopyURLユーザー )
				{
					text = string.Format( "http://twitter.com/{0}", screenName );
				}
				else if( sender == this.ToolStripMenuItemCopyURLツイート )
				{
					text = statusId == 0 ? null : string.Format( "http://twitter.com/{0}/status/{1}", screenName, statusId );
				}
				else if( sender == this.ToolStripMenuItemCopyURLHP )
				{
					text = odbUser.Url;
				}
			}

			// Null or empty text, from an unmatched sender or a missing field, copies nothing and
			// leaves the clipboard unchanged.
			if( !string.IsNullOrEmpty( text ) )
			{
				try
				{
					Clipboard.SetText( text );
				}
				catch( Exception ex ) { SetMessageB( "クリップボードにコピーできませんでした: " + ex.Message ); }
			}
		}

		private void ToolStripMenuItem読み上げる_Click( object sender, EventArgs e )
		{
			// SourceControl identifies which control opened the shared context menu, so the grid
			// and the browser view are handled differently.
			if( ReferenceEquals( this.contextMenuStripView.SourceControl, this.dataGridView ) )
			{// dgvは複数選択可
				foreach( DataGridViewRow r in this.dataGridView.SelectedRows )
				{
					DgvTagItemStatus dgvTagItemStatus;
					DgvTagItemDirectMessage dgvTagItemDirectMessage;

					// A row tag may be a status or a direct message; rows with any other tag are
					// skipped.
					if( ( dgvTagItemStatus = r.Tag as DgvTagItemStatus ) == null )
					{
						if( ( dgvTagItemDirectMessage = r.Tag as DgvTagItemDirectMessage ) != null )
						{
							this._Client.TalkDirectMessage( dgvTagItemDirectMessage.OdbDirectMessage );
						}
					}
					else
					{
						this._Client.TalkStatus( dgvTagItemStatus.OdbStatus );
					}
				}
			}
			else
			{// webBrowserはStatusXOR発言
				// The browser view holds either a status or a direct message, never both, so at
				// most one item is read.
				if( this._NowContextMenuOdbStatus != null )
				{
					this._Client.TalkStatus( this._NowContextMenuOdbStatus );
				}
				else if( this._NowContextMenuOdbDirectMessage != null )
				{
					this._Client.TalkDirectMessage( this._NowContextMenuOdbDirectMessage );
				}
			}
		}

		private void ToolStripMenuItem検索_Click( object sender, EventArgs e )
		{
			// Copies the chosen item's tooltip and image to the split button and records the item
			// in its Tag, so the button shows and keeps the current search mode.
			ToolStripMenuItem item = sender as ToolStripMenuItem;
			this.toolStripSplitButtonSearch.ToolTipText = item.ToolTipText;
			this.toolStripSplitButtonSearch.Image = item.Image;
			this.toolStripSplitButtonSearch.Tag = item;

			if( item == this.ToolStripMenuItem現在表示中の一覧から検索 )
			{// 表示中一覧検索。クエリーはフィルターと同じもの。
				// Filtering the current list runs immediately with the trimmed combo text;
				// choosing any other mode clears that filter by passing null.
				SearchView( toolStripComboBoxSearch.Text.Trim() );
			}
			else
			{// 表示中一覧の検索終了
				SearchView( null );
			}

			// Only the Twitter search mode shows the extra language combo, filled from
			// _SearchLangs and preset to the saved language setting.
			if( item == this.ToolStripMenuItemTwitterで検索 )
			{
				this.toolStripComboBoxSearchPlus.Visible = true;
				this.toolStripComboBoxSearchPlus.Items.Clear();
				this.toolStripComboBoxSearchPlus.Items.AddRange( this._SearchLangs );
				this.toolStripComboBoxSearchPlus.Width = 75;
				this.toolStripComboBoxSearchPlus.Text = _Setting.SearchTwitterLanguage;
				toolStripComboBoxSearchPlus.ToolTipText = "検索対象の言語。(ISO 639-1形式)";
			}
			else
			{
				this.toolStripComboBoxSearchPlus.Visible = false;
			}
			toolStripComboBoxSearch.Focus();
		}

		private void ToolStripMenuItem検索履歴を全て消去_Click( object sender, EventArgs e )
		{
			// Clears both the saved search history and the combo's items, so the cleared entries
			// do not reappear from either source.
			this._Setting.RecentSearch.Clear();
			this.toolStripComboBoxSearch.Items.Clear();
			this.toolStripComboBoxSearch.Text = "";
		}

		private void ToolStripMenuItemBrowserクリップボードへコピー_リンク先URL_Click( object sender, EventArgs e )
		{
			// Nothing is copied when no link was under the menu; clipboard errors are only logged.
			if( this._NowWebSelectionLink != null )
			{
				try
				{
					Clipboard.SetText( this._NowWebSelectionLink );
				}
				catch( Exception ex )
				{
					Log.Add( "クリップボードへコピー-リンク", ex.ToString() );
				}
			}
		}

		private void ToolStripMenuItemBrowserクリップボードへコピー_選択範囲_Click( object sender, EventArgs e )
		{
			// Nothing is copied when no text was selected; clipboard errors are only logged.
			if( this._NowWebSelectionText != null )
			{
				try
				{
					Clipboard.SetText( this._NowWebSelectionText );
				}
				catch( Exception ex )
				{
					Log.Add( "クリップボードへコピー-選択範囲", ex.ToString() );
				}
			}
		}

		private void ToolStripMenuItemBrowserWEB検索Amazon_Click( object sender, EventArgs e )
		{
			if( this._NowWebSelectionLine != null )
			{
				// The mode item is clicked before the button so the search runs under the Amazon
				// mode with the text just placed in the combo box.
				this.toolStripComboBoxSearch.Text = this._NowWebSelectionLine;
				this.ToolStripMenuItemAmazonで検索.PerformClick();
				this.toolStripSplitButtonSearch.PerformButtonClick();
			}
		}

		private void ToolStripMenuItemBrowserWEB検索Google_Click( object sender, EventArgs e )
		{
			if( this._NowWebSelectionLine != null )
			{
				this.toolStripComboBoxSearch.Text = this._NowWebSelectionText;
				this.ToolStripMenuItemGoogleで検索.PerformClick();
				this.toolStripSplitButtonSearch.PerformButtonClick();
			}
			else if( this._NowWebSelectionLink != null )
			{
				// With only a link selected, the link itself is passed to OpenBrowserSearch.
				this.OpenBrowserSearch( this._NowWebSelectionLink );
			}
		}

		private void ToolStripMenuItemBrowserツイート検索Twitter_Click( object sender, EventArgs e )
		{
			if( this._NowWebSelectionLine != null )
			{
				// Same sequence as the Amazon handler, with the Twitter search mode.
				this.toolStripComboBoxSearch.Text = this._NowWebSelectionLine;
				this.ToolStripMenuItemTwitterで検索.PerformClick();
				this.toolStripSplitButtonSearch.PerformButtonClick();
			}
		}

		private void ToolStripMenuItemBrowserツイート検索現在表示中の一覧_Click( object sender, EventArgs e )
		{
			if( this._NowWebSelectionLine != null )
			{
				// Same sequence, filtering the list currently shown.
				this.toolStripComboBoxSearch.Text = this._NowWebSelectionLine;
				this.ToolStripMenuItem現在表示中の一覧から検索.PerformClick();
				this.toolStripSplitButtonSearch.PerformButtonClick();
			}
		}

		private void ToolStripMenuItemBrowserツイート検索ローカルキャッシュ全体_Click( object sender, EventArgs e )
		{
			if( this._NowWebSelectionLine != null )
			{
				// Same sequence, searching the whole local cache.
				this.toolStripComboBoxSearch.Text = this._NowWebSelectionLine;
				this.ToolStripMenuItemローカルキャッシュ全体から検索.PerformClick();
				this.toolStripSplitButtonSearch.PerformButtonClick();
			}
		}

		private void ToolStripMenuItemシステム情報の表示_Click( object sender, EventArgs e )
		{
			// Report has two sections: item counts held in the database files and counts held in
			// the in-memory weak caches, plus the URL expansion cache size.
			StringBuilder sb = new StringBuilder();

			sb.AppendLine( "■キャッシュ保持数(ファイル)" );
			sb.AppendLine( "ツイート\t\t\t" + this._Client.DBInfo.StatusCount );
			sb.AppendLine( "ダイレクトメッセージ\t\t" + this._Client.DBInfo.DirectMessageCount );
			sb.AppendLine( "ユーザー\t\t\t" + this._Client.DBInfo.UserCount );
			sb.AppendLine( "サムネイル画像\t\t" + this._Client.DBInfo.ImageCount );
			sb.AppendLine( "短縮URL\t\t\t" + this._Client.DBInfo.ShortUrlCount );
			sb.AppendLine();

			sb.AppendLine( "■キャッシュ保持数(メモリ)" );
			sb.AppendLine( "各種情報(Tweet+DM+User)\t" + this._Client.TweetDB.WeakCacheCount );
			sb.AppendLine( "サムネイル画像\t\t" + this._Client.ImageDB.WeakCacheCount );
			sb.AppendLine( "短縮URL\t\t\t" + this._Client.ShortUrlDB.WeakCacheCount );
			sb.AppendLine( "URL拡張取得情報\t\t" + Common._UrlExpandExtensionCache.Count );

			MessageBox.Show( this, sb.ToString(), "システム情報", MessageBoxButtons.OK, MessageBoxIcon.Information );
		}

		private void ToolStripMenuItem全取得対象のSinceIDをリセット_Click( object sender, EventArgs e )
		{
			// Resetting only runs after the user confirms with OK; Cancel leaves every target
			// unchanged.
			if( MessageBox.Show( "全取得対象のSinceID(栞のようなもの)をリセットします。\n次回の取得時に最新の200件が再取得されます。\nよろしいですか？", "確認", MessageBoxButtons.OKCancel ) == DialogResult.OK )
			{
				foreach( TargetList t in this._Client.TargetLists.Values )
				{
					// A SinceId of zero removes the bookmark, so per the confirmation text the
					// next fetch retrieves the latest 200 items again.
					t.TimerCheckSinceId = 0;
				}
				foreach( TargetUser t in this._Client.TargetUsers.Values )
				{
					t.TimerCheckSinceId = 0;
				}
				foreach( TargetKeyword t in this._Client.TargetKeywords.Values )
				{
					t.TimerCheckSinceId = 0;
				}
				foreach( TargetGeo t in this._Client.TargetGeos.Values )
				{
					t.TimerCheckSinceId = 0;
				}
				// Fixed tree nodes carry their own targets through a ViewProviderTarget; nodes
				// whose tag or provider is of another type are skipped.
				foreach( var t in this._FixedNodes.Values )
				{
					TvTagItem tag = t.Tag as TvTagItem;
					if( tag != null )
					{
						ViewProviderTarget provider = tag.ViewProvider as ViewProviderTarget;
						if( provider != null )
						{
							provider.Target.TimerCheckSinceId = 0;
						}
					}
				}
			}
		}

		private void ToolStripMenuItem全取得対象の次回更新時刻をリセット_Click( object sender, EventArgs e )
		{
			// Runs only after the user confirms with OK.
			if( MessageBox.Show( "全取得対象の次回更新時刻をリセットします。\n全てのタイマー取得の更新処理が順次実行されます。\nよろしいですか？", "確認", MessageBoxButtons.OKCancel ) == DialogResult.OK )
			{
				foreach( TargetList t in this._Client.TargetLists.Values )
				{
					// DateTime.MinValue marks the previous check as long past, so each target is
					// due at its next timer check.
					t.TimerCheckPrev = DateTime.MinValue;
				}
				foreach( TargetUser t in this._Client.TargetUsers.Values )
				{
					t.TimerCheckPrev = DateTime.MinValue;
				}
				foreach( TargetKeyword t in this._Client.TargetKeywords.Values )
				{
					t.TimerCheckPrev = DateTime.MinValue;
				}
				foreach( TargetGeo t in this._Client.TargetGeos.Values )
				{
					t.TimerCheckPrev = DateTime.MinValue;
				}
				// Fixed nodes are reset the same way as in the SinceId handler, through their
				// ViewProviderTarget.
				foreach( var t in this._FixedNodes.Values )
				{
					TvTagItem tag = t.Tag as TvTagItem;
					if( tag != null )
					{
						ViewProviderTarget provider = tag.ViewProvider as ViewProviderTarget;
						if( provider != null )
						{
							provider.Target.TimerCheckPrev = DateTime.MinValue;
						}
					}
				}
				// Called after every TimerCheckPrev is reset so the timer pass sees all targets as
				// due; per the confirmation text the updates then run in turn.
				this._Client.UpdateTimer.UpdateAllTimer();
			}
		}

		private void ToolStripMenuItemプリフェッチの実行ツイートキャッシュ_Click( object sender, EventArgs e )
		{
			this.PrefetchTweetDB();
		}

		private void ToolStripMenuItemプリフェッチの実行画像キャッシュ_Click( object sender, EventArgs e )
		{
			this.PrefetchImageDB();
		}

		private void ToolStripMenuItem指定したユーザを表示_Click( object sender, EventArgs e )
		{
			try
			{
				// A null result skips the lookup; the input may be an @name, a URL or a user ID
				// and is reduced to a plain screen name before ShowUser.
				string s = InputBox.Show( "ユーザ表示", "@Name/URL/UserID", "" );
				if( s != null )
				{
					s = this.ConvertToSimpleScreenName( s );
					ShowUser( s, true );
				}
			}
			catch( Exception ex )
			{
				Log.Add( "ツイートを表示", ex.ToString() );
			}
		}

		private void ToolStripMenuItem指定したツイートを表示_Click( object sender, EventArgs e )
		{
			try
			{
				// Non-numeric input makes long.Parse throw, which the catch below logs.
				string s = InputBox.Show( "ツイート表示", "StatusID", "" );
				if( s != null )
				{
					long id = long.Parse( s );
					OdbStatus status;
					// The local status dictionary is checked first; a network fetch happens only
					// on a miss.
					if( this._Client.StatusDic.TryGetValue(id, out status) )
					{
						this.ShowStatus(status, true);
					}
					else
					{
						// After the fetch the dictionary is checked again; if the status is still
						// absent, nothing is shown.
						WebExceptionHandlingInvoke( this, "Status取得", null, null, null, new DlgVoidVoid( delegate { this._Client.GetStatusFull( id, true, false ); } ) );
						if( this._Client.StatusDic.TryGetValue(id, out status) )
						{
							this.ShowStatus(status, true);
						}
					}
				}
			}
			catch( Exception ex )
			{
				Log.Add( "ユーザを表示", ex.ToString() );
			}
		}

		private void ToolStripMenuItemテストデータ入力画面表示_Click( object sender, EventArgs e )
		{
			// The form is shown modeless, so it is disposed from its own FormClosed handler rather
			// than by this method.
			FormTestInput frm = new FormTestInput( this );
			frm.FormClosed += delegate( object o, FormClosedEventArgs arg )
			{
				frm.Dispose();
			};
			frm.Show();
		}

		private void ToolStripMenuItemツイート詳細ビューのHTMLを取得_Click( object sender, EventArgs e )
		{
			// The IE wrapper is disposed by the using block once the HTML has been copied.
			using( IE ie = IE.GetIE( this.webBrowser.Browser.Document ) )
			{
				if( ie.Document != null )
				{
					HtmlElementCollection htmlElements = ie.Document.GetElementsByTagName( "HTML" );
					// Uses the first HTML element's outer HTML, parses it into a tree and writes
					// it back with ToHtml(true) so the copied markup keeps its formatting.
					if( htmlElements != null && 0 < htmlElements.Count )
					{// 各種書式を保ってコピー
						MISAZO.HtmlParser.Parser parser = new MISAZO.HtmlParser.Parser( htmlElements[0].OuterHtml );
						parser.ParseTree();
						Clipboard.SetText( parser.ToHtml(true) );
						MessageBox.Show("クリップボードにコピーしました。");
					}
				}
			}
		}

		private void ToolStripMenuItemAdsタイマリセット_Click( object sender, EventArgs e )
		{
			// Setting the next ad time to now makes the ad due immediately.
			this._NextAdsShowTime = DateTime.Now;
		}

		private void ToolStripMenuItemDB異常検査_Click(object sender, EventArgs e)
		{
			StringBuilder sb = new StringBuilder();
			// Each dictionary and tree is checked inside LoadingAction and adds one line to the
			// report; the builder is shown once LoadingAction returns.
			LoadingCircleForm.LoadingAction( this, true, delegate
			{
				sb.AppendLine( CheckDic<Int64, OdbStatus>( this._Client.StatusDic, "StatusDic" ) );
				sb.AppendLine( CheckDic<String, OdbUser>( this._Client.NameDic, "NameDic" ) );
				sb.AppendLine( CheckDic<Int64, OdbUser>( this._Client.UserDic, "UserDic" ) );
				sb.AppendLine( CheckDic<Int64, OdbUserShort>( this._Client.UserShortDic, "UserShortDic" ) );
				sb.AppendLine( CheckDic<Int64, OdbDirectMessage>( this._Client.DirectMessageDic, "DirectMessageDic" ) );
				sb.AppendLine( CheckDic<Int64, OdbCollection<OdbStatus>>( this._Client.ReplyStatusDic, "ReplyStatusDic" ) );
				sb.AppendLine( CheckDic<Int64, OdbSearchTreeLongKey<OdbStatus>>( this._Client.ReplyUserDic, "ReplyUserDic" ) );
				sb.AppendLine( CheckDic<Int64, OdbSearchTreeLongKey<OdbStatus>>( this._Client.AboutMeDic, "AboutMeDic" ) );
				sb.AppendLine( CheckDic<String, OdbWebImageCache.OdbBitmap>( this._Client.ImageCache.Images, "ImageCacheDic" ) );
				sb.AppendLine( CheckDic<String, OdbString>( this._Client.ShortUrlDic, "ShortUrlDic" ) );
				sb.AppendLine( CheckDic<String, OdbSearchTreeLongKey<OdbStatus>>( this._Client.AllList, "AllListDic" ) );
				sb.AppendLine( CheckDic<String, OdbSearchTreeLongKey<OdbStatus>>( this._Client.AllKeyword, "AllKeywordDic" ) );
				sb.AppendLine( CheckDic<Int64, OdbSearchTreeLongKey<OdbStatus>>( this._Client.AllGeo, "AllGeoDic" ) );
				sb.AppendLine( CheckSearchTreeLongKey<OdbStatus>( this._Client.AllMe, "AllMeTree" ) );
				sb.AppendLine( CheckSearchTreeLongKey<OdbStatus>( this._Client.AllHomeTL, "AllHomeTLTree" ) );
				sb.AppendLine( CheckSearchTreeLongKey<OdbStatus>( this._Client.AllPublicTL, "AllPublicTLTree" ) );
				sb.AppendLine( CheckSearchTreeLongKey<OdbDirectMessage>( this._Client.AllDM, "AllDMTree" ) );
			} );
			MessageBox.Show( sb.ToString() );
		}

		private void ToolStripMenuItemTEST01_Click( object sender, EventArgs e )
		{
		}

		private void ToolStripMenuItemTEST02_Click( object sender, EventArgs e )
		{
		}

		private void ToolStripMenuItemTEST03_Click( object sender, EventArgs e )
		{
		}

		protected override void Dispose( bool disposing )
		{
			// components is the designer's container; it is disposed only on an explicit Dispose,
			// not during finalization.
			if( disposing && (this.components != null) )
			{
				this.components.Dispose();
			}
			base.Dispose( disposing );
		}
	}
}
