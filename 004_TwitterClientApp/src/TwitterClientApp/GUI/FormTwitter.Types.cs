/*
 * Holds the nested helper types FormTwitter uses to prepare outgoing posts and to render and lay
 * out received tweets. PostData takes a draft text, records every distinct URL that _RegexUrl
 * finds, asks the owner to shorten the long ones, and rewrites the text with whatever short forms
 * came back. TextHtmlConverter turns regex matches over tweet text into HTML. ConvertMatch handles
 * each match and hands URLs to the delegate in func. ConvertUrl builds anchors through the
 * registered URL expansion extensions. For a short URL that must be looked up remotely, it returns
 * a placeholder anchor at once and a thread-pool job later swaps in the real one by element id.
 * RowSizeFitter runs on a worker and refreshes body cells row by row on the UI thread until the
 * displayed view changes.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using AxSHDocVw;
using MISAZO.IEController;
using MISAZO.Utility;
using TwitterClientApp.Model;
using TwitterClientApp.Plugin;


namespace TwitterClientApp.GUI
{
    /// <summary>
    /// Twitter操作用WWWフォーム
    /// </summary>
    public sealed partial class FormTwitter : Form
    {
        #region class PostData

        /// <summary>
        /// ツイートデータ
        /// </summary>
        public class PostData
        {
            /// <summary>【p】オーナー</summary>
            private FormTwitter _Owner;
            /// <summary>【p】URL短縮前テキスト</summary>
            private string _OrginalText;
            /// <summary>【p】URL短縮後テキスト</summary>
            private string _PostText;
            /// <summary>【p】URL</summary>
            private List<Url> _Urls;


            /// <summary>
            /// URL短縮前テキスト
            /// </summary>
            public string OrginalText { get { return _OrginalText; } }
            /// <summary>
            /// URL短縮後テキスト
            /// </summary>
            public string PostText { get { return _PostText; } set { _PostText = value; } }
            /// <summary>
            /// URL
            /// </summary>
            public List<Url> Urls { get { return _Urls; } }


            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="owner">オーナー</param>
            /// <param name="orginalText">URL短縮前テキスト</param>
            public PostData(FormTwitter owner, string orginalText)
            {
                //------------------------
                //初期化
                //------------------------
                _Owner = owner;
                // PostText starts as a copy of the original, so a draft with no URL, or whose URLs
                // all fail to shorten, is posted unchanged.
                _OrginalText = orginalText;
                _PostText = orginalText;
                _Urls = new List<Url>();

                //------------------------
                //URLの取得と短縮
                //------------------------
                MatchCollection mc = _RegexUrl.Matches(_OrginalText);
                // Matches are processed in text order, but the Find below skips a URL that is
                // already recorded, so a link written twice in the draft is shortened only once.
                foreach (Match m in mc)
                {
                    string orginalUrl = m.Value;
                    string shortUrl = null;
                    Url sUrl = _Urls.Find(url => url.OriginalUrl == orginalUrl);
                    if (sUrl == null)
                    {
                        // Only URLs longer than 20 characters that
                        // TwitterClient._RegexUrlShortenerA does not match are sent for
                        // shortening. A 15-character URL is recorded with a null ShortUrl and
                        // stays as written.
                        if (orginalUrl.Length > 20 &&
                            TwitterClient._RegexUrlShortenerA.IsMatch(orginalUrl) == false)
                        {
                            try
                            {
                                // The call is wrapped by WebExceptionHandlingInvoke and the outer
                                // catch swallows anything else, so a failed shortening leaves
                                // shortUrl null instead of aborting construction of the post.
                                _Owner.WebExceptionHandlingInvoke(_Owner, "URL短縮-" + orginalUrl, null, null, null, () =>
                                {
                                    shortUrl = _Owner.ShortenUrl(orginalUrl);
                                });
                            }
                            catch (Exception)
                            { }
                        }
                        // The entry is added even when shortUrl is null. This marks the URL as
                        // seen for later matches and tells the rewrite below to keep the original
                        // text.
                        _Urls.Add(new Url(orginalUrl, shortUrl));

                    }
                }

                //------------------------
                //postText書き換え 
                //------------------------
                _PostText = _RegexUrl.Replace(_PostText, (Match m) =>
                {
                    // The rewrite runs the same regex again, so every occurrence, repeats
                    // included, maps to its recorded entry. An entry with a null or empty ShortUrl
                    // yields the match unchanged.
                    Url sUrl = _Urls.Find(url => url.OriginalUrl == m.Value);
                    if (sUrl == null || string.IsNullOrEmpty(sUrl.ShortUrl))
                    { return m.Value; }
                    else
                    { return sUrl.ShortUrl; }
                });
            }


            #region class Url

            /// <summary>
            /// URL
            /// </summary>
            public class Url
            {
                /// <summary>【p】URL短縮前URL</summary>
                private string _OriginalUrl;
                /// <summary>【p】短縮後URL</summary>
                private string _ShortUrl;

                /// <summary>
                /// URL短縮前URL
                /// </summary>
                public string OriginalUrl { get { return _OriginalUrl; } set { _OriginalUrl = value; } }
                /// <summary>
                /// 短縮後URL
                /// </summary>
                public string ShortUrl { get { return _ShortUrl; } set { _ShortUrl = value; } }

                /// <summary>
                /// コンストラクタ
                /// </summary>
                /// <param name="orginalUrl">URL短縮前URL</param>
                /// <param name="shortUrl">短縮後URL</param>
                public Url(string orginalUrl, string shortUrl)
                {
                    _OriginalUrl = orginalUrl;
                    _ShortUrl = shortUrl;
                }

            }


            #endregion

        }


        #endregion

        #region enum

        /// <summary>
        /// リストビューの列
        /// </summary>
        public enum Columns
        {
            /// <summary>日時（変更不可）</summary>
            日時 = 0,
            /// <summary>画像（変更不可）</summary>
            画像 = 1,
            /// <summary>名前（変更不可）</summary>
            名前 = 2,
            /// <summary>ScreenName（変更不可）</summary>
            ScreenName = 3,
            /// <summary>本文（変更不可）</summary>
            本文 = 4,
            /// <summary>ソース（変更不可）</summary>
            ソース = 5,
            /// <summary>種別（変更不可）</summary>
            種別 = 6,

            /// <summary>アイテムの最後</summary>
            Last = 6,

        }

        /// <summary>
        /// データ提供者ID（固定）
        /// </summary>
        public enum FixedIds
        {
            /// <summary>未読（変更不可）</summary>
            AllNotRead,
            /// <summary>Reply/RT/OL（変更不可）</summary>
            AllAboutMe,
            /// <summary>Home TL（変更不可）</summary>
            HomeTL,
            /// <summary>Public TL（変更不可）</summary>
            PublicTL,
            /// <summary>ダイレクトメッセージ受信箱（変更不可）</summary>
            DMRecv,
            /// <summary>ダイレクトメッセージ送信箱（変更不可）</summary>
            DMSend,

        }

        /// <summary>
        /// トピック付箋
        /// </summary>
        public enum TopicIds
        {
            /// <summary>すべて</summary>
            All,
            /// <summary>TL（ホームTL、パブリックTL、ユーザー別TL、リスト別TL、ホットトピック別TL）</summary>
            TL,
            /// <summary>ダイレクトメッセージ（送受信）</summary>
            DM,
            /// <summary>リスト（ユーザー別、リスト別）</summary>
            List,
            /// <summary>ユーザー（ユーザー別）</summary>
            User,
            /// <summary>キーワード（ホットトピック別）</summary>
            Keyword,
            /// <summary>位置情報（現在地周辺、驟雨有名）</summary>
            Geo,

        }

        /// <summary>
        /// ツリーのフォント
        /// </summary>
        public enum TreeFont
        {
            /// <summary>普通</summary>
            Normal,
            /// <summary>太字</summary>
            Bold,
            /// <summary>大きい文字</summary>
            Big,
            /// <summary>大きい太字</summary>
            BigBold,

        }

        /// <summary>
        /// ツリーの画像
        /// </summary>
        public enum TreeImage
        {
            /// <summary>なし</summary>
            None,
            /// <summary>ピン</summary>
            Fix,
            /// <summary>星</summary>
            Star,
            /// <summary>フォルダ</summary>
            Folder,
            /// <summary>タイマー</summary>
            Timer,
            /// <summary>ストリーミング</summary>
            Streaming,
            /// <summary>ストリーミングとタイマー</summary>
            StreamingAndTimer,
            /// <summary>普通</summary>
            Normal,
            /// <summary>ロード中</summary>
            Loading,

            /// <summary>トピック付箋i-All</summary>
            TopicAll,
            /// <summary>トピック付箋i-TL</summary>
            TopicTL,
            /// <summary>トピック付箋i-DM</summary>
            TopicDM,
            /// <summary>トピック付箋i-List</summary>
            TopicList,
            /// <summary>トピック付箋i-User</summary>
            TopicUser,
            /// <summary>トピック付箋i-Keyword</summary>
            TopicKeyword,
            /// <summary>トピック付箋i-Geo</summary>
            TopicGeo,

        }

        /// <summary>
        /// BouyomiChanに読み上げさせる効果音
        /// </summary>
        public enum PlaySoundKind
        {
            /// <summary>「びゅーん」の後に「あ」</summary>
            Asterisk = 0,
            /// <summary>「ビー（ボーというよりビーという音）」</summary>
            Beep = 1,
            /// <summary>「びゅーん」の後に「じゃん」</summary>
            Exclamation = 2,
            /// <summary>「びゅーん」の後に「ゴリッ」</summary>
            Hand = 3,
            /// <summary>「びゅーん」の後に「ぴ？ん」</summary>
            Question = 4,
            /// <summary>「チーン（低め）」</summary>
            ShortNotice = 5,
        }

        /// <summary>
        /// 表示位置
        /// </summary>
        public enum SquarePosition
        {
            /// <summary>左上</summary>
            LeftTop = 0,
            /// <summary>右上</summary>
            RightTop = 1,
            /// <summary>左下</summary>
            LeftBottom = 2,
            /// <summary>右下</summary>
            RightBottom = 3,
        }

        #endregion


        #region class GetFriendsAndFollowersResult

        /// <summary>
        /// フォロー取得処理の戻り値
        /// </summary>
        internal class GetFriendsAndFollowersResult
        {
            /// <summary>取得成功したか（フォロワー）</summary>
            public bool GetFollowersOk;
            /// <summary>取得成功したか（フォロー）</summary>
            public bool GetFriendsOk;
            /// <summary>差分を表示したか</summary>
            public bool CheckDifference;
            /// <summary>変化ありか</summary>
            public bool Changed;

        }

        #endregion


        /// <summary>
        /// Per-conversion state shared by ConvertMatch and ConvertUrl. Its fields are filled by the
        /// caller or built up while a text is converted, and they are read back afterwards.
        /// ConvertUrl may run pending work on thread-pool threads, so the shared fields are touched
        /// under lock (this).
        /// </summary>
        class TextHtmlConverter
        {
            /// <summary>
            /// Number of line breaks ConvertMatch turned into &lt;br&gt; tags during this
            /// conversion.
            /// </summary>
            public int countCrLf;
            /// <summary>
            /// Number of tab characters ConvertMatch passed through during this conversion.
            /// </summary>
            public int countTab;
            /// <summary>
            /// Extra HTML collected from extensions for the whole text. It is created lazily,
            /// together with sAdditionalTagId, the id of the element that the background jobs fill
            /// with this content.
            /// </summary>
            public StringBuilder sbAdditional;
            public string sAdditionalTagId;
            /// <summary>
            /// Delegate that ConvertMatch calls with the normalized URL and the matched display
            /// text; its return value replaces the URL in the HTML.
            /// </summary>
            public Dlg<string, string, string> func;
            public FormTwitter Owner;
            public TwitterClientApp.Plugin.UrlExpandExtensionView view;
            public bool expandShortenUrl;
            public AxWebBrowser browser;
            /// <summary>
            /// When not null, lists the URLs whose additional tag has already been appended, so a
            /// URL repeated in the text contributes its tag only once.
            /// </summary>
            public HashSetEx<string> existUrls;

            /// <summary>
            /// Returns anchor HTML for one URL. If the local expansion lookup succeeds, or
            /// expansion is off, the anchor is built at once. Otherwise a placeholder anchor is
            /// returned and a queued job expands the URL and patches the page.
            /// </summary>
            public string ConvertUrl(string href, string text)
            {
                // createAnchorTag captures this variable, so an anchor built after expansion gets
                // a tooltip showing the expanded address.
                string expandedUrl = null;

                //Dlg化
                var createAnchorTag = new Dlg<string>(() =>
                {
                    // anchorId stays null unless some extension returns a result. When several do,
                    // the id generated for the last one is the one used.
                    string anchorId = null;
                    string anchorTag = null;

                    // Extensions are tried in list order. A later extension's AnchorTag overwrites
                    // an earlier one, while every non-null result can add an additional tag and
                    // start its own parallel job.
                    if (Owner._Setting.UseUrlExpandExtension)
                    {
                        foreach (var ext in Owner._UrlExpandExtensions)
                        {
                            ExpandUrlResult res = null;
                            try
                            {
                                // Cached data is passed only if this same extension stored it for
                                // this URL and it has not expired; otherwise the extension
                                // receives null.
                                var cacheData = Common.GetUrlExpandExtensionCache(ext, href);

                                res = ext.ExpandUrl(href, text, view, cacheData);

                            }
                            catch (Exception ex)
                            {
                                // An exception in one extension is either logged as a warning or
                                // shown in message area B, and res stays null, so the remaining
                                // extensions still run.
                                if (Owner._Setting.ShowUrlExpandErrorLog)
                                {
                                    Log.Add("UrlExpandExtension.ExpandUrl", ext.Id + "-" + ext.GetType().Name + "\n" + ex.ToString(), LogType.Warning);
                                }
                                else
                                {
                                    // The message is posted with SmartBeginInvoke because this
                                    // delegate can also run on a thread-pool thread.
                                    Base.SmartBeginInvoke(Owner, new MethodInvoker(() =>
                                    {
                                        Owner.SetMessageB("URL拡張処理で例外発生-A:" + ext.Title + "-" + ex.ToString());
                                    }));
                                }
                            }

                            if (res != null)
                            {
                                // The flag is only ever raised here, never cleared, so one
                                // extension asking for a reload is enough to set it.
                                Owner._BrowserNeedReloadNext = Owner._BrowserNeedReloadNext || res.NeedReload;

                                //リンク対象IDを生成
                                anchorId = "urllink" + Interlocked.Increment(ref Owner._ParallelDelayTagId);

                                //追加タグを蓄積する
                                if (string.IsNullOrEmpty(res.AdditionalTag) == false)
                                {
                                    // With existUrls present, a URL that has already contributed
                                    // an additional tag in this conversion gets no second copy.
                                    if (existUrls == null || !existUrls.Contains(href))
                                    {
                                        // The first additional tag creates the buffer and its
                                        // container id; later tags are separated by a single
                                        // space.
                                        if (sbAdditional == null)
                                        {
                                            sbAdditional = new StringBuilder();
                                            sAdditionalTagId = "urladd" + Interlocked.Increment(ref Owner._ParallelDelayTagId);
                                        }
                                        else
                                        {
                                            sbAdditional.Append(" ");
                                        }
                                        sbAdditional.Append(res.AdditionalTag);
                                        existUrls?.Add(href);
                                    }
                                }
                                if (string.IsNullOrEmpty(res.AnchorTag) == false)
                                {
                                    // Inserts the generated id into every '<a ...>' opening tag so
                                    // the parallel job can locate the anchor. For example, "<a
                                    // href='x'>" becomes "<a id='urllink7' href='x'>".
                                    anchorTag = Regex.Replace(res.AnchorTag, @"<[aA] ([^>]+)>", string.Format(@"<a id='{0}' $1>", anchorId));
                                }

                                //parallelならスレッド起動する
                                if (res.RunExpandUrlParallel)
                                {
                                    // A parallel job needs a container element for its output even
                                    // when no extension supplied an additional tag, so the buffer
                                    // and its id are created here as well.
                                    if (sbAdditional == null)
                                    {
                                        sbAdditional = new StringBuilder();
                                        sAdditionalTagId = "urladd" + Interlocked.Increment(ref Owner._ParallelDelayTagId);
                                    }

                                    // The job receives the browser, the extension, the URL, the
                                    // extension's own argument and both element ids; the work
                                    // itself is done in UrlExpandExtensionParallelAction.
                                    ThreadPool.QueueUserWorkItem(
                                        Owner.UrlExpandExtensionParallelAction,
                                        new object[] { browser, ext, href, res.ExpandUrlParallelArg, anchorId, sAdditionalTagId });
                                }
                            }
                        }
                    }

                    // Default anchor used when no extension supplied one. It has the
                    // attribute-encoded href, an id only if an extension produced one, an
                    // expansion tooltip when the expanded URL is known, and the text from
                    // EncodeLinkText.
                    if (anchorTag == null)
                    {
                        anchorTag = "<a class=\"site_link\"" + (anchorId == null ? "" : " id=\"" + anchorId + "\"") + " href=\"" + HttpUtility.HtmlAttributeEncode(href) + "\" target=\"_blank\" "
                             + (expandedUrl == null ? "" : "title=\"短縮解除\r\n" + HttpUtility.HtmlAttributeEncode(expandedUrl) + "\"") + ">" + EncodeLinkText(text) + "</a>";
                    }
                    return anchorTag;

                });

                // Turns HTML-escaped ampersands back into '&' before lookup and expansion, for
                // example "a?x=1&amp;y=2" becomes "a?x=1&y=2". The anchor attribute-encodes the
                // href again.
                href = href.Replace("&amp;", "&");

                // When the local lookup returns true, the anchor is built immediately: a null
                // expandedUrl keeps the href as is, and any other value replaces it.
                if (Owner._Client.TryExpandedShortUrlLocal(href, out expandedUrl))
                {
                    if (expandedUrl == null)
                    {
                        // The lock serializes anchor building with queued jobs, which also run
                        // createAnchorTag and share sbAdditional, sAdditionalTagId and existUrls.
                        lock (this) return createAnchorTag();
                    }
                    else
                    {
                        href = expandedUrl;
                        lock (this) return createAnchorTag();
                    }
                }
                else
                {
                    // The URL is not known locally and expansion is enabled, so the caller gets a
                    // placeholder right away and the real anchor is substituted once the network
                    // lookup finishes.
                    if (expandShortenUrl)
                    {
                        //URL短縮解除スレッド起動
                        WaitCallback wc = null;

                        // The container id must exist before the job is queued, because the job
                        // writes the accumulated additional tags into the element with that id.
                        if (sbAdditional == null)
                        {
                            sbAdditional = new StringBuilder();
                            sAdditionalTagId = "urladd" + Interlocked.Increment(ref Owner._ParallelDelayTagId);
                        }
                        // Each pending link takes a unique id from the shared counter so that its
                        // job can find its own placeholder in the page.
                        var tagId = "shorten" + Interlocked.Increment(ref Owner._ParallelDelayTagId);
                        try
                        {
                            if (wc == null)
                            {
                                wc = (dummy) =>
                                {
                                    //通信中の○
                                    var c = Interlocked.Increment(ref Owner._LoadingCircleShowCount);
                                    // _LoadingCircleShowCount counts running expansion jobs. With
                                    // three jobs running at once, the circle appears when the
                                    // first starts and hides when the last one ends.
                                    if (c == 1)//0→1で呼び出す
                                    {
                                        Base.SmartBeginInvoke(Owner, new MethodInvoker(() =>
                                        {
                                            Owner.ShowLoadingCircleOnBrowser();
                                        }));
                                    }
                                    // Any exception from the expansion or the DOM update is
                                    // swallowed, so the decrement after this block always runs and
                                    // the loading-circle count stays balanced.
                                    try
                                    {
                                        // The network expansion runs on the worker thread. Both
                                        // href and expandedUrl are updated, so createAnchorTag
                                        // links to the expanded address and adds the tooltip.
                                        href = expandedUrl = Owner._Client.ExpandShortUrl(href);
                                        // sbAdditional is shared with the links that the UI thread converts meanwhile
                                        string anchor, additional = null;
                                        // The anchor and a snapshot of the additional buffer are
                                        // taken under the same lock, so the HTML written to the
                                        // page is a consistent copy while other links keep
                                        // appending.
                                        lock (this) { anchor = createAnchorTag(); if (sbAdditional != null) additional = sbAdditional.ToString(); }

                                        // The placeholder's outer HTML is replaced with the real
                                        // anchor, and the container's inner HTML is rewritten with
                                        // all additional tags gathered so far. Each COM element is
                                        // released after its edit.
                                        using (var ie = IE.GetIE(browser.Document))
                                        {
                                            if (anchor != null)
                                            {
                                                var el = ie.Document.GetElementById(tagId);
                                                // If the element is no longer in the document, for
                                                // example after the page was redrawn, this update is
                                                // skipped.
                                                if (el != null)
                                                {
                                                    el.OuterHtml = anchor;
                                                    Marshal.ReleaseComObject(el.DomElement);
                                                }
                                            }
                                            if (sbAdditional != null)
                                            {
                                                var at = ie.Document.GetElementById(sAdditionalTagId);
                                                if (at != null)
                                                {
                                                    at.InnerHtml = additional;
                                                    Marshal.ReleaseComObject(at.DomElement);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                    //通信中の○
                                    c = Interlocked.Decrement(ref Owner._LoadingCircleShowCount);
                                    if (c == 0)//1→0で呼び出す
                                    {
                                        Base.SmartBeginInvoke(Owner, new MethodInvoker(() =>
                                        {
                                            Owner.HideLoadingCircle();
                                        }));
                                    }
                                };
                            }

                            ThreadPool.QueueUserWorkItem(wc);
                        }
                        catch (Exception)
                        { }
                        // The placeholder keeps the unexpanded href and the tooltip 短縮解除中 until
                        // the queued job replaces it by tagId.
                        return "<a class=\"site_link\" id=\"" + tagId + "\" href=\"" + HttpUtility.HtmlAttributeEncode(href) + "\" target=\"_blank\" title=\"短縮解除中\">" + EncodeLinkText(text) + "</a>";

                    }
                    else
                    {
                        // Expansion is disabled, so the anchor is built immediately from the
                        // unexpanded href.
                        lock (this) return createAnchorTag();
                    }
                }
            }


            /// <summary>
            /// Removes percent-escapes, decodes existing entities, then HTML-encodes once. For
            /// example, "a%20&amp;amp;b" becomes "a &amp;amp;b", then "a &amp;b", and the result is
            /// "a &amp;amp;b", so the text is never double-encoded.
            /// </summary>
            private static string EncodeLinkText(string text)
            {
                return HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(Uri.UnescapeDataString(text)));
            }


            /// <summary>
            /// Tests the named groups in a fixed order: Url1, Url2, ScreenName, HashTag, CrLf,
            /// Through, Escape. It returns HTML for the first group that matched, and a bracketed
            /// error marker if none did.
            /// </summary>
            public string ConvertMatch(Match m)
            {
                var url1Path = m.Groups["Url1_Path"];
                if (url1Path.Success)
                {
                    var protocol = m.Groups["Url1_Protocol"].Value;
                    var path = url1Path.Value;
                    // Completes a partial scheme: Url1_Protocol "", "p", "tp" or "ttp" becomes
                    // "http", and "ps", "tps" or "ttps" becomes "https". Any other value is used
                    // as captured.
                    switch (protocol)
                    {
                        case "":
                        case "p":
                        case "tp":
                        case "ttp":
                            protocol = "http";
                            break;
                        case "ps":
                        case "tps":
                        case "ttps":
                            protocol = "https";
                            break;
                    }
                    // The rebuilt URL is passed as the href, and the raw matched text as the
                    // display text.
                    return func(protocol + "://" + path, m.Value);
                }

                var url2Path = m.Groups["Url2_Path"];
                if (url2Path.Success)
                {
                    var url = m.Value;
                    return func("http://" + url, url);
                }

                var screenNameId = m.Groups["ScreenName_Id"];
                if (screenNameId.Success)
                {
                    // The character before the @ is part of the same match. It is run through the
                    // converter recursively before being prefixed, so an escapable character or
                    // line break is still converted.
                    var prefix = _RegexConvertHtml.Replace(m.Groups["ScreenName_PrvChr"].Value, ConvertMatch);
                    var screenName = screenNameId.Value;

                    return prefix + "<a class=\"name_link\" href=\"cmd://showuser2a@" + screenName + "\">@" + screenName + "</a>";
                }

                var hashTagId = m.Groups["HashTag_Id"];
                if (hashTagId.Success)
                {
                    var prefix = _RegexConvertHtml.Replace(m.Groups["HashTag_PrvChr"].Value, ConvertMatch);
                    var hashTag = hashTagId.Value;

                    return prefix + "<a class=\"hash_link\" href=\"cmd://searchhashtag@" + hashTag + "\">#" + hashTag + "</a>";
                }

                var crLf = m.Groups["CrLf"];
                if (crLf.Success)
                {
                    // Counted so the caller can tell how many <br> tags the converted text
                    // contains.
                    countCrLf++;
                    return "<br>";
                }

                var through = m.Groups["Through"];
                if (through.Success)
                {
                    return through.Value;
                }

                var escape = m.Groups["Escape"];
                if (escape.Success)
                {
                    // Escape matches single characters that need HTML escaping. A space becomes
                    // &nbsp; so runs of spaces survive rendering, and a tab is counted and passed
                    // through.
                    var ch = escape.Value;
                    switch (ch)
                    {
                        case "&": return "&amp;";
                        case "<": return "&lt;";
                        case ">": return "&gt;";
                        case "\"": return "&quot;";
                        case " ": return "&nbsp;";
                        case "\t":
                            countTab++;
                            return "\t";
                    }
                    return "[ERROR1]";
                }
                return "[ERROR2]";
            }
        }

        /// <summary>
        /// Work item for a thread-pool thread; Run matches WaitCallback. It walks the grid rows
        /// and, on the UI thread, refreshes the body cell of each row whose DgvTagItem is not yet
        /// marked as fitted.
        /// </summary>
        class RowSizeFitter
        {
            /// <summary>
            /// Snapshot of the owner's _NowViewProviderNum taken when the job is created; it is
            /// used to stop as soon as another view is shown.
            /// </summary>
            public int ViewProviderNum;
            public FormTwitter Owner;

            public void Run(Object obj)
            {
                // Exceptions, for example from rows removed while the loop runs, end the pass
                // silently.
                try
                {
                    if (Owner.dataGridView.Rows.Count > 0)
                    {
                        // The row count is read once at the start, so rows added later are not
                        // visited by this pass.
                        for (int i = 0, c = Owner.dataGridView.Rows.Count; i < c; i++)
                        {
                            // The view number is checked here and again inside the invoked
                            // delegate, because the view can change between queuing the call and
                            // its execution on the UI thread.
                            if (ViewProviderNum != Owner._NowViewProviderNum) { break; }
                            Base.SmartInvoke(Owner, new MethodInvoker(() =>
                            {
                                if (ViewProviderNum == Owner._NowViewProviderNum)
                                {
                                    var vr = Owner.dataGridView.Rows[i];
                                    var tag = vr.Tag as DgvTagItem;
                                    if (tag != null && tag.SizeFited == false)
                                    {
                                        Owner.dataGridView.UpdateCellValue(
                                            (int)FormTwitter.Columns.本文,
                                            vr.Index);
                                        tag.SizeFited = true;
                                    }
                                    // Pumps pending UI messages after each row so the window stays
                                    // responsive during a long pass.
                                    Application.DoEvents();
                                }
                            }));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
