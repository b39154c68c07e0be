/*
 * Wraps the Twitter v1 REST, search and streaming endpoints over one shared OAuth object, turning
 * each JSON response into model objects. Most read and write methods first check OAuth.Authorized
 * and throw InvalidOperationException when it is false. Each then fills an OAuthParamCollection,
 * fetches text through OAuth.ReceiveString (signed) or ReceiveStringNormal (no OAuth check here),
 * and hands it to a protected Parse helper built on the JsonParser Parser. Cursor-paged ID and
 * list endpoints go through GetAllCursorList, and GetHomeTimelineEx pages backwards with
 * GetHomeTimelineRev to fill gaps. The only state is the OAuth instance made in the constructor
 * and the disposed flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MISAZO.JsonParser;

namespace MISAZO.Utility
{
    /// <summary>
    /// Web上のTwitter制御クラス
    /// </summary>
    public class WebTwitter : System.IDisposable
    {
        /// <summary>
        /// Plain-HTTP base addresses; request methods build an endpoint by appending a path and
        /// ".json" to URL_APITOP or URL_STREAMTOP, e.g. URL_APITOP + "statuses/mentions.json".
        /// </summary>
        public const string URL_TOP = "http://twitter.com/";
        public const string URL_APITOP = "http://api.twitter.com/1/";
        public const string URL_STREAMTOP = "http://stream.twitter.com/1/";
        public const string URL_STATUSES = "http://api.twitter.com/1/statuses/";
        public const string URL_ACCOUNT = "http://api.twitter.com/1/account/";
        public const string URL_USERS = "http://api.twitter.com/1/users/";

        /// <summary>
        /// HTTPS addresses for the OAuth token handshake; the three token URLs are handed to the
        /// OAuth constructor below.
        /// </summary>
        public const string URL_HTTPS_TOP = "https://twitter.com/";
        public const string URL_OAUTH_REQUEST_TOKEN = "https://twitter.com/oauth/request_token";
        public const string URL_OAUTH_ACCESS_TOKEN = "https://twitter.com/oauth/access_token";
        public const string URL_OAUTH_AUTHORIZE = "https://twitter.com/oauth/authorize";

        /// <summary>
        /// Count limits for the follow, track and locations values of a streaming filter, published
        /// as constants for code that builds those strings.
        /// </summary>
        public const int STREAMING_FOLLOW_MAX = 5000;   // followの定義数
        public const int STREAMING_TRACK_MAX = 400;     // trackの定義数
        public const int STREAMING_LOCATION_MAX = 25;   // locationの定義数

        /// <summary>OAuth認証されていないエラーメッセージ</summary>
        protected const string MSG_OAUTH_NOT_AUTHORIZED = "事前にOAuth(API利用許可)が必要です";

        /// <summary>
        /// Set to true by Dispose(bool); setting it is the only effect disposal has in this class.
        /// </summary>
        protected bool _Disposed = false;
        /// <summary>
        /// Fixed en-US culture, internal and static so it is one instance shared by every type in
        /// the assembly that refers to it.
        /// </summary>
        internal static IFormatProvider _Culture = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Twitter API利用認証用クラス
        /// </summary>
        protected OAuth _OAuth;
        /// <summary>
        /// Read-only access to the single OAuth instance; every request in this class goes through
        /// it, so its Authorized state decides which methods throw.
        /// </summary>
        public OAuth OAuth
        {
            get { return _OAuth; }
        }

        /// <summary>
        /// WebTwitterクラスを初期化する
        /// </summary>
        /// <param name="consumerKey"></param>
        /// <param name="consumerSecret"></param>
        /// <param name="accessTokenKey"></param>
        /// <param name="accessTokenSecret"></param>
        public WebTwitter(string consumerKey, string consumerSecret,
                string accessTokenKey, string accessTokenSecret)
        {
            // The caller's consumer and access-token pair is combined with the three HTTPS
            // handshake URLs and HMAC-SHA1 signing; this object is never replaced afterwards.
            _OAuth = new OAuth(
                    consumerKey,
                    consumerSecret,
                    accessTokenKey,
                    accessTokenSecret,
                    URL_OAUTH_REQUEST_TOKEN,
                    URL_OAUTH_ACCESS_TOKEN,
                    URL_OAUTH_AUTHORIZE,
                    OAuthSignatureType.HMAC_SHA1);
        }

        /// <summary>
        /// Finalizer path: Dispose(false) only sets the flag, so nothing else is released here.
        /// </summary>
        ~WebTwitter()
        {
            Dispose(false);
        }

        /// <summary>
        /// Public disposal runs the same Dispose(bool) as the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose has already run, so the finalizer is removed from the queue and will not
            // call Dispose(false) a second time.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the disposing and finalizing paths only mark the object disposed; the OAuth
        /// instance is left as is.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            _Disposed = true;
        }

        /// <summary>
        /// 公開タイムラインを取得する
        /// </summary>
        /// <returns>TwitterStatusの配列</returns>
        public List<TwitterStatus> GetPublicTimeline()
        {
            // public_timelineはAPI認証なしで取得する
            string json = this.OAuth.ReceiveStringNormal(URL_APITOP + "statuses/public_timeline.json", null);
            // The response is a JSON array; ParseTimeline turns each element into a TwitterStatus
            // in response order.
            return ParseTimeline(json);
        }

        /// <summary>
        /// 自分自身と、自分がフォローしているユーザのつぶやき及びメンションを含む、最大200件のタイムラインを取得する。
        /// </summary>
        /// <param name="since_id">この値より後の発言を取得する</param>
        /// <returns>TwitterStatusの配列</returns>
        public List<TwitterStatus> GetHomeTimeline(long since_id)
        {
            // Guard shared by every signed call below: when OAuth has no authorization, no request
            // is sent and InvalidOperationException carries MSG_OAUTH_NOT_AUTHORIZED.
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200
                // since_id is only sent when positive, so 0 or a negative value fetches the newest
                // page with no lower bound.
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/home_timeline.json", param);

                return ParseTimeline(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 自分自身と、自分がフォローしているユーザのつぶやき及びメンションを含む、最大200件のタイムラインを取得する。
        /// （漏れなく指定したsince_id以上を取得する）
        /// </summary>
        /// <param name="since_id">この値より後の発言を取得する</param>
        /// <returns>TwitterStatusの配列</returns>
        public List<TwitterStatus> GetHomeTimelineEx(long since_id)
        {
            // Same first request as GetHomeTimeline; the extra work starts only when that page is
            // likely to have cut off older statuses.
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/home_timeline.json", param);

                // tList holds the first page; it is returned unchanged in the two early exits
                // below.
                List<TwitterStatus> tList = ParseTimeline(json);
                // With since_id 0 there is no known lower bound, so there is nothing to back-fill
                // toward.
                if (since_id == 0) return tList;                        // 初回取得時はリトライしない
                // A page of fewer than 150 items is taken to mean the server returned everything
                // newer than since_id; 150 or more triggers backward paging.
                if (tList.Count < 150) return tList;                    // 基準未満の取得数なら欠損していないだろう
                // Keyed by status Id so duplicates across pages collapse and the final list comes
                // out in ascending Id order, unlike GetHomeTimeline which keeps response order.
                SortedDictionary<long, TwitterStatus> tAllList = new SortedDictionary<long, TwitterStatus>();
                // min tracks the oldest Id collected so far; it becomes the max_id of the next
                // backward request.
                long min = long.MaxValue;
                foreach (TwitterStatus item in tList)
                {
                    if (item.Id < min) min = item.Id;
                    tAllList.Add(item.Id, item);
                }
                // At most 16 backward pages (i from 0 to 15) are fetched, so with 200 per page
                // roughly 3,200 older statuses can be pulled before giving up.
                for (int i = 0; i <= 15; i++)                           // 遡って再取得
                {
                    List<TwitterStatus> revList = null;
                    // The try block is the body of this inner for: a successful call breaks out,
                    // so a page is tried at most three times (j = 0, 1, 2).
                    for (int j = 0; j <= 2; j++)                        // 通信失敗なら3回まで試行
                    try
                    {
                        revList = this.GetHomeTimelineRev(min);
                        break;
                    }
                    catch (WebException)
                    {
                        // The third WebException is rethrown, aborting the whole back-fill and
                        // discarding what was collected; any other exception type is not caught
                        // here.
                        if (j == 2) throw;
                        // One second pause between retries of the same page.
                        System.Threading.Thread.Sleep(1000);
                    }
                    // If every attempt failed the throw above has already left the method, so
                    // revList is non-null here.
                    foreach (TwitterStatus item in revList)
                    {
                        // Items newer than since_id are still missing from the result; reaching an
                        // Id at or below since_id means the gap is closed.
                        if (item.Id > since_id)
                        {
                            if (item.Id < min) min = item.Id;
                            // A page fetched with max_id = min can repeat items already stored,
                            // and SortedDictionary.Add on an existing key throws, hence the check.
                            if (!tAllList.ContainsKey(item.Id))
                                tAllList.Add(item.Id, item);
                        }
                        else
                        {
                            // Setting i to 15 makes the outer loop's i++ produce 16 and end it
                            // after this pass, so no further page is requested once since_id is
                            // reached.
                            i = 15;
                            break;
                        }
                    }
                    // A short backward page means there is nothing older to fetch, so paging stops
                    // even if since_id was not reached.
                    if (revList.Count < 150) break;
                }
                // Values are copied out in key order, i.e. oldest Id first; e.g. collected Ids
                // 1201, 3000, 5000 return in that order.
                return new List<TwitterStatus>(tAllList.Values);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// Backward variant used by GetHomeTimelineEx: max_id caps the newest Id returned, and a
        /// value of 0 or below omits it and fetches the newest 200.
        /// </summary>
        public List<TwitterStatus> GetHomeTimelineRev(long max_id)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200
                if (max_id > 0) param.Add("max_id", max_id.ToString(), false);
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/home_timeline.json", param);

                return ParseTimeline(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 自分がフォローしているユーザのつぶやき、及び、自分のつぶやきを取得する。
        /// </summary>
        /// <param name="since_id">この値より後の発言を取得する</param>
        /// <returns>TwitterStatusの配列</returns>
        public List<TwitterStatus> GetFriendsTimeline(long since_id)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200  // 旧API:per_page
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                // Same since_id and count pattern as the home timeline, against the
                // friends_timeline endpoint.
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/friends_timeline.json", param);

                return ParseTimeline(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 自分宛ての返信を取得する。
        /// </summary>
        /// <param name="since_id">この値より後の発言を取得する</param>
        /// <returns>TwitterStatusの配列</returns>
        public List<TwitterStatus> GetReplies(long since_id)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                // Replies use the same since_id and count pattern; only the endpoint path differs.
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/replies.json", param);

                return ParseTimeline(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }
        /// <summary>
        /// フォローしているユーザからのメンションを取得する。
        /// </summary>
        /// <param name="since_id">この値より後の発言を取得する</param>
        /// <returns>TwitterStatusの配列</returns>
        public List<TwitterStatus> GetMentions(long since_id)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200  // 旧API:per_page
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                // Mentions follow the same since_id and count pattern as the other timeline reads.
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/mentions.json", param);

                return ParseTimeline(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 自分のつぶやきがリツイートされたものを取得する。
        /// </summary>
        /// <param name="since_id">この値より後の発言を取得する</param>
        /// <returns>TwitterStatusの配列</returns>
        public List<TwitterStatus> GetRetweetsOfMe(long since_id)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                // Statuses of this user retweeted by others, with the same since_id and count
                // handling.
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/retweets_of_me.json", param);

                return ParseTimeline(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// リストのつぶやき（ツイート）を取得（新しい方から順に最大200）します。
        /// </summary>
        /// <param name="since_id"></param>
        /// <param name="screenName"></param>
        /// <param name="listId"></param>
        /// <returns></returns>
        public List<TwitterStatus> GetListStatuses(long since_id, string screenName, string listId)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                // This endpoint is given per_page where the other timeline reads use count.
                param.Add("per_page", "200", false);    // 最大200
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                string json = this.OAuth.ReceiveString(string.Format("{0}{1}/lists/{2}/statuses.json", URL_APITOP, screenName, listId), param);

                return ParseTimeline(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 指定したユーザのタイムラインを取得する
        /// </summary>
        /// <param name="since_id"></param>
        /// <param name="screenName"></param>
        /// <returns></returns>
        public List<TwitterStatus> GetUserStatuses(long since_id, string screenName)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                // screenName goes into the path by plain concatenation, so whatever it holds
                // becomes part of the URL.
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/user_timeline/" + screenName + ".json", param);
                return ParseTimeline(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// ダイレクトメッセージを取得する
        /// </summary>
        /// <param name="since_id"></param>
        /// <returns></returns>
        public List<TwitterDirectMessage> GetDirectMessage(long since_id)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                string json = this.OAuth.ReceiveString(URL_APITOP + "direct_messages.json", param);

                // Direct messages come back as a JSON array and are parsed element by element into
                // TwitterDirectMessage.
                return ParseDirectMessages(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// ダイレクトメッセージ送付済みを取得する
        /// </summary>
        /// <param name="since_id"></param>
        /// <returns></returns>
        public List<TwitterDirectMessage> GetDirectMessageSent(long since_id)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("count", "200", false);   // 最大200
                if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
                // Sent messages use the same request shape as received ones; only the endpoint
                // differs.
                string json = this.OAuth.ReceiveString(URL_APITOP + "direct_messages/sent.json", param);

                return ParseDirectMessages(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 指定したステータスIDの発言を取得する
        /// </summary>
        /// <param name="id">ステータスID</param>
        /// <returns>指定したステータスIDの発言</returns>
        public TwitterStatus GetStatus(long id)
        {
            if (this.OAuth.Authorized)
            {
                // No parameter collection: the status id travels only in the path.
                OAuthParamCollection param = null;
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/show/" + id.ToString() + ".json", param);

                return ParseStatus(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 指定したスクリーン名のユーザの情報を取得する
        /// </summary>
        /// <param name="screenName">ユーザのスクリーン名</param>
        /// <returns>指定したスクリーン名のユーザ情報</returns>
        public TwitterUser GetUser(string screenName)
        {
            // Neither GetUser overload checks Authorized; the one-argument ReceiveStringNormal is
            // used and the JSON object is wrapped as a TwitterUser.
            string json = this.OAuth.ReceiveStringNormal(URL_APITOP + "users/show/" + screenName + ".json");
            return ParseUser(json);
        }

        /// <summary>
        /// 指定したユーザIDのユーザの情報を取得する
        /// </summary>
        /// <param name="id">ユーザID</param>
        /// <returns>指定したユーザIDのユーザ情報</returns>
        public TwitterUser GetUser(long id)
        {
            // Same as the screen-name overload but with the numeric id in the path.
            string json = this.OAuth.ReceiveStringNormal(URL_APITOP + "users/show/" + id.ToString() + ".json");
            return ParseUser(json);
        }

        /// <summary>
        /// 指定したユーザがフォロー（フレンド）しているユーザID一覧を取得する
        /// </summary>
        /// <param name="userId">ユーザID</param>
        /// <returns>指定したユーザがフォローしているユーザID一覧</returns>
        public List<long> GetFriends(string userId)
        {
            if (this.OAuth.Authorized)
            {
                // Ids from every cursor page are added to this one HashSetEx and copied into a
                // List at the end.
                HashSetEx<long> lst = new HashSetEx<long>();
                string url = URL_APITOP + "friends/ids.json";
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("id", userId, false);
                // GetAllCursorList adds a cursor value to param and calls this delegate once per
                // page with that page's top JSON object.
                GetAllCursorList(url, param, delegate (JsonObject item)
                {
                    // Each page object is wrapped as a TwitterIdList and its Ids appended to the
                    // shared collection.
                    TwitterIdList ids = new TwitterIdList(item);
                    ids.Ids.ForEach(val => { lst.Add(val); });
                });

                return new List<long>(lst);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 指定したユーザをフォローしているユーザID一覧を取得する
        /// </summary>
        /// <param name="userId">ユーザID</param>
        /// <returns>指定したユーザをフォローしているユーザID一覧</returns>
        public List<long> GetFollowers(string userId)
        {
            if (this.OAuth.Authorized)
            {
                // Mirrors GetFriends against the followers endpoint: same id parameter, cursor
                // paging and id collection.
                HashSetEx<long> lst = new HashSetEx<long>();
                string url = URL_APITOP + "followers/ids.json";
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("id", userId, false);

                GetAllCursorList(url, param, delegate (JsonObject item)
                {
                    TwitterIdList ids = new TwitterIdList(item);
                    ids.Ids.ForEach(val => { lst.Add(val); });
                });

                return new List<long>(lst);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// ユーザが登録しているリストを取得する
        /// </summary>
        /// <param name="userId">ユーザID</param>
        /// <param name="subscriptions">ユーザの参照登録リストの取得なら true</param>
        /// <returns></returns>
        public List<TwitterList> GetLists(string userId, bool subscriptions)
        {
            if (this.OAuth.Authorized)
            {
                // Lists from all cursor pages accumulate here before being copied to the returned
                // List.
                HashSetEx<TwitterList> lst = new HashSetEx<TwitterList>();
                string url;
                OAuthParamCollection param = new OAuthParamCollection();
                // userId is sent both as the id parameter and in the path built below.
                param.Add("id", userId, false);
                // subscriptions true selects the lists the user subscribes to; false selects the
                // user's own lists.
                if (subscriptions)
                    url = URL_APITOP + userId + "/lists/subscriptions.json";
                else
                {
                    url = URL_APITOP + userId + "/lists.json";
                }
                GetAllCursorList(url, param, delegate (JsonObject item)
                {
                    // Each page object is wrapped as TwitterLists and its Lists appended to the
                    // shared collection.
                    TwitterLists loc = new TwitterLists(item);
                    loc.Lists.ForEach(val => { lst.Add(val); });
                });
                return new List<TwitterList>(lst);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 現在のレートを取得する
        /// </summary>
        /// <param name="bOAuth">認証通信に関する残数を取得する場合はtrue</param>
        /// <returns>残数</returns>
        public TwitterRateLimit GetRateLimit(bool bOAuth)
        {
            // bOAuth picks a signed request (which requires authorization) or an unsigned one;
            // both hit the same URL.
            string url = URL_APITOP + "account/rate_limit_status.json";
            string json = null;
            if (bOAuth)
            {
                if (this.OAuth.Authorized)
                {
                    json = this.OAuth.ReceiveString(url);
                }
                else
                {
                    throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
                }
            }
            else
            {
                json = this.OAuth.ReceiveStringNormal(url);
            }
            // The top JSON value is cast to JsonObject and wrapped directly, without a Parse
            // helper.
            Parser parser = new Parser(json);
            return new TwitterRateLimit(parser.Top as JsonObject);
        }

        /// <summary>
        /// Returns true when help/test answers with text containing "true" or "ok"; any exception,
        /// including a null response reaching Contains, yields false.
        /// </summary>
        public bool GetTest()
        {
            try
            {
                string json = this.OAuth.ReceiveStringNormal(URL_APITOP + "help/test.json");
                // A plain substring test on the raw text, not a JSON parse, so any response
                // containing either word counts as success.
                if ((json.Contains("true")) || (json.Contains("ok"))) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// キーワード検索
        /// </summary>
        /// <param name="q"></param>
        /// <param name="lang"></param>
        /// <param name="since_id"></param>
        /// <returns></returns>
        public List<TwitterStatusShort> SearchKeyword(string q, string lang, long since_id)
        {
            // Search uses the separate search host with an unsigned request and does not check
            // Authorized.
            OAuthParamCollection param = new OAuthParamCollection();
            if (since_id > 0) param.Add("since_id", since_id.ToString(), false);
            // rpp asks for up to 100 results per page.
            param.Add("rpp", "100", false);
            // lang is left out when null, empty or "all" in any letter case, so such values search
            // every language.
            if ((!string.IsNullOrEmpty(lang)) && (!lang.ToLower().Equals("all"))) param.Add("lang", lang, false);
            param.Add("q", q, true);
            // Checked after Add with the true flag, so the length tested is the value the
            // collection stores for q; over 140 characters throws ArgumentException before any
            // request.
            if (param["q"].Length > 140) throw new ArgumentException("クエリ文字列が長すぎます", "q");
            string json = this.OAuth.ReceiveStringNormal("http://search.twitter.com/search.json", param);
            return ParseSearchResult(json);
        }

        /// <summary>
        /// ダイレクトメッセージを送信する
        /// </summary>
        /// <param name="comment"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public TwitterDirectMessage PostDirectMessage(string comment, string user)
        {
            // Every Post* method passes true as ReceiveString's third argument, which no read
            // method here does.
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                // Message text and recipient are added with the true flag, as free-form values;
                // numeric ids elsewhere use false.
                param.Add("text", comment, true);
                param.Add("user", user, true);
                string json = this.OAuth.ReceiveString(URL_APITOP + "direct_messages/new.json", param, true);

                // The response is a single JSON object for the message just created.
                return ParseDirectMessage(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// つぶやきを投稿する
        /// </summary>
        /// <param name="comment">つぶやき</param>
        /// <param name="in_reply_to_status_id">返信元のStatusId</param>
        /// <returns>新規発言内容</returns>
        public TwitterStatus PostStatus(string comment, long in_reply_to_status_id)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                // The status text is added with the true flag like other free-form text.
                param.Add("status", comment, true);
                // in_reply_to_status_id is only sent when positive, so 0 posts a status that is
                // not a reply.
                if (in_reply_to_status_id > 0)
                    param.Add("in_reply_to_status_id", in_reply_to_status_id.ToString(), false);
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/update.json", param, true);

                return ParseStatus(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// つぶやきを削除する
        /// </summary>
        /// <param name="statusId">削除対象のStatusId</param>
        /// <returns>削除された発言内容</returns>
        public TwitterStatus PostRemoveStatus(long statusId)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("id", statusId.ToString(), false);
                // The status id is sent both in the path and as the id parameter; the response is
                // parsed as the removed status.
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/destroy/" + statusId.ToString() + ".json", param, true);

                return ParseStatus(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// Retweetを行う
        /// </summary>
        /// <param name="statusId"></param>
        /// <returns></returns>
        public TwitterStatus PostRetweet(long statusId)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("id", statusId.ToString(), false);
                // Same id-in-path-and-parameter form as removal; the response is parsed as a
                // TwitterStatus.
                string json = this.OAuth.ReceiveString(URL_APITOP + "statuses/retweet/" + statusId.ToString() + ".json", param, true);

                return ParseStatus(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// お気に入り登録
        /// </summary>
        /// <param name="statusId"></param>
        /// <returns></returns>
        public TwitterStatus PostFavorite(long statusId)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("id", statusId.ToString(), false);
                // Favorite creation uses the same request shape and returns the status parsed from
                // the response.
                string json = this.OAuth.ReceiveString(URL_APITOP + "favorites/create/" + statusId.ToString() + ".json", param, true);

                return ParseStatus(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 指定したユーザをフォローする
        /// </summary>
        /// <param name="userId">フォローするユーザのID</param>
        /// <returns>フォローしたユーザの情報</returns>
        public TwitterUser PostFollow(string userId)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("id", userId, false);
                // userId is sent in the path and as the id parameter; the response is parsed as
                // the followed user.
                string json = this.OAuth.ReceiveString(URL_APITOP + "friendships/create/" + userId + ".json", param, true);

                return ParseUser(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// 指定したユーザをフォロー解除する
        /// </summary>
        /// <param name="userId">フォロー解除するユーザのID</param>
        /// <returns>フォロー解除したユーザの情報</returns>
        public TwitterUser PostUnFollow(string userId)
        {
            if (this.OAuth.Authorized)
            {
                OAuthParamCollection param = new OAuthParamCollection();
                param.Add("id", userId, false);
                // Same shape as PostFollow against the destroy endpoint.
                string json = this.OAuth.ReceiveString(URL_APITOP + "friendships/destroy/" + userId + ".json", param, true);

                return ParseUser(json);
            }
            else
                throw new InvalidOperationException(MSG_OAUTH_NOT_AUTHORIZED);
        }

        /// <summary>
        /// Streamingサンプル取得
        /// </summary>
        /// <returns></returns>
        public TwitterStreaming CreateStreamingSample()
        {
            // No Authorized check here; the request object gets a 180000 ms timeout and is handed
            // with this client to TwitterStreaming, which is not started by this method.
            HttpWebRequest webReq = _OAuth.CreateRequest(URL_STREAMTOP + "statuses/sample.json", null, false, 180000);        // 3min
            return new TwitterStreaming(this, webReq);
        }

        /// <summary>
        /// Streamingフィルタを取得
        /// </summary>
        /// <param name="count"></param>
        /// <param name="track"></param>
        /// <param name="follow"></param>
        /// <param name="location"></param>
        /// <returns></returns>
        public TwitterStreaming CreateStreamingFilter(int count, string track, string follow, string location)
        {
            OAuthParamCollection param = new OAuthParamCollection();
            // Any nonzero count, negative included, is sent; 0 omits it.
            if (count != 0) param.Add("count", count.ToString(), false);
            // Each filter value is only added when non-empty, so calling with all three empty
            // sends a filter request carrying at most count.
            if (!string.IsNullOrEmpty(follow)) param.Add("follow", follow, true);
            if (!string.IsNullOrEmpty(track)) param.Add("track", track, true);
            if (!string.IsNullOrEmpty(location)) param.Add("locations", location, true);

            // Unlike the sample stream, the filter request passes true as CreateRequest's third
            // argument along with the collected parameters.
            HttpWebRequest webReq = _OAuth.CreateRequest(URL_STREAMTOP + "statuses/filter.json", param, true, 180000);        // 3min
            return new TwitterStreaming(this, webReq);
        }

        /// <summary>
        /// フォロワー一覧など、取得に複数回の通信を必要するAPIのための方法
        /// 呼び出して、一覧のJSONが返ってきたらコールバック
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param"></param>
        /// <param name="parsePhaseAction"></param>
        protected void GetAllCursorList(string url, OAuthParamCollection param, DlgVoid<JsonObject> parsePhaseAction)
        {
            // Cursor paging starts from -1 and follows next_cursor until the server returns 0;
            // e.g. -1 gives next_cursor 1234, 1234 gives 0, so two requests are made.
            long cursor = -1;
            // One Parser is reused for every page; each Parse call replaces Top with the new page.
            Parser parser = new Parser();
            do
            {
                // The cursor is written into the caller's own collection each page, so after
                // return it holds the last cursor sent.
                param["cursor"] = cursor.ToString();
                string json = null;
                // Each page gets up to three attempts (i = 0, 1, 2) with no delay between them.
                for (int i = 0; i <= 2; i++)
                {
                    try
                    {
                        json = OAuth.ReceiveString(url, param);
                    }
                    catch (WebException ex)
                    {
                        bool stop = false;
                        // On the third failed attempt the WebException is rethrown whatever its
                        // cause.
                        if (i == 2)
                        {
                            stop = true;
                        }
                        else
                        {
                            // Exceptions without an HTTP response, such as timeouts or connection
                            // failures, are left non-stopping here and retried.
                            HttpWebResponse http = ex.Response as HttpWebResponse;
                            if (http != null)
                            {
                                // 403, 404 and 401 end paging at once, since retrying the same
                                // request would give the same answer.
                                if (http.StatusCode == HttpStatusCode.Forbidden
                                    || http.StatusCode == HttpStatusCode.NotFound
                                    || http.StatusCode == HttpStatusCode.Unauthorized)
                                    stop = true;
                            }
                        }
                        if (stop) throw;
                        // Any other WebException goes on to the next attempt for the same cursor.
                        continue;
                    }
                    break;
                }

                // Only reached after a successful fetch, because every failure path above either
                // rethrows or continues.
                parser.Parse(json);
                // The callback sees the whole page object; a top value that is not an object
                // arrives as null.
                parsePhaseAction(parser.Top as JsonObject);
                // next_cursor is read after the callback, so a page is always handed over before
                // the loop decides whether to stop.
                cursor = parser.Top["next_cursor"].Long;
            } while (cursor != 0);
        }

        /// <summary>
        /// タイムライン形式のJSONを解析する
        /// </summary>
        /// <param name="json">JSON形式の文字列</param>
        /// <returns>TwitterStatusの配列</returns>
        protected List<TwitterStatus> ParseTimeline(string json)
        {
            // The top value must be a JSON array; foreach casts each element to JsonObject, so a
            // non-object element throws InvalidCastException.
            Parser parser = new Parser(json);
            List<TwitterStatus> list = new List<TwitterStatus>();
            // An empty array yields an empty list rather than null.
            foreach (JsonObject item in parser.Top.Array)
            {
                list.Add(new TwitterStatus(item));
            }

            return list;
        }

        protected List<TwitterDirectMessage> ParseDirectMessages(string json)
        {
            // Same array-to-list conversion as ParseTimeline, building TwitterDirectMessage
            // objects.
            Parser parser = new Parser(json);
            List<TwitterDirectMessage> list = new List<TwitterDirectMessage>();
            foreach (JsonObject item in parser.Top.Array)
            {
                list.Add(new TwitterDirectMessage(item));
            }

            return list;
        }
        protected TwitterStatus ParseStatus(string json)
        {
            // Single-object responses: when the top value is not a JsonObject, the as cast passes
            // null to the constructor.
            Parser parser = new Parser(json);
            return new TwitterStatus(parser.Top as JsonObject);
        }

        protected TwitterDirectMessage ParseDirectMessage(string json)
        {
            // Parses a single direct message object, as returned by PostDirectMessage.
            Parser parser = new Parser(json);
            return new TwitterDirectMessage(parser.Top as JsonObject);
        }

        protected TwitterUser ParseUser(string json)
        {
            // Wraps a single user object; GetUser and the follow methods use this.
            Parser parser = new Parser(json);
            return new TwitterUser(parser.Top as JsonObject);
        }
        protected TwitterLists ParseLists(string json)
        {
            // Wraps a lists response object as a TwitterLists.
            Parser parser = new Parser(json);
            return new TwitterLists(parser.Top as JsonObject);
        }
        protected TwitterIdList ParseIdList(string json)
        {
            // Wraps an id-list response object as a TwitterIdList.
            Parser parser = new Parser(json);
            return new TwitterIdList(parser.Top as JsonObject);
        }

        protected List<TwitterStatusShort> ParseSearchResult(string json)
        {
            // Stays empty when the response has no results key or its value is not an array.
            List<TwitterStatusShort> lst = new List<TwitterStatusShort>();
            Parser parser = new Parser(json);
            // The top value is walked as an object of key/value pairs; only the results key is
            // read.
            foreach (KeyValuePair<string, JsonItem> item in parser.Top.Object)
            {
                switch (item.Key)
                {
                    case "results":
                        // results is read only when it is an array; any other kind is skipped
                        // without error.
                        if (item.Value.Kind == JsonKind.Array)
                        {
                            foreach (JsonItem child in item.Value.Array)
                            {
                                // Each result element is cast with as, so a non-object element
                                // reaches TwitterStatusShort as null.
                                lst.Add(new TwitterStatusShort(child as JsonObject));
                            }
                        }
                        break;
                    // その他の項目は読み飛ばす
                    case "max_id": break;
                    case "max_id_str": break;
                    case "since_id": break;
                    case "since_id_str": break;
                    case "refresh_url": break;
                    case "next_page": break;
                    case "results_per_page": break;
                    case "page": break;
                    case "completed_in": break;
                    case "query": break;
                    case "total": break;
                }
            }
            return lst;
        }
    }
}
