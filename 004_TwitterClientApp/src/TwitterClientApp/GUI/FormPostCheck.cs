/*
 * Shows a confirmation dialog before a plain status, a reply or a direct message is sent, with the
 * sender, the recipient or the replied-to status, and the outgoing text. Each constructor hands
 * its kind to Initialize, which builds the controls, fills in the sender and recipient, and
 * collapses table rows that the kind or the URL list does not need. URLs from the post are listed
 * with checkboxes, and toggling one swaps that URL between its original and shortened form inside
 * the text. ChangePostText is the single place that writes the text, and it also applies the
 * 140-character limit to the Send button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Web;

using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	public class FormPostCheck : Form
	{
		private IContainer components;

		private ListView listViewUrls;
		private ColumnHeader columnHeader1;
		private ColumnHeader columnHeader2;

		private TextBox textBoxSend;
		private Label labelUrls;
		private Label labelSend;
		private Label labelRecv;
		private TextBox textBoxRecv;

		private Button buttonCancel;
		private Button buttonPost;

		private TableLayoutPanel tableLayoutPanel;
		private Label labelMessage;

		/// <summary>
		/// 親フォーム
		/// </summary>
		private FormTwitter _Owner;
		/// <summary>
		/// Twitterクライアント
		/// </summary>
		private TwitterClient _Client;
		/// <summary>
		/// ポストデータ
		/// </summary>
		private FormTwitter.PostData _Post;
		/// <summary>
		/// ポスト文字列最大長
		/// </summary>
		int _LimitLength = 140;

		private Label labelImgSend;
		private Label labelImgRecv;

		/// <summary>
		/// 送信確認フォームを新規作成
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="post"></param>
		public FormPostCheck( FormTwitter owner, FormTwitter.PostData post )
		{
			// A plain status has no reply id and no target, so 0 and null are passed.
			Initialize( PostKind.Status, owner, post, 0, null );
		}

		/// <summary>
		/// 送信確認フォームを新規作成
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="post"></param>
		/// <param name="replyStatusId"></param>
		public FormPostCheck( FormTwitter owner, FormTwitter.PostData post, long replyStatusId )
		{
			Initialize( PostKind.StatusReply, owner, post, replyStatusId, null );
		}

		/// <summary>
		/// 送信確認フォームを新規作成
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="post"></param>
		/// <param name="targetScreenName"></param>
		public FormPostCheck( FormTwitter owner, FormTwitter.PostData post, string targetScreenName )
		{
			Initialize( PostKind.DirectMessage, owner, post, 0, targetScreenName );
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.listViewUrls = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.textBoxSend = new System.Windows.Forms.TextBox();
			this.labelUrls = new System.Windows.Forms.Label();
			this.labelSend = new System.Windows.Forms.Label();
			this.labelRecv = new System.Windows.Forms.Label();
			this.textBoxRecv = new System.Windows.Forms.TextBox();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonPost = new System.Windows.Forms.Button();
			this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.labelMessage = new System.Windows.Forms.Label();
			this.labelImgRecv = new System.Windows.Forms.Label();
			this.labelImgSend = new System.Windows.Forms.Label();
			this.tableLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// listViewUrls
			// 
			this.listViewUrls.CheckBoxes = true;
			this.listViewUrls.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2} );
			this.tableLayoutPanel.SetColumnSpan( this.listViewUrls, 3 );
			this.listViewUrls.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listViewUrls.FullRowSelect = true;
			this.listViewUrls.GridLines = true;
			this.listViewUrls.HideSelection = false;
			this.listViewUrls.Location = new System.Drawing.Point( 35, 275 );
			this.listViewUrls.MultiSelect = false;
			this.listViewUrls.Name = "listViewUrls";
			this.listViewUrls.Size = new System.Drawing.Size( 454, 90 );
			this.listViewUrls.TabIndex = 7;
			this.listViewUrls.UseCompatibleStateImageBehavior = false;
			this.listViewUrls.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Short URL";
			this.columnHeader1.Width = 171;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Long URL";
			this.columnHeader2.Width = 248;
			// 
			// textBoxSend
			// 
			this.textBoxSend.BackColor = System.Drawing.SystemColors.ControlLight;
			this.tableLayoutPanel.SetColumnSpan( this.textBoxSend, 3 );
			this.textBoxSend.Cursor = System.Windows.Forms.Cursors.Default;
			this.textBoxSend.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxSend.ForeColor = System.Drawing.SystemColors.WindowText;
			this.textBoxSend.Location = new System.Drawing.Point( 35, 149 );
			this.textBoxSend.Multiline = true;
			this.textBoxSend.Name = "textBoxSend";
			this.textBoxSend.ReadOnly = true;
			this.textBoxSend.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxSend.Size = new System.Drawing.Size( 454, 90 );
			this.textBoxSend.TabIndex = 3;
			this.textBoxSend.TabStop = false;
			// 
			// labelUrls
			// 
			this.labelUrls.AutoSize = true;
			this.tableLayoutPanel.SetColumnSpan( this.labelUrls, 3 );
			this.labelUrls.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelUrls.Location = new System.Drawing.Point( 35, 252 );
			this.labelUrls.Name = "labelUrls";
			this.labelUrls.Size = new System.Drawing.Size( 454, 20 );
			this.labelUrls.TabIndex = 6;
			this.labelUrls.Text = "URL短縮 ( 短縮が不要な場合はチェックを外してください )";
			this.labelUrls.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelSend
			// 
			this.labelSend.AutoSize = true;
			this.tableLayoutPanel.SetColumnSpan( this.labelSend, 3 );
			this.labelSend.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelSend.Location = new System.Drawing.Point( 35, 126 );
			this.labelSend.Name = "labelSend";
			this.labelSend.Size = new System.Drawing.Size( 454, 20 );
			this.labelSend.TabIndex = 2;
			this.labelSend.Text = "送信元";
			this.labelSend.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelRecv
			// 
			this.labelRecv.AutoSize = true;
			this.tableLayoutPanel.SetColumnSpan( this.labelRecv, 3 );
			this.labelRecv.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelRecv.Location = new System.Drawing.Point( 35, 0 );
			this.labelRecv.Name = "labelRecv";
			this.labelRecv.Size = new System.Drawing.Size( 454, 20 );
			this.labelRecv.TabIndex = 4;
			this.labelRecv.Text = "返信先";
			this.labelRecv.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textBoxRecv
			// 
			this.textBoxRecv.BackColor = System.Drawing.SystemColors.ControlLight;
			this.tableLayoutPanel.SetColumnSpan( this.textBoxRecv, 3 );
			this.textBoxRecv.Cursor = System.Windows.Forms.Cursors.Default;
			this.textBoxRecv.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxRecv.ForeColor = System.Drawing.SystemColors.WindowText;
			this.textBoxRecv.Location = new System.Drawing.Point( 35, 23 );
			this.textBoxRecv.Multiline = true;
			this.textBoxRecv.Name = "textBoxRecv";
			this.textBoxRecv.ReadOnly = true;
			this.textBoxRecv.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxRecv.Size = new System.Drawing.Size( 454, 90 );
			this.textBoxRecv.TabIndex = 5;
			this.textBoxRecv.TabStop = false;
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point( 415, 371 );
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size( 74, 22 );
			this.buttonCancel.TabIndex = 1;
			this.buttonCancel.Text = "キャンセル";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// buttonPost
			// 
			this.buttonPost.Location = new System.Drawing.Point( 335, 371 );
			this.buttonPost.Name = "buttonPost";
			this.buttonPost.Size = new System.Drawing.Size( 74, 22 );
			this.buttonPost.TabIndex = 0;
			this.buttonPost.Text = "送信";
			this.buttonPost.UseVisualStyleBackColor = true;
			this.buttonPost.Click += new System.EventHandler( this.buttonPost_Click );
			// 
			// tableLayoutPanel
			// 
			this.tableLayoutPanel.ColumnCount = 4;
			this.tableLayoutPanel.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Absolute, 32F ) );
			this.tableLayoutPanel.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Percent, 100F ) );
			this.tableLayoutPanel.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Absolute, 80F ) );
			this.tableLayoutPanel.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Absolute, 80F ) );
			this.tableLayoutPanel.Controls.Add( this.buttonCancel, 3, 8 );
			this.tableLayoutPanel.Controls.Add( this.buttonPost, 2, 8 );
			this.tableLayoutPanel.Controls.Add( this.listViewUrls, 1, 7 );
			this.tableLayoutPanel.Controls.Add( this.labelUrls, 1, 6 );
			this.tableLayoutPanel.Controls.Add( this.labelMessage, 1, 8 );
			this.tableLayoutPanel.Controls.Add( this.labelImgRecv, 0, 0 );
			this.tableLayoutPanel.Controls.Add( this.labelImgSend, 0, 3 );
			this.tableLayoutPanel.Controls.Add( this.labelSend, 1, 3 );
			this.tableLayoutPanel.Controls.Add( this.labelRecv, 1, 0 );
			this.tableLayoutPanel.Controls.Add( this.textBoxRecv, 1, 1 );
			this.tableLayoutPanel.Controls.Add( this.textBoxSend, 1, 4 );
			this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel.Location = new System.Drawing.Point( 0, 0 );
			this.tableLayoutPanel.Margin = new System.Windows.Forms.Padding( 0 );
			this.tableLayoutPanel.Name = "tableLayoutPanel";
			this.tableLayoutPanel.RowCount = 9;
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 20F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Percent, 33.33333F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 10F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 20F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Percent, 33.33333F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 10F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 20F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Percent, 33.33333F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 28F ) );
			this.tableLayoutPanel.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 20F ) );
			this.tableLayoutPanel.Size = new System.Drawing.Size( 492, 396 );
			this.tableLayoutPanel.TabIndex = 0;
			// 
			// labelMessage
			// 
			this.labelMessage.AutoSize = true;
			this.labelMessage.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelMessage.Location = new System.Drawing.Point( 35, 368 );
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size( 294, 28 );
			this.labelMessage.TabIndex = 8;
			this.labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// labelImgRecv
			// 
			this.labelImgRecv.Image = global::TwitterClientApp.Properties.Resources.ImgTemp;
			this.labelImgRecv.Location = new System.Drawing.Point( 3, 3 );
			this.labelImgRecv.Margin = new System.Windows.Forms.Padding( 3, 3, 3, 0 );
			this.labelImgRecv.Name = "labelImgRecv";
			this.tableLayoutPanel.SetRowSpan( this.labelImgRecv, 3 );
			this.labelImgRecv.Size = new System.Drawing.Size( 24, 24 );
			this.labelImgRecv.TabIndex = 17;
			// 
			// labelImgSend
			// 
			this.labelImgSend.Image = global::TwitterClientApp.Properties.Resources.ImgTemp;
			this.labelImgSend.Location = new System.Drawing.Point( 3, 129 );
			this.labelImgSend.Margin = new System.Windows.Forms.Padding( 3, 3, 3, 0 );
			this.labelImgSend.Name = "labelImgSend";
			this.tableLayoutPanel.SetRowSpan( this.labelImgSend, 3 );
			this.labelImgSend.Size = new System.Drawing.Size( 24, 24 );
			this.labelImgSend.TabIndex = 16;
			// 
			// FormPostCheck
			// 
			this.AcceptButton = this.buttonPost;
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 12F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size( 492, 396 );
			this.Controls.Add( this.tableLayoutPanel );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormPostCheck";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "送信確認";
			this.tableLayoutPanel.ResumeLayout( false );
			this.tableLayoutPanel.PerformLayout();
			this.ResumeLayout( false );

		}

		#endregion

		/// <summary>
		/// 送信種別
		/// </summary>
		enum PostKind { Status, StatusReply, DirectMessage };

		/// <summary>
		/// 送信確認フォームを初期化
		/// </summary>
		/// <param name="kind"></param>
		/// <param name="owner"></param>
		/// <param name="post"></param>
		/// <param name="replyStatusId"></param>
		/// <param name="targetScreenName"></param>
		private void Initialize( PostKind kind, FormTwitter owner, FormTwitter.PostData post, long replyStatusId, string targetScreenName )
		{
			// Must run first, because every following line reads or changes designer-created
			// controls.
			InitializeComponent();

			_Owner = owner;
			_Client = owner._Client;
			_Post = post;

			// Sets the text and also the initial Send button state and message for the length
			// check.
			ChangePostText(post.PostText);

			//送信元
			OdbUser myself;
			// If the signed-in user is not in UserDic, the sender label keeps its designer text
			// and the placeholder image.
			if (_Client.UserDic.TryGetValue(_Client.UserId, out myself))
			{
				labelSend.Text = string.Format("送信元  {0} [{1}]", myself.Name, myself.ScreenName);

				try
				{
					// Swaps "_normal." for "_mini." in the URL to request a smaller avatar; any
					// failure is swallowed and the placeholder image stays.
					labelImgSend.Image = _Client.ImageCache.GetCacheOrWeb(myself.ProfileImageUrl.Replace("_normal.", "_mini."), _Owner.GetWebImageAction);
				}
				catch { }
			}

			//送信先
			switch (kind)
			{
				case PostKind.DirectMessage:
					#region DirectMessage
					this.Text += " [DM]";
					// Hides row 1, the replied-status text box, but keeps row 0 so the recipient
					// name still shows.
					HideTablePanelRow(1);
					{
						OdbUser user;
						// NameDic is looked up by lower-cased screen name; unknown names fall back
						// to showing the raw name only.
						if (_Client.NameDic.TryGetValue(targetScreenName.ToLower(), out user))
						{
							labelRecv.Text = string.Format("送信先  {0} [{1}]", user.Name, user.ScreenName);

							try
							{
								labelImgRecv.Image = _Client.ImageCache.GetCacheOrWeb(user.ProfileImageUrl.Replace("_normal.", "_mini."), _Owner.GetWebImageAction);
							}
							catch { }
						}
						else
						{
							labelRecv.Text = string.Format("送信先  {0}", targetScreenName);
						}
					}
					break;
					#endregion

				case PostKind.Status:
					#region Status
					// A plain status has no recipient, so the header, text box and spacer rows 0–2
					// are collapsed.
					HideTablePanelRow(0);
					HideTablePanelRow(1);
					HideTablePanelRow(2);
					break;
					#endregion

				case PostKind.StatusReply:
					#region StatusReply
					this.Text += " [返信]";
					OdbStatus reply;
					// If the replied status is not cached, the recipient rows keep their designer
					// text and an empty box.
					if (_Client.StatusDic.TryGetValue(replyStatusId, out reply))
					{
						// Decodes HTML entities such as &amp; in the stored status text before
						// showing it.
						textBoxRecv.Text = HttpUtility.HtmlDecode(reply.TextEx);
						labelRecv.Text = string.Format("返信先  {0} [{1}]", reply.User.Name, reply.User.ScreenName);

						try
						{
							labelImgRecv.Image = _Client.ImageCache.GetCacheOrWeb(reply.User.ProfileImageUrl.Replace("_normal.", "_mini."), _Owner.GetWebImageAction);
						}
						catch { }
					}

					break;
					#endregion
			}

			//URL
			if (_Post.Urls.Count == 0)
			{
				// With no URLs, the spacer, label and list rows 5–7 are collapsed.
				HideTablePanelRow(5);
				HideTablePanelRow(6);
				HideTablePanelRow(7);
			}
			else
			{
				foreach (var url in _Post.Urls)
				{
					var item = new ListViewItemEx(url);
					listViewUrls.Items.Add(item);
				}
			}

			// Attached only after the items exist, so their initial check states do not trigger
			// shortening.
			listViewUrls.ItemChecked += new ItemCheckedEventHandler(listViewUrls_ItemChecked);
		}

		/// <summary>
		/// 行のスタイルを操作して、行の余白を消す。
		/// </summary>
		/// <param name="rowIndex"></param>
		private void HideTablePanelRow(int rowIndex)
		{
			var style = tableLayoutPanel.RowStyles[rowIndex];
			switch (style.SizeType)
			{
				case SizeType.Absolute:
					float absolute = style.Height;

					// Shrinks the form by the row's fixed height, e.g. the 28-pixel button row,
					// then zeroes it.
					this.Height -= (int)absolute;
					style.Height = 0;
					break;
				case SizeType.Percent:
					float percent = style.Height;

					// Converts the percentage to pixels of the panel's current height, e.g.
					// 33.33333% of 396 gives 131 after truncation, then fixes the row at 0 so the
					// remaining percent rows share the space.
					this.Height -= (int)(percent * (float)tableLayoutPanel.Height / 100);
					style.SizeType = SizeType.Absolute;
					style.Height = 0;
					break;
				case SizeType.AutoSize:
					break;
				default:
					break;
			}

			// GetRow gives a control's first row, so a control spanning several rows is hidden
			// only when that first row is hidden.
			foreach (Control control in tableLayoutPanel.Controls)
			{
				if (tableLayoutPanel.GetRow(control) == rowIndex)
				{
					control.Visible = false;
				}
			}
		}

		/// <summary>
		/// ツイートのテキストを変更する。
		/// </summary>
		/// <param name="text"></param>
		private void ChangePostText(string text)
		{
			// Keeps the shown text and _Post.PostText identical.
			textBoxSend.Text = _Post.PostText = text;

			// Remaining characters: a 150-character text gives -10, shows "10文字超過" and disables
			// Send; exactly 140 gives 0 and is allowed.
			int len = _LimitLength - text.Length;
			if (len < 0)
			{
				buttonPost.Enabled = false;
				labelMessage.Text = string.Format("文字数が長すぎます（{0}文字超過）", Math.Abs(len));
				labelMessage.ForeColor = Color.Red;
			}
			else
			{
				buttonPost.Enabled = true;
				labelMessage.Text = "上記の内容で送信してもよろしいですか？";
				labelMessage.ForeColor = Color.Blue;
			}
		}

		#region イベント

		/// <summary>
		/// 送信ボタンクリック
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonPost_Click(object sender, EventArgs e)
		{
			// Cancel needs no handler because the designer gives buttonCancel DialogResult.Cancel.
			this.DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// urlリストのチェックが変更された
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void listViewUrls_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			ListViewItemEx lvi = e.Item as ListViewItemEx;

			bool convert;
			string prvUrl, newUrl;
			if (lvi.Checked)
			{
				#region 短縮URL取得

				// Shortening runs only once per URL; the result is kept in Url.ShortUrl and reused
				// when the box is checked again.
				if (string.IsNullOrEmpty(lvi.Url.ShortUrl))
				{
					try
					{
						// URL短縮
						string shortUrl = null;
						// shortUrl stays null unless the delegate finishes assigning it.
						_Owner.WebExceptionHandlingInvoke(this, "URL短縮", null, null, null, delegate()
						{
							shortUrl = _Owner.ShortenUrl(lvi.Url.OriginalUrl);
						});

						if ( string.IsNullOrEmpty( shortUrl ) )
						{
							MessageBox.Show("短縮失敗");

							convert = false;

							// The handler is detached while the box is unchecked so the uncheck
							// does not re-enter this method.
							listViewUrls.ItemChecked -= new ItemCheckedEventHandler(listViewUrls_ItemChecked);
							e.Item.Checked = false;
							listViewUrls.ItemChecked += new ItemCheckedEventHandler(listViewUrls_ItemChecked);
						}
						else
						{
							// Updates both the first list column and the stored short URL.
							lvi.Text = lvi.Url.ShortUrl = shortUrl;
							convert = true;
						}
					}
					catch (Exception)
					{
						// Any exception leaves the post text unchanged.
						convert = false;
					}
				}
				else
				{
					convert = true;
				}

				#endregion

				prvUrl = lvi.Url.OriginalUrl;
				newUrl = lvi.Url.ShortUrl;
			}
			else
			{
				// Unchecking a URL that was never shortened leaves nothing to restore.
				if (string.IsNullOrEmpty(lvi.Url.ShortUrl))
				{
					convert = false;
				}
				else
				{
					convert = true;
				}

				prvUrl = lvi.Url.ShortUrl;
				newUrl = lvi.Url.OriginalUrl;
			}

			if (convert)
			{
				// Only URL matches exactly equal to prvUrl are replaced; the new text goes back
				// through the length check.
				ChangePostText(FormTwitter._RegexUrl.Replace(_Post.PostText, delegate(Match m)
				{
					return m.Value == prvUrl ? newUrl : m.Value;
				}));
			}
		}

		#endregion

		/// <summary>
		/// URLリストのリストビューアイテムの拡張クラス
		/// </summary>
		private class ListViewItemEx : ListViewItem
		{
			public FormTwitter.PostData.Url Url;

			/// <summary>
			/// The first column shows the short URL or "未短縮" when there is none, and the second
			/// shows the original.
			/// </summary>
			public ListViewItemEx(FormTwitter.PostData.Url url)
				: base(new string[] { string.IsNullOrEmpty(url.ShortUrl) ? "未短縮" : url.ShortUrl, url.OriginalUrl })
			{
				this.Url = url;
				// A URL that arrives with a short form starts checked.
				if (this.Url.ShortUrl != null)
				{
					this.Checked = true;
				}
			}
		}
	}
}
