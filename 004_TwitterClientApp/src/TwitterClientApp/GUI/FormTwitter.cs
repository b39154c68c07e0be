/*
 * Declares the data half of the main window's partial class: constants, state fields and control
 * fields, with no methods. One combined regular expression is built at compile time from seven
 * named patterns: web addresses, domain-plus-path text, @names, #tags, line breaks, existing
 * entities and characters that need escaping. A single pass over tweet text can then tell, by
 * group name, which kind each match is. Two string constants define the detail view: a shared
 * style sheet, and a page with five titled boxes identified by id. The other fields record what is
 * shown and what a context menu opened on, along with timers, settings objects and exit flags.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Media;
using System.Threading;
using System.Windows.Forms;
using MISAZO.Controls;
using MISAZO.Utility;
using static MISAZO.Utility.Base;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
    #region FormTwitter

    //--------------------TwitterClientApplication
    public sealed partial class FormTwitter : Form
    {
        #region  Constを定義する

        //--Constを定義する
        private const string _HtmlConvertUrl1 = @"(?<Url1_Protocol>[a-zA-Z]*)://(?<Url1_Path>[-+a-zA-Z0-9.,/*%&?#$@!'()=~_;]+)";
        /// <summary>
        /// Matches a run of allowed characters, a dot, one of nine listed endings, then a path that
        /// must start with a slash and have at least one more character. Text ending in one of
        /// those endings with nothing after it is not matched here. The domain class also contains
        /// the dot, so the greedy run backtracks to the rightmost dot that is followed by a listed
        /// ending and a path.
        /// </summary>
        private const string _HtmlConvertUrl2 = @"(?<Url2_Domain>[-+a-zA-Z0-9.,/*%&?#$@!'()=~_;]+)\.(?<Url2_TLD>com|net|info|jp|uk|tw|cn|to|nu)(?<Url2_Path>/[-+a-zA-Z0-9.,/*%&?#$@!'()=~_;]+)";
        private const string _HtmlConvertScreenName = @"(?<ScreenName_PrvChr>[^a-zA-Z0-9_]|^)@(?<ScreenName_Id>[a-zA-Z0-9_]+)";
        /// <summary>
        /// Same shape as the screen-name pattern with # in place of @, so "a #tag_2" gives
        /// HashTag_PrvChr a space and HashTag_Id tag_2. The URL path classes also allow #, so a #
        /// inside an address is consumed by the URL match that starts earlier in the text.
        /// </summary>
        private const string _HtmlConvertHashTag = @"(?<HashTag_PrvChr>[^a-zA-Z0-9_]|^)#(?<HashTag_Id>[a-zA-Z0-9_]+)";
        /// <summary>
        /// \r\n is listed before the single characters, so a Windows line break counts as one match
        /// instead of two.
        /// </summary>
        private const string _HtmlConvertCrLf = @"(?<CrLf>\r\n|\r|\n)";
        /// <summary>
        /// Already-escaped entities are matched whole under the Through group. This alternative
        /// comes before the Escape one, so the &amp; of an existing &amp;amp; is not matched alone
        /// and escaped a second time.
        /// </summary>
        private const string _HtmlConvertThrough = @"(?<Through>(&lt;)|(&gt;)|(&amp;)|(&quot;))";
        /// <summary>
        /// Each match is one character: ampersand, angle brackets, a double quote (written doubled
        /// inside the verbatim string), space or tab. A run of three spaces therefore yields three
        /// separate matches.
        /// </summary>
        private const string _HtmlConvertEscape = @"(?<Escape>[&<>"" \t])";
        private const string _HtmlConvertAll =
            "(?:" + _HtmlConvertUrl1 + ")|" +
            "(?:" + _HtmlConvertUrl2 + ")|" +
            "(?:" + _HtmlConvertScreenName + ")|" +
            "(?:" + _HtmlConvertHashTag + ")|" +
            "(?:" + _HtmlConvertCrLf + ")|" +
            "(?:" + _HtmlConvertThrough + ")|" +
            "(?:" + _HtmlConvertEscape + ")";

        private const int _ImageDownloadThreadCount = 3;
        private const int _RowsMax = 1000; //リストで表示できるツイート数の上限は 3200件、でも遅くなるので1000件まで

        /// <summary>
        /// The style sheet is an internal const, so it is spliced into _ViewHtml at compile time
        /// and other classes in the assembly can reuse the same text. word-break:break-all lets
        /// long unbroken strings such as addresses wrap inside narrow boxes. The site_link,
        /// name_link and hash_link classes style the three kinds of automatic link. The rules after
        /// the extension marker (eximg, extable, exbox, exbackcolor) style additional-information
        /// content.
        /// </summary>
        internal const string _Style =
                @"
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
";

        /// <summary>
        /// The complete page for the detail browser, built at compile time by concatenating _Style
        /// with rules used only on this page. jQuery is loaded by a relative path, so it resolves
        /// against the page's base location; a remote map script is loaded as well. The body
        /// returns false from its context-menu and drag handlers, which cancels both. The five
        /// content boxes reply1, message, reply2, user and other each follow a header div and start
        /// with one full-width space as content. The CSS fixes each box at height:20px, and the ids
        /// are the way to find each box in the document.
        /// </summary>
        internal const string _ViewHtml =
                @"
<html>
<head>
<meta http-equiv=content-type content='text/html; charset=UTF-8'>
<script type='text/javascript' src='./js/jquery.js'></script>
<script type='text/javascript' src='http://maps.google.com/maps/api/js?sensor=false'></script>
<style type='text/css'>" + _Style +
                @"
div#reply1_head {
	/*ツイートの返信先－ヘッダ*/
	color:#FFFFFF;
	background:#88C3FF;
	margin:4px 3px 0px 3px;
	padding:2px 3px 0px 3px;
}
div#reply1 {
	/*ツイートの返信先*/
	color:#330000;
	background:#CCE5FF;
	border:3px solid #88C3FF;
	margin:0px 3px 4px 3px;
	padding:3px;
	height:20px;
}
div#message_head {
	/*ツイート－ヘッダ*/
	color:#FFFFFF;
	background:#889CFF;
	margin:4px 3px 0px 3px;
	padding:2px 3px 0px 3px;
}
div#message {
	/*ツイート*/
	color:#330000;
	background:#CCD4FF;
	border:3px solid #889CFF;
	margin:0px 3px 4px 3px;
	padding:3px;
	height:20px;
}
div#reply2_head {
	/*ツイートに対する返信－ヘッダ*/
	color:#FFFFFF;
	background:#9C88FF;
	margin:4px 3px 0px 3px;
	padding:2px 3px 0px 3px;
}
div#reply2 {
	/*ツイートに対する返信*/
	color:#333300;
	background:#D5CCFF;
	border:3px solid #9C88FF;
	margin:0px 3px 4px 3px;
	padding:3px;
	height:20px;
}
div#user_head {
	/*ユーザ情報－ヘッダ*/
	color:#FFFFFF;
	background:#C388FF;
	margin:4px 3px 0px 3px;
	padding:2px 3px 0px 3px;
}
div#user {
	/*ユーザ情報*/
	color:#003333;
	background:#E5CCFF;
	border:3px solid #C388FF;
	margin:0px 3px 4px 3px;
	padding:3px;
	height:20px;
}
div#other_head {
	/*その他－ヘッダ*/
	color:#FFFFFF;
	background:#EB88FF;
	margin:4px 3px 0px 3px;
	padding:2px 3px 0px 3px;
}
div#other {
	/*その他*/
	color:#330033;
	background:#F6CCFF;
	border:3px solid #EB88FF;
	margin:0px 3px 4px 3px;
	padding:3px;
	height:20px;
}
table.comment {
	/*コメント部分のTABLE*/
	margin:0px;
	font-family:MS UI Gothic;
	font-size:12px;
	color:#000000;
	line-height:120%;
}
table.comment hr {
	/*コメント部分のTABLE-HR*/
	border-style:dotted;
}
table.information {
	/*各種情報部分のTABLE*/
	margin:5px 0px 10px 0px;
	font-family:MS UI Gothic;
	font-size:12px;
	width:95%;
	color:#080800;
}
img.rt_img {
	/*リツイートのプロフィール画像*/
	width:24px;
	height:24px;
	margin:2px 2px 2px 2px;
}
</style>
</head>
<body onContextMenu='return false;' onDrag='return false;'>

