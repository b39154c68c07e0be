/*
 * Shows unread tweets, direct messages and profile changes as HTML cards in an embedded browser
 * inside an alert roll window, and offers copy and search actions on what is under the mouse.
 * Client events from the owner form are subscribed in Shown and removed in FormClosed; each
 * handler moves its work onto the form's thread and queues the item with AddLateResolveAlert. The
 * base class then raises LateResolveAlertCreating, where a CreateTableTag overload turns the item
 * into a table. Opening an item elsewhere removes its card, and Clear marks every shown item as
 * opened. _ExistUrls is shared by every status and DM rendered until Reset or Clear, and _IE is
 * replaced on each DocumentComplete and read by the context menu under the _IESync lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Web;
using System.Windows.Forms;

using MISAZO.Controls;
using MISAZO.Utility;
using AxSHDocVw;
using System.Linq;
using System.Runtime.InteropServices;
using MISAZO.IEController;
using TwitterClientApp.Model;
using TwitterClientApp.Plugin;

namespace TwitterClientApp.GUI
{
    /// <summary>
    /// Roll window built on AlertRollForm; the constructor passes the title, TweetRollHtml, true
    /// and 100 to the base, so the page and its styles come from the constant below.
    /// </summary>
    public sealed class FormTweetRoll : AlertRollForm
    {
        #region Private フィールド

        /// <summary>
        /// Page shell for the roll; the CSS classes defined here (status, directmessage,
        /// userupdate, profile_img, info_img, buttons, additional and the userupdate_tr rows) are
        /// the ones the CreateTableTag overloads write, so renaming one side needs the same change
        /// on the other. The ./js and ./img paths are relative to the document's base location, and
        /// the body's onContextMenu and onDrag handlers return false to block those actions inside
        /// the page.
        /// </summary>
        public const string TweetRollHtml = @"
<html>
<head>
<meta http-equiv=content-type content='text/html; charset=UTF-8'>
<script type='text/javascript' src='./js/jquery.js'></script>
<style type='text/css'>
html {
	/*HTML全体*/
	font-family:MS UI Gothic;
	font-size:12px;
	color:#080800;
	background:#e6e6fa;
	margin:0px;
	padding:0px;
	border:0px;
	word-break:break-all;
	/*word-wrap:break-word;*/
}
div.buttons {
	/*ボタン領域のDIV*/
	text-align: right;
	color:#8800FF;
}
div.buttons a:link {
	/*ボタン領域のDIV-A-Link*/
	color:#8800FF;
}
div.buttons a:visited{
	/*ボタン領域のDIV-A-Visited*/
	color:#8800FF;
}
div.buttons a:hover {
	/*ボタン領域のDIV-A-Hover*/
	color:#8800FF;
}
div.additional {
	/*追加情報の領域*/
	text-align:center;
	padding:5px 0px 2px 0px;
}
div.additional img {
	/*追加情報のテーブル領域のIMGタグ*/
	border:0px;
	margin:2px;
	background:silver;
}
a.site_link:link {
	/*URL自動リンク時のA-Link*/
    text-decoration:none;
}
a.site_link:visited {
	/*URL自動リンク時のA-Visited*/
    text-decoration:none;
}
a.site_link:hover{
	/*URL自動リンク時のA-Hover*/
    text-decoration:underline;
	background:#FFFF55;
}
a.name_link:link {
	/*@ScreenName自動リンク時のA-Link*/
	color:#AA00AA;
    text-decoration:none;
}
a.name_link:visited {
	/*@ScreenName自動リンク時のA-Visited*/
	color:#AA00AA;
    text-decoration:none;
}
a.name_link:hover{
	/*@ScreenName自動リンク時のA-Hover*/
	color:#AA00AA;
    text-decoration:underline;
	background:#FFFF55;
}
a.hash_link:link {
	/*ハッシュタグ自動リンク時のA-Link*/
	color:#666666;
    text-decoration:none;
}
a.hash_link:visited {
	/*ハッシュタグ自動リンク時のA-Visited*/
	color:#666666;
    text-decoration:none;
}
a.hash_link:hover{
	/*ハッシュタグ自動リンク時のA-Hover*/
	color:#666666;
    text-decoration:underline;
	background:#FFFF30;
}
img.profile_img {
	/*プロフィール画像*/
	width:48px;
	height:48px;
	margin:0px 5px 0px 0px;
}
img.info_img {
	/*状態画像(フォローしてる/されてるなど)*/
	width:16px;
	height:16px;
	float:left;
	margin:0px 1px 0px 1px;
}
/*★以下はエクステンション用★*/
img.eximg {
	/*追加情報の中で利用する画像*/
	margin:2px;
	padding:2px;
	vertical-align:top;
}
table.extable {
	/*追加情報の中の枠線領域-(TABLE用) (style='width:123px;' を付けたほうがいいかも)*/
	margin:2px;
	padding:0px;
	border-spacing:0px;
	border-collapse:collapse;
	border:0px;
	background:#8888ff;
	color:white;
	display:inline;
	font-size:12px;
	text-align:center;
	width:0px;
}
table.extable td {
	padding:0px;
}
table.extable p {
	padding:2px 0px 2px 0px;
}
table.extable a {
	color:#FFFF80;
}
table.extable a:hover {
	color:#666666;
	background:#FFFF30;
}
table.extable img {
	margin:0px;
}
table.extable iframe {
	margin:0px;
}
.exbox {
	/*追加情報の中の枠線領域-(SPAN/DIV用) (style='width:123px;' を付けたほうがいいかも)*/
	margin:2px;
	padding:2px;
	border:3px solid #8888ff; /*mediumslateblue*/
	vertical-align:top;
}
.exbackcolor {
	/*追加情報の中の背景色*/
	background:#8888ff;
}

