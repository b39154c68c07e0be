using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using MISAZO.Utility;
using MISAZO.BouyomiChanApp;
using MISAZO.XmlSerializerSetting;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
    public sealed partial class FormTwitter : Form
    {
        #region 設定クラス ****************************************
        /// <summary>
        /// Settings saved for the form. XmlSerializer writes only public fields and properties, so
        /// every value meant to persist is a public field here, with its default given in its
        /// initializer.
        /// </summary>
        public class FormTwitterSetting : MISAZO.XmlSerializerSetting.SettingsBase
        {
            /// <summary>
            /// The form that receives settings. It stays null when the parameterless constructor is
            /// used, as XmlSerializer does, and then ReadSettings and WriteSettings do nothing. As
            /// a private field it is never serialized.
            /// </summary>
            private FormTwitter _FormTwitter=null;

            /// <summary>
            /// XmlSerializer needs this parameterless constructor to create instances while
            /// reading.
            /// </summary>
            public FormTwitterSetting() : base() { }
            /// <summary>
            /// Chains to the parameterless constructor so the field initializers run before the
            /// form is stored.
            /// </summary>
            public FormTwitterSetting(FormTwitter formTwitter) : this() { this._FormTwitter = formTwitter; }

            /// <summary>
            /// Asks the form to copy its URL-expand extension objects into this settings object.
            /// The method name says the data flows from the form's objects into the setting.
            /// </summary>
            public override void ReadSettings()
            {
                if (this._FormTwitter != null)
                    this._FormTwitter.ReflectUrlExpandExtensionsObjectToSetting();
            }

            /// <summary>
            /// Pushes the loaded values into the live form: the network timeouts into the OAuth
            /// object, then the decrypted bit.ly account into the form's _BitLyAccountUser and
            /// _BitLyAccountKey fields.
            /// </summary>
            public override void WriteSettings()
            {
                if (this._FormTwitter != null)
                {
                    // Each link of the chain is checked because the client or its OAuth object may
                    // not exist yet. If any link is null the timeouts are skipped, but the bit.ly
                    // handling below still runs.
                    if (this._FormTwitter.Client != null && this._FormTwitter.Client.Twitter != null && this._FormTwitter.Client.Twitter.OAuth != null)
                    {
                        // Reads this.Client without a null check, so the Client settings must be
                        // present once the form's OAuth object exists.
                        this._FormTwitter.Client.Twitter.OAuth.RequestTimeout = this.Client.RequestTimeout;
                        this._FormTwitter.Client.Twitter.OAuth.ReadTimeout = this.Client.ReadTimeout;
                        this._FormTwitter.Client.Twitter.OAuth.WriteTimeout = this.Client.WriteTimeout;
                    }
                    // Stays true only if both the user and the key decrypt to non-empty strings. A
                    // null byte array or an empty result clears it.
                    bool accountGiven = true;
                    if (this.BitLyAccountUser == null)
                        accountGiven = false;
                    else
                    {
                        // A value decrypted from a non-empty result is written to the form right
                        // away, before the key is checked.
                        string decrypt = Obfuscater.DecryptToString(this.BitLyAccountUser, TwitterClient._KeyString);
                        if (string.IsNullOrEmpty(decrypt))
                            accountGiven = false;
                        else
                            this._FormTwitter._BitLyAccountUser = decrypt;
                    }
                    // Checked on its own, so a missing user does not stop the key from being
                    // decrypted and stored.
                    if (this.BitLyAccountKey == null)
                        accountGiven = false;
                    else
                    {
                        string decrypt = Obfuscater.DecryptToString(this.BitLyAccountKey, TwitterClient._KeyString);
                        if (string.IsNullOrEmpty(decrypt))
                            accountGiven = false;
                        else
                            this._FormTwitter._BitLyAccountKey = decrypt;
                    }
                    // When either value is missing, both form fields are overwritten, including
                    // one that was just decrypted successfully. An account is used only when both
                    // parts are present.
                    if (!accountGiven)
                    {
                        // The fallback user and key come from DecryptToString on two fixed
                        // literals with the same key string.
                        this._FormTwitter._BitLyAccountUser = Obfuscater.DecryptToString("BITLY_DEFAULT_USER_PLACEHOLDER", TwitterClient._KeyString);
                        this._FormTwitter._BitLyAccountKey = Obfuscater.DecryptToString("BITLY_DEFAULT_KEY_PLACEHOLDER",TwitterClient._KeyString);
                    }
                }
            }

            /// <summary>ツイート一覧初期カーソル位置列挙</summary>
            [TypeConverter(typeof(InitCursorPossEnumConverter))]
            public enum InitCursorPossEnum { Latest, EarliestNotOpened }

            /// <summary>ツイート一覧初期カーソル位置列挙用引用テーブルコンバータ</summary>
            public class InitCursorPossEnumConverter : EnumStringConverter<InitCursorPossEnum>
            {
                /// <summary>
                /// The type argument is passed straight to the EnumStringConverter base. Each
                /// AddTable call pairs an enum value with the Japanese label shown for it.
                /// </summary>
                public InitCursorPossEnumConverter(System.Type type)
                    : base(type)
                {
                    this.AddTable(InitCursorPossEnum.Latest, "最新のツイート");
                    this.AddTable(InitCursorPossEnum.EarliestNotOpened, "最古の未読ツイート");
                }
            }

            /// <summary>内蔵ブラウザの利用の有無</summary>
            [TypeConverter(typeof(InnerBrowserUseEnumConverter))]
            public enum InnerBrowserUseEnum { AllUrl, SpecificUrl, NotUse }

            /// <summary>内蔵ブラウザの利用の有無列挙用引用テーブルコンバータ</summary>
            public class InnerBrowserUseEnumConverter : EnumStringConverter<InnerBrowserUseEnum>
            {
                /// <summary>
                /// Registers a label for each of the three InnerBrowserUseEnum values, in
                /// declaration order.
                /// </summary>
                public InnerBrowserUseEnumConverter(System.Type type)
                    : base(type)
                {
                    this.AddTable(InnerBrowserUseEnum.AllUrl, "全てのURL");
                    this.AddTable(InnerBrowserUseEnum.SpecificUrl, "特定のURLのみ");
                    this.AddTable(InnerBrowserUseEnum.NotUse, "利用しない");
                }
            }

            /// <summary>利用するURL短縮サービスの選択</summary>
            [TypeConverter(typeof(ShortenUrlServiceEnumConverter))]
            public enum ShortenUrlServiceEnum { BitLy, Jmp}

            /// <summary>利用するURL短縮サービス列挙用引用テーブルコンバータ</summary>
            public class ShortenUrlServiceEnumConverter : EnumStringConverter<ShortenUrlServiceEnum>
            {
                /// <summary>
                /// The labels are the two service host names, one for each ShortenUrlServiceEnum
                /// value.
                /// </summary>
                public ShortenUrlServiceEnumConverter(System.Type type)
                    : base(type)
                {
                    this.AddTable(ShortenUrlServiceEnum.BitLy, "bit.ly");
                    this.AddTable(ShortenUrlServiceEnum.Jmp, "j.mp");
                }
            }

            #region Twitter本体設定
            /// <summary>
            /// Network and reading settings for the Twitter client. Many properties of the editing
            /// pages and WriteSettings dereference it, so it must not be null while they are used.
            /// </summary>
            public TwitterClient.TwitterClientSetting Client;
            public bool Streaming = false;
            public bool Timer = false;
            public bool LatestPopup = false;
            public bool AutoShowTalk = false;
            public bool RecentSearchClear = false;
            /// <summary>
            /// Patterns used only when InnerBrowserUse is SpecificUrl. The setting text says they
            /// match case-insensitively. It can be null, which is its default.
            /// </summary>
            public string[] InnerBrowserUseRegexs = null;
            public bool ShowTimerUpdateErrorLog = false;
            public bool ShowUrlExpandErrorLog = false;
            /// <summary>
            /// Defaults to bit.ly. SUrlShorten edits it together with the bit.ly account below.
            /// </summary>
            public ShortenUrlServiceEnum ShortenUrlService = ShortenUrlServiceEnum.BitLy;
            #endregion

            #region 動作設定
            /// <summary>
            /// Search language setting. It defaults to the string "ALL".
            /// </summary>
            public string SearchTwitterLanguage = "ALL";
            /// <summary>
            /// Search history. RecentSearchClear decides whether it is wiped on exit.
            /// </summary>
            public List<string> RecentSearch = new List<string>();
            public bool ShowUserImageOnTree = true;
            public bool AddToLastLine = true;
            /// <summary>
            /// Starts the cursor on the oldest unread tweet unless the user changes it.
            /// </summary>
            public InitCursorPossEnum InitCursorPos = InitCursorPossEnum.EarliestNotOpened;
            public bool ShowFriendMarkOnGrid = true;
            public bool ShowItemOpen = true;
            public bool ShowProfileImage = true;
            public bool ShowSendCheckForm = true;
            public bool CheckFriendsAndFollows = true;
            public bool Prefetch = true;
            /// <summary>
            /// SpecificUrl makes InnerBrowserUseRegexs decide which links open inside the app.
            /// </summary>
            public InnerBrowserUseEnum InnerBrowserUse = InnerBrowserUseEnum.SpecificUrl;
            public bool ExpandShortenUrlOnBrowse = true;
            public bool ExpandShortenUrlOnPopup = true;
            /// <summary>
            /// Starts as the encrypted empty string rather than null. WriteSettings decrypts that
            /// back to empty and treats the account as not given.
            /// </summary>
            public byte[] BitLyAccountUser = Obfuscater.EncryptToBytes("",TwitterClient._KeyString);
            public byte[] BitLyAccountKey = Obfuscater.EncryptToBytes("",TwitterClient._KeyString);
            public bool UseUrlExpandExtension = true;
            /// <summary>
            /// Editable list of pattern and value pairs that ReadSettings fills from the form. It
            /// is edited through the user-control page, not a property grid.
            /// </summary>
            public List<KeyValuePairEx<string, string>> UrlExpandExtensions = new List<KeyValuePairEx<string, string>>();
            #endregion

            #region フォーム
            /// <summary>
            /// Saved layout of the main window, the friends window and the latest-tweet alert
            /// window, serialized with their own XSS types.
            /// </summary>
            public MISAZO.XmlSerializerSetting.XSSForm Form;
            public MISAZO.XmlSerializerSetting.XSSForm FormFriends;
            public MISAZO.Controls.AlertRollForm.XssAlertRollForm FormLatest;
            #endregion

            #region パネル
            public MISAZO.Controls.AdsPanel.XssAdsPanel PanelNotice;
            #endregion

            #region 分割セパレータ
            /// <summary>
            /// Saved positions of the three splitters. Zero is the default when nothing has been
            /// saved.
            /// </summary>
            public int SplitterA = 0;
            public int SplitterB = 0;
            public int SplitterC = 0;
            #endregion

            #region ツリー
            /// <summary>
            /// Saved tree-view content as a SettingTreeNode.
            /// </summary>
            public SettingTreeNode TreeItems;
            #endregion
        }
        #endregion

        #region 設定フォーム用
        public partial class FormTwitterSettingFormData : MISAZO.XmlSerializerSetting.ISettingFormData
        {
            /// <summary>
            /// Window title of the settings dialog.
            /// </summary>
            public string Title { get { return "Twitter設定"; } }

            /// <summary>
            /// Always false, so the dialog does not ask for every node to be expanded.
            /// </summary>
            public bool ExpandAll { get { return false; } }
            /// <summary>
            /// Exposes the same FormTwitterSetting that every page writes into.
            /// </summary>
            public MISAZO.XmlSerializerSetting.SettingsBase Setting { get { return this._Setting; } }
            /// <summary>
            /// Every page receives the same setting instance, so edits made on any page are visible
            /// to all the others and to Setting without a copy step.
            /// </summary>
            public FormTwitterSettingFormData(FormTwitterSetting setting)
            {
                this._Setting = setting;
                this.PBase = new SBase(this._Setting);
                this.PTalk = new STalk(this._Setting);
                this.PBlackList = new SBlackList(this._Setting);
                this.PUrlExpandExtension = new SUrlExpandExtension(this._Setting);
                this.PUrlShorten = new SUrlShorten(this._Setting);
            }

            /// <summary>
            /// Picks ShowSendCheckForm as the property the grid selects first.
            /// </summary>
            [DefaultProperty("ShowSendCheckForm")]
            public class SBase : MISAZO.XmlSerializerSetting.ISettingPropertyGrid
            {
                /// <summary>
                /// The page keeps only a reference. Every property below reads and writes the
                /// shared settings directly, with no local copy.
                /// </summary>
                public SBase(FormTwitterSetting setting) { this._Setting = setting; }
                public string GetName() { return "基本設定"; }

                [Category("01)基本"), DisplayName("01)送信時に確認画面を表示")]
                [Description("ツイートの投稿時・フォロー時・お気に入り登録時 などに、確認画面を表示するかどうか。\n※無効に設定した場合でも投稿にURLが含まれる場合は短縮確認画面が表示されます。")]
                public bool ShowSendCheckForm { get { return this._Setting.ShowSendCheckForm; } set { this._Setting.ShowSendCheckForm = value; } }

                /// <summary>
                /// Stored in the Client settings, not in FormTwitterSetting itself, like the other
                /// properties that go through _Setting.Client.
                /// </summary>
                [Category("01)基本"), DisplayName("02)手動更新では通知を無効化")]
                [Description("ユーザーが手動操作(F5やリロードアイコン)で一覧を更新した場合には新着ツイート通知と読み上げを無効にするかどうか。")]
                public bool DisableManualReloadAlert { get { return this._Setting.Client.DisableManualReloadAlert; } set { this._Setting.Client.DisableManualReloadAlert = value; } }

                [Category("02)起動/終了"), DisplayName("01)起動時にフォローしてる/されてる一覧の増減を表示")]
                [Description("前回の終了時から今回の起動時までの間に、フォロー/フォロワーの変化があれば表示します。")]
                public bool CheckFriendsAndFollows { get { return this._Setting.CheckFriendsAndFollows; } set { this._Setting.CheckFriendsAndFollows = value; } }

                [Category("02)起動/終了"), DisplayName("02)起動時にキャッシュのプリフェッチを実行")]
                [Description("キャッシュファイルへのアクセスがスムーズになることが期待できます。※メモリの少ない環境やキャッシュファイルの容量が大きい場合には効果がない可能性があります。\n※起動後のしばらくの間、処理が重くなります。")]
                public bool Prefetch { get { return this._Setting.Prefetch; } set { this._Setting.Prefetch = value; } }

                [Category("02)起動/終了"), DisplayName("03)終了時に検索履歴を消去")]
                [Description("終了時に検索履歴を消去するかどうか。")]
                public bool RecentSearchClear { get { return this._Setting.RecentSearchClear; } set { this._Setting.RecentSearchClear = value; } }

                [Category("03)表示(ツリービュー領域)"), DisplayName("01)ユーザーのプロフィール画像を表示する")]
                [Description("取得対象ユーザーの名前の前にプロフィール画像を表示するかどうか。")]
                public bool ShowUserImageOnTree { get { return this._Setting.ShowUserImageOnTree; } set { this._Setting.ShowUserImageOnTree = value; } }

                [Category("04)表示(グリッドビュー領域)"), DisplayName("01)新しいツイートほど下に表示")]
                [Description("ツイートの並び順。新しいツイートほど下に表示するかどうか。")]
                public bool AddToLastLine { get { return this._Setting.AddToLastLine; } set { this._Setting.AddToLastLine = value; } }

                [Category("04)表示(グリッドビュー領域)"), DisplayName("02)初期カーソル位置")]
                [Description("対象を選択してツイート一覧がグリッドビューに表示される際に、カーソルがどの位置にくるか。")]
                public FormTwitterSetting.InitCursorPossEnum InitCursorPos { get { return this._Setting.InitCursorPos; } set { this._Setting.InitCursorPos = value; } }

                [Category("04)表示(グリッドビュー領域)"), DisplayName("03)フォローしてる/されてるアイコンの表示")]
                [Description("名前の欄に、フォローしてる/されてるアイコンを表示するかどうか。")]
                public bool ShowFriendMarkOnGrid { get { return this._Setting.ShowFriendMarkOnGrid; } set { this._Setting.ShowFriendMarkOnGrid = value; } }

                [Category("05)表示(詳細表示領域)"), DisplayName("01)プロフィール画像を表示")]
                [Description("ツイートの投稿者のプロフィール画像を表示するかどうか。")]
                public bool ShowProfileImage { get { return this._Setting.ShowProfileImage; } set { this._Setting.ShowProfileImage = value; } }

                [Category("05)表示(詳細表示領域)"), DisplayName("02)連鎖表示されたツイートを既読にする")]
                [Description("ツイートに対する返信やリツイートなどが連鎖的にツリー表示された場合に、連鎖表示されたツイートも既読とするかどうか。")]
                public bool ShowItemOpen { get { return this._Setting.ShowItemOpen; } set { this._Setting.ShowItemOpen = value; } }

                /// <summary>
                /// Decides what happens when the auto-read score for a tweet adds up to exactly
                /// zero.
                /// </summary>
                [Category("06)自動既読判定・読み上げ判定"), DisplayName("01)自動既読判定ポイントがゼロの場合に未読のままにする")]
                [Description("自動既読判定のためのポイントの合計値がゼロになった場合に未読のままにするかどうか。")]
                public bool NotOpenAtZeroPoint { get { return this._Setting.Client.NotOpenAtZeroPoint; } set { this._Setting.Client.NotOpenAtZeroPoint = value; } }

                [Category("06)自動既読判定・読み上げ判定"), DisplayName("02)読み上げ判定ポイントがゼロの場合に読み上げる")]
                [Description("読み上げ判定のためのポイントの合計値がゼロになった場合に読み上げるかどうか。")]
                public bool TalkAtZeroPoint { get { return this._Setting.Client.TalkAtZeroPoint; } set { this._Setting.Client.TalkAtZeroPoint = value; } }

                [Category("06)自動既読判定・読み上げ判定"), DisplayName("03)フォローしているユーザーに加点")]
                [Description("フォローしているユーザーのツイートは、自動既読判定・読み上げ判定のポイントを+1する。\n取得対象に登録していないユーザーのみに適用されます。取得対象として登録しているユーザーの場合は取得対象設定で指定したポイントが適用されます。")]
                public bool FriendAddPoint { get { return this._Setting.Client.FriendAddPoint; } set { this._Setting.Client.FriendAddPoint = value; } }

                [Category("06)自動既読判定・読み上げ判定"), DisplayName("04)RetweetedStatusを無視")]
                [Description("あるツイートのリツイート先として内包して取得されたRetweetedStatusを無視するかどうか。（読み上げない・既読にする）")]
                public bool IgnoreRetweetedStatus { get { return this._Setting.Client.IgnoreRetweetedStatus; } set { this._Setting.Client.IgnoreRetweetedStatus = value; } }

                /// <summary>
                /// The grid property is named UseInnerBrowser, but it maps to the InnerBrowserUse
                /// field. The label conversion comes from the TypeConverter on the enum.
                /// </summary>
                [Category("07)ブラウザ"), DisplayName("01)内蔵ブラウザの利用")]
                [Description("URLリンクのクリック時に、内蔵ブラウザで開くか外部ブラウザで開くか。\n※SHIFTを押しながらリンクをクリックすると設定に関わらず内蔵ブラウザで開きます。\n※CTRLを押しながらリンクをクリックすると設定に関わらず外部ブラウザで開きます。")]
                public FormTwitterSetting.InnerBrowserUseEnum UseInnerBrowser { get { return this._Setting.InnerBrowserUse; } set { this._Setting.InnerBrowserUse = value; } }

                /// <summary>
                /// Assigns the edited array reference as it is, null included.
                /// </summary>
                [Category("07)ブラウザ"), DisplayName("02)内蔵ブラウザで開くURL（正規表現）")]
                [Description("内蔵ブラウザで開くURLにマッチする正規表現。\n上の設定で「特定のURLのみ」を選んでいた場合のみ有効です。\n正規表現は大文字小文字を区別しないモードです。")]
                public string[] UseInnerBrowserRegexs { get { return this._Setting.InnerBrowserUseRegexs; } set { this._Setting.InnerBrowserUseRegexs = value; } }
                
                [Category("08)ログ"), DisplayName("01)タイマー取得でのエラーログを表示")]
                [Description("タイマー取得時にネットワーク関連のエラーが発生した場合にエラーログを出力するかどうか。")]
                public bool ShowTimerUpdateErrorLog { get { return this._Setting.ShowTimerUpdateErrorLog; } set { this._Setting.ShowTimerUpdateErrorLog = value; } }

                [Category("08)ログ"), DisplayName("02)URL拡張でのエラーログを表示")]
                [Description("URL拡張の処理でエラーが発生した場合にエラーログを出力するかどうか。")]
                public bool ShowUrlExpandErrorLog { get { return this._Setting.ShowUrlExpandErrorLog; } set { this._Setting.ShowUrlExpandErrorLog = value; } }

                #region ネットワーク設定
                [Category("09)ネットワーク"), DisplayName("01)タイムアウト(Request)")]
                [Description("HTTP要求がタイムアウトするまでの時間(ms)。")]
                public int RequestTimeout
                {
                    get { return this._Setting.Client.RequestTimeout; }
                    set { this._Setting.Client.RequestTimeout = (value < 5000) ? 5000 : value; }
                }

                [Category("09)ネットワーク"), DisplayName("02)タイムアウト(Read)")]
                [Description("HTTP読み込みがタイムアウトするまでの時間(ms)。")]
                public int ReadTimeout
                {
                    get { return this._Setting.Client.ReadTimeout; }
                    set { this._Setting.Client.ReadTimeout = (value < 5000) ? 5000 : value; }
                }

                [Category("09)ネットワーク"), DisplayName("03)タイムアウト(Write)")]
                [Description("HTTP書き込みがタイムアウトするまでの時間(ms)。")]
                public int WriteTimeout
                {
                    get { return this._Setting.Client.WriteTimeout; }
                    set { this._Setting.Client.WriteTimeout = (value < 5000) ? 5000 : value; }
                }
                #endregion

                /// <summary>
                /// The shared settings this page edits, set once by the constructor.
                /// </summary>
                private FormTwitterSetting _Setting;
            }
            /// <summary>
            /// Speech format page. Each property reads and writes one format string in the Client
            /// settings.
            /// </summary>
            [DefaultProperty("TalkFormatOther")]
            public class STalk : MISAZO.XmlSerializerSetting.ISettingPropertyGrid
            {
                public STalk(FormTwitterSetting setting) { this._Setting = setting; }
                public string GetName() { return "読み上げ"; }
                /// <summary>
                /// The placeholder list in each Description tells the user which numbered slots a
                /// format may use. The slot meanings differ between the reply-to-someone format and
                /// the others.
                /// </summary>
                [Category("01)書式"), DisplayName("01)読み上げの書式（通常）")]
                [Description("読み上げの書式です。\n{0}…本文\n{1}…スクリーンネーム\n{2}…ハンドルネーム\n{3}…現在地\n{4}…自己紹介")]
                public string TalkFormatOther { get { return this._Setting.Client.TalkFormatOther; } set { this._Setting.Client.TalkFormatOther = value; } }
                [Category("01)書式"), DisplayName("02)読み上げの書式（誰か宛）")]
                [Description("読み上げの書式です。\n{0}…本文\n{1}…スクリーンネーム(送信者)\n{2}…ハンドルネーム(送信者)\n{3}…スクリーンネーム(受信者)\n{4}…ハンドルネーム(受信者)")]
                public string TalkFormatOtherReply { get { return this._Setting.Client.TalkFormatOtherReply; } set { this._Setting.Client.TalkFormatOtherReply = value; } }
                [Category("01)書式"), DisplayName("03)読み上げの書式（自分宛）")]
                [Description("読み上げの書式です。\n{0}…本文\n{1}…スクリーンネーム\n{2}…ハンドルネーム\n{3}…現在地\n{4}…自己紹介")]
                public string TalkFormatToMe { get { return this._Setting.Client.TalkFormatToMe; } set { this._Setting.Client.TalkFormatToMe = value; } }
                [Category("01)書式"), DisplayName("04)読み上げの書式（自分宛:返事）")]
                [Description("読み上げの書式です。\n{0}…本文\n{1}…スクリーンネーム\n{2}…ハンドルネーム\n{3}…現在地\n{4}…自己紹介")]
                public string TalkFormatReply { get { return this._Setting.Client.TalkFormatReply; } set { this._Setting.Client.TalkFormatReply = value; } }
                [Category("01)書式"), DisplayName("05)読み上げの書式（自分宛:言及）")]
                [Description("読み上げの書式です。\n{0}…本文\n{1}…スクリーンネーム\n{2}…ハンドルネーム\n{3}…現在地\n{4}…自己紹介")]
                public string TalkFormatMention { get { return this._Setting.Client.TalkFormatMention; } set { this._Setting.Client.TalkFormatMention = value; } }
                [Category("01)書式"), DisplayName("06)読み上げの書式（自分宛:ＤＭ）")]
                [Description("読み上げの書式です。\n{0}…本文\n{1}…スクリーンネーム\n{2}…ハンドルネーム\n{3}…現在地\n{4}…自己紹介")]
                public string TalkFormatDM { get { return this._Setting.Client.TalkFormatDM; } set { this._Setting.Client.TalkFormatDM = value; } }
                /// <summary>
                /// The format for the user's own tweets lists only {0}, the tweet text.
                /// </summary>
                [Category("01)書式"), DisplayName("07)読み上げの書式（自分のつぶやき）")]
                [Description("読み上げの書式です。\n{0}…本文")]
                public string TalkFormatMyStatus { get { return this._Setting.Client.TalkFormatMyStatus; } set { this._Setting.Client.TalkFormatMyStatus = value; } }
                [Category("01)書式"), DisplayName("08)読み上げの書式（自分のつぶやき:誰か宛）")]
                [Description("読み上げの書式です。\n{0}…本文\n{1}…スクリーンネーム\n{2}…ハンドルネーム\n{3}…現在地\n{4}…自己紹介")]
                public string TalkFormatMyReply { get { return this._Setting.Client.TalkFormatMyReply; } set { this._Setting.Client.TalkFormatMyReply = value; } }
                [Category("01)書式"), DisplayName("09)読み上げの書式（自分のＤＭ）")]
                [Description("読み上げの書式です。\n{0}…本文\n{1}…スクリーンネーム\n{2}…ハンドルネーム\n{3}…現在地\n{4}…自己紹介")]
                public string TalkFormatMyDM { get { return this._Setting.Client.TalkFormatMyDM; } set { this._Setting.Client.TalkFormatMyDM = value; } }

                private FormTwitterSetting _Setting;
            }

            [DefaultProperty("ExpandShortenUrlOnBrowse")]
            public class SUrlShorten : MISAZO.XmlSerializerSetting.ISettingPropertyGrid
            {
                /// <summary>
                /// Page for expanding short URLs, choosing a shortening service and entering a
                /// bit.ly account.
                /// </summary>
                public SUrlShorten(FormTwitterSetting setting) { this._Setting = setting; }
                public string GetName() { return "URL短縮"; }

                [Category("01)短縮URLの解除"), DisplayName("01)詳細表示の際に短縮URLを解除")]
                [Description("ツイート内に短縮URLが含まれる場合に、表示する前に短縮URLの解除を試みます。\n※リンクにマウスオーバーで元のURLが表示されます。")]
                public bool ExpandShortenUrlOnBrowse { get { return this._Setting.ExpandShortenUrlOnBrowse; } set { this._Setting.ExpandShortenUrlOnBrowse = value; } }

                [Category("01)短縮URLの解除"), DisplayName("02)新着ツイート通知の際に短縮URLを解除")]
                [Description("ツイート内に短縮URLが含まれる場合に、表示する前に短縮URLの解除を試みます。\n※リンクにマウスオーバーで元のURLが表示されます。")]
                public bool ExpandShortenUrlOnPopup { get { return this._Setting.ExpandShortenUrlOnPopup; } set { this._Setting.ExpandShortenUrlOnPopup = value; } }

                [Category("02)短縮URLの作成"), DisplayName("01)短縮に利用するサービス")]
                [Description("URLを短縮する際に利用するサービス。\n既に短縮済みと思われるURLや20文字以下のURLは短縮しません。")]
                public FormTwitterSetting.ShortenUrlServiceEnum ShortenUrlService { get { return this._Setting.ShortenUrlService; } set { this._Setting.ShortenUrlService = value; } }

                /// <summary>
                /// The user types plain text here, but the settings only ever hold the bytes
                /// produced by EncryptToBytes with TwitterClient._KeyString.
                /// </summary>
                [Category("03)bit.ly / j.mp"), DisplayName("01)ユーザー名")]
                [Description("自分のbit.lyアカウントを用いてURL短縮を行いたい場合に指定してください。")]
                public string BitLyAccountUser
                { 
                    // Decrypts on every read, so the grid shows plain text while the stored field
                    // stays encrypted. Setting an empty string stores encrypted empty bytes, which
                    // WriteSettings treats as no account.
                    get { return Obfuscater.DecryptToString(this._Setting.BitLyAccountUser, TwitterClient._KeyString); } 
                    set { this._Setting.BitLyAccountUser = Obfuscater.EncryptToBytes(value, TwitterClient._KeyString); } 
                }

                [Category("03)bit.ly / j.mp"), DisplayName("02)APIキー")]
                [Description("自分のbit.lyアカウントを用いてURL短縮を行いたい場合に指定してください。")]
                public string BitLyAccountKey
                {
                    // Same encrypt-on-write and decrypt-on-read round trip as the user name,
                    // applied to the key field.
                    get { return Obfuscater.DecryptToString(this._Setting.BitLyAccountKey, TwitterClient._KeyString); }
                    set { this._Setting.BitLyAccountKey = Obfuscater.EncryptToBytes(value, TwitterClient._KeyString); }
                }

                private FormTwitterSetting _Setting;
            }

            /// <summary>
            /// Page shown as a custom control instead of a property grid. The control exists only
            /// while the dialog is open.
            /// </summary>
            public class SUrlExpandExtension : MISAZO.XmlSerializerSetting.ISettingUserControl
            {
                public SUrlExpandExtension(FormTwitterSetting setting) { this._Setting = setting; }
                public string GetName() { return "URL拡張"; }
                /// <summary>
                /// Returns null before OnSettingFormShown has run or after OnSettingFormClosed has
                /// run.
                /// </summary>
                public System.Windows.Forms.Control GetUserControl() { return this._Control; }
                /// <summary>
                /// A new control is built each time the dialog is shown, and it is given the shared
                /// settings.
                /// </summary>
                public void OnSettingFormShown(MISAZO.XmlSerializerSetting.SettingForm form) { this._Control = new ControlSettingUrlExpandExtension(this._Setting); }
                public void OnSettingFormClosed(MISAZO.XmlSerializerSetting.SettingForm.CloseKind closeKind)
                {
                    if (this._Control != null)
                    {
                        // The control is told how the dialog closed before it is disposed. It can
                        // act on that close kind only while it still exists.
                        this._Control.OnSettingFormClosed(closeKind);
                        // Setting the field to null after Dispose means a later close does nothing
                        // and the next show builds a new control.
                        this._Control.Dispose(); this._Control = null;
                    }
                }
                private FormTwitterSetting _Setting;
                private ControlSettingUrlExpandExtension _Control = null;
            }

            /// <summary>
            /// The shared settings given to every page. Setting returns it.
            /// </summary>
            private FormTwitterSetting _Setting;
            /// <summary>
            /// The five pages, each created once in the constructor around the same settings.
            /// </summary>
            public SBase PBase;
            public STalk PTalk;
            public SUrlShorten PUrlShorten;
            public SUrlExpandExtension PUrlExpandExtension;
            public SBlackList PBlackList;
        }
        #endregion

        /// <summary>
        /// Built once from _HtmlConvertAll and shared by every instance. Compiled trades startup
        /// time for faster matching.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _RegexConvertHtml = new System.Text.RegularExpressions.Regex(
            _HtmlConvertAll, System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches from a '&lt;' to the nearest following '&gt;'. For example,
        /// "&lt;b&gt;hi&lt;/b&gt;" gives two matches, "&lt;b&gt;" and "&lt;/b&gt;", with the text
        /// between left out.
        /// </summary>
        internal static readonly System.Text.RegularExpressions.Regex _RegexTag = new System.Text.RegularExpressions.Regex("<[^>]*>", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Matches an http, https or ftp scheme followed by "://" and a run of the listed ASCII
        /// characters. The match ends at the first character outside that set, such as a space, a
        /// double quote or any non-ASCII character. Without IgnoreCase, an uppercase scheme is not
        /// matched.
        /// </summary>
        internal static readonly System.Text.RegularExpressions.Regex _RegexUrl = new System.Text.RegularExpressions.Regex("(?:http|https|ftp)://[-+a-zA-Z0-9.,/*%&?#$@!'()=~_;]+", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
