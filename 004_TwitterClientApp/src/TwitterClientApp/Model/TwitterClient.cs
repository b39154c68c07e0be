/*
 * Connects a desktop Twitter client's local caches to the web API. The constructor opens three
 * object databases (tweets, images, short URLs) and the named dictionaries and search trees inside
 * them, then builds the WebTwitter connection and starts a speech-polling timer and two rate-limit
 * timers. Data from the Get/Post methods, the streaming connection or other callers goes through
 * TryAddAndGetUser, TryAddAndGetStatus and TryAddAndGetDirectMessage, which merge it into the
 * cache, raise the Added events and apply the talk/open scoring. Network calls block the caller,
 * while cache writes they trigger are marshalled to _InvokeControl; streamed statuses are queued
 * and merged later by ProcessStreamingQueue. Remaining API calls are tracked per channel (OAuth
 * and Normal) from request hooks, response headers and periodic rate-limit queries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

using MISAZO.Utility;
using MISAZO.ObjectDB;
using MISAZO.Controls;

using Timer = System.Threading.Timer;

namespace TwitterClientApp.Model
{
    public partial class TwitterClient : IDisposable
    {
        //ツイートキャッシュの暗号キー、ファイル名は変更しないでください。
        internal static readonly string _KeyString = Obfuscater.DecryptToString("oQyORHO380cKsFGxrce7k6rUxJT7ydA/jPQEjT6DIu51gzSYscyGoFV/5yeghWpfEWcq0kGy3mh1Cih3+/LAmsRyVRMmgK7G", "dёsц☆☆");
        /// <summary>
        /// All cache locations are built by plain string concatenation onto
        /// DifferenceModel.DataPath, so they land inside that folder only when DataPath ends with a
        /// directory separator; the constructor creates the folder when it does not exist.
        /// </summary>
        internal static readonly string _DataPath = DifferenceModel.DataPath;
        internal static readonly string _FileNameTweetDB = _DataPath + "Tweet.db";
        internal static readonly string _FileNameImageDB = _DataPath + "Image.db";
        internal static readonly string _FileNameShortUrlDB = _DataPath + "ShortURL.db";
        internal static readonly string _SiteCachePath = _DataPath + @"SiteCache\";

        //バージョン定義
        public const int Version = 1;

        //短縮URL展開パターン
        internal static readonly Regex _RegexUrlShortenerA = new Regex(@"http[s]*://(t\.co/|bit\.ly/|goo\.gl/|tinyurl\.com/|j\.mp/|p\.tl/|u\.nu/|ow\.ly/|is\.gd/|3\.ly/|snurl\.com/|snipr\.com/|snipurl\.com/|" +
            @"nsfw\.in/|twurl\.nl/|urlenco\.de/|tiny\.cc/|dlvr\.it/|icanhaz\.com/|post\.ly/|su\.pr/|stick\.am/|nico\.ms/|ustre\.am/|youtu\.be/|amzn\.to/|flic\.kr/|htn\.to/|amba\.to/|moby\.to/|4sq\.com/|" +
            @"fb\.me/|ff\.im/|moi\.st/|twb\.ly/|zma\.in/)", RegexOptions.Compiled);
        /// <summary>
        /// Together with _RegexUrlShortenerA this decides whether ExpandShortUrl and
        /// TryExpandedShortUrlLocal treat a URL as shortened. Neither pattern is anchored, so a
        /// match anywhere in the string counts. A lists shortener hosts, B lists a few hosts whose
        /// links are also resolved by following redirects; a URL matching neither ends expansion at
        /// once.
        /// </summary>
        internal static readonly Regex _RegexUrlShortenerB = new Regex(@"http[s]*://(www\.flickr\.com/photo\.gne|tumblr\.com/|www.tumblr\.com/|tweetphoto\.com/|t\.asahi\.com/)", RegexOptions.Compiled);

        //ハッシュサイズ倍率
        internal const double _HashSizeRate = 1.0;

        /// <summary>
        /// Log text used by ProcessStreamingQueue when merging a streamed status throws
        /// IOException, which the code reports as a sign that the tweet cache is damaged.
        /// </summary>
        internal static string _TweetCacheBrokenMessage = "ツイートキャッシュの破損を検出しました。\n";

        //クライアント用設定クラス
        public class TwitterClientSetting
        {
            //バージョン
            public int PrvVersion = 0;

            //設定
            public bool TalkEnable = false;
            /// <summary>
            /// Passed unchanged as the first argument of CreateStreamingFilter each time
            /// BeginStreaming opens a filter stream.
            /// </summary>
            public int StreamingFilterCount = 0;

            //認証
            public byte[] AccessTokenKey = Obfuscater.EncryptToBytes("", TwitterClient._KeyString);
            /// <summary>
            /// Both tokens, the screen name and the user id are held in encrypted form, produced by
            /// EncryptToBytes under _KeyString; the constructor decrypts them, and Authorization
            /// and AuthorizationStep2 replace all four after a successful access-token exchange.
            /// </summary>
            public byte[] AccessTokenSecret = Obfuscater.EncryptToBytes("", TwitterClient._KeyString);
            public byte[] ScreenName = Obfuscater.EncryptToBytes("  ", TwitterClient._KeyString);
            /// <summary>
            /// The default is "-1" encrypted, so before authorization the constructor's long.Parse
            /// yields -1, an id that matches no real user in CheckIdIsMine or CheckStatusIsMine.
            /// </summary>
            public byte[] UserId = Obfuscater.EncryptToBytes("-1", TwitterClient._KeyString);

            //読み上げフォーマット
            public string TalkFormatOther = "{2}さんのつぶやき・・・{0}";
            /// <summary>
            /// Templates are filled by string.Format with {0} the text, {1} screen name, {2}
            /// display name, {3} location and {4} description of the person concerned. For this
            /// reply template only, {3} and {4} are the reply target's screen name and display
            /// name, so the default reads author name, then target name. TalkFormatOther also
            /// serves statuses with only short user data, where {1} and {2} both hold the screen
            /// name and {3}, {4} are empty.
            /// </summary>
            public string TalkFormatOtherReply = "{2}さんから{4}さんへのつぶやき・・・{0}";
            public string TalkFormatToMe = "{2}さんから自分宛のつぶやき・・・{0}";
            public string TalkFormatReply = "{2}さんから自分宛の返事・・・{0}";
            public string TalkFormatMention = "{2}さんから自分宛の言及・・・{0}";
            /// <summary>
            /// For the DM templates the person is the sender; for TalkFormatMyDM it is the
            /// recipient.
            /// </summary>
            public string TalkFormatDM = "{2}さんから自分宛のダイレクトメッセージ・・・{0}";
            /// <summary>
            /// TalkFormatMyStatus receives only {0}; any higher placeholder in it makes
            /// string.Format throw a FormatException, which TalkStatus swallows so nothing is
            /// spoken.
            /// </summary>
            public string TalkFormatMyStatus = "自分のつぶやき・・・{0}";
            /// <summary>
            /// For TalkFormatMyReply the person in {1} to {4} is the user being replied to, looked
            /// up in _UserDic.
            /// </summary>
            public string TalkFormatMyReply = "自分から{2}さんへのつぶやき・・・{0}";
            public string TalkFormatMyDM = "自分から{2}さんへのダイレクトメッセージ・・・{0}";

            /// <summary>
            /// These three sets are excluded from XML serialization and are saved and restored
            /// through the FriendsSave, FollowersSave and BlackListUsersSave string properties
            /// instead.
            /// </summary>
            [XmlIgnore]
            public HashSetEx<long> Friends = new HashSetEx<long>();
            [XmlIgnore]
            public HashSetEx<long> Followers = new HashSetEx<long>();
            /// <summary>
            /// Holds screen names; TryAddAndGetStatus, TryAddAndGetStatusShort and
            /// TryAddAndGetDirectMessage drop any item whose author or sender screen name is in
            /// this set before it reaches the cache.
            /// </summary>
            [XmlIgnore]
            public HashSetEx<string> BlackListUsers = new HashSetEx<string>();

            //通信設定
            public int RequestTimeout = 20000;
            /// <summary>
            /// The three timeouts (request 20 s, read and write 30 s by default, in milliseconds)
            /// are copied onto the OAuth connection in the constructor, so later changes here do
            /// not reach an existing client.
            /// </summary>
            public int ReadTimeout = 30000;
            public int WriteTimeout = 30000;

            //動作設定
            public bool TalkAtZeroPoint = true;
            /// <summary>
            /// Decides the OpenPoint == 0 case in StatusAddedAction and DirectMessageAddedAction:
            /// while true, a zero score leaves the item unread; TalkAtZeroPoint above likewise lets
            /// a TalkPoint of exactly 0 be spoken.
            /// </summary>
            public bool NotOpenAtZeroPoint = true;
            /// <summary>
            /// When true, TryAddAndGetStatus lowers both TalkPoint and OpenPoint by 5 for a status
            /// added as the embedded original of a retweet without a target.
            /// </summary>
            public bool IgnoreRetweetedStatus = true;
            /// <summary>
            /// Enables the +1 talk and open bonus in StatusAddedAction for friends who are not
            /// themselves a TargetUser.
            /// </summary>
            public bool FriendAddPoint = true;
            public bool DisableManualReloadAlert = true;

            /// <summary>
            /// Serialized form of Friends: each id followed by a comma, so the set {12, 34} gives
            /// "12,34," in the set's enumeration order. The setter clears the set, splits on commas
            /// and skips empty pieces, so the trailing comma and an empty string add nothing; a
            /// non-numeric piece makes long.Parse throw a FormatException, leaving the set with the
            /// ids parsed before it.
            /// </summary>
            public string FriendsSave
            {
                get
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (long id in Friends)
                    {
                        sb.Append(id.ToString() + ",");
                    }
                    return sb.ToString();
                }
                set
                {
                    Friends.Clear();
                    string[] ids = value.Split(new char[] { ',' });
                    foreach (string id in ids)
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            Friends.Add(long.Parse(id));
                        }
                    }
                }
            }

            /// <summary>
            /// Same comma-terminated format and parsing rules as FriendsSave, applied to Followers.
            /// </summary>
            public string FollowersSave
            {
                get
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (long id in Followers)
                    {
                        sb.Append(id.ToString() + ",");
                    }
                    return sb.ToString();
                }
                set
                {
                    Followers.Clear();
                    string[] ids = value.Split(new char[] { ',' });
                    foreach (string id in ids)
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            Followers.Add(long.Parse(id));
                        }
                    }
                }
            }

            /// <summary>
            /// Same comma-terminated format for blacklisted screen names; entries are kept as
            /// strings without parsing, and empty pieces are skipped.
            /// </summary>
            public string BlackListUsersSave
            {
                get
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (string id in BlackListUsers)
                    {
                        sb.Append(id + ",");
                    }
                    return sb.ToString();
                }
                set
                {
                    BlackListUsers.Clear();
                    string[] ids = value.Split(new char[] { ',' });
                    foreach (string id in ids)
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            BlackListUsers.Add(id);
                        }
                    }
                }
            }

            /// <summary>
            /// Copies the current Version into PrvVersion; settings that never went through this
            /// call keep PrvVersion at 0.
            /// </summary>
            public void Terminate()
            {
                //バージョン情報設定
                PrvVersion = Version;
            }
        }
        /// <summary>
        /// Outcome handed to the BeginStreaming callback: OK after the stream started, EmptyTarget
        /// when no keyword, user or area was selected, Cancel for a WebException while no live
        /// stream object exists, and Exception for rejected requests and failed connections.
        /// Exception is non-null only for the Exception kind.
        /// </summary>
        public class BeginStreamingResult
        {
            public enum ResultKind { OK, Cancel, Exception, EmptyTarget };

            public ResultKind Kind;
            public Exception Exception;

            public BeginStreamingResult(ResultKind kind, Exception exception)
            {
                Kind = kind;
                Exception = exception;
            }
        }

        /// <summary>
        /// Created last in the constructor and released last in Dispose; most members dereference
        /// it without a null check, so the client must not be used after Dispose.
        /// </summary>
        private WebTwitter _Twitter;
        /// <summary>
        /// Non-null while a filter stream exists; BeginStreaming refuses to start a second one, and
        /// EndStreaming disposes and clears it.
        /// </summary>
        private TwitterStreaming _Streaming;
        /// <summary>
        /// Statuses received on the streaming thread wait here; both the enqueue in the status
        /// handler and the drain in ProcessStreamingQueue lock on this queue object.
        /// </summary>
        private Queue<TwitterStatus> _StreamingQueue = new Queue<TwitterStatus>();
        /// <summary>
        /// The three filter lists of the running stream are set by BeginStreaming after validation
        /// and reset to null by EndStreaming, so they are null whenever no stream runs.
        /// </summary>
        private IList<string> _StreamingTracks;
        private IList<long> _StreamingFollows;
        private IList<RectangleF> _StreamingLocations;
        /// <summary>
        /// Shared with the caller: the Authorization methods write new credentials into this
        /// object, and GetFriends, GetFollowers, PostFollow and PostUnFollow change its sets in
        /// place.
        /// </summary>
        private TwitterClientSetting _Setting;
        /// <summary>
        /// Thread owner for cache updates posted through SmartInvoke and SmartBeginInvoke; it is
        /// also handed to TargetUpdateTimer.
        /// </summary>
        private Control _InvokeControl;

        private OdbDB _TweetDB;
        /// <summary>
        /// _NameDic maps lowercase screen names to users and _UserDic maps user ids to the same
        /// OdbUser objects; TryAddAndGetUser fills both when a user is first created.
        /// </summary>
        private OdbDictionaryStringKey<OdbUser> _NameDic;
        private OdbDictionaryLongKey<OdbUser> _UserDic;
        private OdbDictionaryLongKey<OdbUserShort> _UserShortDic;
        /// <summary>
        /// Status cache keyed by status id; full statuses and short search results share it, with
        /// FullInformation telling them apart.
        /// </summary>
        private OdbDictionaryLongKey<OdbStatus> _StatusDic;
        private OdbDictionaryLongKey<OdbDirectMessage> _DirectMessageDic;
        /// <summary>
        /// Filled by UpdateStatus: for a status id, the statuses that reply to it and the statuses
        /// that retweet it, in one collection.
        /// </summary>
        private OdbDictionaryLongKey<OdbCollection<OdbStatus>> _ReplyStatusDic;
        private OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>> _ReplyUserDic;
        private OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>> _AboutMeDic;

        /// <summary>
        /// Each of these timeline trees holds sentinel entries at long.MinValue and long.MaxValue
        /// with null values, added by the constructor, so code walking them meets those null values
        /// at both ends.
        /// </summary>
        private OdbSearchTreeLongKey<OdbStatus> _AllMe;
        private OdbSearchTreeLongKey<OdbStatus> _AllHomeTL;
        private OdbSearchTreeLongKey<OdbStatus> _AllPublicTL;
        /// <summary>
        /// Direct messages keyed by CreatedAt.ToBinary(), added when TryAddAndGetDirectMessage
        /// creates a new message.
        /// </summary>
        private OdbSearchTreeLongKey<OdbDirectMessage> _AllDM;
        private OdbDictionaryStringKey<OdbSearchTreeLongKey<OdbStatus>> _AllList;
        private OdbDictionaryStringKey<OdbSearchTreeLongKey<OdbStatus>> _AllKeyword;
        private OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>> _AllGeo;

        private OdbDB _ImageDB;
        /// <summary>
        /// Its ItemAdded event increments DBInfo.ImageCount through _ImageCache_ItemAdded.
        /// </summary>
        private OdbWebImageCache _ImageCache;

        private OdbDB _ShortUrlDB;
        /// <summary>
        /// Maps a short URL to the URL it redirected to, one hop per entry; ExpandShortUrl writes
        /// entries and TryExpandedShortUrlLocal only reads them.
        /// </summary>
        private OdbDictionaryStringKey<OdbString> _ShortUrlDic;

        /// <summary>
        /// Placeholder user stored under key 0; UpdateStatus treats a status whose User.Id is 0 as
        /// lacking real author data.
        /// </summary>
        private OdbUser _UnknownUser;
        /// <summary>
        /// Persistent counters for users, statuses, DMs, images and short URLs, stored in _TweetDB
        /// as the named item TweetDBInfo and written back in Dispose.
        /// </summary>
        private OdbDBInfo _DBInfo;

        /// <summary>
        /// Fetch targets keyed by list name, user id, keyword and a long key; BeginStreaming reads
        /// their StreamingCheck flags, and StatusAddedAction checks _TargetUsers for the friend
        /// bonus.
        /// </summary>
        private Dictionary<string, TargetList> _TargetLists;
        private Dictionary<long, TargetUser> _TargetUsers;
        private Dictionary<string, TargetKeyword> _TargetKeywords;
        private Dictionary<long, TargetGeo> _TargetGeos;

        /// <summary>
        /// Account identity decrypted from the settings, with _ScreenNameL its lowercase copy;
        /// Authorization and AuthorizationStep2 overwrite all three together.
        /// </summary>
        private string _ScreenName;
        private string _ScreenNameL;
        private long _UserId;
        private TargetUpdateTimer _UpdateTimer;
        /// <summary>
        /// _Timer polls speech progress; the two rate-limit timers are one-shot and are rearmed by
        /// their own callbacks or by UpdateRateLimitOAuth and UpdateRateLimitNormal.
        /// </summary>
        private Timer _Timer;
        private Timer _ApiRateLimitTimerOAuth;
        private Timer _ApiRateLimitTimerNormal;
        /// <summary>
        /// Rate-limit state per channel. Remaining counts start at 350 (OAuth) and 150 (Normal)
        /// until a query or response header replaces them; the Fase flags tell the next timer tick
        /// to restore the count to the hourly limit instead of querying.
        /// </summary>
        private DateTime _ApiResetTimeOAuth = DateTime.MinValue;
        private DateTime _ApiResetTimeNormal = DateTime.MinValue;
        private int _ApiRemainingHitsOAuth = 350;
        private int _ApiRemainingHitsNormal = 150;
        private int _ApiHourlyLimitOAuth = 350;
        private int _ApiHourlyLimitNormal = 150;
        private bool _ApiResetFaseOAuth = false;
        private bool _ApiResetFaseNormal = false;
        /// <summary>
        /// Set at the start of Dispose so repeated calls do nothing, and read by the disconnect
        /// handler so it stops reconnecting.
        /// </summary>
        private bool _Disposed;

        /// <summary>
        /// Handed out through CheckUpdateSync as a lock object for callers.
        /// </summary>
        private object _CheckUpdateSync = new object();

        //発言済みツイートID
        private CacheDictionary<long, bool> _TalkedIds = new CacheDictionary<long, bool>(1024);

        //発言中ツイートID
        private SortedDictionary<int, object> _TalkingIds = new SortedDictionary<int, object>();
        /// <summary>
        /// The speech item last announced through TalkBegin; _TimerCallback sets it and clears it
        /// when the item ends.
        /// </summary>
        private TalkEventArgs _NowTalkingItem;

        //ストリーミング回数
        private int _StreamingAddCount;

        //ストリーミング受信関連
        private DlgVoid<BeginStreamingResult> _BeginStreamingFinishAction;
        /// <summary>
        /// Time of the last automatic reconnect; it starts at MinValue, so the first disconnect is
        /// more than five minutes after it and retries.
        /// </summary>
        private DateTime _PrvDisconnectedTime = DateTime.MinValue;

        //Locationヘッダ抽出パターン
        private Regex _RegexLocationHeader = new Regex(@"^Location\s*:\s*([^\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        public WebTwitter Twitter
        {
            get { return _Twitter; }
        }
        public TwitterStreaming Streaming
        {
            get { return _Streaming; }
        }
        public IList<string> StreamingTracks
        {
            get { return _StreamingTracks; }
        }
        public IList<long> StreamingFollows
        {
            get { return _StreamingFollows; }
        }
        public IList<RectangleF> StreamingLocations
        {
            get { return _StreamingLocations; }
        }

        public TwitterClientSetting Setting
        {
            get { return _Setting; }
        }

        public OdbDB TweetDB
        {
            get { return _TweetDB; }
        }
        public OdbDictionaryStringKey<OdbUser> NameDic
        {
            get { return _NameDic; }
        }
        public OdbDictionaryLongKey<OdbUser> UserDic
        {
            get { return _UserDic; }
        }
        public OdbDictionaryLongKey<OdbUserShort> UserShortDic
        {
            get { return _UserShortDic; }
        }
        public OdbDictionaryLongKey<OdbStatus> StatusDic
        {
            get { return _StatusDic; }
        }
        public OdbDictionaryLongKey<OdbDirectMessage> DirectMessageDic
        {
            get { return _DirectMessageDic; }
        }
        public OdbDictionaryLongKey<OdbCollection<OdbStatus>> ReplyStatusDic
        {
            get { return _ReplyStatusDic; }
        }
        public OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>> ReplyUserDic
        {
            get { return _ReplyUserDic; }
        }
        public OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>> AboutMeDic
        {
            get { return _AboutMeDic; }
        }
        public OdbSearchTreeLongKey<OdbStatus> AllMe
        {
            get { return _AllMe; }
        }
        public OdbSearchTreeLongKey<OdbStatus> AllHomeTL
        {
            get { return _AllHomeTL; }
        }
        public OdbSearchTreeLongKey<OdbStatus> AllPublicTL
        {
            get { return _AllPublicTL; }
        }
        public OdbSearchTreeLongKey<OdbDirectMessage> AllDM
        {
            get { return _AllDM; }
        }

        public OdbDictionaryStringKey<OdbSearchTreeLongKey<OdbStatus>> AllList
        {
            get { return _AllList; }
        }
        public OdbDictionaryStringKey<OdbSearchTreeLongKey<OdbStatus>> AllKeyword
        {
            get { return _AllKeyword; }
        }
        public OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>> AllGeo
        {
            get { return _AllGeo; }
        }

        public OdbDB ImageDB
        {
            get { return _ImageDB; }
        }
        public OdbWebImageCache ImageCache
        {
            get { return _ImageCache; }
        }

        public OdbDB ShortUrlDB
        {
            get { return _ShortUrlDB; }
        }
        public OdbDictionaryStringKey<OdbString> ShortUrlDic
        {
            get { return _ShortUrlDic; }
        }

        public OdbUser UnknownUser
        {
            get { return _UnknownUser; }
        }
        public OdbDBInfo DBInfo
        {
            get { return _DBInfo; }
        }
        public string ScreenName
        {
            get { return _ScreenName; }
        }
        public string ScreenNameL
        {
            get { return _ScreenNameL; }
        }
        public long UserId
        {
            get { return _UserId; }
        }

        public bool Authorized
        {
            get { return _Twitter.OAuth.Authorized; }
        }

        /// <summary>
        /// Counts every status received since construction; EndStreaming does not reset it.
        /// </summary>
        public int StreamingAddCount
        {
            get { return _StreamingAddCount; }
        }

        public TargetUpdateTimer UpdateTimer
        {
            get { return _UpdateTimer; }
        }
        public Dictionary<string, TargetList> TargetLists
        {
            get { return _TargetLists; }
        }
        public Dictionary<long, TargetUser> TargetUsers
        {
            get { return _TargetUsers; }
        }
        public Dictionary<string, TargetKeyword> TargetKeywords
        {
            get { return _TargetKeywords; }
        }
        public Dictionary<long, TargetGeo> TargetGeos
        {
            get { return _TargetGeos; }
        }

        public DateTime ApiResetTimeOAuth
        {
            get { return _ApiResetTimeOAuth; }
        }
        public DateTime ApiResetTimeNormal
        {
            get { return _ApiResetTimeNormal; }
        }
        public int ApiRemainingHitsOAuth
        {
            get { return _ApiRemainingHitsOAuth; }
        }
        public int ApiRemainingHitsNormal
        {
            get { return _ApiRemainingHitsNormal; }
        }
        public int ApiHourlyLimitOAuth
        {
            get { return _ApiHourlyLimitOAuth; }
        }
        public int ApiHourlyLimitNormal
        {
            get { return _ApiHourlyLimitNormal; }
        }
        /// <summary>
        /// Time until the next scheduled OAuth rate-limit query: reset time minus now plus the
        /// OAuth Delay. With a reset at 10:20:00, now 10:00:00 and a 5 s delay it is 20 min 5 s, or
        /// 1,205,000 ms; it turns negative once the reset time has passed.
        /// </summary>
        public TimeSpan ApiNextUpdateOAuth
        {
            get { return _ApiResetTimeOAuth - DateTime.Now + (_Twitter == null ? TimeSpan.Zero : _Twitter.OAuth.Delay); }
        }
        /// <summary>
        /// Uses the same OAuth Delay as ApiNextUpdateOAuth.
        /// </summary>
        public TimeSpan ApiNextUpdateNormal
        {
            get { return _ApiResetTimeNormal - DateTime.Now + (_Twitter == null ? TimeSpan.Zero : _Twitter.OAuth.Delay); }
        }

        public object CheckUpdateSync
        {
            get { return _CheckUpdateSync; }
        }

        public TalkEventArgs NowTalkingItem
        {
            get { return _NowTalkingItem; }
        }

        public event OdbUserEventHandler UserAdded;

        public event OdbUserShortEventHandler UserShortAdded;

        /// <summary>
        /// Raised only for statuses newly created in the cache, before scoring; handlers may change
        /// the argument's TalkPoint and OpenPoint, which StatusAddedAction reads afterwards.
        /// </summary>
        public event OdbStatusAddedEventHandler StatusAdded;

        public event OdbDirectMessageAddedEventHandler DirectMessageAdded;

        /// <summary>
        /// Raised at the end of StatusAddedAction, after the scores are final and the status may
        /// have been spoken or opened.
        /// </summary>
        public event OdbStatusAddedEventHandler StatusAddedAfter;

        public event OdbDirectMessageAddedEventHandler DirectMessageAddedAfter;

        public event OdbStatusOpenedEventHandler StatusOpened;

        public event OdbDirectMessageOpenedEventHandler DirectMessageOpened;

        /// <summary>
        /// Raised on the pool thread that connected, right after the finish callback reports OK.
        /// </summary>
        public event EventHandler StreamingConnected;

        public event EventHandler StreamingDisconnected;

        public event EventHandler ApiOAuthUpdated;

        public event EventHandler ApiNormalUpdated;

        /// <summary>
        /// TalkBegin and TalkEnd are raised from _TimerCallback on a timer thread.
        /// </summary>
        public event TalkEventHandler TalkBegin;

        public event TalkEventHandler TalkEnd;

        /// <summary>
        /// Before and After wrap each batch drained by ProcessStreamingQueue; After fires even when
        /// merging fails.
        /// </summary>
        public event TwitterStatusListEventHandler BeforeProcessStreamingQueue;

        public event TwitterStatusListEventHandler AfterProcessStreamingQueue;

        /// <summary>
        /// Raised once per changed field by UpdateUser, before the new value is assigned, so
        /// handlers still see the old value on the user object.
        /// </summary>
        public event UserUpdateEventHandler UserUpdated;

        /// <summary>
        /// The Post*Completed events fire on the invoke control's thread after the returned object
        /// has been merged.
        /// </summary>
        public event OdbStatusEventHandler PostStatusCompleted;

        public event OdbDirectMessageEventHandler PostDirectMessageCompleted;

        public event OdbStatusEventHandler PostRemoveStatusCompleted;

        public event OdbStatusEventHandler PostRetweetCompleted;

        public event OdbStatusEventHandler PostFavoriteCompleted;

        public event OdbUserEventHandler PostFollowCompleted;

        public event OdbUserEventHandler PostUnFollowCompleted;

        /// <summary>
        /// Requires settings whose encrypted ScreenName and UserId decrypt properly; a UserId that
        /// is not a number makes long.Parse throw. The steps open the databases, create their
        /// structures, ensure sentinel keys and the unknown user, then build WebTwitter from stored
        /// keys and tokens; the timers start last, once every field they read exists.
        /// </summary>
        public TwitterClient(TwitterClientSetting setting, string userAgent, Control invokeControl)
        {
            _Setting = setting;
            _InvokeControl = invokeControl;

            _ScreenName = Obfuscater.DecryptToString(_Setting.ScreenName, _KeyString);
            _ScreenNameL = _ScreenName.ToLower();
            _UserId = long.Parse(Obfuscater.DecryptToString(_Setting.UserId, _KeyString));

            //アプリケーションデータフォルダの取得
            if (!Directory.Exists(_DataPath)) {
                Directory.CreateDirectory(_DataPath);
            }

            //データベースを開く
            _TweetDB = new OdbDB(_FileNameTweetDB, 0, 15728640);
            // An AbortCount above zero is shown to the user as a warning; startup continues with
            // the existing cache either way.
            if (_TweetDB.AbortCount > 0) {
                MessageBox.Show("前回異常終了したようです。申し訳ございません。\n" +
                    "キャッシュファイルの整合性に矛盾が生じている可能性があります。\n" +
                    "そのままの状態で起動しますが、異常がある場合はキャッシュを削除してください。\n" +
                    "※メニュー[F11キー]→初期化→キャッシュファイルの削除", "Twitter-前回異常終了[" + TweetDB.AbortCount.ToString() + "]", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Sizes are a base count times _HashSizeRate cast to int; at the rate 1.0 this
            // dictionary gets 100000 and StatusDic below gets 1000000.
            _NameDic = new OdbDictionaryStringKey<OdbUser>(_TweetDB, "NameDic", (int)(100000 * _HashSizeRate));
            _NameDic.ValuePadding = 16;    //UserIdとCreatedAtを事前確保
            _UserDic = new OdbDictionaryLongKey<OdbUser>(_TweetDB, "UserDic", (int)(100000 * _HashSizeRate));
            _UserDic.ValuePadding = 16;    //Nameと[StatusesCount-100~StatusesCount]までのStatusIdを事前確保
            _UserShortDic = new OdbDictionaryLongKey<OdbUserShort>(_TweetDB, "UserShortDic", (int)(100000 * _HashSizeRate));
            _StatusDic = new OdbDictionaryLongKey<OdbStatus>(_TweetDB, "StatusDic", (int)(1000000 * _HashSizeRate));
            _DirectMessageDic = new OdbDictionaryLongKey<OdbDirectMessage>(_TweetDB, "DirectMessageDic", (int)(50000 * _HashSizeRate));

            _ReplyStatusDic = new OdbDictionaryLongKey<OdbCollection<OdbStatus>>(_TweetDB, "ReplyStatusDic", (int)(250000 * _HashSizeRate));
            _ReplyUserDic = new OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>>(_TweetDB, "ReplyUserDic", (int)(100000 * _HashSizeRate));
            _AboutMeDic = new OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>>(_TweetDB, "AboutMeDic", (int)(100000 * _HashSizeRate));

            _AllList = new OdbDictionaryStringKey<OdbSearchTreeLongKey<OdbStatus>>(_TweetDB, "AllList", (int)(10000 * _HashSizeRate));
            _AllKeyword = new OdbDictionaryStringKey<OdbSearchTreeLongKey<OdbStatus>>(_TweetDB, "AllKeyword", (int)(10000 * _HashSizeRate));
            // AllGeo alone is opened with AutoKeySetting.Normal.
            _AllGeo = new OdbDictionaryLongKey<OdbSearchTreeLongKey<OdbStatus>>(_TweetDB, "AllGeo", (int)(10000 * _HashSizeRate), AutoKeySetting.Normal);

            // Timelines are opened in _TweetDB by name, so the names must stay the same between
            // runs to reach stored data.
            _AllMe = new OdbSearchTreeLongKey<OdbStatus>(_TweetDB, "AllMe");
            _AllHomeTL = new OdbSearchTreeLongKey<OdbStatus>(_TweetDB, "AllHomeTL");
            _AllPublicTL = new OdbSearchTreeLongKey<OdbStatus>(_TweetDB, "AllPublicTL");
            _AllDM = new OdbSearchTreeLongKey<OdbDirectMessage>(_TweetDB, "AllDM");

            // DBInfo is read back by name and created only when absent, so its counters carry over
            // between runs.
            _DBInfo = _TweetDB.GetNamedItem<OdbDBInfo>("TweetDBInfo");
            if (_DBInfo == null) {
                _DBInfo = new OdbDBInfo();
                _TweetDB.AddNamedItem("TweetDBInfo", _DBInfo, 0);
            }

            _ImageDB = new OdbDB(_FileNameImageDB, 0, 2097152);
            _ImageCache = new OdbWebImageCache(_ImageDB, "ImageCache", 64, (int)(200000 * _HashSizeRate));
            _ImageCache.UserAgent = userAgent;
            _ImageCache.ItemAdded += new OdbWebImageCache.ItemAddedEventHandler(_ImageCache_ItemAdded);
            // When the image database reports AbortCount -1, ImageCount is set back to 0; the
            // short URL database below gets the same treatment for ShortUrlCount.
            if (_ImageDB.AbortCount == -1) {
                _DBInfo.ImageCount = 0;
            }

            _ShortUrlDB = new OdbDB(_FileNameShortUrlDB, 0, 2097152);
            _ShortUrlDic = new OdbDictionaryStringKey<OdbString>(_ShortUrlDB, "ShortUrlDic", (int)(200000 * _HashSizeRate));
            if (_ShortUrlDB.AbortCount == -1) {
                _DBInfo.ShortUrlCount = 0;
            }

            //取得対象設定
            _TargetLists = new Dictionary<string, TargetList>();
            _TargetUsers = new Dictionary<long, TargetUser>();
            _TargetKeywords = new Dictionary<string, TargetKeyword>();
            _TargetGeos = new Dictionary<long, TargetGeo>();

            //分離キーを初期化
            if (!_AllMe.Contains(long.MinValue)) {
                // The presence of long.MinValue is the test, and long.MaxValue is added alongside
                // it, so each pair is written once across runs.
                _AllMe.Add(long.MinValue, null);
                _AllMe.Add(long.MaxValue, null);
            }
            if (!_AllHomeTL.Contains(long.MinValue)) {
                _AllHomeTL.Add(long.MinValue, null);
                _AllHomeTL.Add(long.MaxValue, null);
            }
            if (!_AllPublicTL.Contains(long.MinValue)) {
                _AllPublicTL.Add(long.MinValue, null);
                _AllPublicTL.Add(long.MaxValue, null);
            }
            if (!AllDM.Contains(long.MinValue)) {
                _AllDM.Add(long.MinValue, null);
                _AllDM.Add(long.MaxValue, null);
            }

            //0のユーザは ^_^ を作っておく
            if (_UserDic.Contains(0)) {
                // Reuses the placeholder stored by an earlier run.
                _UnknownUser = _UserDic[0];
            }
            else {
                // Builds a placeholder with "-" names, empty strings and DateTime.MinValue;
                // TryAddAndGetUser stores it in _UserDic under the new TwitterUser's Id and in
                // _NameDic under "-", and raises UserAdded if subscribed.
                TwitterUser tu = new TwitterUser();
                tu.Name = "-";
                tu.ScreenName = "-";
                tu.ProfileImageUrl = string.Empty;
                tu.CreatedAt = DateTime.MinValue;
                tu.Description = string.Empty;
                tu.Lang = string.Empty;
                tu.Location = string.Empty;
                tu.Url = string.Empty;
                tu.TimeZone = string.Empty;
                OdbUser ou;
                TryAddAndGetUser(tu, out ou, false);
                _UnknownUser = ou;
            }

            // Twitter初期化を定義の最後に置いています。他の定義をつけたしてここに追記しないでください。
            _Twitter = new WebTwitter(Obfuscater.DecryptToString(DifferenceModel.HashA, _KeyString), Obfuscater.DecryptToString(DifferenceModel.HashB, _KeyString), Obfuscater.DecryptToString(_Setting.AccessTokenKey, _KeyString), Obfuscater.DecryptToString(_Setting.AccessTokenSecret, _KeyString));

            // Started hooks lower the API counters before each request; Finished hooks overwrite
            // them from the response headers.
            _Twitter.OAuth.UserAgent = userAgent;
            _Twitter.OAuth.RequestTimeout = _Setting.RequestTimeout;
            _Twitter.OAuth.ReadTimeout = _Setting.ReadTimeout;
            _Twitter.OAuth.WriteTimeout = _Setting.WriteTimeout;
            _Twitter.OAuth.ReceiveStarted += new OAuthReceiveEventHandler(_Twitter_OAuth_ReceiveOAuthStarted);
            _Twitter.OAuth.ReceiveNormalStarted += new OAuthReceiveEventHandler(_Twitter_OAuth_ReceiveNormalStarted);
            _Twitter.OAuth.ReceiveFinished += new OAuthReceiveEventHandler(_Twitter_OAuth_ReceiveOAuthFinished);
            _Twitter.OAuth.ReceiveNormalFinished += new OAuthReceiveEventHandler(_Twitter_OAuth_ReceiveNormalFinished);

            // TargetUpdateTimer receives this client and the invoke control.
            _UpdateTimer = new TargetUpdateTimer(this, _InvokeControl);
            // Speech polling starts after 1 s and repeats every 500 ms; the OAuth rate-limit query
            // first fires after 3 s and the Normal one after 6 s, each once until rearmed.
            _Timer = new Timer(_TimerCallback, null, 1000, 500);
            _ApiRateLimitTimerOAuth = new Timer(ApiRateLimitTimerCallbackOAuth, null, 3000, Timeout.Infinite);
            _ApiRateLimitTimerNormal = new Timer(ApiRateLimitTimerCallbackNormal, null, 6000, Timeout.Infinite);
        }

        /// <summary>
        /// The finalizer runs the same teardown as Dispose, since Dispose(bool) does not consult
        /// its flag.
        /// </summary>
        ~TwitterClient()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Timers and streaming stop first so their callbacks stop reaching the caches, DBInfo is
        /// written while _TweetDB is still open because it lives there, and WebTwitter is released
        /// last. Each step nulls its field after use.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_Disposed) {
                _Disposed = true;
                //タイマーを停止
                if (_Timer != null) {
                    _Timer.Dispose();
                    _Timer = null;
                }

                //タイマー更新
                if (_UpdateTimer != null) {
                    _UpdateTimer.Dispose();
                    _UpdateTimer = null;
                }

                //APILimit更新
                if (_ApiRateLimitTimerOAuth != null) {
                    _ApiRateLimitTimerOAuth.Dispose();
                    _ApiRateLimitTimerOAuth = null;
                }
                if (_ApiRateLimitTimerNormal != null) {
                    _ApiRateLimitTimerNormal.Dispose();
                    _ApiRateLimitTimerNormal = null;
                }

                //ストリーミングを切断
                if (_Streaming != null) {
                    _Streaming.Dispose();
                    _Streaming = null;
                }

                //データベース情報を保存(書き込み不許可であっても呼び出すが内部で無視する)
                if (_DBInfo != null) {
                    _DBInfo.DBHandle.Write();
                    _DBInfo = null;
                }

                //ツイートデータベースを閉じる
                if (_TweetDB != null)
                {
                    _TweetDB.Dispose();
                    _TweetDB = null;
                }

                //画像キャッシュデータベースを閉じる
                if (_ImageDB != null)
                {
                    _ImageDB.Dispose();
                    _ImageDB = null;
                }

                //短縮URLキャッシュデータベースを閉じる
                if (_ShortUrlDB != null)
                {
                    _ShortUrlDB.Dispose();
                    _ShortUrlDB = null;
                }

                //Twitter初期化を定義の最後に置いています。他の定義をつけたしてここに追記しないでください。
                if (_Twitter != null) {
                    _Twitter.OAuth.ReceiveStarted -= new OAuthReceiveEventHandler(_Twitter_OAuth_ReceiveOAuthStarted);
                    _Twitter.OAuth.ReceiveNormalStarted -= new OAuthReceiveEventHandler(_Twitter_OAuth_ReceiveNormalStarted);
                    _Twitter.Dispose();
                    _Twitter = null;
                }
            }
        }

        /// <summary>
        /// Marks a status read once: an already opened status is left alone and raises nothing;
        /// otherwise the flag is saved through WriteLater and StatusOpened fires.
        /// </summary>
        public void OpenStatus(OdbStatus os)
        {
            if (!os.Opened) {
                os.Opened = true;
                os.DBHandle.WriteLater();
                if (StatusOpened != null) {
                    StatusOpened(this, new OdbStatusOpenedEventArgs(os, this));
                }
            }
        }

        public void OpenDirectMessage(OdbDirectMessage od)
        {
            if (!od.Opened) {
                od.Opened = true;
                od.DBHandle.WriteLater();
                if (DirectMessageOpened != null) {
                    DirectMessageOpened(this, new OdbDirectMessageOpenedEventArgs(od, this));
                }
            }
        }

        //個人ツイートを消す
        public void RemoveStatus(OdbStatus os)
        {
            // The deletion is recorded locally only. An unopened status goes through OpenStatus,
            // which schedules the write and raises StatusOpened, so exactly one WriteLater happens
            // in either branch.
            if (!os.Deleted) {
                os.Deleted = true;
                if (os.Opened) {
                    os.DBHandle.WriteLater();
                }
                else {
                    OpenStatus(os);
                }
            }
        }

        //DMを消す
        public void RemoveDirectMessage(OdbDirectMessage od)
        {
            // Same rule as RemoveStatus, applied to direct messages.
            if (!od.Deleted) {
                od.Deleted = true;
                if (od.Opened) {
                    od.DBHandle.WriteLater();
                }
                else {
                    OpenDirectMessage(od);
                }
            }
        }

        /// <summary>
        /// Login flow with a manual fallback. It gets a request token, loads the authorize page,
        /// posts the login form with the given name and password and reads the PIN from the reply.
        /// A recognised password error returns false at once; any other failure of the automatic
        /// path switches to opening the browser and asking for the PIN. The PIN is then exchanged
        /// for access tokens, which are stored encrypted.
        /// </summary>
        public bool Authorization(string userName, string password)
        {
            bool success;

            //リクエストトークンを取得
            try {
                string token;
                string secret;
                OAuthParamCollection arg;
                // The out values are not used here; AuthorizeUrl and the later GetAccessToken rely
                // on state kept by _Twitter.OAuth.
                _Twitter.OAuth.GetRequestToken(out token, out secret, out arg);
                success = true;
            }
            catch {
                MessageBox.Show("TwitterのOAuth(API利用許可)に失敗しました(RequestToken取得)");
                success = false;
            }

            //自動認証
            string pin = null;
            if (success) {
                try {
                    //認証ページを開く
                    MISAZO.HtmlParser.Parser p = new MISAZO.HtmlParser.Parser();
                    p.LoadHtml(new Uri(_Twitter.OAuth.AuthorizeUrl));
                    p.ParseTree();
                    List<MISAZO.HtmlParser.HtmlItem> l = p.Find("form");
                    MISAZO.HtmlParser.HtmlItem form;
                    // No form leaves form null and leads to manual entry; one form is taken as is;
                    // among several, the one whose id is login_form is chosen, and an item whose
                    // attribute read throws is skipped.
                    if (l.Count == 0) {
                        form = null;
                    }
                    else if (l.Count == 1) {
                        form = l[0];
                    }
                    else {
                        form = l.Find(delegate(MISAZO.HtmlParser.HtmlItem item) {
                            //ログイン用フォーム検索
                            try {
                                string id = item.GetAttributeValue("id");
                                if (id == "login_form") {
                                    return true;
                                }
                                return false;
                            }
                            catch {
                                return false;
                            }
                        });
                    }
                    if (form == null) {
                        success = false;
                    }
                    else {
                        //実際に送信されるデータを作る
                        Dictionary<string, string> postData = MISAZO.HtmlParser.Utility.GetFormHiddenItems(form);

                        //ユーザー名、パスワード設定
                        postData.Add("session[username_or_email]", userName);
                        postData.Add("session[password]", password);

                        //そのままログイン
                        Thread.Sleep(3000);
                        // After a 3 s pause the form is posted to a fixed authorize address rather
                        // than to the form's action attribute, and the reply is parsed for the
                        // PIN.
                        p.PostAndLoadHtml(new Uri("https://twitter.com/oauth/authorize"), postData);
                        p.ParseTree();

                        //認証暗証番号を本文から取得
                        l = p.Find((string)null, "id", "oauth_pin");
                        // With no oauth_pin element, an oauth-errors block whose first text
                        // mentions both invalid and password after lowercasing ends the method
                        // with false and no manual fallback; any other page falls back to manual
                        // entry.
                        if (l.Count == 0) {
                            //ログイン失敗メッセージを探す
                            l = p.Find((string)null, "class", "oauth-errors");
                            if (l.Count > 0) {
                                string s = l[0][0].Text.Trim().ToLower();
                                if (s.Contains("invalid") && s.Contains("password")) {
                                    //パスワードエラー
                                    MessageBox.Show("ユーザー名 又は パスワード に誤りがあるようです・・");
                                    return false;
                                }
                            }
                            success = false;
                        }
                        else {
                            // The PIN is the trimmed text of the first child item of the oauth_pin
                            // element.
                            pin = l[0].Items[0].Text.Trim();
                        }
                    }
                }
                catch (Exception) {
                    success = false;
                }

                // Manual path: the user approves in the browser and types the PIN; a null result
                // from InputBox.Show makes the method return false.
                if (!success) {
                    //手動認証
                    MessageBox.Show("Twitterの情報を取得するには許可が必要です。\nOKを押すとブラウザでTwitterを表示しますので、そちらで許可の操作を行ってください。", "Twitter-OAuth(API利用許可)の確認", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    //認証ページを開く
                    Process.Start(_Twitter.OAuth.AuthorizeUrl);
                    //暗証番号を入力する
                    pin = InputBox.Show("Twitterで取得した暗証番号", "暗証番号を入力してください", string.Empty);
                }
                if (pin == null) {
                    success = false;
                }
                else {
                    //アクセストークンを取得
                    try {
                        string access_token;
                        string access_token_secret;
                        OAuthParamCollection responseParams;
                        // The exchange uses the trimmed PIN; tokens, screen name and user id from
                        // the response are stored encrypted, then the in-memory identity fields
                        // follow. A user_id that fails long.Parse reaches the catch after the
                        // settings were already replaced.
                        _Twitter.OAuth.GetAccessToken(pin.Trim(), out access_token, out access_token_secret, out responseParams);

                        _Setting.AccessTokenKey = Obfuscater.EncryptToBytes(access_token, _KeyString);
                        _Setting.AccessTokenSecret = Obfuscater.EncryptToBytes(access_token_secret, _KeyString);
                        _Setting.ScreenName = Obfuscater.EncryptToBytes(responseParams["screen_name"], _KeyString);
                        _Setting.UserId = Obfuscater.EncryptToBytes(responseParams["user_id"], _KeyString);
                        
                        _ScreenName = responseParams["screen_name"];
                        _ScreenNameL = _ScreenName.ToLower();
                        _UserId = long.Parse(responseParams["user_id"]);

                        success = true;
                    }
                    catch {
                        MessageBox.Show("TwitterのOAuth(API利用許可)に失敗しました(AccessToken取得)");
                        success = false;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// First half of a two-step flow for callers that collect the PIN themselves: get a request
        /// token and open the authorize page in the default browser, with no message boxes on
        /// failure.
        /// </summary>
        public bool AuthorizationStep1()
        {
            bool success;

            //リクエストトークンを取得
            try {
                string token;
                string secret;
                OAuthParamCollection arg;
                _Twitter.OAuth.GetRequestToken(out token, out secret, out arg);
                success = true;
            }
            catch {
                success = false;
            }

            //ブラウザを開いて認証を行わせる
            if (success) {
                Process.Start(_Twitter.OAuth.AuthorizeUrl);
            }

            return success;
        }

        /// <summary>
        /// Second half: exchanges the PIN for access tokens and stores them as Authorization does;
        /// a null pin throws inside the try and yields false.
        /// </summary>
        public bool AuthorizationStep2(string pin)
        {
            bool success;

            //アクセストークンを取得
            try {
                string access_token;
                string access_token_secret;
                OAuthParamCollection responseParams;
                _Twitter.OAuth.GetAccessToken(pin.Trim(), out access_token, out access_token_secret, out responseParams);

                _Setting.AccessTokenKey = Obfuscater.EncryptToBytes(access_token, _KeyString);
                _Setting.AccessTokenSecret = Obfuscater.EncryptToBytes(access_token_secret, _KeyString);
                _Setting.ScreenName = Obfuscater.EncryptToBytes(responseParams["screen_name"], _KeyString);
                _Setting.UserId = Obfuscater.EncryptToBytes(responseParams["user_id"], _KeyString);

                _ScreenName = responseParams["screen_name"];
                _ScreenNameL = _ScreenName.ToLower();
                _UserId = long.Parse(responseParams["user_id"]);

                success = true;
            }
            catch {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Fetches a status only when it is not cached. The network call blocks the caller; the
        /// merge runs later on the invoke control's thread through SmartBeginInvoke, so the cache
        /// may not hold the status yet when this returns.
        /// </summary>
        public void GetStatus(long statusId, bool updateUser, bool disableAlert)
        {
            OdbStatus os;
            if (_StatusDic.TryGetValue(statusId, out os)) {
                return;
            }

            TwitterStatus ts = _Twitter.GetStatus(statusId);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                OdbStatus os2;
                TryAddAndGetStatus(ts, out os2, false, updateUser, disableAlert, null);
            }));
        }

        /// <summary>
        /// Like GetStatus, but also refetches a cached status lacking FullInformation, so
        /// UpdateStatus can complete one built from short search data.
        /// </summary>
        public void GetStatusFull(long statusId, bool userUpdate, bool disableAlert)
        {
            OdbStatus os;
            if (_StatusDic.TryGetValue(statusId, out os) && os.FullInformation) {
                return;
            }

            TwitterStatus ts = _Twitter.GetStatus(statusId);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate() {
                OdbStatus os2;
                TryAddAndGetStatus(ts, out os2, false, userUpdate, disableAlert, null);
            }));
        }

        /// <summary>
        /// Replaces Setting.Friends with the server's list for the current user id and returns that
        /// same list.
        /// </summary>
        public List<long> GetFriends()
        {
            List<long> ret = _Twitter.GetFriends(_UserId.ToString());
            _Setting.Friends.Clear();
            foreach (long id in ret) {
                _Setting.Friends.Add(id);
            }
            return ret;
        }

        public List<long> GetFollowers()
        {
            List<long> ret = _Twitter.GetFollowers(_UserId.ToString());
            _Setting.Followers.Clear();
            foreach (long id in ret) {
                _Setting.Followers.Add(id);
            }
            return ret;
        }

        /// <summary>
        /// Post methods share one pattern: the API call runs synchronously on the caller's thread
        /// and throws before anything is cached; the returned object is merged later on the invoke
        /// control's thread, where the Completed event fires.
        /// </summary>
        public void PostStatus(string comment, long replyId)
        {
            TwitterStatus ts = _Twitter.PostStatus(comment, replyId);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                OdbStatus os;
                // Own posts are merged with user update on and alerts enabled, so they go through
                // StatusAddedAction like any new status.
                TryAddAndGetStatus(ts, out os, false, true, false, null);
                if (PostStatusCompleted != null)
                {
                    PostStatusCompleted(this, new OdbStatusEventArgs(os));
                }
            }));
        }

        public void PostDirectMessage(string comment, string user)
        {
            // The reply is merged without a target; DirectMessageAdded fires if this message is
            // new to the cache.
            TwitterDirectMessage td = _Twitter.PostDirectMessage(comment, user);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                OdbDirectMessage od;
                TryAddAndGetDirectMessage(td, out od, false, null);
                if (PostDirectMessageCompleted != null)
                {
                    PostDirectMessageCompleted(this, new OdbDirectMessageEventArgs(od));
                }
            }));
        }

        public void PostRemoveStatus(long statusId)
        {
            // PostRemoveStatusCompleted fires even when the status is not cached, in which case
            // its argument carries a null status.
            _Twitter.PostRemoveStatus(statusId);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                OdbStatus os;
                if (_StatusDic.TryGetValue(statusId, out os))
                {
                    RemoveStatus(os);
                }
                if (PostRemoveStatusCompleted != null)
                {
                    PostRemoveStatusCompleted(this, new OdbStatusEventArgs(os));
                }
            }));
        }

        public void PostRetweet(long statusId)
        {
            // The returned retweet is merged with user update; UpdateStatus also merges its
            // embedded original and links the two in ReplyStatusDic.
            TwitterStatus ts = _Twitter.PostRetweet(statusId);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                OdbStatus os;
                TryAddAndGetStatus(ts, out os, false, true, false, null);
                if (PostRetweetCompleted != null)
                {
                    PostRetweetCompleted(this, new OdbStatusEventArgs(os));
                }
            }));
        }

        public void PostFavorite(long statusId)
        {
            TwitterStatus ts = _Twitter.PostFavorite(statusId);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                OdbStatus os;
                TryAddAndGetStatus(ts, out os, false, true, false, null);
                // Favorited is set to true whatever the returned status reports, and saved only
                // when it changes.
                if (os.Favorited == false) {
                    os.Favorited = true;
                    os.DBHandle.WriteLater();
                }
                if (PostFavoriteCompleted != null)
                {
                    PostFavoriteCompleted(this, new OdbStatusEventArgs(os));
                }
            }));
        }

        public void PostFollow(string userId)
        {
            TwitterUser tu = _Twitter.PostFollow(userId);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                OdbUser ou;
                // The returned user is merged with update, marked as followed and added to
                // Setting.Friends if not already there.
                TryAddAndGetUser(tu, out ou, true);
                if (ou.Following == false) {
                    ou.Following = true;
                    ou.DBHandle.WriteLater();
                }
                if (!_Setting.Friends.Contains(ou.Id))
                {
                    _Setting.Friends.Add(ou.Id);
                }
                if (PostFollowCompleted != null)
                {
                    PostFollowCompleted(this, new OdbUserEventArgs(ou));
                }
            }));
        }

        public void PostUnFollow(string userId)
        {
            TwitterUser tu = _Twitter.PostUnFollow(userId);
            MISAZO.Utility.Base.SmartBeginInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                OdbUser ou;
                // Mirror of PostFollow: clears Following and removes the id from Setting.Friends.
                TryAddAndGetUser(tu, out ou, true);
                if (ou.Following == true)
                {
                    ou.Following = false;
                    ou.DBHandle.WriteLater();
                }
                if (_Setting.Friends.Contains(ou.Id))
                {
                    _Setting.Friends.Remove(ou.Id);
                }
                if (PostUnFollowCompleted != null)
                {
                    PostUnFollowCompleted(this, new OdbUserEventArgs(ou));
                }
            }));
        }

        //////////////////////////////////////////////////////////////////////
        //キャッシュ検索
        public bool TryGetAndAddUser(long userId, out OdbUser ou)
        {
            // Cache-first lookup by id. A hit returns true; on a miss the user is fetched on the
            // calling thread, merged synchronously on the invoke control's thread, and false is
            // returned even though ou now holds the user.
            if (_UserDic.TryGetValue(userId, out ou))
            {
                //HIT
                return true;
            }
            //MISS
            TwitterUser tu = _Twitter.GetUser(userId);
            // An anonymous method cannot assign an out parameter, so the result travels through
            // tmp; SmartInvoke waits for the delegate, so tmp is set when it returns.
            OdbUser tmp = null;
            MISAZO.Utility.Base.SmartInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                TryAddAndGetUser(tu, out tmp, true);   //追加後の状態を更新しておく
            }));
            ou = tmp;
            return false;
        }

        //キャッシュ検索
        public bool TryGetAndAddUser(string screenName, out OdbUser ou)
        {
            // Same as the id overload, keyed by the lowercased screen name to match how
            // TryAddAndGetUser fills _NameDic.
            if (_NameDic.TryGetValue(screenName.ToLower(), out ou))
            {
                //HIT
                return true;
            }
            //MISS
            TwitterUser tu = _Twitter.GetUser(screenName);
            OdbUser tmp = null;
            MISAZO.Utility.Base.SmartInvoke(_InvokeControl, new MethodInvoker(delegate()
            {
                TryAddAndGetUser(tu, out tmp, true);   //追加後の状態を更新しておく
            }));
            ou = tmp;
            return false;
        }

        /// <summary>
        /// GetOrAdd gets two delegates: the first receives an existing entry, refreshed only when
        /// userUpdate is true; the second builds a new user, indexes its lowercase screen name and
        /// bumps DBInfo.UserCount. UserAdded fires after GetOrAdd returns and only for a new user;
        /// the method returns GetOrAdd's own result.
        /// </summary>
        public bool TryAddAndGetUser(TwitterUser tu, out OdbUser ou, bool userUpdate)
        {
            OdbUser oRet = null;
            bool bAdd = false;
            bool bRet = _UserDic.GetOrAdd(tu.Id,
            delegate(ref OdbUser odbUser)
            {
                oRet = odbUser;
                if (userUpdate)
                {
                    UpdateUser(oRet, tu);
                }
            },
            delegate()
            {
                bAdd = true;
                oRet = new OdbUser(tu, this);
                // _NameDic is written only here, when a user is first created; a screen name
                // change applied later by UpdateUser leaves this index as it was.
                _NameDic.Add(tu.ScreenName.ToLower(), oRet);
                _DBInfo.UserCount++;
                return oRet;
            });
            if (bAdd && UserAdded != null)
            {
                UserAdded(this, new OdbUserEventArgs(oRet));
            }
            ou = oRet;
            return bRet;
        }

        /// <summary>
        /// Short users from search results are cached by FromUserId and are not refreshed once
        /// stored; no blacklist check applies here.
        /// </summary>
        public bool TryAddAndGetUserShort(TwitterStatusShort ts, out OdbUserShort ou)
        {
            OdbUserShort oRet = null;
            bool bAdd = false;
            bool bRet = _UserShortDic.GetOrAdd(ts.FromUserId,
            delegate(ref OdbUserShort odbUserShort)
            {
                oRet = odbUserShort;
            },
            delegate()
            {
                bAdd = true;
                oRet = new OdbUserShort(ts.FromUserId, ts.FromUser, ts.ProfileImageUrl, ts.IsoLanguageCode);
                return oRet;
            });
            if (bAdd && UserShortAdded != null)
            {
                UserShortAdded(this, new OdbUserShortEventArgs(oRet));
            }
            ou = oRet;
            return bRet;
        }

        //ローカルになければ作成、XMLの内容を更新
        public bool TryAddAndGetStatus(TwitterStatus ts, out OdbStatus os, bool isRetweetedStatus, bool userUpdate, bool disableAlert, TargetStatus target)
        {
            // Blacklisted authors are dropped before the cache is touched, giving a null status
            // and false, so callers must handle a null result.
            if (_Setting.BlackListUsers.Contains(ts.User.ScreenName)) {
                os = null;
                return false;
            }
            OdbStatus oRet = null;
            bool bAdd = false;
            // An existing status is refreshed through UpdateStatus; a new one is built from the
            // full payload and counted in DBInfo.
            bool bRet = _StatusDic.GetOrAdd(ts.Id,
            delegate(ref OdbStatus odbStatus)
            {
                oRet = odbStatus;
                UpdateStatus(oRet, ts, userUpdate);
            },
            delegate()
            {
                bAdd = true;
                oRet = new OdbStatus(ts, this, userUpdate);
                _DBInfo.StatusCount++;
                return oRet;
            });
            // Without a target, events and scoring happen only for a new status and only if
            // StatusAdded has subscribers, so with no subscriber a new status is neither spoken
            // nor opened. With IgnoreRetweetedStatus, a retweet original's TalkPoint of 0 becomes
            // -5, below the talk threshold, and its OpenPoint of 0 becomes -5, which opens it.
            if (target == null) {
                if (bAdd && StatusAdded != null) {
                    OdbStatusAddedEventArgs arg = new OdbStatusAddedEventArgs(oRet, this, disableAlert);
                    if (isRetweetedStatus && _Setting.IgnoreRetweetedStatus) {
                        arg.TalkPoint -= 5;
                        arg.OpenPoint -= 5;
                    }
                    StatusAdded(this, arg);
                    StatusAddedAction(arg);
                }
            }
            else {
                // With a target, the target scores the status first; StatusAdded fires only for
                // new statuses, but StatusAddedAction runs for existing ones too, where _TalkedIds
                // and the Opened flag keep a status from being spoken twice.
                OdbStatusAddedEventArgs arg = new OdbStatusAddedEventArgs(oRet, this, disableAlert);
                target.OnStatusAdded(arg);
                if (bAdd && StatusAdded != null) {
                    StatusAdded(this, arg);
                }
                StatusAddedAction(arg);
            }
            os = oRet;
            return bRet;
        }

        //ローカルになければ作成、XMLの内容を更新
        public bool TryAddAndGetStatusShort(TwitterStatusShort ts, out OdbStatus os, bool disableAlert, TargetStatus target)
        {
            // Short search results never overwrite an existing status; new ones are built from the
            // short payload, with the blacklist keyed on FromUser and the same event and scoring
            // rules as TryAddAndGetStatus, minus the retweet penalty.
            if (_Setting.BlackListUsers.Contains(ts.FromUser)) {
                os = null;
                return false;
            }
            OdbStatus oRet = null;
            bool bAdd = false;
            bool bRet = _StatusDic.GetOrAdd(ts.Id,
            delegate(ref OdbStatus odbStatus)
            {
                oRet = odbStatus;
            },
            delegate()
            {
                bAdd = true;
                oRet = new OdbStatus(ts, this);
                _DBInfo.StatusCount++;
                return oRet;
            });
            if (target == null) {
                if (bAdd && StatusAdded != null) {
                    OdbStatusAddedEventArgs arg = new OdbStatusAddedEventArgs(oRet, this, disableAlert);
                    StatusAdded(this, arg);
                    StatusAddedAction(arg);
                }
            }
            else {
                OdbStatusAddedEventArgs arg = new OdbStatusAddedEventArgs(oRet, this, disableAlert);
                target.OnStatusAdded(arg);
                if (bAdd && StatusAdded != null) {
                    StatusAdded(this, arg);
                }
                StatusAddedAction(arg);
            }
            os = oRet;
            return bRet;
        }

        //ローカルになければ作成、XMLの内容を更新
        public bool TryAddAndGetDirectMessage(TwitterDirectMessage td, out OdbDirectMessage od, bool disableAlert, TargetDM target)
        {
            // The blacklist test uses the sender's screen name; on a match nothing is cached and
            // the result is null.
            if (_Setting.BlackListUsers.Contains(td.Sender.ScreenName))
            {
                od = null;
                return false;
            }
            OdbDirectMessage oRet = null;
            bool bAdd = false;
            bool bRet = _DirectMessageDic.GetOrAdd(td.Id,
            delegate(ref OdbDirectMessage odbDirectMessage)
            {
                oRet = odbDirectMessage;
            },
            delegate()
            {
                bAdd = true;
                oRet = new OdbDirectMessage(td, this);
                // New messages also enter the _AllDM timeline keyed by their creation time;
                // existing ones come back unchanged.
                _AllDM.Add(oRet.CreatedAt.ToBinary(), oRet);
                _DBInfo.DirectMessageCount++;
                return oRet;
            });
            // Event and scoring rules follow TryAddAndGetStatus: without a target only new
            // messages with DirectMessageAdded subscribers are scored, with a target every merge
            // is scored.
            if (target == null)
            {
                if (bAdd && DirectMessageAdded != null)
                {
                    OdbDirectMessageAddedEventArgs arg = new OdbDirectMessageAddedEventArgs(oRet, this, disableAlert);
                    DirectMessageAdded(this, arg);
                    DirectMessageAddedAction(arg);
                }
            }
            else
            {
                OdbDirectMessageAddedEventArgs arg = new OdbDirectMessageAddedEventArgs(oRet, this, disableAlert);
                target.OnDirectMessageAdded(arg);
                if (bAdd && DirectMessageAdded != null)
                {
                    DirectMessageAdded(this, arg);
                }
                DirectMessageAddedAction(arg);
            }
            od = oRet;
            return bRet;
        }

        /// <summary>
        /// Field-by-field merge. A null incoming text value is ignored, so partial payloads do not
        /// blank cached data; each change raises UserUpdated with old and new values before the
        /// assignment and marks the user for a deferred write.
        /// </summary>
        public void UpdateUser(OdbUser ou, TwitterUser tu)
        {
            //値を更新する
            bool notSave = false;
            if (ou.ScreenName != tu.ScreenName && tu.ScreenName != null) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.ScreenName, ou.ScreenName, tu.ScreenName)));
                }
                ou.ScreenName = tu.ScreenName;
                notSave = true;
            }
            if (ou.Name != tu.Name && tu.Name != null) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.Name, ou.Name, tu.Name)));
                }
                ou.Name = tu.Name;
                notSave = true;
            }
            if (ou.Description != tu.Description && tu.Description != null) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.Description, ou.Description, tu.Description)));
                }
                ou.Description = tu.Description;
                notSave = true;
            }
            if (ou.Url != tu.Url && tu.Url != null) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.Url, ou.Url, tu.Url)));
                }
                ou.Url = tu.Url;
                notSave = true;
            }
            if (ou.ProfileImageUrl != tu.ProfileImageUrl && tu.ProfileImageUrl != null) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.ProfileImageUrl, ou.ProfileImageUrl, tu.ProfileImageUrl)));
                }
                ou.ProfileImageUrl = tu.ProfileImageUrl;
                notSave = true;
            }
            if (ou.Lang != tu.Lang && tu.Lang != null) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.Lang, ou.Lang, tu.Lang)));
                }
                ou.Lang = tu.Lang;
                notSave = true;
            }
            if (ou.Location != tu.Location && tu.Location != null) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.Location, ou.Location, tu.Location)));
                }
                ou.Location = tu.Location;
                notSave = true;
            }
            if (ou.TimeZone != tu.TimeZone && tu.TimeZone != null) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.TimeZone, ou.TimeZone, tu.TimeZone)));
                }
                ou.TimeZone = tu.TimeZone;
                notSave = true;
            }
            // Numeric and boolean fields have no null case and are compared directly.
            if (ou.UtcOffset != tu.UtcOffset) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.UtcOffset, ou.UtcOffset, tu.UtcOffset)));
                }
                ou.UtcOffset = tu.UtcOffset;
                notSave = true;
            }
            if (ou.FollowersCount != tu.FollowersCount) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.FollowersCount, ou.FollowersCount, tu.FollowersCount)));
                }
                ou.FollowersCount = tu.FollowersCount;
                notSave = true;
            }
            if (ou.FriendsCount != tu.FriendsCount) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.FriendsCount, ou.FriendsCount, tu.FriendsCount)));
                }
                ou.FriendsCount = tu.FriendsCount;
                notSave = true;
            }
            if (ou.ListedCount != tu.ListedCount) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.ListedCount, ou.ListedCount, tu.ListedCount)));
                }
                ou.ListedCount = tu.ListedCount;
                notSave = true;
            }
            // StatusesCount is copied whenever it differs, but only a jump of more than 100
            // schedules a write: 1000 to 1050 stays in memory, 1000 to 1101 is saved. No
            // UserUpdated event is raised for it.
            if (ou.StatusesCount != tu.StatusesCount) {
                if (System.Math.Abs(tu.StatusesCount - ou.StatusesCount) > 100) {
                    notSave = true;
                }
                ou.StatusesCount = tu.StatusesCount;
            }
            // FavouritesCount, Following and Notifications are synced and saved without raising
            // UserUpdated.
            if (ou.FavouritesCount != tu.FavouritesCount) {
                ou.FavouritesCount = tu.FavouritesCount;
                notSave = true;
            }
            if (ou.Following != tu.Following) {
                ou.Following = tu.Following;
                notSave = true;
            }
            if (ou.Notifications != tu.Notifications) {
                ou.Notifications = tu.Notifications;
                notSave = true;
            }
            if (ou.Protected != tu.Protected) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.Protected, ou.Protected, tu.Protected)));
                }
                ou.Protected = tu.Protected;
                notSave = true;
            }
            if (ou.Verified != tu.Verified) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.Verified, ou.Verified, tu.Verified)));
                }
                ou.Verified = tu.Verified;
                notSave = true;
            }
            if (ou.GeoEnabled != tu.GeoEnabled) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.GeoEnabled, ou.GeoEnabled, tu.GeoEnabled)));
                }
                ou.GeoEnabled = tu.GeoEnabled;
                notSave = true;
            }
            if (ou.ContributorsEnabled != tu.ContributorsEnabled) {
                if (UserUpdated != null) {
                    UserUpdated(this, new UserUpdateEventArgs(new UserUpdateInformation(this, ou, UserUpdateInformation.Kind.ContributorsEnabled, ou.ContributorsEnabled, tu.ContributorsEnabled)));
                }
                ou.ContributorsEnabled = tu.ContributorsEnabled;
                notSave = true;
            }
            if (notSave) {
                ou.DBHandle.WriteLater(16);   //更新予約タスク(プロフィール画像ダウンローダー用)
            }
        }

        /// <summary>
        /// Merges a freshly fetched payload into a cached status: completes data from short
        /// results, syncs the favourite flag, records reply and retweet links once, and schedules a
        /// write when anything changed.
        /// </summary>
        public void UpdateStatus(OdbStatus os, TwitterStatus ts, bool userUpdate)
        {
            //値を更新する
            bool notSave = false;
            if (!os.FullInformation) {
                // User.Id 0 means the status points at the placeholder user, so the real author is
                // looked up or added and stored straight into os.User; otherwise the existing
                // author is refreshed when userUpdate is set.
                if (os.User.Id == 0) {
                    //User情報は未完成だった場合
                    TryAddAndGetUser(ts.User, out os.User, userUpdate);
                }
                else if (userUpdate) {
                    UpdateUser(os.User, ts.User);
                }
                // Once full, the short-form FromUserId and ToUserId are cleared; TalkStatus and
                // the Check methods then read os.User instead.
                os.FullInformation = true;
                os.FromUserId = 0;
                os.ToUserId = 0;
                notSave = true;
            }
            else if (userUpdate) {
                UpdateUser(os.User, ts.User);
            }
            if (os.Favorited != ts.Favorited) {
                os.Favorited = ts.Favorited;
                notSave = true;
            }
            // A reply link is filled only while the cached status has none; the status is appended
            // to the parent's collection in ReplyStatusDic, which is created on first use inside
            // _TweetDB.
            if (os.InReplyToStatusId == 0 && ts.InReplyToStatusId != 0) {
                os.InReplyToStatusId = ts.InReplyToStatusId;
                ReplyStatusDic.GetOrAdd(os.InReplyToStatusId,
                delegate(ref OdbCollection<OdbStatus> list)
                {
                    list.Add(os);
                },
                delegate()
                {
                    OdbCollection<OdbStatus> list = new OdbCollection<OdbStatus>(_TweetDB);
                    list.Add(os);
                    return list;
                });
                notSave = true;
            }
            // The embedded original is merged recursively as a retweeted status with alerts
            // disabled; a blacklisted author leaves it null and records no link. Otherwise this
            // retweet is listed under the original's id in ReplyStatusDic next to replies.
            if (os.RetweetedStatus == null && ts.RetweetedStatus != null) {
                TryAddAndGetStatus(ts.RetweetedStatus, out os.RetweetedStatus, true, userUpdate, true, null);
                if (os.RetweetedStatus != null) {
                    ReplyStatusDic.GetOrAdd(os.RetweetedStatus.Id,
                    delegate(ref OdbCollection<OdbStatus> list)
                    {
                        list.Add(os);
                    },
                    delegate()
                    {
                        OdbCollection<OdbStatus> list = new OdbCollection<OdbStatus>(_TweetDB);
                        list.Add(os);
                        return list;
                    });
                }
                notSave = true;
            }
            if (notSave) {
                os.DBHandle.WriteLater(16);
            }
        }

        /// <summary>
        /// Collects the streaming-enabled keywords, users and areas from the target dictionaries
        /// and passes them to the validating overload; the callback runs at once for rejected
        /// requests and later on a pool thread otherwise.
        /// </summary>
        public void BeginStreaming(DlgVoid<BeginStreamingResult> finishAction)
        {
            //FollowからURIを作る
            List<string> track = new List<string>();
            List<long> follow = new List<long>();
            List<RectangleF> location = new List<RectangleF>();
            foreach (TargetKeyword tk in _TargetKeywords.Values) {
                if (tk.StreamingCheck) {
                    track.Add(tk.StreamingQuery);
                }
            }
            foreach (TargetUser tu in _TargetUsers.Values) {
                if (tu.StreamingCheck) {
                    follow.Add(tu.UserId);
                }
            }
            foreach (TargetGeo tg in _TargetGeos.Values) {
                if (tg.StreamingCheck) {
                    location.Add(tg.Area);
                }
            }

            BeginStreaming(track, follow, location, finishAction);
        }

        private void BeginStreaming(IList<string> track, IList<long> follow, IList<RectangleF> location, DlgVoid<BeginStreamingResult> finishAction)
        {
            // The callback is stored before validation, so a rejected call still replaces the one
            // the disconnect handler reuses.
            _BeginStreamingFinishAction = finishAction;
            // Checks run in order: no filters at all, an existing stream, then each count against
            // its WebTwitter maximum; the first failure reports through the callback and returns,
            // leaving the current filter lists untouched.
            if (track.Count == 0 && follow.Count == 0 && location.Count == 0) {
                if (_BeginStreamingFinishAction != null) {
                    _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.EmptyTarget, null));
                }
                return;
            }
            if (_Streaming != null) {
                if (_BeginStreamingFinishAction != null) {
                    _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.Exception, new InvalidOperationException("既にストリーミング取得中です。")));
                }
                return;
            }
            // Each limit comes from a WebTwitter constant, and the error message names that limit.
            if (track.Count > WebTwitter.STREAMING_TRACK_MAX) {
                if (_BeginStreamingFinishAction != null) {
                    _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.Exception, new InvalidOperationException(string.Format("ストリーミング取得で指定できるキーワードは{0}件までです。", WebTwitter.STREAMING_TRACK_MAX))));
                }
                return;
            }
            if (follow.Count > WebTwitter.STREAMING_FOLLOW_MAX) {
                if (_BeginStreamingFinishAction != null) {
                    _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.Exception, new InvalidOperationException(string.Format("ストリーミング取得で指定できるユーザーは{0}件までです。", WebTwitter.STREAMING_FOLLOW_MAX))));
                }
                return;
            }
            if (location.Count > WebTwitter.STREAMING_LOCATION_MAX) {
                if (_BeginStreamingFinishAction != null) {
                    _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.Exception, new InvalidOperationException(string.Format("ストリーミング取得で指定できる位置は{0}件までです。", WebTwitter.STREAMING_LOCATION_MAX))));
                }
                return;
            }

            _StreamingTracks = track;
            _StreamingFollows = follow;
            _StreamingLocations = location;

            StringBuilder sbTrack = new StringBuilder();
            StringBuilder sbFollow = new StringBuilder();
            StringBuilder sbLocation = new StringBuilder();

            // Filters become comma-separated strings: keywords as given and user ids as decimal
            // numbers.
            foreach (string k in _StreamingTracks) {
                if (sbTrack.Length > 0) {
                    sbTrack.Append(',');
                }
                sbTrack.Append(k);
            }
            foreach (long l in _StreamingFollows) {
                if (sbFollow.Length > 0) {
                    sbFollow.Append(',');
                }
                sbFollow.Append(l.ToString());
            }
            foreach (RectangleF r in _StreamingLocations) {
                if (sbLocation.Length > 0) {
                    sbLocation.Append(',');
                }
                // Each area adds four numbers, left,top,right,bottom: RectangleF(139, 35, 1, 1)
                // gives "139,35,140,36", and a second area appends four more after a comma, so the
                // string reads in groups of four.
                sbLocation.Append(string.Format("{0},{1},{2},{3}", r.Left, r.Top, r.Right, r.Bottom));
            }

            // Connecting happens on a pool thread, so the finish callback and StreamingConnected
            // are raised there, not on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                try {
                    // _Streaming is assigned before the handlers are attached and before Start, so
                    // an EndStreaming running meanwhile can dispose it; that case ends in the
                    // WebException branch below.
                    _Streaming = _Twitter.CreateStreamingFilter(_Setting.StreamingFilterCount,
                        sbTrack.ToString(), sbFollow.ToString(), sbLocation.ToString());
                    _Streaming.TwitterStatusReceived += new TwitterStatusReceivedEventHandler(_Streaming_TwitterStatusReceived);
                    _Streaming.TwitterDeleteReceived += new TwitterDeleteReceivedEventHandler(_Streaming_TwitterDeleteReceived);
                    _Streaming.TwitterLimitReceived += new TwitterLimitReceivedEventHandler(_Streaming_TwitterLimitReceived);
                    _Streaming.TwitterDisconnected += new TwitterDisconnectedEventHandler(_Streaming_TwitterDisconnected);
                    _Streaming.TwitterStreamingError += new TwitterStreamingErrorEventHandler(_Streaming_TwitterStreamingError);

                    _Streaming.Start(true);

                    if (_BeginStreamingFinishAction != null)
                    {
                        _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.OK, null));
                    }
                    if (StreamingConnected != null) {
                        StreamingConnected(this, EventArgs.Empty);
                    }
                }
                catch (System.Net.WebException we) {
                    // A WebException with a live stream object is reported as Exception and
                    // followed by teardown with the disconnect event; if the stream is already
                    // gone or disposed, the result is Cancel.
                    if (_Streaming != null && !_Streaming.Disposed) {
                        if (_BeginStreamingFinishAction != null)
                        {
                            _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.Exception, we));
                        }
                        EndStreaming(true);
                    }
                    else {
                        if (_BeginStreamingFinishAction != null)
                        {
                            _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.Cancel, null));
                        }
                    }
                }
                catch (Exception e) {
                    // Other exceptions, including ones from CreateStreamingFilter before
                    // _Streaming is set, are reported as Exception; EndStreaming does nothing when
                    // _Streaming is null.
                    if (_BeginStreamingFinishAction != null)
                    {
                        _BeginStreamingFinishAction(new BeginStreamingResult(BeginStreamingResult.ResultKind.Exception, e));
                    }
                    EndStreaming(true);
                }
            });
        }

        /// <summary>
        /// Disposes the stream and clears the filter lists; the flag decides whether
        /// StreamingDisconnected is raised. Does nothing when no stream exists.
        /// </summary>
        public void EndStreaming(bool raiseStreamingDisconnectedEvent)
        {
            if (_Streaming != null) {
                _Streaming.Dispose();
                _Streaming = null;
                _StreamingTracks = null;
                _StreamingFollows = null;
                _StreamingLocations = null;
                if (raiseStreamingDisconnectedEvent && StreamingDisconnected != null)
                {
                    StreamingDisconnected(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Drains the queue in one locked snapshot and clears it, then merges outside the lock so
        /// the streaming thread can keep enqueuing during the merge.
        /// </summary>
        public void ProcessStreamingQueue()
        {
            TwitterStatus[] statusses = null;
            lock (_StreamingQueue) {
                if (_StreamingQueue.Count > 0) {
                    statusses = _StreamingQueue.ToArray();
                    _StreamingQueue.Clear();
                }
            }
            if (statusses != null) {
                TwitterStatusListEventArgs arg = new TwitterStatusListEventArgs(statusses);
                try {
                    if (BeforeProcessStreamingQueue != null) {
                        BeforeProcessStreamingQueue(this, arg);
                    }
                    // Each status is merged on its own: an IOException is logged as a damaged
                    // cache and other exceptions are dropped, so one bad status does not stop the
                    // rest. AfterProcessStreamingQueue fires in finally even when the Before
                    // handler throws.
                    foreach (TwitterStatus ts in statusses) {
                        try {
                            OdbStatus os;
                            TryAddAndGetStatus(ts, out os, false, true, false, null);
                        }
                        catch (System.IO.IOException) {
                            Log.Add("ProcessStreamingQueue-例外発生-A", _TweetCacheBrokenMessage, LogType.Warning);
                        }
                        catch (Exception) {
                        }
                    }
                }
                finally {
                    if (AfterProcessStreamingQueue != null) {
                        AfterProcessStreamingQueue(this, arg);
                    }
                }
            }
        }

        /// <summary>
        /// Picks a template by relationship and queues the text for speech. Own statuses use the
        /// MyReply or MyStatus template; full statuses are tested for being about me, a mention, a
        /// reply to a cached user, or other; statuses without full data use TalkFormatOther. Any
        /// exception, format errors included, is swallowed and nothing is spoken.
        /// </summary>
        public void TalkStatus(OdbStatus os)
        {
            try {
                string talk;
                if (CheckStatusIsMine(os)) {
                    // Own reply to a cached user uses TalkFormatMyReply with that user's details;
                    // a reply to an uncached user, or no reply, uses TalkFormatMyStatus.
                    if (os.InReplyToUserId != 0 && _UserDic.TryGetValue(os.InReplyToUserId, out OdbUser ou)) {
                        talk = string.Format(_Setting.TalkFormatMyReply, os.TextEx, ou.ScreenName, ou.Name, ou.Location, ou.Description);
                    }
                    else {
                        talk = string.Format(_Setting.TalkFormatMyStatus, os.TextEx);
                    }
                }
                else if (os.FullInformation) {
                    if (CheckStatusAboutMe(os)) {
                        // About-me statuses split on whether they answer a specific status: no
                        // parent id means TalkFormatToMe, otherwise TalkFormatReply.
                        if (os.InReplyToStatusId == 0) {
                            talk = string.Format(_Setting.TalkFormatToMe, os.TextEx, os.User.ScreenName, os.User.Name, os.User.Location, os.User.Description);
                        }
                        else {
                            talk = string.Format(_Setting.TalkFormatReply, os.TextEx, os.User.ScreenName, os.User.Name, os.User.Location, os.User.Description);
                        }
                    }
                    else if (os.TextEx.Contains("@" + _ScreenName)) {
                        talk = string.Format(_Setting.TalkFormatMention, os.TextEx, os.User.ScreenName, os.User.Name, os.User.Location, os.User.Description);
                    }
                    else if (os.InReplyToUserId != 0 && _UserDic.TryGetValue(os.InReplyToUserId, out OdbUser ou)) {
                        // Reply to someone other than me: {3} and {4} carry the target's screen
                        // name and display name.
                        talk = string.Format(_Setting.TalkFormatOtherReply, os.TextEx, os.User.ScreenName, os.User.Name, ou.ScreenName, ou.Name);
                    }
                    else {
                        talk = string.Format(_Setting.TalkFormatOther, os.TextEx, os.User.ScreenName, os.User.Name, os.User.Location, os.User.Description);
                    }
                }
                else {
                    string screenName, name;
                    if (_UserShortDic.TryGetValue(os.FromUserId, out OdbUserShort ou)) {
                        // Short users have no display name, so the screen name fills both slots,
                        // and 不明 stands in when the user is not cached.
                        screenName = name = ou.ScreenName;
                    }
                    else {
                        screenName = name = "不明";
                    }
                    talk = string.Format(_Setting.TalkFormatOther, os.TextEx, screenName, name, string.Empty, string.Empty);
                }
                // The id returned by AddTalkTask is the key _TimerCallback later compares with
                // DifferenceModel.Talk.NowTaskId; SortedDictionary.Add throws on a repeated id,
                // which the catch below absorbs.
                int id = DifferenceModel.Talk.AddTalkTask(talk);
                lock (_TalkingIds) _TalkingIds.Add(id, os);
            }
            catch (Exception) {
                //何もしない
            }
        }

        /// <summary>
        /// Same as TalkStatus for direct messages: my own DMs describe the recipient, others the
        /// sender. There is no try/catch here, so a format error or repeated task id reaches the
        /// caller of DirectMessageAddedAction.
        /// </summary>
        public void TalkDirectMessage(OdbDirectMessage od)
        {
            string talk;
            if (CheckIdIsMine(od.Sender.Id))
            {
                talk = string.Format(_Setting.TalkFormatMyDM, od.Text, od.Recipient.ScreenName, od.Recipient.Name, od.Recipient.Location, od.Recipient.Description);
            }
            else
            {
                talk = string.Format(_Setting.TalkFormatDM, od.Text, od.Sender.ScreenName, od.Sender.Name, od.Sender.Location, od.Sender.Description);
            }
            int id = DifferenceModel.Talk.AddTalkTask(talk);
            lock (_TalkingIds) _TalkingIds.Add(id, od);
        }

        /// <summary>
        /// Queries the OAuth rate limit, stores limit, remaining and reset time, and rearms the
        /// one-shot timer for reset time plus delay. Exceptions from the query propagate, which the
        /// timer callback uses to enter its retry path.
        /// </summary>
        public TwitterRateLimit UpdateRateLimitOAuth()
        {
            TwitterRateLimit tr = _Twitter.GetRateLimit(true);
            _ApiRemainingHitsOAuth = tr.RemainingHits;
            _ApiHourlyLimitOAuth = tr.HourlyLimit;
            _ApiResetTimeOAuth = tr.ResetTime;

            //次回更新時間を設定する
            long interval = (long)ApiNextUpdateOAuth.TotalMilliseconds;
            if (interval <= 0)
            {
                interval = 1800000;
            }
            if (_ApiRateLimitTimerOAuth != null) {
                _ApiRateLimitTimerOAuth.Change(interval, Timeout.Infinite);
            }

            if (ApiOAuthUpdated != null)
            {
                ApiOAuthUpdated(this, EventArgs.Empty);
            }

            return tr;
        }

        /// <summary>
        /// Same as UpdateRateLimitOAuth for the Normal channel, with the delay taken from
        /// ApiNextUpdateNormal.
        /// </summary>
        public TwitterRateLimit UpdateRateLimitNormal()
        {
            TwitterRateLimit tr = _Twitter.GetRateLimit(false);
            _ApiRemainingHitsNormal = tr.RemainingHits;
            _ApiHourlyLimitNormal = tr.HourlyLimit;
            _ApiResetTimeNormal = tr.ResetTime;

            //次回更新時間を設定する
            long interval = (long)ApiNextUpdateNormal.TotalMilliseconds;
            if (interval <= 0)
            {
                interval = 1800000;
            }
            if (_ApiRateLimitTimerNormal != null) {
                _ApiRateLimitTimerNormal.Change(interval, Timeout.Infinite);
            }

            if (ApiNormalUpdated != null)
            {
                ApiNormalUpdated(this, EventArgs.Empty);
            }

            return tr;
        }

        /// <summary>
        /// Follows up to four redirect hops while the URL still matches a shortener pattern, using
        /// the cache where it can and otherwise sending a HEAD request with auto-redirect off and
        /// reading Location. A short link that redirects to another short link and then to a plain
        /// page takes two hops and leaves on the third check. Exceptions from GetResponse are not
        /// caught and reach the caller.
        /// </summary>
        public string ExpandShortUrl(string url)
        {
            string expandedUrl = url;
            string beforeUrl = url;
            // i runs 0, 1, 2, 3, so at most four hops; after the last, whatever URL was reached is
            // returned even if it is still short.
            for (int i = 0, n = 3; i <= n; i++)
            {
                if (_RegexUrlShortenerA.IsMatch(expandedUrl) || _RegexUrlShortenerB.IsMatch(expandedUrl))
                {
                    if (_ShortUrlDic.TryGetValue(expandedUrl, out OdbString os))
                    {
                        expandedUrl = os.Data;
                    }
                    else
                    {
                        // WebRequest.Create returns a non-HTTP request for other schemes, so the
                        // as-cast gives null and expansion stops with the URL reached so far.
                        System.Net.HttpWebRequest req = System.Net.WebRequest.Create(expandedUrl) as System.Net.HttpWebRequest;
                        if (req == null)
                        {
                            break;
                        }
                        req.Method = "HEAD";
                        req.UserAgent = _Twitter.OAuth.UserAgent;
                        req.AllowAutoRedirect = false;
                        // MaximumResponseHeadersLength is measured in kilobytes, so headers up to
                        // 1024 KB are accepted; connect timeout is 10 s and read/write timeout 15
                        // s.
                        req.MaximumResponseHeadersLength = 1024;
                        req.Timeout = 10000;
                        req.ReadWriteTimeout = 15000;
                        req.KeepAlive = true;
                        System.Net.HttpWebResponse res = req.GetResponse() as System.Net.HttpWebResponse;
                        if (res == null)
                        {
                            break;
                        }
                        try
                        {
                            try
                            {
                                // The raw header block is decoded with the response charset and
                                // searched per line, case-insensitively, for Location up to the
                                // line end; if that fails or finds nothing, the parsed Headers
                                // collection is read instead. An empty or unknown CharacterSet
                                // makes GetEncoding throw, which leads to the same fallback.
                                Encoding headerEncoding = Encoding.GetEncoding(res.CharacterSet);
                                string head = headerEncoding.GetString(res.Headers.ToByteArray());
                                Match m = _RegexLocationHeader.Match(head);
                                if (m.Success)
                                {
                                    expandedUrl = m.Groups[1].Value;
                                }
                                else
                                {
                                    expandedUrl = res.Headers["location"];
                                }
                            }
                            catch
                            {
                                //例外が発生したら素直にHTTPレスポンスヘッダから読む
                                expandedUrl = res.Headers["location"];
                            }
                        }
                        finally
                        {
                            res.Close();
                        }
                        //相対URLなら絶対URLに修正
                        if (!string.IsNullOrEmpty(expandedUrl) && !Uri.IsWellFormedUriString(expandedUrl, UriKind.Absolute))
                        {
                            Uri uri = new Uri(new Uri(beforeUrl), expandedUrl);
                            expandedUrl = uri.AbsoluteUri;
                        }
                        // No Location at all means the URL was not a redirect: the previous URL is
                        // restored and the loop stops without caching.
                        if (string.IsNullOrEmpty(expandedUrl))
                        {
                            expandedUrl = beforeUrl;
                            break;
                        }

                        // Each hop is cached under the URL it started from, so later lookups
                        // replay the chain hop by hop, and the short URL counter in DBInfo grows
                        // by one.
                        _ShortUrlDic.Add(beforeUrl, new OdbString(expandedUrl));
                        _DBInfo.ShortUrlCount++;
                    }
                }
                else
                {
                    //URL短縮サービスURLパターンにマッチしない
                    break;
                }
                // The resolved URL becomes the next hop's starting point and cache key.
                beforeUrl = expandedUrl;
            }
            return expandedUrl;
        }

        /// <summary>
        /// Cache-only variant that never touches the network. Returns false when a short hop is not
        /// cached yet; true with null when the input is not a short URL at all; otherwise true with
        /// the last cached target.
        /// </summary>
        public bool TryExpandedShortUrlLocal(string url, out string expandedUrl)
        {
            string str = url;
            for (int i = 0, n = 3; i <= n; i++)
            {
                if (_RegexUrlShortenerA.IsMatch(str) || _RegexUrlShortenerB.IsMatch(str))
                {
                    if (_ShortUrlDic.TryGetValue(str, out OdbString os))
                    {
                        str = os.Data;
                    }
                    else
                    {
                        expandedUrl = null;
                        return false;
                    }
                }
                else
                {
                    //URL短縮サービスURLパターンにマッチしない
                    if (i == 0)
                    {
                        // On the first pass a non-matching URL means there was nothing to expand,
                        // reported as true with null; on later passes it is the final target.
                        expandedUrl = null;
                        return true;
                    }
                    else
                    {
                        expandedUrl = str;
                        return true;
                    }
                }
            }
            // After four cached hops the result may still match a shortener pattern; it is
            // returned as found.
            expandedUrl = str;
            return true;
        }

        /// <summary>
        /// Gate for OAuth API calls: true while the local count of remaining hits is above 0,
        /// otherwise logs the scheduled reset time and returns false.
        /// </summary>
        internal bool CheckApiRimitOAuth(string source)
        {
            if (_ApiRemainingHitsOAuth > 0) {
                return true;
            }
            Log.Add("API制限(OAuth)-" + source, "API制限回数を超えています。リセット予定：" + _ApiResetTimeOAuth.ToString("yyyy/MM/dd HH:mm"), LogType.Information);
            return false;
        }
        /// <summary>
        /// Same gate for the Normal channel.
        /// </summary>
        internal bool CheckApiRimitNormal(string source)
        {
            if (_ApiRemainingHitsNormal > 0) {
                return true;
            }
            Log.Add("API制限(Normal)-" + source, "API制限回数を超えています。リセット予定：" + _ApiResetTimeNormal.ToString("yyyy/MM/dd HH:mm"), LogType.Information);
            return false;
        }

        internal bool CheckIdIsMine(long id)
        {
            return id == _UserId;
        }

        internal bool CheckStatusIsMine(OdbStatus status)
        {
            return status.User.Id == _UserId;
        }

        internal bool CheckStatusAboutMe(OdbStatus status)
        {
            // Screen-name tests are skipped when _ScreenName is empty, since "@" alone would match
            // any mention.
            bool check = !string.IsNullOrEmpty(_ScreenName);

            //自分のツイートは自分宛てとはみなさない
            if (status.User.Id == _UserId) {
                return false;
            }
            //返信先UserIdが自分のとき
            if (status.InReplyToUserId != 0 && status.InReplyToUserId == _UserId) {
                return true;
            }
            //RT元のUserIdが自分のとき
            if (status.RetweetedStatus != null && status.RetweetedStatus.User.Id == _UserId) {
                return true;
            }
            //返信先ScreenNameが自分のとき
            if (!string.IsNullOrEmpty(status.InReplyToScreenName)) {
                if (check && status.InReplyToScreenName.Equals(_ScreenName)) {
                    return true;
                }
            }
            //文中に自分のScreenNameを含む
            if (check && status.TextEx.Contains("@" + _ScreenName)) {
                return true;
            }
            //返信先のツイートが自分のとき                
            if (status.InReplyToStatusId != 0) {
                // Only a parent already in _StatusDic can be checked; an uncached parent does not
                // count.
                if (_StatusDic.TryGetValue(status.InReplyToStatusId, out OdbStatus os) && os.User.Id == _UserId) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same tests as CheckStatusAboutMe for any user id and screen name. string.Equals and
        /// Contains compare ordinally and case-sensitively, so the screen name must match the
        /// casing used in statuses.
        /// </summary>
        internal bool CheckStatusAboutUser(OdbStatus status, long userId, string screenName)
        {
            bool check = !string.IsNullOrEmpty(screenName);

            //自分のユーザー宛てのツイートは除外する
            if (status.User.Id == userId) {
                return false;
            }
            //返信先UserIdが自分のとき
            if (status.InReplyToUserId != 0 && status.InReplyToUserId == userId) {
                return true;
            }
            //RT元のUserIdが自分のとき
            if (status.RetweetedStatus != null && status.RetweetedStatus.User.Id == userId) {
                return true;
            }
            //返信先ScreenNameが自分のとき
            if (!string.IsNullOrEmpty(status.InReplyToScreenName)) {
                if (check && status.InReplyToScreenName.Equals(screenName)) {
                    return true;
                }
            }
            //文中に自分のScreenNameを含む
            if (check && status.TextEx.Contains("@" + screenName)) {
                return true;
            }
            //返信先のツイートがユーザー自身のとき                
            if (status.InReplyToStatusId != 0) {
                if (_StatusDic.TryGetValue(status.InReplyToStatusId, out OdbStatus os) && os.User.Id == userId) {
                    return true;
                }
            }
            return false;
        }

        private void StatusAddedAction(OdbStatusAddedEventArgs arg)
        {
            // Friend bonus: +1 to both scores when FriendAddPoint is on, the author is a friend,
            // and the author is not a TargetUser.
            if (_Setting.FriendAddPoint && arg.IsFriend && !_TargetUsers.ContainsKey(arg.Status.User.Id))
            {
                arg.TalkPoint += 1;
                arg.OpenPoint += 1;
            }
            // Talk threshold: a positive TalkPoint, or 0 with TalkAtZeroPoint. DisableAlert, an
            // opened status or an id already in _TalkedIds suppresses it. The id is recorded even
            // when TalkEnable is off, so turning speech on later does not replay old statuses.
            if (arg.TalkPoint > 0 || (arg.TalkPoint == 0 && _Setting.TalkAtZeroPoint)) {
                if (!arg.DisableAlert && !arg.Status.Opened && !_TalkedIds.Contains(arg.Status.Id)) {
                    if (_Setting.TalkEnable) {
                        TalkStatus(arg.Status);
                    }
                    _TalkedIds.Add(arg.Status.Id, false);
                }
            }
            // The open rule mirrors the talk rule: a negative OpenPoint, or 0 when
            // NotOpenAtZeroPoint is false, marks the status read. OpenPoint 0 with default
            // settings stays unread; -5 from the retweet penalty opens it.
            if (arg.OpenPoint < 0 || (arg.OpenPoint == 0 && !_Setting.NotOpenAtZeroPoint)) {
                if (!arg.Status.Opened) {
                    OpenStatus(arg.Status);
                }
            }
            if (StatusAddedAfter != null) {
                StatusAddedAfter(this, arg);
            }
        }

        /// <summary>
        /// Same thresholds as StatusAddedAction without the friend bonus; here DisableAlert blocks
        /// automatic opening rather than speech. Status and DM ids share _TalkedIds.
        /// </summary>
        private void DirectMessageAddedAction(OdbDirectMessageAddedEventArgs arg)
        {
            if (arg.TalkPoint > 0 || (arg.TalkPoint == 0 && _Setting.TalkAtZeroPoint))
            {
                if (!arg.DirectMessage.Opened && !_TalkedIds.Contains(arg.DirectMessage.Id))
                {
                    if (_Setting.TalkEnable)
                    {
                        TalkDirectMessage(arg.DirectMessage);
                    }
                    _TalkedIds.Add(arg.DirectMessage.Id, false);
                }
            }
            if (arg.OpenPoint < 0 || (arg.OpenPoint == 0 && !_Setting.NotOpenAtZeroPoint))
            {
                if (!arg.DisableAlert && !arg.DirectMessage.Opened)
                {
                    OpenDirectMessage(arg.DirectMessage);
                }
            }
            if (DirectMessageAddedAfter != null)
            {
                DirectMessageAddedAfter(this, arg);
            }
        }

        /// <summary>
        /// Counts cached images in DBInfo as the image cache reports each new item.
        /// </summary>
        private void _ImageCache_ItemAdded(object sender, OdbWebImageCache.ItemAddedEventArgs args)
        {
            _DBInfo.ImageCount++;
        }

        /// <summary>
        /// Runs on the streaming thread and only enqueues, leaving the cache merge to
        /// ProcessStreamingQueue; failures are logged and dropped.
        /// </summary>
        private void _Streaming_TwitterStatusReceived(object sender, TwitterStatusReceivedEventArgs args)
        {
            try {
                _StreamingAddCount++;
                lock (_StreamingQueue) {
                    _StreamingQueue.Enqueue(args.Status);
                }
            }
            catch (Exception ex) {
                Log.Add("Streaming-Status-Callback", ex.ToString(), LogType.Warning);
            }
        }

        private void _Streaming_TwitterDeleteReceived(object sender, TwitterDeleteReceivedEventArgs args)
        {

        }

        private void _Streaming_TwitterLimitReceived(object sender, TwitterLimitReceivedEventArgs args)
        {

        }

        /// <summary>
        /// If the previous automatic reconnect was under five minutes ago, the stream is ended with
        /// the disconnect event; otherwise it reconnects quietly with the stored callback. Drops at
        /// 10:00 and 10:03 give one reconnect, then an end; drops at 10:00 and 10:06 both
        /// reconnect. BeginStreaming re-reads the target dictionaries, so target changes take
        /// effect on reconnect.
        /// </summary>
        private void _Streaming_TwitterDisconnected(object sender, TwitterDisconnectedEventArgs args)
        {
            if (!_Disposed) {
                //ストリームリトライ
                if (DateTime.Now - _PrvDisconnectedTime < TimeSpan.FromMinutes(5)) {
                    //五分連続で切断されたら諦める
                    Log.Add("Twitter-Streaming", "TwitterのストリーミングAPIが切断されました。\n　" + (args.Exception == null ? string.Empty : args.Exception.ToString()), LogType.Warning);
                    EndStreaming(true);
                }
                else {
                    Log.Add("Twitter-Streaming", "TwitterのストリーミングAPIが切断されました。再接続を試みます。\n　" + (args.Exception == null ? string.Empty : args.Exception.ToString()), LogType.Information);
                    // EndStreaming(false) clears _Streaming without the event, so BeginStreaming's
                    // already-streaming check passes.
                    EndStreaming(false);
                    BeginStreaming(_BeginStreamingFinishAction);
                    _PrvDisconnectedTime = DateTime.Now;
                }
            }
        }

        private void _Streaming_TwitterStreamingError(object sender, TwitterStreamingErrorEventArgs args)
        {

        }

        //ReceiveStarted
        private void _Twitter_OAuth_ReceiveOAuthStarted(object sender, OAuthReceiveEventArgs arg)
        {
            //ここではポストメソッドは排除
            if (arg.Url.Contains("http://api.twitter.com/1/account/rate_limit_status.json"))
            {
                return;
            }
            else if (arg.Url.Contains("http://api.twitter.com/1/statuses/update.xml"))
            {
                return;
            }
            else if (arg.Url.Contains("http://api.twitter.com/1/direct_messages/new.xml"))
            {
                return;
            }
            else if (arg.Url.Contains("http://api.twitter.com/1/statuses/retweet/"))
            {
                return;
            }
            else if (arg.Url.Contains("http://api.twitter.com/1/favorites/create/"))
            {
                return;
            }
            else if (arg.Url.Contains("http://api.twitter.com/1/friendships/create/"))
            {
                return;
            }

            // Every other OAuth request costs one hit from the local count before the response
            // arrives; the count stops at 0 and listeners are told. Rate-limit queries and the
            // posting endpoints listed above are not counted here.
            _ApiRemainingHitsOAuth--;
            if (_ApiRemainingHitsOAuth < 0) {
                _ApiRemainingHitsOAuth = 0;
            }
            if (ApiOAuthUpdated != null)
            {
                ApiOAuthUpdated(this, EventArgs.Empty);
            }
        }

        //ReceiveNormalStarted
        private void _Twitter_OAuth_ReceiveNormalStarted(object sender, OAuthReceiveEventArgs arg)
        {
            //ここではポストメソッドは排除
            if (arg.Url.Contains("http://api.twitter.com/1/account/rate_limit_status"))
            {
                return;
            }
            // Normal requests are counted the same way, with only rate-limit queries left out.
            _ApiRemainingHitsNormal--;
            if (_ApiRemainingHitsNormal < 0)
            {
                _ApiRemainingHitsNormal = 0;
            }
            if (ApiNormalUpdated != null)
            {
                ApiNormalUpdated(this, EventArgs.Empty);
            }
        }

        private void _Twitter_OAuth_ReceiveOAuthFinished(object sender, OAuthReceiveEventArgs arg)
        {
            try {
                // After a response, the X-RateLimit-Limit and X-RateLimit-Remaining headers
                // overwrite the local estimate, and the event fires only when a value changed.
                // Both are parsed before either is stored, so a missing or non-numeric header
                // throws in int.Parse and leaves both counters as they were.
                int limit = int.Parse(_Twitter.OAuth.ReceiveHeaders["X-RateLimit-Limit"]);
                int remaining = int.Parse(_Twitter.OAuth.ReceiveHeaders["X-RateLimit-Remaining"]);
                bool updated = false;
                if (_ApiHourlyLimitOAuth != limit) {
                    _ApiHourlyLimitOAuth = limit;
                    updated = true;
                }
                if (_ApiRemainingHitsOAuth != remaining) {
                    _ApiRemainingHitsOAuth = remaining;
                    updated = true;
                }
                if (updated && ApiOAuthUpdated != null) {
                    ApiOAuthUpdated(this, EventArgs.Empty);
                }
            }
            catch { 
                //何もしない
            }
        }

        private void _Twitter_OAuth_ReceiveNormalFinished(object sender, OAuthReceiveEventArgs arg)
        {
            try {
                // Same header handling for the Normal channel.
                int limit = int.Parse(_Twitter.OAuth.ReceiveHeaders["X-RateLimit-Limit"]);
                int remaining = int.Parse(_Twitter.OAuth.ReceiveHeaders["X-RateLimit-Remaining"]);
                bool updated = false;
                if (_ApiHourlyLimitNormal != limit) {
                    _ApiHourlyLimitNormal = limit;
                    updated = true;
                }
                if (_ApiRemainingHitsNormal != remaining) {
                    _ApiRemainingHitsNormal = remaining;
                    updated = true;
                }
                if (updated && ApiNormalUpdated != null) {
                    ApiNormalUpdated(this, EventArgs.Empty);
                }
            }
            catch {
                //何もしない
            }
        }

        //TimerCallback
        private void _TimerCallback(object obj)
        {
            // Runs every 500 ms on a pool thread and turns the speech engine's current task id and
            // playing flag into TalkEnd and TalkBegin events.
            try {
                int nowTaskId = DifferenceModel.Talk.NowTaskId;
                bool nowPlaying = DifferenceModel.Talk.NowPlaying;

                if (_NowTalkingItem != null) {
                    // The current item ends when the engine moved to another task or stopped
                    // playing; _NowTalkingItem is cleared inside the subscriber check, so with no
                    // TalkEnd handler it stays set.
                    if (_NowTalkingItem.TalkTaskId != nowTaskId || !nowPlaying) {
                        if (TalkEnd != null) {
                            TalkEnd(this, _NowTalkingItem);
                            _NowTalkingItem = null;
                        }
                    }
                }

                object talkItem;
                bool talking;
                // _TalkingIds is added to by Talk on the UI thread while this runs on a pool thread.
                lock (_TalkingIds) talking = _TalkingIds.TryGetValue(nowTaskId, out talkItem);
                // A queued item matching the engine's current task starts speaking;
                // _NowTalkingItem is set and TalkBegin raised only when TalkBegin has subscribers.
                if (talking) {
                    if (TalkBegin != null) {
                        _NowTalkingItem = new TalkEventArgs(nowTaskId, talkItem);
                        TalkBegin(this, _NowTalkingItem);
                    }
                }

                // Keys are sorted, so the scan stops at the first id above the current one and
                // removes every id up to and including it, which announces each task at most once.
                // With keys 3, 5 and 8 and current task 5, item 5 is announced and only 8 remains.
                List<int> removeKeys = new List<int>();
                lock (_TalkingIds) {
                    foreach (KeyValuePair<int, object> kv in _TalkingIds) {
                        if (kv.Key > nowTaskId) {
                            break;
                        }
                        removeKeys.Add(kv.Key);
                    }
                    foreach (int key in removeKeys) {
                        _TalkingIds.Remove(key);
                    }
                }
            }
            catch (Exception) {
            }
        }

        //apiRateLimitTimerCallbackOauth
        private void ApiRateLimitTimerCallbackOAuth(object obj)
        {
            // Two-phase cycle. With the flag clear, the tick sets it and queries the server, which
            // rearms the timer for the reset moment. With the flag set, the reset is taken as
            // done: remaining goes back to the hourly limit, the reset time moves one hour ahead,
            // the timer rearms for 30 minutes and the flag clears. A failed query clears the flag,
            // sets the reset time 30 minutes ahead and retries then.
            if (_ApiRateLimitTimerOAuth != null) {
                if (_ApiResetFaseOAuth) {
                    _ApiResetFaseOAuth = false;
                    _ApiRemainingHitsOAuth = _ApiHourlyLimitOAuth;
                    _ApiResetTimeOAuth = _ApiResetTimeOAuth.AddHours(1);
                    if (_ApiRateLimitTimerOAuth != null) {
                        _ApiRateLimitTimerOAuth.Change(1800000, Timeout.Infinite);
                    }
                    if (ApiOAuthUpdated != null)
                    {
                        ApiOAuthUpdated(this, EventArgs.Empty);
                    }
                }
                else {
                    try {
                        // The flag is set before the call so that the tick it schedules performs
                        // the reset phase.
                        _ApiResetFaseOAuth = true;
                        UpdateRateLimitOAuth();
                    }
                    catch {                    
                        _ApiResetFaseOAuth = false;
                        _ApiResetTimeOAuth = DateTime.Now.AddMinutes(30);
                        if (_ApiRateLimitTimerOAuth != null) {
                            _ApiRateLimitTimerOAuth.Change(1800000, Timeout.Infinite);
                        }
                    }
                }
            }
        }

        //apiRateLimitTimerCallbackNormal
        private void ApiRateLimitTimerCallbackNormal(object obj)
        {
            // Same two-phase cycle for the Normal channel.
            if (_ApiRateLimitTimerNormal != null) {
                if (_ApiResetFaseNormal) {
                    _ApiResetFaseNormal = false;
                    _ApiRemainingHitsNormal = _ApiHourlyLimitNormal;
                    _ApiResetTimeNormal = _ApiResetTimeNormal.AddHours(1);
                    if (_ApiRateLimitTimerNormal != null) {
                        _ApiRateLimitTimerNormal.Change(1800000, Timeout.Infinite);
                    }
                    if (ApiNormalUpdated != null)
                    {
                        ApiNormalUpdated(this, EventArgs.Empty);
                    }
                }
                else {
                    try {
                        _ApiResetFaseNormal = true;
                        UpdateRateLimitNormal();
                    }
                    catch {
                        _ApiResetFaseNormal = false;
                        _ApiResetTimeNormal = DateTime.Now.AddMinutes(30);
                        if (_ApiRateLimitTimerNormal != null) {
                            _ApiRateLimitTimerNormal.Change(1800000, Timeout.Infinite);
                        }
                    }
                }
            }
        }
    }
}
