/*
 * Static facade through which plugins reach the main form and the Twitter client. Most public
 * methods forward to the FormTwitter held in _FormTwitter, so that field must be assigned before
 * they are called. It also keeps a URL-keyed cache, created with a capacity argument of 4096,
 * where URL expansion extensions store data along with the owning extension and an expiry time.
 * Reads return the data only to the extension that stored it and only before expiry, and a stale
 * entry is removed when read. The static constructor, run on first use of the class, takes the
 * application title from the entry assembly's AssemblyTitle attribute and the HTML root from
 * WebBrowserSmartScroll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MISAZO.Controls;
using MISAZO.Utility;
using TwitterClientApp.GUI;
using TwitterClientApp.Model;


namespace TwitterClientApp.Plugin
{
    /// <summary>
    /// プラグイン共通処理
    /// </summary>
    public static class Common
    {
        #region Public プロパティ

        /// <summary>
        /// アプリケーションタイトル
        /// </summary>
        public static string ApplicationTitle { get { return _ApplicationTitle; } }
        /// <summary>
        /// HTMLのルートフォルダ
        /// </summary>
        public static string HtmlRoot { get { return _HtmlRoot; } }
        /// <summary>
        /// WebBrowserで使われるUserAgent（GET時に指定可能）
        /// </summary>
        public static string UserAgent { get { return DifferenceModel.UserAgent; } }

        #region Public UrlExpandExtension用

        /// <summary>
        /// 登録されているUrlExpandExtension
        /// </summary>
        public static List<IUrlExpandExtension> UrlExpandExtensions { get { return _FormTwitter._UrlExpandExtensions; } }

        #endregion

        #endregion


        #region Internal メンバー変数

        /// <summary>【i】フォームTwitter</summary>
        internal static FormTwitter _FormTwitter;
        /// <summary>【i】Twitterクライアント</summary>
        internal static TwitterClient _Client;

            #region Public static

        /// <summary>【i】アプリケーションのタイトル</summary>
        internal static string _ApplicationTitle;
        /// <summary>【i】HTMLのルートになるフォルダ</summary>
        internal static string _HtmlRoot;

        /// <summary>【i】UrlExpandExtensionのキャッシュ格納場所</summary>
        internal static CacheDictionary<string, UrlExpandExtensionCacheItem> _UrlExpandExtensionCache = new CacheDictionary<string, UrlExpandExtensionCacheItem>(4096);

            #endregion

        #endregion

        #region Internal メソッド

        /// <summary>
        /// 静的コンストラクタ
        /// </summary>
        static Common()
        {
            //アプリタイトル（AssemblyTitle属性から取得する）
            AssemblyTitleAttribute asmTitle = Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute;
            // The entry assembly must declare an AssemblyTitle attribute, because the result of
            // the cast is dereferenced directly.
            _ApplicationTitle = asmTitle.Title;

            //フィールドがある物を初期化する
            _HtmlRoot = WebBrowserSmartScroll.TempRootFoloder;
        }


            #region Public UrlExpandExtension用

        /// <summary>
        /// 拡張機能をパブリック領域に追加する
        /// </summary>
        /// <param name="ext">拡張機能</param>
        /// <returns>起動時は常にfalseを返すが、起動後はちゃんと登録できたら真、重複していたら偽を返す</returns>
        public static bool AddUrlExpandExtension(IUrlExpandExtension ext)
        {
            // The result is whatever FormTwitter.AddUrlExpandExtension reports for this extension.
            return _FormTwitter.AddUrlExpandExtension(ext);
        }

        /// <summary>
        /// 拡張機能をパブリック領域から削除する
        /// </summary>
        /// <param name="ext">拡張機能オブジェクト</param>
        /// <returns>起動時は常にfalseを返すが、起動後はちゃんと登録できたら真、重複していたら偽を返す</returns>
        public static bool RemoveUrlExpandExtension(IUrlExpandExtension ext)
        {
            // The result is whatever FormTwitter.RemoveUrlExpandExtension reports for this
            // extension.
            return _FormTwitter.RemoveUrlExpandExtension(ext);
        }

        /// <summary>
        /// 展開URL用のキャッシュ管理用レコード
        /// </summary>
        internal class UrlExpandExtensionCacheItem
        {
            /// <summary>
            /// プラグインが作成した拡張機能オブジェクト
            /// </summary>
            public IUrlExpandExtension Extension;
            /// <summary>
            /// プラグインが作成したデータのキャッシュ領域
            /// </summary>
            public object Data;
            /// <summary>
            /// キャッシュの有効期限切れ時刻
            /// </summary>
            public DateTime Expires;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public UrlExpandExtensionCacheItem(IUrlExpandExtension ext, object data, DateTime expires)
            {
                Extension = ext;
                Data = data;
                Expires = expires;
            }
        }


        /// <summary>
        /// プラグインが作成した展開URL用のキャッシュ格納に使う
        /// </summary>
        /// <param name="ext"></param>
        /// <param name="data"></param>
        /// <param name="expires"></param>
        internal static void SetUrlExpandExtensionCache(IUrlExpandExtension ext, string url, object data, DateTime expires)
        {
            UrlExpandExtensionCacheItem item;
            // Each URL holds at most one entry. A later call for the same URL overwrites the
            // extension, data and expiry in place, even if a different extension stored the
            // existing entry.
            if (_UrlExpandExtensionCache.TryGetValue(url, out item))
            {
                item.Extension = ext;
                item.Data = data;
                item.Expires = expires;
            }
            else
            {
                // A new entry is added only when the URL is not yet cached.
                item = new UrlExpandExtensionCacheItem(ext, data, expires);
                _UrlExpandExtensionCache.Add(url, item);
            }
        }

        /// <summary>
        /// プラグインが作成した展開URL用のキャッシュ格納に使う
        /// </summary>
        /// <param name="ext"></param>
        /// <returns></returns>
        internal static object GetUrlExpandExtensionCache(IUrlExpandExtension ext, string url)
        {
            UrlExpandExtensionCacheItem item;
            if (_UrlExpandExtensionCache.TryGetValue(url, out item))
            {
                // Interface references are compared by identity, so only the exact extension
                // instance that stored the entry gets its data. Any other extension receives null,
                // and the entry is left in place.
                if (item.Extension == ext)
                {
                    // With Expires set to 10 minutes after storing, reads return the data for
                    // those 10 minutes; the first read after that removes the entry and returns
                    // null.
                    if (item.Expires > DateTime.Now)
                    { return item.Data; }
                    else
                    {
                        _UrlExpandExtensionCache.Remove(url);
                        return null;
                    }
                }
                else
                { return null; }
            }
            else
            { return null; }
        }

            #endregion

            #region Public LinkCommandExtension用

        /// <summary>
        /// LinkCommandExtensionを登録する（ツイートに付くリンクを押した時に呼ばれる）
        /// </summary>
        /// <param name="ext">ハンドラの拡張機能</param>
        /// <returns>起動時は常にfalseを返すが、起動後はちゃんと登録できたら真、重複していたら偽を返す</returns>
        public static bool AddLinkCommandExtension(ILinkCommandExtension ext)
        {
            // The result is whatever FormTwitter.AddLinkCommandExtension reports for this handler.
            return _FormTwitter.AddLinkCommandExtension(ext);
        }

        /// <summary>
        /// LinkCommandExtensionの登録を抹消する
        /// </summary>
        /// <param name="ext">ハンドラの拡張機能</param>
        /// <returns>起動時は常にfalseを返すが、起動後はちゃんと登録できたら真、重複していたら偽を返す</returns>
        public static bool RemoveLinkCommandExtension(ILinkCommandExtension ext)
        {
            // The result is whatever FormTwitter.RemoveLinkCommandExtension reports for this
            // handler.
            return _FormTwitter.RemoveLinkCommandExtension(ext);
        }

        /// <summary>
        /// LinkCommandExtensionへのリンクを生成する
        /// </summary>
        /// <param name="ext">リンクから呼ばれる物と同じインスタンスが入ることが重要</param>
        /// <param name="command">リンクのコマンド部分を指定する。ダブルクォーテと半角空白の置換えは自動で行われる</param>
        /// <returns>リンク</returns>
        public static string CreateLinkCommand(ILinkCommandExtension ext, string command)
        {
            // Building the link is left entirely to FormTwitter.CreateLinkCommand, with the
            // extension instance and command passed as given.
            return _FormTwitter.CreateLinkCommand(ext, command);
        }

            #endregion

            #region Public QuickView関連

        /// <summary>
        /// 簡易ブラウザのリンクを作成する
        /// </summary>
        /// <param name="width">ポップアップの横幅（7以上、無指定の場合は-1）</param>
        /// <param name="height">ポップアップの高さ（7以上、無指定の場合は-1）</param>
        /// <param name="html">HTML</param>
        /// <param name="useTempFile"></param>
        /// <returns></returns>
        public static string CreateQuickViewLinkCommand(int width, int height, string html, bool useTempFile)
        {
            // Width, height, HTML and the temp-file flag are passed through without checks; range
            // rules, if any, apply on the form side.
            return _FormTwitter.CreateQuickViewLinkCommand(width, height, html, useTempFile);
        }
        /// <summary>
        /// 簡易ブラウザのリンクを作成する
        /// </summary>
        /// <param name="width">ポップアップの横幅（7以上、無指定の場合は-1）</param>
        /// <param name="height">ポップアップの高さ（7以上、無指定の場合は-1）</param>
        /// <param name="title">ポップアップのタイトル</param>
        /// <param name="url">URL</param>
        /// <returns></returns>
        public static string CreateQuickViewLinkCommand(int width, int height, string title, string url)
        {
            // Same as the HTML overload, but the quick view is given a title and a URL instead of
            // HTML.
            return _FormTwitter.CreateQuickViewLinkCommand(width, height, title, url);
        }

        #endregion

        #region ブラウザ操作関連

        /// <summary>
        /// IEブラウザで指定したページを開く
        /// </summary>
        /// <param name="url">ブラウザで開くページのURL</param>
        public static void OpenBrowser(string url)
        {
            // Opening is delegated to FormTwitter.OpenBrowser with the URL as given.
            _FormTwitter.OpenBrowser(url);
        }

        /// <summary>
        /// IEブラウザで指定したキーワードを検索する
        /// </summary>
        /// <param name="keyword">検索キーワード</param>
        public static void OpenBrowserSearch(string keyword)
        {
            _FormTwitter.OpenBrowserSearch(keyword);
        }

        /// <summary>
        /// QuickViewで指定したページを開く
        /// </summary>
        /// <param name="width">ポップアップの横幅（7以上、無指定の場合は-1）</param>
        /// <param name="height">ポップアップの高さ（7以上、無指定の場合は-1）</param>
        /// <param name="html">HTML</param>
        /// <param name="useTempFile">tempHTMLファイルを一旦使うか</param>
        public static void OpenQuickView(int width, int height, string html, bool useTempFile)
        {
            // Width and height reach FormTwitter unchanged; -1 stands for no size as described in
            // the parameter notes.
            _FormTwitter.OpenQuickView(width, height, html, useTempFile);
        }
        /// <summary>
        /// QuickViewで指定したページを開く
        /// </summary>
        /// <param name="width">ポップアップの横幅（7以上、無指定の場合は-1）</param>
        /// <param name="height">ポップアップの高さ（7以上、無指定の場合は-1）</param>
        /// <param name="title">ポップアップのタイトル</param>
        /// <param name="url">URL</param>
        public static void OpenQuickView(int width, int height, string title, string url)
        {
            _FormTwitter.OpenQuickView(width, height, title, url);
        }
        /// <summary>
        /// 独自のブラウザを作成して簡易ブラウザで開く
        /// </summary>
        /// <param name="createWebBrowser">WebBrowserSingleオブジェクトを作成して返す処理</param>
        public static void OpenQuickView(Dlg<WebBrowserSingle> createWebBrowser)
        {
            // The delegate is passed on uncalled; FormTwitter decides when to create the browser.
            _FormTwitter.OpenQuickView(createWebBrowser);
        }

        #endregion

        #region サイトキャッシュファイル（cache_xx）名取得

        /// <summary>
        /// urlの正規化を行なってからファイル名を取得する
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string UrlToSiteCacheFileName(string url)
        {
            // The result is TwitterClient._SiteCachePath followed directly by
            // UrlUtility.UrlToFileName(url), with no separator added here, so the cache path
            // itself must end in one.
            return TwitterClient._SiteCachePath + UrlUtility.UrlToFileName(url);
        }

        #endregion

        #endregion
    }
}
