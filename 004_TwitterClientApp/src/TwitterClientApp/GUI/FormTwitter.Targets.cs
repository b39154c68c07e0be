/*
 * Part of the main form that adds keyword, geo and folder targets to the navigation tree, and
 * removes view providers. It also blacklists users, starts, stops and restarts streaming, and
 * collects the target views. It keeps the URL-expand and link-command extension registries and
 * builds and runs quick-view link commands. It also diffs follower and friend lists, shortens URLs
 * through a cached web API, turns status ids into grid rows, shrinks small web images and replays
 * batched tree-node updates. Most methods share the form's client (_Client), its settings
 * (_Setting) and the tree view, whose selected node decides where new items go.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.InteropServices;
using TwitterClientApp.Model;
using System.Web;
using System.Net;
using System.Threading;
using System.Drawing;
using TwitterClientApp.GUI;
using MISAZO.Controls;
using MISAZO.Utility;
using MISAZO.JsonParser;
using System.Diagnostics;
using System.Text.RegularExpressions;
using TwitterClientApp.Plugin;

namespace TwitterClientApp.GUI
{
    public sealed partial class FormTwitter : Form
    {
        #region TO
        /// <summary>
        /// Creates the tree node next to or under the current selection through AddItemNode, then
        /// builds and initializes the keyword target. It wraps the target in a view provider and
        /// finally selects the new node and scrolls it into view.
        /// </summary>
        internal FormTwitter.ViewProviderKeyword AddTargetKeyword(bool advancedMode, string alias, TargetKeyword.Kind kind, string keyword, string searchQuery, string streamingQuery, string searchLang, bool streaming, bool timer, int timerCheckSpan, int openPoint, int talkPoint)
        {
            TreeNode treeNode = AddItemNode(TopicIds.Keyword, this.treeView.SelectedNode);

            var tk = new TargetKeyword(advancedMode, kind, keyword, searchQuery, streamingQuery, searchLang, streaming, timer, timerCheckSpan, openPoint, talkPoint);
            // The target is initialized with the shared client before a view provider is built
            // around it, so the provider never sees an unconnected target.
            tk.Initialize(_Client);

            var newVp = new ViewProviderKeyword(this, treeNode, alias, tk);
            newVp.UpdateNode();

            // The node is selected and made visible only after UpdateNode has filled it in.
            this.treeView.SelectedNode = treeNode;
            treeNode.EnsureVisible();

            return newVp;
        }

        /// <summary>
        /// Shows the geo setting dialog pre-filled with the given rectangle and the default open
        /// and talk points, and creates the target only when the dialog closes with OK. On cancel
        /// the result is null.
        /// </summary>
        internal  FormTwitter.ViewProviderGeo AddTargetGeo(RectangleF rect)
        {
            FormTwitter.ViewProviderGeo newVp = null;

            // If a geo view is currently shown, it is left first through EnterViewProvider(null)
            // before the dialog opens.
            if (_NowViewProvider is ViewProviderGeo)
            {
                EnterViewProvider(null);
            }

            using (var cts = new ControlTargetSettingGeo(rect))
            {
                using (var f = new FormTargetSetting(this, cts, true, true, true, false, false, 0, TargetGeo.DefaultOpenPointValue, TargetGeo.DefaultTalkPointValue))
                {
                    if (f.ShowDialog() == DialogResult.OK)
                    {
                        // The area is read back from the setting control after the dialog, so it
                        // may differ from the rectangle passed in.
                        newVp = AddTargetGeo(f.AdvancedMode, f.Alias, cts.Area, f.Streaming, f.Timer, f.TimerSpan, f.OpenPointA, f.TalkPointA);
                    }
                }
            }

            return newVp;
        }

        /// <summary>
        /// Same creation order as the keyword variant: node, target, Initialize with the client,
        /// provider, UpdateNode, then selection.
        /// </summary>
        internal  FormTwitter.ViewProviderGeo AddTargetGeo(bool advancedMode, string alias, RectangleF area, bool streaming, bool timer, int timerCheckSpan, int openPoint, int talkPoint)
        {
            TreeNode treeNode = AddItemNode(TopicIds.Geo, this.treeView.SelectedNode);

            var geo = new TargetGeo(advancedMode, area, streaming, openPoint, talkPoint);
            geo.Initialize(_Client);

            var newVp = new ViewProviderGeo(this, treeNode, alias, geo);
            newVp.UpdateNode();

            this.treeView.SelectedNode = treeNode;
            treeNode.EnsureVisible();

            return newVp;
        }

        /// <summary>
        /// Creates a folder only when the selected node carries a draggable tag item. The user may
        /// edit the proposed name. Returns null when nothing is created.
        /// </summary>
        internal  FormTwitter.ViewProviderFolder AddTargetFolder(string folderName)
        {
            FormTwitter.ViewProviderFolder vp = null;
            var tag = this.treeView.SelectedNode.Tag as TvTagItem;
            if (tag != null && tag.Dragable)
            {
                var name = InputBox.Show("フォルダ作成", "フォルダ名", folderName);
                // A null name from the input box means nothing is created and the method returns
                // null.
                if (name != null && tag != null)
                {
                    var tn = new TreeNode();
                    vp = new ViewProviderFolder(this, tn, name);
                    // When the selection is a collection, the folder becomes its last child.
                    // Otherwise it is inserted as a sibling.
                    if (tag.ViewProvider is ViewProviderCollection)
                    {
                        this.treeView.SelectedNode.Nodes.Add(tn);
                    }
                    else
                    {
                        // Index + 1 places the folder directly after the selected node among its
                        // siblings, rather than at the end.
                        this.treeView.SelectedNode.Parent.Nodes.Insert(this.treeView.SelectedNode.Index + 1, tn);
                    }
                    this.treeView.SelectedNode = tn;
                    // UpdateNode runs after the node is in the tree and selected, matching the
                    // order used for the other targets.
                    vp.UpdateNode();
                }
            }

            return vp;
        }

        /// <summary>
        /// Builds a display string for the confirmation messages from the known-user dictionary,
        /// whose keys are lower-case. For a user found there it gives "DisplayName [name]",
        /// otherwise the bare name.
        /// </summary>
        internal void AddBlackListUser(string userName)
        {
            string currentUserString;

            OdbUser value;
            if (_Client.NameDic.TryGetValue(userName.ToLower(), out value))
            {
                currentUserString = value.Name + " [" + userName + "]";
            }
            else
            {
                currentUserString = userName;
            }

            // The duplicate check and the later Add use the name exactly as passed, not the
            // lower-cased form used for the lookup.
            if (_Setting.Client.BlackListUsers.Contains(userName))
            {
                MessageBox.Show(this, "ブラックリストに登録済みです\n\n" + currentUserString);
                return;
            }

            if (MessageBox.Show(this, "ブラックリストに登録します。\nツイートが取得されなくなります。よろしいですか？\n\n" + currentUserString, "ブラックリスト登録確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                // The name is stored only after the user confirms with OK. Cancel leaves the
                // blacklist unchanged.
                _Setting.Client.BlackListUsers.Add(userName);
            }
        }
        #endregion

        /// <summary>
        /// Only providers flagged Removeable are touched. Their node, if any, is detached from the
        /// tree before Terminate runs. Returns false without changes otherwise.
        /// </summary>
        internal bool RemoveViewProvider(ViewProvider vp)
        {
            if (vp.Removeable)
            {
                if (vp.Node != null)
                {
                    vp.Node.Remove();
                }

                vp.Terminate();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The callback receives the connection result. It does nothing once the form is closing,
        /// and otherwise sends every UI change through SmartBeginInvoke. Cancel, EmptyTarget and
        /// Exception all restore the button to enabled and gray. Exception also shows the error
        /// message.
        /// </summary>
        internal void BeginStreaming()
        {
            var f = new DlgVoid<TwitterClient.BeginStreamingResult>(delegate(TwitterClient.BeginStreamingResult result)
            {
                if (!_Closing)
                {
                    switch (result.Kind)
                    {
                        case TwitterClient.BeginStreamingResult.ResultKind.OK:
                            // Each handler is removed before it is added, so repeated successful
                            // connections keep exactly one subscription per handler.
                            _Client.Streaming.TwitterLimitReceived -= _Client_Streaming_TwitterLimitReceived;
                            _Client.Streaming.TwitterDeleteReceived -= _Client_Streaming_TwitterDeleteReceived;
                            _Client.Streaming.TwitterLimitReceived += _Client_Streaming_TwitterLimitReceived;
                            _Client.Streaming.TwitterDeleteReceived += _Client_Streaming_TwitterDeleteReceived;
                            this.SmartBeginInvoke(delegate { SetMessageB("ストリーミング接続しました"); });
                            break;
                        case TwitterClient.BeginStreamingResult.ResultKind.Cancel:
                            this.SmartBeginInvoke(delegate
                            {
                                toolStripButtonGrayStreaming.Enabled = true;
                                toolStripButtonGrayStreaming.Gray = true;
                            });
                            break;
                        case TwitterClient.BeginStreamingResult.ResultKind.EmptyTarget:
                            this.SmartBeginInvoke(delegate
                            {
                                toolStripButtonGrayStreaming.Enabled = true;
                                toolStripButtonGrayStreaming.Gray = true;
                            });
                            break;
                        case TwitterClient.BeginStreamingResult.ResultKind.Exception:
                            this.SmartBeginInvoke(delegate
                            {
                                MessageBox.Show(result.Exception.Message);
                                toolStripButtonGrayStreaming.Enabled = true;
                                toolStripButtonGrayStreaming.Gray = true;
                            });
                            break;
                        default:
                            break;
                    }
                }
            });

            // The button stays disabled until the callback turns it back on for Cancel,
            // EmptyTarget or Exception, or the catch below does when starting throws. On OK it
            // remains disabled.
            _Setting.Streaming = true;
            this.toolStripButtonGrayStreaming.Enabled = false;
            try
            {
                _Client.BeginStreaming(f);
            }
            catch (Exception exp)
            {
                // When starting throws synchronously, the streaming setting is rolled back and the
                // button restored, so the setting does not claim an active stream.
                _Setting.Streaming = false;
                this.toolStripButtonGrayStreaming.Enabled = true;
                this.toolStripButtonGrayStreaming.Gray = true;
                MessageBox.Show(this, exp.ToString(), "ストリーミング接続失敗");
            }
        }

        /// <summary>
        /// Stops the client's stream and then clears the setting flag, the reverse of the order
        /// BeginStreaming sets them.
        /// </summary>
        internal void EndStreaming()
        {
            _Client.EndStreaming(true);
            _Setting.Streaming = false;
        }

        /// <summary>
        /// Runs on a thread-pool worker. It first ends an active stream on the UI thread, waits
        /// about ten seconds and then starts streaming again on the UI thread.
        /// </summary>
        internal void RestartStreaming()
        {
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                // As a background thread, the worker does not keep the process alive if the app
                // exits during the wait.
                Thread.CurrentThread.IsBackground = true;

                this.SmartBeginInvoke(delegate
                {
                    SetMessageB("ストリーミングを再接続します...");

                    if (_Client.Streaming != null)
                    {
                        EndStreaming();
                    }
                });

                // Ten one-second sleeps give roughly a ten-second pause. The button is disabled
                // again each second, so it stays off for the whole wait.
                for (int i = 0; i < 10; i++)
                {
                    this.SmartBeginInvoke(delegate
                    {
                        this.toolStripButtonGrayStreaming.Enabled = false;
                    });
                    Thread.Sleep(1000);
                }

                this.SmartBeginInvoke(delegate
                {
                    // Streaming restarts only if no stream exists by then, so a stream started
                    // during the wait is not started twice.
                    if (_Client.Streaming == null)
                    {
                        BeginStreaming();
                    }
                });
            });
        }

        /// <summary>
        /// Walks the whole tree depth-first and collects every target view provider except the
        /// about-me and reply views. Children are added before their parent, so descendants come
        /// first in the list.
        /// </summary>
        internal List<FormTwitter.ViewProviderTarget> GetViewProviderTargetList()
        {
            var targets = new List<ViewProviderTarget>();
            // The delegate is declared as null first so the anonymous method can call itself
            // recursively through the variable.
            DlgVoid<TreeNodeCollection> func = null;

            func = delegate(TreeNodeCollection nodes)
            {
                foreach (TreeNode child in nodes)
                {
                    func(child.Nodes);

                    var tagItem = child.Tag as TvTagItem;
                    if (tagItem != null)
                    {
                        var vp = tagItem.ViewProvider as ViewProviderTarget;
                        if (vp != null && !(vp is ViewProviderUserAboutMe) && !(vp is ViewProviderUserReply))
                        {
                            targets.Add(vp);
                        }
                    }
                }
            };

            func(this.treeView.Nodes);

            return targets;
        }

        /// <summary>
        /// Registers an extension unless one with the same Id exists. It restores that extension's
        /// saved setting and its position in the saved priority order. Returns false for a
        /// duplicate Id or when anything throws, and the exception is logged.
        /// </summary>
        internal bool AddUrlExpandExtension(IUrlExpandExtension ext)
        {
            try
            {
                var src = _UrlExpandExtensions.Find(item => item.Id.Equals(ext.Id));
                if (src == null)
                {
                    _UrlExpandExtensions.Add(ext);

                    var kvp = _Setting.UrlExpandExtensions.Find(item => item.Key == ext.Id);
                    if (kvp == null)
                    {
                        // An unknown extension gets a settings entry with a null value, appended
                        // last. The registered list was also appended last, so both orders already
                        // agree without sorting.
                        _Setting.UrlExpandExtensions.Add(new KeyValuePairEx<string, string>(ext.Id, null));
                    }
                    else
                    {
                        if (kvp.Value != null)
                        {
                            try
                            {
                                // A setting that fails to deserialize is only logged, and the
                                // extension stays registered with its defaults.
                                ext.DeserializeSetting(kvp.Value);
                            }
                            catch (Exception exp)
                            {
                                Log.Add("AddUrlExpandExtension-DeserializeSetting", exp.ToString());
                            }
                        }

                        // The list is re-sorted so that the known extension takes the position its
                        // settings entry records.
                        SortPriorityUrlExpandExtensions();
                    }

                    return true;
                }

                return false;
            }
            catch (Exception exp)
            {
                Log.Add("AddUrlExpandExtension", exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Unregisters by Id and writes the extension's current setting into its settings entry, so
        /// a later AddUrlExpandExtension can deserialize it again. Returns false if no extension
        /// with that Id is registered.
        /// </summary>
        internal bool RemoveUrlExpandExtension(IUrlExpandExtension ext)
        {
            var src = _UrlExpandExtensions.Find(item => item.Id.Equals(ext.Id));
            if (src == null)
            {
                return false;
            }
            _UrlExpandExtensions.Remove(src);

            var kvp = _Setting.UrlExpandExtensions.Find(item => item.Key == ext.Id);
            if (kvp == null)
            {
                // The extension has already left the list when this throws. The only change
                // skipped is saving the setting.
                throw new InvalidOperationException();
            }
            kvp.Value = ext.SerializeSetting();
            return true;
        }

        /// <summary>
        /// Rebuilds the extension list in the order of the settings entries. For example, entries
        /// [B, A, C] with registered [A, B] give [B, A]. Entries with no registered extension are
        /// skipped. A registered extension with no entry is dropped from the list.
        /// </summary>
        internal void SortPriorityUrlExpandExtensions()
        {
            var src = new List<IUrlExpandExtension>();

            foreach (var kvp in _Setting.UrlExpandExtensions)
            {
                var item = _UrlExpandExtensions.Find(item2 => item2.Id == kvp.Key);
                if (item != null)
                {
                    src.Add(item);
                }
            }

            _UrlExpandExtensions = src;
        }

        /// <summary>
        /// Maps each extension to a numeric id used in link commands. Ids come from an incrementing
        /// counter, so this method does not hand out a removed extension's id again. Returns false
        /// if the extension is already mapped.
        /// </summary>
        internal bool AddLinkCommandExtension(ILinkCommandExtension ext)
        {
            if (_LinkCommandExtensions.ContainsForward(ext))
            {
                return false;
            }
            else
            {
                int id = Interlocked.Increment(ref _LinkCommandExtensionsLastId);
                _LinkCommandExtensions.Add(ext, id);
                return true;
            }
        }

        /// <summary>
        /// Returns false when the extension was never added or is already removed.
        /// </summary>
        internal bool RemoveLinkCommandExtension(ILinkCommandExtension ext)
        {
            if (_LinkCommandExtensions.ContainsForward(ext))
            {
                _LinkCommandExtensions.RemoveForward(ext);
                return true;
            }
            else
            {
                return false;
            }
        }

        internal string CreateLinkCommand(ILinkCommandExtension ext, string command)
        {
            if (this._LinkCommandExtensions.ContainsForward(ext))
            {
                string urlEncoded = Uri.EscapeUriString(command);

                // An escaped command of 1024 characters or more is moved to a separate hrefadd
                // attribute, and the href ends right after the underscore.
                if (urlEncoded.Length < 1024)
                {
                    return "href=\"cmd://extension@" + this._LinkCommandExtensions[ext].ToString() + "_" + urlEncoded + "\"";
                }
                else
                {
                    return "href=\"cmd://extension@" + this._LinkCommandExtensions[ext].ToString() + "_\" hrefadd=\"" + urlEncoded + "\"";
                }
            }
            else
            {
                throw new InvalidOperationException("指定されたILinkCommandExtensionは未登録です");
            }
        }

        internal string CreateQuickViewLinkCommand(int width, int height, string html, bool useTempFile)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("href=\"cmd://quickbrowser@");
            sb.Append(useTempFile ? "mode1&" : "mode2&");
            sb.Append(width.ToString() + "&");
            sb.Append(height.ToString() + "&");
            sb.Append("\" hrefadd=\"");

            // The HTML is Base64-encoded from UTF-16 bytes. ExecuteQuickViewLinkCommand decodes it
            // with the same Encoding.Unicode, so any characters survive and the attribute stays
            // free of quotes.
            sb.Append(Convert.ToBase64String(Encoding.Unicode.GetBytes(html)));

            sb.Append('"');

            return sb.ToString();
        }

        /// <summary>
        /// Builds a quick-view link for a title and URL, all inside the href as
        /// mode3&amp;width&amp;height&amp;title&amp;url.
        /// </summary>
        internal string CreateQuickViewLinkCommand(int width, int height, string title, string url)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("href=\"cmd://quickbrowser@mode3&");
            sb.Append(width.ToString() + "&");
            sb.Append(height.ToString() + "&");
            // EscapeDataString turns '&' inside the title or URL into %26, so only the literal
            // separators remain as '&'.
            sb.Append(Uri.EscapeDataString(title) + "&");
            sb.Append(Uri.EscapeDataString(url));

            sb.Append('"');

            return sb.ToString();
        }

        /// <summary>
        /// Parses mode&amp;width&amp;height&amp;payload strings from the builders above. The first
        /// match splits off the mode before the first '&amp;'. Commands without any '&amp;' are
        /// ignored.
        /// </summary>
        internal void ExecuteQuickViewLinkCommand(string command)
        {
            var m = Regex.Match(command, @"([^&]+)&(.*)");
            if (m.Success)
            {
                int width = 0;
                int height = 0;
                bool temp = false;
                string title = null;
                string url = null;
                string html = null;

                switch (m.Groups[1].Value)
                {
                    case "mode1":
                    case "mode2":
                        // mode1 maps back to temp = true, mirroring useTempFile in the builder.
                        temp = m.Groups[1].Value == "mode1";
                        var match1 = Regex.Match(m.Groups[2].Value, @"([0-9]+)&([0-9]+)&(.*)");
                        if (!match1.Success)
                        {
                            break;
                        }
                        // The [0-9]+ groups guarantee digits only, but a number beyond the int
                        // range still makes int.Parse throw.
                        width = int.Parse(match1.Groups[1].Value);
                        height = int.Parse(match1.Groups[2].Value);
                        // A payload that is not valid Base64 makes FromBase64String throw.
                        html = Encoding.Unicode.GetString(Convert.FromBase64String(match1.Groups[3].Value));
                        break;

                    case "mode3":
                        // The title group excludes '&'. This relies on EscapeDataString in the
                        // builder, which escapes an '&' in the title.
                        var match2 = Regex.Match(m.Groups[2].Value, @"([0-9]+)&([0-9]+)&([^&]*)&(.*)");
                        if (match2.Success)
                        {
                            width = int.Parse(match2.Groups[1].Value);
                            height = int.Parse(match2.Groups[2].Value);
                            title = Uri.UnescapeDataString(match2.Groups[3].Value);
                            url = Uri.UnescapeDataString(match2.Groups[4].Value);
                        }
                        break;
                }

                // With an unknown mode or a failed inner match, html stays null. The view is then
                // still opened with the title/URL constructor using zero size and null title and
                // URL.
                OpenQuickView(() =>
                {
                    if (html != null)
                    {
                        return new WebBrowserSingle(width, height, html, temp, true);
                    }
                    else
                    {
                        return new WebBrowserSingle(width, height, title, url, true);
                    }
                });
            }
        }

        /// <summary>
        /// Refetches followers and friends, and with checkDifference compares them to copies taken
        /// before the fetch. For example, old {1, 2} and new {2, 3} give lost [1] and new [3]. The
        /// friends form is shown only when any of the four lists is non-empty.
        /// </summary>
        internal GetFriendsAndFollowersResult GetFriendsAndFollowers(Form form, bool checkDifference)
        {
            GetFriendsAndFollowersResult ret = new GetFriendsAndFollowersResult();

            // Copies are taken so the before-state survives whatever the fetches do to the stored
            // sets.
            HashSetEx<long> followers1 = new HashSetEx<long>(_Client.Setting.Followers);
            HashSetEx<long> friends1 = new HashSetEx<long>(_Client.Setting.Friends);

            LoadingCircleForm.LoadingAction(form, true, delegate
            {
                // Each fetch has its own try block, so a failure in one still lets the other run.
                // The result records each outcome separately.
                try
                {
                    _Client.GetFollowers();
                    ret.GetFollowersOk = true;
                }
                catch (Exception exp)
                {
                    Log.Add("フォローされている一覧取得", exp.ToString(), LogType.Exception);
                    ret.GetFollowersOk = false;
                }

                try
                {
                    _Client.GetFriends();
                    ret.GetFriendsOk = true;
                }
                catch (Exception exp)
                {
                    Log.Add("フォローされている一覧取得", exp.ToString(), LogType.Exception);
                    ret.GetFriendsOk = false;
                }
            });

            if (checkDifference)
            {
                ret.CheckDifference = true;

                Stopwatch sw = new Stopwatch();
                sw.Start();

                // The sets are read again after the fetches, so they reflect whatever the client
                // stored.
                HashSetEx<long> followers2 = _Client.Setting.Followers;
                List<long> lostFollowers = new List<long>();
                List<long> newFollowers = new List<long>();
                foreach (long id in followers1)
                {
                    if (!followers2.Contains(id))
                    {
                        lostFollowers.Add(id);
                    }
                }

                foreach (long id in followers2)
                {
                    if (!followers1.Contains(id))
                    {
                        newFollowers.Add(id);
                    }
                }

                HashSetEx<long> friends2 = _Client.Setting.Friends;
                List<long> lostFriends = new List<long>();
                List<long> newFriends = new List<long>();
                foreach (long id in friends1)
                {
                    if (!friends2.Contains(id))
                    {
                        lostFriends.Add(id);
                    }
                }

                foreach (long id in friends2)
                {
                    if (!friends1.Contains(id))
                    {
                        newFriends.Add(id);
                    }
                }

                sw.Stop();

                if (lostFollowers.Count > 0 || newFollowers.Count > 0 || newFriends.Count > 0 || lostFriends.Count > 0)
                {
                    ret.Changed = true;
                    ShowFriendsForm(newFollowers, lostFollowers, newFriends, lostFriends);
                }
                else
                {
                    ret.Changed = false;
                }
            }
            else
            {
                ret.CheckDifference = false;
            }

            return ret;
        }

        #region ShortenUrl
        /// <summary>
        /// Returns a short URL from the configured service, or null when the service is neither
        /// option, the response is empty or anything throws. Results are cached per long URL.
        /// </summary>
        internal string ShortenUrl(string url)
        {
            try
            {
                // The cache holds results from one service only. A changed service setting empties
                // it before any lookup.
                if(_Setting.ShortenUrlService != _PrvShortenUrlService)
                {
                    _PrvShortenUrlService = _Setting.ShortenUrlService;
                    _ShortenUrlCache.Clear();
                }

                //URLが既に短いものならそのまま
                if (url.StartsWith("http://bit.ly/") || url.StartsWith("http://j.mp/"))
                {
                    return url;
                }

                string ret;
                if (!_ShortenUrlCache.TryGetValue(url, out ret))
                {
                    //URLを短くする

                    string domain = null;
                    switch (_Setting.ShortenUrlService)
                    {
                        case FormTwitterSetting.ShortenUrlServiceEnum.BitLy:
                            domain = "bit.ly";
                            break;
                        case FormTwitterSetting.ShortenUrlServiceEnum.Jmp:
                            domain = "j.mp";
                            break;
                    }

                    if (domain != null)
                    {
                        // The long URL is escaped with EscapeDataString so its own '&' and '='
                        // cannot break the query string.
                        string u = string.Format(@"http://api.{0}/v3/shorten?login={1}&apiKey={2}&longUrl={3}&format=json", domain, _BitLyAccountUser, _BitLyAccountKey, Uri.EscapeDataString(url));

                        HttpWebRequest request = WebRequest.Create(u) as HttpWebRequest;
                        request.UserAgent = TwitterClientApp.Plugin.Common.UserAgent;
                        string json = WebClientEx.DownloadString(request, Encoding.UTF8);
                        // An empty body or a single newline counts as no result. It returns null
                        // and is not cached, so the next call tries again.
                        if (json.Length == 0 || (json.Length == 1 && json[0] == '\n'))
                        {
                            ret = null;
                        }
                        else
                        {
                            var parser = new Parser(json);
                            // The short URL is read from data.url in the JSON response and then
                            // cached.
                            ret = parser.Top["data"]["url"].String;

                            _ShortenUrlCache.Add(url, ret);
                        }
                    }
                    else
                    {
                        ret = null;
                    }
                }

                return ret;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region DgvItem方式
        /// <summary>
        /// Turns status ids into grid rows in list order. Ids missing from the status dictionary
        /// are skipped. Deleted statuses are skipped unless the menu option to show them is
        /// checked. Each row is registered in _RowStatusDic under its status id before it joins the
        /// result.
        /// </summary>
        private List<DataGridViewRow> CreateStatusRows(long[] list)
        {
            try
            {
                List<DataGridViewRow> retList = new List<DataGridViewRow>();
                if (list != null)
                {
                    foreach (var statusId in list)
                    {
                        OdbStatus status;
                        if (_Client.StatusDic.TryGetValue(statusId, out status))
                        {
                            if (!status.Deleted || ToolStripMenuItem削除フラグ付きツイートも一覧に表示.Checked)
                            {
                                var tag = new DgvTagItemStatus(status);
                                var row = tag.CreateRow(this);
                                // If registering the row throws, that status is skipped silently
                                // and the remaining ids are still processed.
                                try
                                {
                                    _RowStatusDic.Add(status.Id, row);
                                    retList.Add(row);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
                return retList;
            }
            catch (IOException exp)
            {
                throw new MISAZO.ObjectDB.OdbBrokenException(TwitterClient._TweetCacheBrokenMessage, exp);
            }
        }

        /// <summary>
        /// Builds a window of at most _RowsMax rows around a point in time. It scans from the end
        /// for the last listed status whose CreatedAt.ToBinary() is at or before dateTime. That
        /// status starts the window. If none qualifies, the result is empty.
        /// </summary>
        private List<DataGridViewRow> CreateStatusRows(long[] list, long dateTime, bool next)
        {
            try
            {
                List<DataGridViewRow> retList = new List<DataGridViewRow>();

                if (list != null)
                {
                    int addedCount = 0;

                    int i = list.Length;
                    bool found = false;
                    while (--i >= 0)
                    {
                        OdbStatus item;
                        if (_Client.StatusDic.TryGetValue(list[i], out item))
                        {
                            if (item.CreatedAt.ToBinary() <= dateTime)
                            {
                                found = true;
                                break;
                            }
                        }
                    }

                    if (found)
                    {
                        // With next, the window runs from the starting index toward the end and is
                        // reversed afterwards. Otherwise it runs from the start toward index 0.
                        // Both ways the rows come out in descending index order. For example, with
                        // five ids, start index 2 and _RowsMax 2, next gives rows for 3, 2 and the
                        // other direction gives 2, 1.
                        if (next)
                        {
                            do
                            {
                                var id = list[i];
                                OdbStatus item;
                                if (_Client.StatusDic.TryGetValue(id, out item))
                                {
                                    if (!item.Deleted || ToolStripMenuItem削除フラグ付きツイートも一覧に表示.Checked)
                                    {
                                        var tag = new DgvTagItemStatus(item);
                                        var row = tag.CreateRow(this);
                                        try
                                        {
                                            _RowStatusDic.Add(item.Id, row);
                                            retList.Add(row);
                                            // Only rows actually added count toward _RowsMax, so
                                            // skipped or deleted ids do not shrink the window.
                                            addedCount++;
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            } while (++i <= list.Length - 1 && addedCount < _RowsMax);
                            retList.Reverse();
                        }
                        else
                        {
                            do
                            {
                                var id = list[i];
                                OdbStatus item;
                                if (_Client.StatusDic.TryGetValue(id, out item))
                                {
                                    if (!item.Deleted || ToolStripMenuItem削除フラグ付きツイートも一覧に表示.Checked)
                                    {
                                        var tag = new DgvTagItemStatus(item);
                                        var row = tag.CreateRow(this);
                                        try
                                        {
                                            _RowStatusDic.Add(item.Id, row);
                                            retList.Add(row);
                                            addedCount++;
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            } while (--i >= 0 && addedCount < _RowsMax);
                        }
                    }
                }
                return retList;
            }
            catch (IOException exp)
            {
                throw new MISAZO.ObjectDB.OdbBrokenException(TwitterClient._TweetCacheBrokenMessage, exp);
            }
        }
        #endregion

        /// <summary>
        /// Shrinks images larger than 24 pixels in width or height to exactly 24×24 PNG, without
        /// keeping the aspect ratio, so 48×24 is stretched to a square. Images within 24×24 keep
        /// their original bytes and format. Any failure, including data that does not decode to a
        /// Bitmap, sets data to null.
        /// </summary>
        internal void GetWebImageAction(ref byte[] data)
        {
            try
            {
                using (var msi = new MemoryStream(data))
                {
                    using (var img = Image.FromStream(msi) as Bitmap)
                    {
                        if (img.Width > 24 || img.Height > 24)
                        {
                            using (Bitmap img2 = new Bitmap(24, 24))
                            {
                                using (Graphics g = Graphics.FromImage(img2))
                                {
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                    g.DrawImage(img, 0, 0, 24, 24);

                                    using (MemoryStream mso = new MemoryStream())
                                    {
                                        img2.Save(mso, System.Drawing.Imaging.ImageFormat.Png);
                                        data = mso.ToArray();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                data = null;
            }
        }

        /// <summary>
        /// Sets the flag marking a batched update of tree nodes. The queued updates are applied by
        /// EndUpdateListViewNodes.
        /// </summary>
        internal void BeginUpdateListViewNodes()
        {
            _UpdateListViewNodesNow = true;
        }

        /// <summary>
        /// Clears the flag, then replays each queued provider once. A true value asks for a full
        /// UpdateNode and false for only UpdateNodeText. The queue is emptied afterwards.
        /// </summary>
        internal void EndUpdateListViewNodes()
        {
            _UpdateListViewNodesNow = false;
            if (_UpdateListViewNodes.Count > 0)
            {
                foreach (var pair in _UpdateListViewNodes)
                {
                    if (pair.Value)
                    {
                        pair.Key.UpdateNode();
                    }
                    else
                    {
                        pair.Key.UpdateNodeText();
                    }
                }
                _UpdateListViewNodes.Clear();
            }
        }
    }
}