table.status {
	/*ツイートのTABLE*/
	color:#330000;
	background:#CCD4FF;
	border:3px solid #889CFF;
	margin:0px 0px 4px 0px;
	padding:3px;
	font-family:MS UI Gothic;
	font-size:12px;
	line-height:120%;
}
table.directmessage {
	/*ダイレクトメッセージのTABLE*/
	color:#333300;
	background:#D5CCFF;
	border:3px solid #9C88FF;
	margin:0px 0px 4px 0px;
	padding:3px;
	font-family:MS UI Gothic;
	font-size:12px;
	line-height:120%;
}
table.userupdate {
	/*ユーザー情報更新のTABLE*/
	color:#003333;
	background:#FFD4CC;
	border:3px solid #FF889C;
	margin:0px 0px 4px 0px;
	padding:3px;
	font-family:MS UI Gothic;
	font-size:12px;
	line-height:120%;
}
tr.userupdate_tr_prv {
	/*ユーザー情報更新のTABLE-TR(旧)*/
	background:#FFB4CC;
}
tr.userupdate_tr_new {
	/*ユーザー情報更新のTABLE-TR(新)*/
	background:#FF94CC;
}
</style>
</head>
<body onContextMenu='return false;' onDrag='return false;'>
</body>
</html>
";

        /// <summary>
        /// Designer container, released in Dispose when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Main form that supplies the client, the settings, the URL expansion extension, the
        /// search toolbar and navigation handling; set in the constructor and used by nearly every
        /// method.
        /// </summary>
        private FormTwitter _Owner;

        /// <summary>
        /// Context menu items created in the constructor, enabled in contextMenuStrip_Opening and
        /// disposed and nulled in DisposeAction.
        /// </summary>
        private ToolStripMenuItem tsiCopyLink;
        private ToolStripMenuItem tsiCopySelection;
        private ToolStripMenuItem tsiSearchAmazon;
        private ToolStripMenuItem tsiSearchGoogle;
        private ToolStripMenuItem tsiSearchTwitter;
        private ToolStripMenuItem tsiSearchDB;

        /// <summary>
        /// 行尾の空白などを除去した、選択文字列（複数行）
        /// </summary>
        private string _NowWebSelectionText;
        /// <summary>
        /// 行尾の空白などを除去した、選択文字列（1行）
        /// </summary>
        private string _NowWebSelectionLine;
        /// <summary>
        /// カーソルが乗ってるリンク文字列
        /// </summary>
        private string _NowWebSelectionLink;
        /// <summary>
        /// マウス下の要素。発生条件がシビアなので参照を残しておく
        /// </summary>
        private IE _IE;
        /// <summary>
        /// Lock shared by the DocumentComplete handler, which replaces _IE, and
        /// contextMenuStrip_Opening, which reads it, so the menu never uses an instance that is
        /// being swapped out.
        /// </summary>
        private object _IESync = new object();
        /// <summary>
        /// URL set handed to ConvertToHtml for every status and DM rendered in this roll; it is
        /// emptied in Reset and Clear, so it covers only the cards shown since the last reset.
        /// </summary>
        private HashSetEx<string> _ExistUrls = new HashSetEx<string>();

        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FormTweetRoll(FormTwitter owner, string title)
            : base(title, TweetRollHtml, true, 100)
        {
            // Runs first so Opacity is 0 and the LateResolveAlertCreating and Shown handlers are
            // attached before anything else is set up.
            InitializeComponent();

            // Must be assigned before the next lines, which read _Owner.ImageFiles.
            _Owner = owner;

            // The base form's clear button is relabelled and given an icon, with the text on the
            // left and the image on the right.
            buttonClear.Text = "全て既読にする";
            buttonClear.TextAlign = ContentAlignment.MiddleLeft;
            buttonClear.Image = Properties.Resources.ImgEye;
            buttonClear.ImageAlign = ContentAlignment.MiddleRight;

            ToolStripMenuItem終了する.Image = _Owner.ImageFiles.Close;

            tsiCopyLink = new ToolStripMenuItem("クリップボードへコピー　リンク先URL", Properties.Resources.ImgClipboard);
            tsiCopySelection = new ToolStripMenuItem("クリップボードへコピー　選択範囲", Properties.Resources.ImgClipboard);
            tsiSearchAmazon = new ToolStripMenuItem("WEB検索　Amazon", Properties.Resources.ImgSiteAmazon);
            tsiSearchGoogle = new ToolStripMenuItem("WEB検索　Google", Properties.Resources.ImgSiteGoogle);
            tsiSearchTwitter = new ToolStripMenuItem("ツイート検索　Twitter", Properties.Resources.ImgSiteTwitter);
            tsiSearchDB = new ToolStripMenuItem("ツイート検索　ローカルキャッシュ全体", Properties.Resources.ImgFindDB);
            // Every insert goes to index 0, so the items end up in reverse order of these calls:
            // copy link, copy selection, separator, Amazon, Google, separator, Twitter, local
            // cache, separator, and then whatever items the menu already had.
            contextMenuStrip.Items.Insert(0, new ToolStripSeparator());
            contextMenuStrip.Items.Insert(0, tsiSearchDB);
            contextMenuStrip.Items.Insert(0, tsiSearchTwitter);
            contextMenuStrip.Items.Insert(0, new ToolStripSeparator());
            contextMenuStrip.Items.Insert(0, tsiSearchGoogle);
            contextMenuStrip.Items.Insert(0, tsiSearchAmazon);
            contextMenuStrip.Items.Insert(0, new ToolStripSeparator());
            contextMenuStrip.Items.Insert(0, tsiCopySelection);
            contextMenuStrip.Items.Insert(0, tsiCopyLink);

            webBrowserLog.HeightMargin = 4;

            // Only browser and menu events are wired here; client events are attached in
            // FormTweetRoll_Shown, so no item reaches the roll before the form is shown.
            webBrowserLog.BeforeNavigate += FormTweetRoll_webBrowserLog_BeforeNavigate;
            webBrowserLog.BeforeNewWindow += FormTweetRoll_webBrowserLog_BeforeNewWindow;
            // Every completed document load replaces the _IE instance used for hit testing in the
            // context menu.
            webBrowserLog.Browser.DocumentComplete += FormTweetRoll_webBrowserLog_Browser_DocumentComplete;
            this.FormClosed += FormTweetRoll_FormClosed;
            contextMenuStrip.Opening += new CancelEventHandler(contextMenuStrip_Opening);
            tsiCopyLink.Click += new EventHandler(tsiCopyLink_Click);
            tsiCopySelection.Click += new EventHandler(tsiCopySelection_Click);
            tsiSearchAmazon.Click += new EventHandler(tsiSearchAmazon_Click);
            tsiSearchGoogle.Click += new EventHandler(tsiSearchGoogle_Click);
            tsiSearchTwitter.Click += new EventHandler(tsiSearchTwitter_Click);
            tsiSearchDB.Click += new EventHandler(tsiSearchDB_Click);
            // This handler forces the option back on whenever it is unchecked.
            ToolStripMenuItem間隔をあけて表示.CheckedChanged += new EventHandler(ToolStripMenuItem間隔をあけて表示_CheckedChanged);
        }

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit Dispose, following the standard
            // Dispose pattern.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // DisposeAction runs whether or not disposing is true, so the menu items and _IE are
            // released on every path.
            DisposeAction();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup: the window starts fully transparent, and it hooks the late HTML
        /// creation and Shown events.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // FormTweetRoll
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.ClientSize = new System.Drawing.Size(362, 166);
            this.Name = "FormTweetRoll";
            this.Opacity = 0D;
            this.LateResolveAlertCreating += new MISAZO.Controls.AlertRollForm.LateResolveAlertCreatingEventHandler(this.FormTweetRoll_LateResolveAlertCreating);
            this.Shown += new System.EventHandler(this.FormTweetRoll_Shown);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// 後始末
        /// </summary>
        private void DisposeAction()
        {
            // Each member is disposed and then set to null, so a second call to DisposeAction
            // skips it.
            if (tsiCopyLink != null)
            {
                tsiCopyLink.Dispose();
                tsiCopyLink = null;
            }
            if (tsiCopySelection != null)
            {
                tsiCopySelection.Dispose();
                tsiCopySelection = null;
            }
            if (tsiSearchAmazon != null)
            {
                tsiSearchAmazon.Dispose();
                tsiSearchAmazon = null;
            }
            if (tsiSearchGoogle != null)
            {
                tsiSearchGoogle.Dispose();
                tsiSearchGoogle = null;
            }
            if (tsiSearchTwitter != null)
            {
                tsiSearchTwitter.Dispose();
                tsiSearchTwitter = null;
            }
            if (tsiSearchDB != null)
            {
                tsiSearchDB.Dispose();
                tsiSearchDB = null;
            }
            if (_IE != null)
            {
                _IE.Dispose();
                _IE = null;
            }
        }

        /// <summary>
        /// リセット状態にする
        /// </summary>
        public override void Reset(MethodInvoker resetedAction)
        {
            // Emptied before the base reset so cards rendered after the reset are not matched
            // against URLs from the earlier batch.
            _ExistUrls.Clear();

            base.Reset(resetedAction);
        }
        /// <summary>
        /// アイテムを削除後、再描画を行います
        /// 画面表示処理とのスレッド的な競合が発生する、ごくわずかな可能性があるので
        /// 必ずUIスレッド側から実行してください(なので、リセット状態にするだけにしてます)
        /// </summary>
        public override void Clear()
        {
            // The keys are copied into an array now because the marking below runs later on the
            // owner's thread, after base.Clear() has been called; the array keeps the set of items
            // as it was at call time.
            object[] items = new object[_ShownItems.Keys.Count];
            _ShownItems.Keys.CopyTo(items, 0);
            // Marking items as read goes through the owner form; statuses and DMs that are not yet
            // opened are passed to the client's open methods, while already-opened items, profile
            // updates and plain strings are skipped.
            Base.SmartBeginInvoke(_Owner, delegate
            {
                try
                {
                    // BeginUpdateListViewNodes is paired with EndUpdateListViewNodes in the
                    // finally block, so the owner's list view is released even if opening an item
                    // throws; an exception ends the loop, and items after the failing one stay
                    // unopened.
                    _Owner.BeginUpdateListViewNodes();
                    foreach (object item in items)
                    {
                        OdbStatus status = item as OdbStatus;
                        if (status != null)
                        {
                            if (!status.Opened)
                            {
                                _Owner.Client.OpenStatus(status);
                            }
                        }
                        else
                        {
                            OdbDirectMessage dm = item as OdbDirectMessage;
                            if (dm != null)
                            {
                                if (!dm.Opened)
                                {
                                    _Owner.Client.OpenDirectMessage(dm);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Add("FormTweetRoll.Clearで例外発生", ex.ToString(), LogType.Error);
                }
                finally
                {
                    _Owner.EndUpdateListViewNodes();
                }
            });

            // 処理の内容上、先にRemoveAlert()をしてるので
            // リセットのタイミングはClear()のみで可能
            _ExistUrls.Clear();

            // The base clear runs right away, without waiting for the deferred marking above to
            // finish.
            base.Clear();
        }

        #region HTMLを作成

        /// <summary>
        /// TABLEエレメントであるStatusを作成して返す
        /// </summary>
        private string CreateTableTag(OdbStatus os, AxWebBrowser browser, HashSetEx<string> existUrls)
        {
            // Builds one status card: a table whose first row holds the avatar link, name, time
            // and source, whose second row holds the converted text and the menu button, and whose
            // optional third row holds additional information such as a map.
            StringBuilder sb = new StringBuilder();
            string image;
            string name;
            string screenName;

            // The relationship icon comes from the friend and follower sets: both gives WayTwo,
            // following only gives WayOneU, followed only gives WayOneD, and neither leaves it
            // null, which StringBuilder.Append writes as nothing.
            bool following = _Owner._Client.Setting.Friends.Contains(os.User.Id);
            bool followed = _Owner._Client.Setting.Followers.Contains(os.User.Id);
            string infoImageTag;
            if (following)
            {
                if (followed)
                    infoImageTag = "<img class='info_img' src='./img/WayTwo.png' title='相互フォロー'>";
                else
                    infoImageTag = "<img class='info_img' src='./img/WayOneU.png' title='フォローしてる（片思い）'>";
            }
            else if (followed)
                infoImageTag = "<img class='info_img' src='./img/WayOneD.png' title='フォローされてる（片思われ）'>";
            else
                infoImageTag = null;

            // A user id of 0 means the status has no user object, so the sender is looked up by
            // FromUserId in UserShortDic; in that case the screen name also serves as the display
            // name, and an unknown id gives a null image and the name 不明.
            if (os.User.Id == 0)
            {
                // 0の場合は、Userが無い
                OdbUserShort userShort;
                if (_Owner._Client.UserShortDic.TryGetValue(os.FromUserId, out userShort))
                {
                    image = userShort.ProfileImageUrl;
                    screenName = userShort.ScreenName;
                    name = userShort.ScreenName;
                }
                else
                {
                    image = null;
                    screenName = "不明";
                    name = "不明";
                }
            }
            else
            {
                image = os.User.ProfileImageUrl;
                screenName = os.User.ScreenName;
                name = os.User.Name;
            }

            sb.AppendLine("<table class='status' border=0 cellspacing=0 cellpadding=0 width=100%>");
            sb.AppendLine("<tr>");

            sb.AppendLine("<td rowspan=2 colspan=2 valign=top>");
            sb.Append("<a href='cmd://focusstatus@");
            sb.Append(os.Id);
            sb.Append("' title='このツイートの詳細をメイン画面で表示する'>");
            // When profile images are turned off, a full-width space stands in for the avatar so
            // the link still has something to click.
            if (_Owner._Setting.ShowProfileImage)
            {
                sb.Append("<img src='");
                sb.Append(image);
                sb.Append("' class='profile_img'>");
            }
            else
                sb.Append("　");
            sb.AppendLine("</a>");
            sb.AppendLine("</td>");
            sb.Append("<td>");
            sb.Append(infoImageTag);
            sb.Append("<a href='cmd://showuser2@");
            sb.Append(screenName);
            sb.Append("' title='このユーザーのツイート一覧を表示する'>");
            // Only the display name is HTML-encoded; the screen name is used as is in the href and
            // the link text.
            sb.Append(HttpUtility.HtmlEncode(name));
            sb.Append("</a> ");
            sb.Append("[<a href='http://twitter.com/");
            sb.Append(screenName);
            sb.Append("' target='_blank' title='ブラウザで開く(ユーザページ)'>");
            sb.Append(screenName);
            sb.Append("</a>]");
            sb.Append("</td>");
            sb.Append("<td><font color=#0000FF><p>");
            // The time is shortened by age: a status created today shows HH:mm, one from earlier
            // this year shows MM/dd HH:mm, and an older one shows yyyy/MM/dd HH:mm, all compared
            // against the local DateTime.Now.
            DateTime now = DateTime.Now;
            if (now.Date == os.CreatedAt.Date)
                sb.Append(os.CreatedAt.ToString("HH:mm"));
            else if (now.Year == os.CreatedAt.Year)
                sb.Append(os.CreatedAt.ToString("MM/dd HH:mm"));
            else
                sb.Append(os.CreatedAt.ToString("yyyy/MM/dd HH:mm"));
            sb.Append("</p></font></td>");
            sb.Append("<td align=right><font color=#0000FF>");
            sb.Append(os.Source);
            sb.Append("</font></td>");

            sb.AppendLine("</tr>");

            // ex)google maps
            string additionalInformation = null;
            string additionalTagId = null;
            // A map is added only when both coordinates are nonzero and URL expansion is on, so a
            // point with either coordinate exactly 0 gets none. The coordinates are written with
            // F8; for example, GeoX 35.5 and GeoY 139.7 become q=35.50000000+139.70000000.
            if (os.GeoX != 0 && os.GeoY != 0 && _Owner._Setting.UseUrlExpandExtension)
            {
                string gmapUrl = "http://maps.google.com/maps?q=" + os.GeoX.ToString("F8") + "+" + os.GeoY.ToString("F8");
                ExpandUrlResult exResult = _Owner._UrlExpandExtensionGoogleMaps.ExpandUrl(gmapUrl, null, UrlExpandExtensionView.PopupTweet, null);
                // The map tag becomes the starting additional information that ConvertToHtml
                // receives and hands back, possibly extended, through its out parameters.
                additionalInformation = exResult.AdditionalTag;
            }

            sb.Append("<tr><td colspan=3 width=100%>");
            // A deleted status shows only the red marker, and ConvertToHtml is not called; a map
            // tag found above still produces the additional row, but additionalTagId stays null.
            if (os.Deleted)
            {
                sb.Append("<strong style='color:red;'>[DELETED]</strong><del>");
                sb.Append("</del>");
            }
            else
            {
                // The text is converted with the popup view, the expand-shortened-URL-on-popup
                // setting, this browser and the shared URL set, which also yields the final
                // additional HTML and the id for its div.
                sb.Append(_Owner.ConvertToHtml(os.TextEx, UrlExpandExtensionView.PopupTweet, _Owner._Setting.ExpandShortenUrlOnPopup, browser, existUrls, additionalInformation, out additionalInformation, out additionalTagId));
            }
            // メニューボタン
            sb.Append("<div class='buttons'><a href='cmd://openmenu@");
            sb.Append(os.Id);
            sb.Append("' title='メニューを表示'>▼</a></div>");
            sb.Append("</td></tr>");
            // The extra row is written only when the map step or ConvertToHtml produced something;
            // it spans five columns so it runs under the whole card.
            if (additionalInformation != null)
            {
                sb.Append("<tr><td colspan=5 width=100%><div class='additional' id='");
                sb.Append(additionalTagId);
                sb.Append("'>");
                sb.Append(additionalInformation);
                sb.Append("</div></td></tr>");
            }

            sb.AppendLine("</table>");

            return sb.ToString();
        }
        /// <summary>
        /// TABLEエレメントであるDirectMessageを作成して返す
        /// </summary>
        private string CreateTableTag(OdbDirectMessage od, AxWebBrowser browser, HashSetEx<string> existUrls)
        {
            // Builds a DM card with the same layout as a status card, except that it uses the
            // directmessage class, shows DM in place of the source, and has no menu button.
            StringBuilder sb = new StringBuilder();

            string image;
            string name;
            string screenName;
            OdbUser user;

            // When the logged-in user sent the message, the card shows the recipient instead, so
            // it always names the other party of the conversation.
            if (od.Sender.Id == _Owner._Client.UserId)
            {
                user = od.Recipient;
            }
            else
            {
                user = od.Sender;
            }

            image = user.ProfileImageUrl;
            screenName = user.ScreenName;
            name = user.Name;

            bool following = _Owner._Client.Setting.Friends.Contains(user.Id);
            bool followed = _Owner._Client.Setting.Followers.Contains(user.Id);
            string infoImageTag;
            if (following)
            {
                if (followed)
                    infoImageTag = "<img class='info_img' src='./img/WayTwo.png' title='相互フォロー'>";
                else
                    infoImageTag = "<img class='info_img' src='./img/WayOneU.png' title='フォローしてる（片思い）'>";
            }
            else if (followed)
                infoImageTag = "<img class='info_img' src='./img/WayOneD.png' title='フォローされてる（片思われ）'>";
            else
                infoImageTag = null;

            sb.AppendLine("<table class='directmessage' border=0 cellspacing=0 cellpadding=0 width=100%>");
            sb.AppendLine("<tr>");

            sb.AppendLine("<td rowspan=2 colspan=2 valign=top>");
            sb.Append("<a href='cmd://focusdm@");
            sb.Append(od.Id);
            sb.Append("' title='このツイートの詳細をメイン画面で表示する'>");
            if (_Owner._Setting.ShowProfileImage)
            {
                sb.Append("<img src='");
                sb.Append(image);
                sb.Append("' class='profile_img'>");
            }
            else
                sb.Append("　");
            sb.AppendLine("</a>");
            sb.AppendLine("</td>");
            sb.Append("<td>");
            sb.Append(infoImageTag);
            sb.Append("<a href='cmd://showuser2@");
            sb.Append(screenName);
            sb.Append("' title='このユーザーのツイート一覧を表示する'>");
            sb.Append(HttpUtility.HtmlEncode(name));
            sb.Append("</a> ");
            sb.Append("[<a href='http://twitter.com/");
            sb.Append(screenName);
            sb.Append("' target='_blank' title='ブラウザで開く(ユーザページ)'>");
            sb.Append(screenName);
            sb.Append("</a>]");
            sb.Append("</td>");
            sb.Append("<td><font color=#0000FF><p>");
            DateTime now = DateTime.Now;
            if (now.Date == od.CreatedAt.Date)
                sb.Append(od.CreatedAt.ToString("HH:mm"));
            else if (now.Year == od.CreatedAt.Year)
                sb.Append(od.CreatedAt.ToString("MM/dd HH:mm"));
            else
                sb.Append(od.CreatedAt.ToString("yyyy/MM/dd HH:mm"));
            sb.Append("</p></font></td>");
            sb.Append("<td align=right><font color=#0000FF>");
            sb.Append("DM");
            sb.Append("</font></td>");

            sb.AppendLine("</tr>");

            // There is no geo step for DMs, so additional information can only come from
            // ConvertToHtml.
            string additionalInformation = null;
            string additionalTagId = null;

            sb.Append("<tr><td colspan=3 width=100%>");
            if (od.Deleted)
            {
                sb.Append("<strong style='color:red;'>[DELETED]</strong><del>");
                sb.Append("</del>");
            }
            else
            {
                sb.Append(_Owner.ConvertToHtml(od.Text, UrlExpandExtensionView.PopupTweet, _Owner._Setting.ExpandShortenUrlOnPopup, browser, existUrls, additionalInformation, out additionalInformation, out additionalTagId));
            }
            sb.Append("</td></tr>");
            if (additionalInformation != null)
            {
                sb.Append("<tr><td colspan=5 width=100%><div class='additional' id='");
                sb.Append(additionalTagId);
                sb.Append("'>");
                sb.Append(additionalInformation);
                sb.Append("</div></td></tr>");
            }

            sb.AppendLine("</table>");

            return sb.ToString();
        }
        /// <summary>
        /// TABLEエレメントであるユーザー情報更新を作成して返す
        /// </summary>
        private string CreateTableTag(UserUpdateInformation info)
        {
            string updateKind;
            string propertyPrv;
            string propertyNew;

            bool following = _Owner._Client.Setting.Friends.Contains(info.User.Id);
            bool followed = _Owner._Client.Setting.Followers.Contains(info.User.Id);
            string infoImageTag;
            if (following)
            {
                if (followed)
                    infoImageTag = "<img class='info_img' src='./img/WayTwo.png' title='相互フォロー'>";
                else
                    infoImageTag = "<img class='info_img' src='./img/WayOneU.png' title='フォローしてる（片思い）'>";
            }
            else if (followed)
                infoImageTag = "<img class='info_img' src='./img/WayOneD.png' title='フォローされてる（片思われ）'>";
            else
                infoImageTag = null;

            // For a profile image change, the old and new values are shown as floated 48px images
            // followed by their URLs; for every other kind, both values are turned into strings
            // and HTML-encoded.
            switch (info.UpdateKind)
            {
                case UserUpdateInformation.Kind.ProfileImageUrl:
                    updateKind = info.UpdateKind.ToString();
                    propertyPrv = "<img src=\"" + info.PrvValue + "\" class='profile_img' style='float:left;'>"
                        + info.PrvValue;
                    propertyNew = "<img src=\"" + info.NewValue + "\" class='profile_img' style='float:left;'>"
                        + info.NewValue;
                    break;
                default:
                    // The label is the enum member name in both branches, for example
                    // ProfileImageUrl.
                    updateKind = info.UpdateKind.ToString();
                    propertyPrv = HttpUtility.HtmlEncode(info.PrvValue.ToString());
                    propertyNew = HttpUtility.HtmlEncode(info.NewValue.ToString());
                    break;
            }

            StringBuilder html = new StringBuilder();
            html.Append("<table class='userupdate' border=0 cellspacing=0 cellpadding=0 width=100%>");
            html.Append("<tr>");
            html.Append("<td rowspan=2 valign=top><img src=\"");
            html.Append(info.User.ProfileImageUrl);
            html.Append("\" class='profile_img'></td>");
            html.Append("<td>");
            html.Append(infoImageTag);
            html.Append("<a href='cmd://showuser2@");
            html.Append(info.User.ScreenName);
            html.Append("' title='このユーザーのツイート一覧を表示する'>");
            html.Append(HttpUtility.HtmlEncode(info.User.Name));
            html.Append("</a> [<a href='http://twitter.com/");
            html.Append(info.User.ScreenName);
            html.Append("' target='_blank' title='ブラウザで開く(ユーザページ)'>");
            html.Append(info.User.ScreenName);
            html.Append("</a>]</td>");
            html.Append("</tr>");
            html.Append("<tr><td>プロフィール変化検出　[");
            html.Append(updateKind);
            html.Append("]</td></tr>");
            html.Append("<tr class='userupdate_tr_prv'><td align=center>旧</td><td>");
            html.Append(propertyPrv);
            html.Append("</td></tr>");
            html.Append("<tr class='userupdate_tr_new'><td align=center>新</td><td>");
            html.Append(propertyNew);
            html.Append("</td></tr>");
            html.Append("</table>");

            return html.ToString();
        }
        #endregion

        #region イベント処理

        /// <summary>
        /// ユーザー情報更新を追加
        /// </summary>
        private void Client_UserUpdated(object sender, UserUpdateEventArgs arg)
        {
            UserUpdateInformation info = arg.Information;
            // Only changes to the target user or to friends are queued, and changes to follower,
            // friend and listed counts return early, so the roll shows only changes to profile
            // fields.
            if (info.IsTargetUser || info.IsFriend)
            {
                switch (info.UpdateKind)
                {
                    case UserUpdateInformation.Kind.FollowersCount: return;
                    case UserUpdateInformation.Kind.FriendsCount: return;
                    case UserUpdateInformation.Kind.ListedCount: return;
                }
                // ここから下はリストビュー制御スレッド
                Base.SmartBeginInvoke(this, delegate
                    {
                        AddLateResolveAlert(info);
                    });
            }
        }
        /// <summary>
        /// ステータスを追加
        /// </summary>
        private void Client_StatusAddedAfter(object sender, OdbStatusAddedEventArgs arg)
        {
            // Items that are already opened or have alerts disabled are dropped right away. The
            // duplicate check against the shown and delayed collections runs inside the delegate,
            // on the same thread as the other handlers that use them, so a status reported twice
            // produces only one card.
            if ((!arg.Status.Opened) && !arg.DisableAlert)
                Base.SmartBeginInvoke(this, delegate
                    {
                        if (!_ShownItems.ContainsKey(arg.Status) && !_DelayItems.Contains(arg.Status))
                            AddLateResolveAlert(arg.Status);
                    });
        }
        /// <summary>
        /// ダイレクトメッセージを追加
        /// </summary>
        private void Client_DirectMessageAddedAfter(object sender, OdbDirectMessageAddedEventArgs arg)
        {
            // Same filtering and duplicate check as for statuses, applied to direct messages.
            if ((!arg.DirectMessage.Opened) && !arg.DisableAlert)
                Base.SmartBeginInvoke(this, delegate
                    {
                        if (!_ShownItems.ContainsKey(arg.DirectMessage) && !_DelayItems.Contains(arg.DirectMessage))
                            AddLateResolveAlert(arg.DirectMessage);
                    });
        }

        /// <summary>
        /// ステータス開いた
        /// </summary>
        private void Client_StatusOpened(object sender, OdbStatusOpenedEventArgs arg)
        {
            // When a shown status is opened elsewhere, its card is removed, and removing the last
            // card resets the roll, which also empties _ExistUrls. A status still waiting in
            // _DelayItems is dropped from it, so it never appears.
            Base.SmartBeginInvoke(this, delegate
            {
                HtmlElement item;
                if (_ShownItems.TryGetValue(arg.Status, out item))
                {
                    RemoveAlert(item);
                    if (_ShownItems.Count == 0)
                        Reset(null);
                }
                else
                {
                    if (_DelayItems.Contains(arg.Status))
                        _DelayItems.Remove(arg.Status);
                }
            });
        }
        /// <summary>
        /// ダイレクトメッセージ開いた
        /// </summary>
        private void Client_DirectMessageOpened(object sender, OdbDirectMessageOpenedEventArgs arg)
        {
            // Same removal and reset logic as Client_StatusOpened, applied to direct messages.
            Base.SmartBeginInvoke(this, delegate
            {
                HtmlElement item;
                if (_ShownItems.TryGetValue(arg.DirectMessage, out item))
                {
                    RemoveAlert(item);
                    if (_ShownItems.Count == 0)
                        Reset(null);
                }
                else
                {
                    if (_DelayItems.Contains(arg.DirectMessage))
                        _DelayItems.Remove(arg.DirectMessage);
                }
            });
        }

        /// <summary>
        /// 遅延解決HTML作成
        /// </summary>
        private void FormTweetRoll_LateResolveAlertCreating(object sender, LateResolveAlertCreatingEventArgs args)
        {
            // Chooses the builder by runtime type; a plain string is used as ready-made HTML, and
            // any other type leaves args.Html unset.
            if (args.Item is OdbStatus)
            {
                args.Html = CreateTableTag((OdbStatus)args.Item, webBrowserLog.Browser, _ExistUrls);
            }
            else if (args.Item is OdbDirectMessage)
            {
                args.Html = CreateTableTag((OdbDirectMessage)args.Item, webBrowserLog.Browser, _ExistUrls);
            }
            else if (args.Item is UserUpdateInformation)
            {
                args.Html = CreateTableTag((UserUpdateInformation)args.Item);
            }
            else
            {
                string html = args.Item as string;
                if (html != null)
                    args.Html = html;
            }
        }
        /// <summary>
        /// フォームが表示された
        /// </summary>
        private void FormTweetRoll_Shown(object sender, EventArgs e)
        {
            // Client events are attached only once the form is shown and detached in
            // FormTweetRoll_FormClosed; the two lists must stay matched, or the client would keep
            // calling a closed form.
            _Owner.Client.StatusOpened += Client_StatusOpened;
            _Owner.Client.DirectMessageOpened += Client_DirectMessageOpened;
            _Owner.Client.StatusAddedAfter += Client_StatusAddedAfter;
            _Owner.Client.DirectMessageAddedAfter += Client_DirectMessageAddedAfter;
            _Owner.Client.UserUpdated += Client_UserUpdated;
        }
        /// <summary>
        /// ふぉーむが閉じられた
        /// </summary>
        private void FormTweetRoll_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Detaching is skipped when the owner's client field is null, and the handlers are
            // then removed through the Client property.
            if (_Owner._Client != null)
            {
                _Owner.Client.StatusOpened -= Client_StatusOpened;
                _Owner.Client.DirectMessageOpened -= Client_DirectMessageOpened;
                _Owner.Client.StatusAddedAfter -= Client_StatusAddedAfter;
                _Owner.Client.DirectMessageAddedAfter -= Client_DirectMessageAddedAfter;
                _Owner.Client.UserUpdated -= Client_UserUpdated;
            }
        }
        /// <summary>
        /// 一つ目のページが表示される前（ウインドウが開く前）
        /// </summary>
        private void FormTweetRoll_webBrowserLog_BeforeNavigate(object sender, DWebBrowserEvents2_BeforeNavigate2Event e)
        {
            // Only navigations of the top-level document are cancelled; navigations from inner
            // frames, such as iframes in the additional information, go ahead. The cancelled
            // request is passed to the owner through BeginInvoke, so BeforeNavigateAction runs
            // after this browser event returns, using the captured event arguments.
            if (e.pDisp == webBrowserLog.Browser.Application)
            {
                e.cancel = true;
                _Owner.BeginInvoke(new MethodInvoker(delegate
                {
                    _Owner.BeforeNavigateAction(e, webBrowserLog.Browser);
                }));
            }
        }
        /// <summary>
        /// ページの生成前（新しいウインドウが開く前）
        /// </summary>
        private void FormTweetRoll_webBrowserLog_BeforeNewWindow(object sender, DWebBrowserEvents2_BeforeNavigate2Event e)
        {
            // Every new-window request, such as the target='_blank' user links, is cancelled and
            // sent to the same owner action as a normal navigation.
            e.cancel = true;
            _Owner.BeginInvoke(new MethodInvoker(delegate
            {
                _Owner.BeforeNavigateAction(e, webBrowserLog.Browser);
            }));
        }
        /// <summary>
        /// IEController.IEを生成
        /// </summary>
        private void FormTweetRoll_webBrowserLog_Browser_DocumentComplete(object sender, DWebBrowserEvents2_DocumentCompleteEvent e)
        {
            // Each completed load disposes the previous instance and gets a new one from the
            // current document, all under the lock, so contextMenuStrip_Opening either sees the
            // old instance before it is disposed or the new one.
            lock (_IESync)
            {
                if (_IE != null)
                    _IE.Dispose();
                _IE = IE.GetIE(webBrowserLog.Browser.Document);
            }
        }
        /// <summary>
        /// コンテキストメニュー。webBrowserLog.MouseClickが呼ばれないので自分でチェック
        /// </summary>
        private void contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Runs each time the menu opens, to record the link under the mouse and the current
            // selection that the menu item handlers later read.
            try
            {
                _NowWebSelectionLink = null;
                lock (_IESync)
                {
                    if (_IE != null)
                    {
                        // The mouse position is converted to the browser's client coordinates
                        // before hit testing, and the element's COM object is released once its
                        // tag and href have been read.
                        HtmlElement mouseElement = _IE.Document.GetElementFromPoint(webBrowserLog.PointToClient(Control.MousePosition));
                        if (mouseElement.TagName.ToLower().Equals("a"))
                        {
                            string href = mouseElement.GetAttribute("href");
                            if (href != null)
                            {
                                if (!href.StartsWith("cmd://"))
                                    _NowWebSelectionLink = href;
                            }
                        }
                        Marshal.ReleaseComObject(mouseElement.DomElement);
                    }
                }

                // The selection is trimmed of CR, LF, tab, space and the full-width space, then
                // trimmed again. For example, "  foo bar\r\n baz " becomes the text "foo bar\r\n
                // baz", and its first line, "foo bar\r" after splitting on LF, is trimmed to "foo
                // bar".
                string text = webBrowserLog.Document2.GetSelectionText(false);
                if (text != null)
                    text = text.Trim(new char[] { '\r', '\n', '\t', ' ', '　' }).Trim();
                bool hasSelection;
                if (String.IsNullOrEmpty(text))
                {
                    _NowWebSelectionText = null;
                    _NowWebSelectionLine = null;
                    hasSelection = false;
                }
                else
                {
                    _NowWebSelectionText = text;
                    if (text.Contains("\n"))
                        _NowWebSelectionLine = text.Split('\n')[0].Trim();
                    else
                        _NowWebSelectionLine = text;
                    hasSelection = true;
                }

                // With a link under the mouse, the Google item is relabelled to check that URL; it
                // is enabled when there is either a selection or a link, while the other search
                // and copy items each need their own source.
                if (_NowWebSelectionLink == null)
                    tsiSearchGoogle.Text = "WEB検索　Google";
                else
                    tsiSearchGoogle.Text = "WEB検索　GoogleでURLをチェック";

                tsiCopyLink.Enabled = (_NowWebSelectionLink != null);
                tsiCopySelection.Enabled = hasSelection;
                tsiSearchAmazon.Enabled = hasSelection;
                tsiSearchGoogle.Enabled = hasSelection || (_NowWebSelectionLink != null);
                tsiSearchTwitter.Enabled = hasSelection;
                tsiSearchDB.Enabled = hasSelection;
            }
            catch (Exception ex)
            {
                Log.Add("コンテキストメニュー", ex.ToString(), LogType.Error);
            }
        }
        /// <summary>
        /// クリップボードへコピー-リンク
        /// </summary>
        private void tsiCopyLink_Click(object sender, EventArgs e)
        {
            // Uses the link recorded when the menu opened; when there was no link, the item is
            // disabled and nothing is copied.
            string text = _NowWebSelectionLink;
            if (text != null)
            {
                try
                {
                    Clipboard.SetText(text);
                }
                catch (Exception ex)
                {
                    Log.Add("クリップボードへコピー-リンク", ex.ToString(), LogType.Error);
                }
            }
        }
        /// <summary>
        /// クリップボードへコピー-選択範囲
        /// </summary>
        private void tsiCopySelection_Click(object sender, EventArgs e)
        {
            string text = _NowWebSelectionText;
            if (text != null)
            {
                try
                {
                    Clipboard.SetText(text);
                }
                catch (Exception ex)
                {
                    Log.Add("クリップボードへコピー-選択範囲", ex.ToString(), LogType.Error);
                }
            }
        }
        /// <summary>
        /// WEB検索-Amazon
        /// </summary>
        private void tsiSearchAmazon_Click(object sender, EventArgs e)
        {
            // The first selected line is read now and put into the owner's search box; the Amazon
            // engine is selected and the search button is clicked, all on the owner's thread.
            string text = _NowWebSelectionLine;
            if (text != null)
            {
                Base.SmartBeginInvoke(_Owner, delegate
                {
                    _Owner.toolStripComboBoxSearch.Text = text;
                    _Owner.ToolStripMenuItemAmazonで検索.PerformClick();
                    _Owner.toolStripSplitButtonSearch.PerformButtonClick();
                });
            }
        }
        /// <summary>
        /// WEB検索-Google
        /// </summary>
        private void tsiSearchGoogle_Click(object sender, EventArgs e)
        {
            // The fields are read inside the deferred delegate, at run time. A selection takes
            // priority; only when there is none is the recorded link passed to OpenBrowserSearch.
            Base.SmartBeginInvoke(_Owner, delegate
            {
                string text = _NowWebSelectionLine;
                if (text != null)
                {
                    _Owner.toolStripComboBoxSearch.Text = text;
                    _Owner.ToolStripMenuItemGoogleで検索.PerformClick();
                    _Owner.toolStripSplitButtonSearch.PerformButtonClick();
                }
                else
                {
                    string link = _NowWebSelectionLink;
                    if (link != null)
                    {
                        _Owner.OpenBrowserSearch(link);
                    }
                }
            });
        }
        /// <summary>
        /// ツイート検索-Twitter
        /// </summary>
        private void tsiSearchTwitter_Click(object sender, EventArgs e)
        {
            string text = _NowWebSelectionLine;
            if (text != null)
            {
                Base.SmartBeginInvoke(_Owner, delegate
                {
                    // Unlike the Amazon and Google searches, the tweet searches call
                    // _Owner.ActivateEx before filling the search box and running the search.
                    _Owner.ActivateEx();
                    _Owner.toolStripComboBoxSearch.Text = text;
                    _Owner.ToolStripMenuItemTwitterで検索.PerformClick();
                    _Owner.toolStripSplitButtonSearch.PerformButtonClick();
                });
            }
        }
        /// <summary>
        /// ツイート検索-ローカルキャッシュ全体
        /// </summary>
        private void tsiSearchDB_Click(object sender, EventArgs e)
        {
            string text = _NowWebSelectionLine;
            if (text != null)
            {
                // Same steps as the Twitter search, but it selects the local-cache-wide search
                // item.
                Base.SmartBeginInvoke(_Owner, delegate
                {
                    _Owner.ActivateEx();
                    _Owner.toolStripComboBoxSearch.Text = text;
                    _Owner.ToolStripMenuItemローカルキャッシュ全体から検索.PerformClick();
                    _Owner.toolStripSplitButtonSearch.PerformButtonClick();
                });
            }
        }
        /// <summary>
        /// 縦方向にもスクロールする
        /// </summary>
        private void ToolStripMenuItem間隔をあけて表示_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking is undone at once, so the option stays on; setting Checked back to true
            // raises this event again, but the condition is then false, so it does not loop.
            if (!ToolStripMenuItem間隔をあけて表示.Checked)
                ToolStripMenuItem間隔をあけて表示.Checked = true;
        }

        #endregion
    }
}