<div id='reply1_head'>選択中のツイートの返信先</div>
<div id='reply1'>　</div>

<div id='message_head'>選択中のツイート</div>
<div id='message'>　</div>

<div id='reply2_head'>選択中のツイートに対する返信</div>
<div id='reply2'>　</div>

<div id='user_head'>ユーザ情報</div>
<div id='user'>　</div>

<div id='other_head'>その他</div>
<div id='other'>　</div>
</body>
</html>";

        #endregion

        #region フィールド、プロパティを定義する

        //--フィールド、プロパティを定義する
        internal TwitterClientApp.Model.TwitterClient _Client; //-クライアントオブジェクト.
        internal FormTwitterSetting _Setting; //-フォームの設定(クライアントの設定は含まないよ).
        internal FormTwitterSettingFormData _SettingFormData;

        internal bool _Initialized; //-起動完了. 

        //--拡張機能用
        internal TwitterClientApp.Plugin.IUrlExpandExtension _UrlExpandExtensionGoogleMaps;
        internal int _LinkCommandExtensionsLastId;

        //--表示中ビューの情報.
        private ViewProvider _NowViewProvider; //-表示中の情報ソース.
        /// <summary>
        /// Each displayed object is stored with its own int number in a separate field. Code that
        /// changes one member of a pair has to set the other as well, or they describe different
        /// items.
        /// </summary>
        private int _NowViewProviderNum; //-表示中の情報ソースにある番号.
        private OdbStatus _NowViewOdbStatus; //-表示中ビューツイート.
        private int _NowViewOdbStatusNum; //-表示中ビューツイートの番号.
        /// <summary>
        /// Tweets and direct messages have separate object and number fields, so the status pair
        /// and the direct-message pair are tracked independently of each other.
        /// </summary>
        private OdbDirectMessage _NowViewOdbDirectMessage; //-表示中ビューダイレクトメッセージ.
        private int _NowViewOdbDirectMessageNum; //-表示中ビューダイレクトメッセージの番号.
        //--
        private long _NowCommentReplyId; //-コメント入力欄がフォーカスを持った時点での[このツイートに返信する]時に使用したID. 0は何もなしの意味.

        private string _NowCommentScreenName;

        //-コメント入力欄がフォーカスを持った時点での送信ターゲットのスクリーンネーム. 空文字列のままなら一般投稿.

        //--ContextMenuStrip開く寸前時のツイートの番号.
        private OdbStatus _NowContextMenuOdbStatus; //-ツイート.
        /// <summary>
        /// These context-menu fields are separate from the _NowView fields, so the item a menu
        /// opened on and the item shown in the detail view can differ.
        /// </summary>
        private int _NowContextMenuOdbStatusNum; //-ツイートの番号.
        private OdbDirectMessage _NowContextMenuOdbDirectMessage; //-ダイレクトメッセージ.
        private int _NowContextMenuOdbDirectMessageNum; //-ダイレクトメッセージの番号.

        //--WEB閲覧のContextMenuStrip開く寸前時のツイートと範囲選択状態と話題にリンク.
        private OdbStatus _NowWebStatus; //-ツイート.
        /// <summary>
        /// The tweet, its number and three strings (selection text, selection line and chosen link)
        /// are held apart from the grid's context-menu fields, so the browser menu and the grid
        /// menu each keep their own state.
        /// </summary>
        private int _NowWebStatusNum; //-ツイートの番号.
        private string _NowWebSelectionText; //-範囲選択状態.
        private string _NowWebSelectionLine; //-範囲選択状態.
        private string _NowWebSelectionLink; //-選択したリンク.

        //--
        private DataGridViewCellStyle _StyleBold;
        /// <summary>
        /// Five cell-style objects (bold, talking, talking bold, light and light bold) are kept as
        /// fields, so one instance of each exists per form rather than per row.
        /// </summary>
        private DataGridViewCellStyle _StyleTalking;
        private DataGridViewCellStyle _StyleTalkingBold;
        private DataGridViewCellStyle _StyleLight;
        private DataGridViewCellStyle _StyleLightBold;

        //--
        private ImageFileData _ImageFiles;
        
        private StringFormat _StringFormatLC; //-TreeNodeの描画用.
        private TreeNode _PrvMouseOverNode; //-最後にマウスカーソルが乗っていたTreeNode.
        private LoadingCircleForm _LoadingCircleForm; //-通信中の表示.
        private int _LoadingCircleShowCount;

        /// <summary>
        /// System.Threading.Timer runs its callback on a thread-pool thread, not the UI thread, so
        /// code in that callback cannot touch controls directly and has to marshal to the UI
        /// thread. Holding the timer in a field keeps it referenced; an unreferenced timer can be
        /// collected and stop firing.
        /// </summary>
        private System.Threading.Timer _SecTimer;
        private int _SecTimerCallbackCount;

        //--
        private MISAZO.IEController.IE _IE;

        /// <summary>
        /// HtmlElement objects come from the WebBrowser's document and, like the control itself,
        /// belong to the UI thread.
        /// </summary>
        private HtmlElement _TagElement;

        /// <summary>
        /// Each secondary window is held in one field, so this form references at most one instance
        /// of each at a time.
        /// </summary>
        private FormTweetRoll _LatestForm;
        private FormFriendsAndFollowers _FriendsForm;

        //--正しく非同期を使うには必要な変数.
        private int _SetWaitCursorCount;

        private string _SearchViewText;
        private bool _SecTimerUpdatingGUI;

        //--アプリケーション全体の終了時に使用.
        private bool _ExitRemoveTweetDB;
        /// <summary>
        /// The tweet, image and short-URL flags are separate, so each store can be chosen for
        /// removal at exit on its own.
        /// </summary>
        private bool _ExitRemoveImageDB;
        private bool _ExitRemoveShortUrlDB;

        //--
        private DateTime _NextAdsShowTime;

        //--
        private bool _Closing;
        
        //--
        private bool _FirstTime;
        private Settings_Twitter _OldSetting;

        //--
        private DateTime _ContextMenuStripViewOpenTime;

        //--
        private int _PrvLimitTrack;

        //--
        private Brush _ToolStripBrush;
        /// <summary>
        /// The tooltip, the user it describes and the control it is attached to are three separate
        /// references. Changing what the tooltip shows means keeping all three consistent.
        /// </summary>
        private ToolTip _UserInfoToolTip;
        private OdbUser _UserInfoToolTipUser;
        private Control _UserInfoToolTipControl;

        //--チョン♪
        private SoundPlayer _SoundShortNotice;

        //
        private int _ParallelDelayTagId;

        //
        private Point _PrvLocation;
        private bool _PrvLocationChanged;

        //
        private bool _BrowserNeedReloadNext;

        //
        private DelayInvokeExHandle _ShowUserInfoToolTipHandle;

        //
        private string _BitLyAccountUser;
        private string _BitLyAccountKey;

        //
        private bool _UpdateListViewNodesNow;

        //
        private Mutex _MutexTwitter;

        //
        private EventHandler _FormLoadComplete;

        #endregion


        // --- UI コントロールの宣言 ---
        private SplitContainer splitContainerA;
        /// <summary>
        /// The tree, browser, write button, comment box, tool strips and grid are internal rather
        /// than private, so any code in the assembly may use them. Renaming them or narrowing their
        /// visibility has to be checked against the whole assembly, not just this class.
        /// </summary>
        internal TreeViewEx treeView;
        internal MISAZO.Controls.WebBrowserSmartScroll webBrowser;
        private TableLayoutPanel tableLayoutPanelL;
        private TableLayoutPanel tableLayoutPanelR;
        internal System.Windows.Forms.Button buttonWrite;
        internal System.Windows.Forms.TextBox textBoxComment;
        private SplitContainer splitContainerC;
        internal System.Windows.Forms.ToolStrip toolStrip;
        internal System.Windows.Forms.DataGridView dataGridView;
        private TableLayoutPanel tableLayoutPanel;
        private TableLayoutPanel tableLayoutPanelLow;
        internal System.Windows.Forms.ToolStrip toolStripTree;
        internal System.Windows.Forms.ToolStrip toolStripView;
        internal System.Windows.Forms.ToolStripComboBox toolStripComboBoxSearch;
        internal System.Windows.Forms.ToolStripSplitButton toolStripSplitButtonSearch;
        internal System.Windows.Forms.StatusStrip statusStrip;
        internal System.Windows.Forms.ToolStripComboBox toolStripComboBoxSearchPlus;
        private Label labelLength;
        private MISAZO.Controls.AdsPanel adsPanel;
        private SplitContainer splitContainerB;
        private System.Windows.Forms.ToolStripButton toolStripButtonSetting;
        private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButtonMenu;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemAPI制限情報の表示;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private MISAZO.Controls.ToolStripButtonGray toolStripButtonGrayTalkTask;
        private MISAZO.Controls.ToolStripButtonGray toolStripButtonGrayAutoShowTalk;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemTEST01;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemTEST02;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemTEST03;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemテストデータ入力画面表示;
        private System.Windows.Forms.ToolStripButton toolStripButtonViewReload;
        private System.Windows.Forms.ToolStripButton toolStripButtonViewOpen;
        private System.Windows.Forms.ToolStripButton toolStripButtonTreeSetting;
        private ToolStripSeparator toolStripSeparator8;
        private System.Windows.Forms.ToolStripDropDownButton toolStripSplitButtonTreeAdd;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemフォルダを追加する;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemリストを追加する;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemユーザーを追加する;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemキーワードを追加する;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem位置を追加する;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripTree;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem更新;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem既読にする;
        private ToolStripSeparator toolStripSeparator10;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem設定;
        private ToolStripSeparator toolStripSeparator11;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem削除;
        private System.Windows.Forms.ToolStripButton toolStripButtonTreeDelete;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem項目を追加;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemフォルダを追加;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator12;
        /// <summary>
        /// This tooltip is a separate object from _UserInfoToolTip, so the two have independent
        /// settings and text.
        /// </summary>
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemHeader;
        private System.Windows.Forms.ToolStripLabel toolStripLabelApiO;
        private System.Windows.Forms.ToolStripLabel toolStripLabelApiN;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator13;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem配下を全て展開する;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem配下を全て折りたたむ;
        /// <summary>
        /// Seven grid columns: ColumnImage is an image column and the other six are text columns.
        /// An image column needs an Image (or icon) value per cell, while the text columns take any
        /// object and format it.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnDate;
        private System.Windows.Forms.DataGridViewImageColumn ColumnImage;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnName;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnScreenName;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnText;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnSource;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnKind;
        private System.Windows.Forms.ToolStripButton toolStripButtonViewPrev;
        private System.Windows.Forms.ToolStripButton toolStripButtonViewNext;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator14;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripView;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem返事を書く;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem返事を書くRT;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem返事を書くQT;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem返事を書くダイレクトメッセージ;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem返事を書く選択した全ユーザ宛;
        private ToolStripSeparator toolStripSeparator15;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemリツイートする;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemお気に入りに登録する;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemこのユーザーをフォローする;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelMessageB;
        private System.Windows.Forms.ToolStripLabel toolStripLabelMessageA;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator16;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemこのユーザーを取得対象に登録する;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator17;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem既読＿選択;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem既読＿すべて;
        private ToolStripSeparator toolStripSeparator18;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemブラウザ＿選択したツイート;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemブラウザ＿ユーザー;
        private ToolStripSeparator toolStripSeparator19;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem削除_ローカルで非表示にする;
        /// <summary>
        /// Internal image list for the tree. TreeView nodes pick icons by index or key into the
        /// list assigned to the control, so reordering these images changes which icon each node
        /// shows.
        /// </summary>
        internal System.Windows.Forms.ImageList imageListTree;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemこのユーザーのツイート一覧を表示する;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemViewHeader;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;
        private System.Windows.Forms.ToolStripMenuItem クリップボードへコピーToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCopy名前;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCopyスクリーンネーム;
        private ToolStripSeparator toolStripSeparator20;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCopy自己紹介文;
        private ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCopyURLHP;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCopyURLユーザー;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCopyツイート本文;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCopyURLツイート;
        private ToolStripSeparator toolStripSeparator21;
        private ToolStripSeparator toolStripSeparator22;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem読み上げる;
        private ToolStripSeparator toolStripSeparator24;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemこのユーザーをブラックリストに登録する;
        private ToolStripButtonGray toolStripButtonGrayLatestPopup;
        private System.Windows.Forms.Panel panelWebBrowser;
        private System.Windows.Forms.ToolStripMenuItem 初期化ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemユーザー認証の再実施;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemキャッシュファイルの削除_ツイート;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemキャッシュファイルの削除_画像;
        private ToolStripSeparator toolStripSeparator23;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemフォローの取り込み;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator25;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripBrowser;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemBrowserクリップボードへコピー_選択範囲;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemBrowserWEB検索Amazon;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemBrowserWEB検索Google;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemBrowserツイート検索Twitter;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemBrowserツイート検索現在表示中の一覧;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemBrowserツイート検索ローカルキャッシュ全体;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemBrowserクリップボードへコピー_リンク先URL;
        /// <summary>
        /// The six search menu items are internal, unlike most neighbouring menu items, so code
        /// elsewhere in the assembly can reach them.
        /// </summary>
        internal System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemTwitterで検索;
        internal System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemGoogleで検索;
        internal System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemAmazonで検索;
        internal System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem現在表示中の一覧から検索;
        internal System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemローカルキャッシュ全体から検索;
        internal System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem検索履歴を全て消去;
        private System.Windows.Forms.ToolStripDropDownButton toolStripButtonDEBUG;
        private ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemプリフェッチの実行ツイートキャッシュ;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemプリフェッチの実行画像キャッシュ;
        private ToolStripSeparator toolStripSeparator27;
        /// <summary>
        /// The auto-reload and streaming toggle buttons are internal, unlike the other gray toggle
        /// buttons, so their state can be read or set from outside this class.
        /// </summary>
        internal ToolStripButtonGray toolStripButtonGrayAutoReload;
        internal ToolStripButtonGray toolStripButtonGrayStreaming;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemAdsタイマリセット;
        private ToolStripSeparator toolStripSeparator26;
        private ToolStripSeparator toolStripSeparator29;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem全取得対象のSinceIDをリセット;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem全取得対象の次回更新時刻をリセット;
        /// <summary>
        /// One ColorDialog instance is kept as a field. Its Color property keeps the last chosen
        /// value between openings of the same instance.
        /// </summary>
        private System.Windows.Forms.ColorDialog colorDialog;
        private System.Windows.Forms.ToolStripButton toolStripButtonTreeSettingList;
        private System.Windows.Forms.ToolStripButton toolStripButtonTreeGoNext;
        private ToolStripSeparator toolStripSeparator30;
        private System.Windows.Forms.ToolStripButton toolStripButtonViewGoNext;
        private ToolStripSeparator toolStripSeparator31;
        private System.Windows.Forms.ToolStripButton toolStripButtonClearTalk;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem削除_サーバーから消去する;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemツイート詳細ビューのHTMLを取得;
        private ToolStripSeparator toolStripSeparator32;
        /// <summary>
        /// This item is internal so its checked state can be read from other classes in the
        /// assembly.
        /// </summary>
        internal System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem削除フラグ付きツイートも一覧に表示;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemキャッシュファイルの削除_全て;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemキャッシュファイルの削除_短縮URL;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemDB異常検査;
        private ToolStripSeparator toolStripSeparator33;
        private System.Windows.Forms.ToolStripButton toolStripButtonFriendsForm;
        private System.Windows.Forms.ToolStripMenuItem システム情報の表示ToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator28;
        /// <summary>
        /// Menu items for showing a specified tweet, a specified user and a user's
        /// following/followed list. They are private, so only this class can reach them.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem指定したツイートを表示;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem指定したユーザを表示;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemこのユーザーのフォローしてるされてる一覧を表示する;
    }

    #endregion
}
