/*
 * Collects the values and host calls that differ between build environments: the user agent
 * string, the data folder next to the calling assembly, two internal strings HashA and HashB, and
 * thin static wrappers that forward browser opening, application exit and talk-task queue
 * operations to Pub. None of its members hold state of their own, and every value is returned
 * freshly on each access.
 */
using System.Web;
using MISAZO.BouyomiChanApp;
using System.Security.Cryptography;
using MISAZO.Utility;

namespace TwitterClientApp.Model
{
    /// <summary>
    /// 環境ごとに異なる内容
    /// </summary>
    public static class DifferenceModel
    {
        /// <summary>
        /// TwitterのUserAgent
        /// </summary>
        public static string UserAgent
        {
            get
            {
                // Common.UserAgent passes this value on unchanged.
                return "BouyomiChan0.1.10.0";
            }
        }


        /// <summary>
        /// データが保存されるパス
        /// </summary>
        public static string DataPath
        {
            get
            {
                // The path ends with a backslash, so callers can append a file name directly.
                return Base.CallAsmPath + "Plugin_Twitter_Data\\";
            }
        }

        internal static string HashA
        {
            get
            {
                return "HASH_A_PLACEHOLDER";
            }
        }
        internal static string HashB
        {
            get
            {
                return "HASH_B_PLACEHOLDER";
            }

        }


        /// <summary>
        /// ブラウザを開く
        /// </summary>
        /// <param name="url">URL</param>
        public static void BrowserOpen(string url)
        {
            // Forwards the URL to Pub unchanged.
            Pub.BrowserOpen(url);
        }

        /// <summary>
        /// アプリケーションを終了する
        /// </summary>
        /// <param name="reboot">自動起動</param>
        public static void ExitApplication(bool reboot)
        {
            // The reboot flag is passed straight through to Pub.
            Pub.ExitApplication(reboot);
        }



        #region 棒読みちゃんアクセス

        /// <summary>
        /// 棒読みちゃんアクセス
        /// </summary>
        public static class Talk
        {
            /// <summary>
            /// 発声タスクの追加（トーク開始時のみ使用可）。追加した発声タスクのタスクIDを返す
            /// </summary>
            /// <param name="text">しゃべる文字列</param>
            public static int AddTalkTask(string text)
            {
                // The returned task id comes directly from Pub.AddTalkTask.
                return Pub.AddTalkTask(text);
            }

            /// <summary>
            /// 発声タスクをクリア（すべて削除）
            /// </summary>
            public static void ClearTalkTasks()
            {
                Pub.ClearTalkTasks();
            }

            /// <summary>
            /// 発声タスクをスキップ（次の発声タスクに移る）
            /// </summary>
            public static void SkipTalkTask()
            {
                Pub.SkipTalkTask();
            }

            /// <summary>
            /// 発声を始めた時から増えるタスクID
            /// </summary>
            public static int NowTaskId
            {
                get
                {
                    // Read from Pub on every access, so successive reads may differ as speech
                    // progresses.
                    return Pub.NowTaskId;
                }
            }

            /// <summary>
            /// 発声しているかどうか
            /// </summary>
            public static bool NowPlaying
            {
                get
                {
                    return Pub.NowPlaying;
                }
            }

            /// <summary>
            /// 発声タスク数
            /// </summary>
            public static int TalkTaskCount
            {
                get
                {
                    return Pub.TalkTaskCount;
                }
            }
        }


        #endregion
    }
}
