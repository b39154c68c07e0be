/*
 * Tree-node providers for the main form, each tying a tree node either to a data target (home or
 * public timeline, received or sent direct messages, list, user, user replies, user about-me,
 * keyword, geo) or to a container node (folder or topic), plus small tag holders for tree and grid
 * items. Target-backed providers attach inherited add/open handlers and their own check handlers
 * to the target's events in the constructor, and detach the same handlers in Terminate before the
 * base cleanup. Enter, NextPage and PrevPage each call the base step first and then hand an item
 * collection to the matching page action. Removeable, HasSettingForm and CreateSettingForm tell
 * the form whether a node may be deleted and which settings dialog it opens.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MISAZO.Utility;
using System.Drawing;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
    public partial class FormTwitter
    {
        /// <summary>
        /// Home timeline provider: the target supplies the added, opened and check events, but the
        /// pages are read from the client's AllHomeTL collection rather than from the target
        /// itself.
        /// </summary>
        public class ViewProviderHomeTL : ViewProviderTargetStatuses
        {
            /// <summary>
            /// The fourth base argument is true here, as for every target provider except the reply
            /// and about-me views, which pass false.
            /// </summary>
            public ViewProviderHomeTL(FormTwitter form, TreeNode node, string alias, TargetHomeTL target)
                : base(form, node, alias, true, target)
            {
                // Records the node in the form's fixed-node collection under FixedIds.HomeTL. The
                // public timeline and both DM providers do the same with their own keys, while the
                // list, user, keyword and geo providers never register.
                _Form._FixedNodes.Add(FixedIds.HomeTL, node);
                // StatusAdded and StatusOpened are inherited handlers. The two check events go to
                // this class's own handlers so that the start message can carry a label.
                target.StatusAdded += new OdbStatusAddedEventHandler(StatusAdded);
                target.StatusOpened += new OdbStatusOpenedEventHandler(StatusOpened);
                target.CheckGetStarted += new EventHandler(CheckStarted);
                target.CheckGetFinished += new EventHandler(CheckFinished);
            }
            /// <summary>
            /// Fixed nodes report false. True is returned only by the list, user, keyword and geo
            /// providers, and by folders while they are empty.
            /// </summary>
            public override bool Removeable
            {
                get { return false; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
            /// <summary>
            /// Detaches exactly the four handlers attached in the constructor. Removing with a new
            /// delegate works because delegates compare equal when they wrap the same method on the
            /// same instance. A subscription left in place would keep the target holding this
            /// provider and calling it after termination.
            /// </summary>
            public override void Terminate()
            {
                (_Target as TargetHomeTL).StatusAdded -= new OdbStatusAddedEventHandler(StatusAdded);
                (_Target as TargetHomeTL).StatusOpened -= new OdbStatusOpenedEventHandler(StatusOpened);
                (_Target as TargetHomeTL).CheckGetStarted -= new EventHandler(CheckStarted);
                (_Target as TargetHomeTL).CheckGetFinished -= new EventHandler(CheckFinished);
                base.Terminate();
            }
            /// <summary>
            /// base.Enter runs first, then the client's whole home timeline collection is passed to
            /// EnterAction. NextPage and PrevPage below follow the same order with their page
            /// actions.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                EnterAction(_Client.AllHomeTL);
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction(_Client.AllHomeTL);
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction(_Client.AllHomeTL);
            }
            /// <summary>
            /// Wraps the generic ControlTargetSetting, given this provider, a fixed title and a
            /// description saying that home timeline tweets are extracted and can be fetched
            /// periodically by timer.
            /// </summary>
            public override Form CreateSettingForm()
            {
                return new FormTargetSetting(_Form, new ControlTargetSetting(this, "ホームタイムライン", "ホームタイムラインのツイートが抽出されます。\r\nタイマーにより定期的にホームタイムラインを取得できます。"));
            }
            /// <summary>
            /// The home and public timeline providers pass a fixed label to CheckStartedFunc,
            /// whereas the other target providers pass the current _Alias.
            /// </summary>
            private void CheckStarted(object sender, EventArgs e)
            {
                CheckStartedFunc("ホームTL");
            }
            private void CheckFinished(object sender, EventArgs e)
            {
                CheckFinishedFunc();
            }
        }
        /// <summary>
        /// Same shape as the home timeline provider, but keyed by FixedIds.PublicTL and paging
        /// through _Client.AllPublicTL.
        /// </summary>
        public class ViewProviderPublicTL : ViewProviderTargetStatuses
        {
            public ViewProviderPublicTL(FormTwitter form, TreeNode node, string alias, TargetPublicTL target)
                : base(form, node, alias, true, target)
            {
                _Form._FixedNodes.Add(FixedIds.PublicTL, node);
                target.StatusAdded += new OdbStatusAddedEventHandler(StatusAdded);
                target.StatusOpened += new OdbStatusOpenedEventHandler(StatusOpened);
                target.CheckGetStarted += new EventHandler(CheckStarted);
                target.CheckGetFinished += new EventHandler(CheckFinished);
            }
            public override bool Removeable
            {
                get { return false; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
            /// <summary>
            /// Must mirror the constructor's subscriptions one for one: an event added there but
            /// not removed here leaves the provider attached to the target.
            /// </summary>
            public override void Terminate()
            {
                (_Target as TargetPublicTL).StatusAdded -= new OdbStatusAddedEventHandler(StatusAdded);
                (_Target as TargetPublicTL).StatusOpened -= new OdbStatusOpenedEventHandler(StatusOpened);
                (_Target as TargetPublicTL).CheckGetStarted -= new EventHandler(CheckStarted);
                (_Target as TargetPublicTL).CheckGetFinished -= new EventHandler(CheckFinished);
                base.Terminate();
            }
            /// <summary>
            /// Public timeline pages are drawn from the client's AllPublicTL collection, not from
            /// the target.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                EnterAction(_Client.AllPublicTL);
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction(_Client.AllPublicTL);
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction(_Client.AllPublicTL);
            }
            public override Form CreateSettingForm()
            {
                // Besides the timer note, the description warns that the latest tweets are fetched
                // at random.
                return new FormTargetSetting(_Form, new ControlTargetSetting(this, "パブリックタイムライン", "パブリックタイムラインのツイートが抽出されます。\r\nタイマーにより定期的にパブリックタイムラインを取得できます。\r\n※最新のツイートがランダムに取得されます。"));
            }
            private void CheckStarted(object sender, EventArgs e)
            {
                CheckStartedFunc("パブリックTL");
            }
            private void CheckFinished(object sender, EventArgs e)
            {
                CheckFinishedFunc();
            }
        }
        /// <summary>
        /// Received direct messages. It derives from the direct-message base, so it wires
        /// DirectMessageAdded and DirectMessageOpened in place of the status events.
        /// </summary>
        public class ViewProviderDMRecv : ViewProviderTargetDirectMessages
        {
            public ViewProviderDMRecv(FormTwitter form, TreeNode node, string alias, TargetDMRecv target)
                : base(form, node, alias, true, target)
            {
                // Keyed by FixedIds.DMRecv in the fixed-node collection.
                _Form._FixedNodes.Add(FixedIds.DMRecv, node);
                target.DirectMessageAdded += new OdbDirectMessageAddedEventHandler(DirectMessageAdded);
                target.DirectMessageOpened += new OdbDirectMessageOpenedEventHandler(DirectMessageOpened);
                target.CheckGetStarted += new EventHandler(CheckStarted);
                target.CheckGetFinished += new EventHandler(CheckFinished);
            }
            public override bool Removeable
            {
                get { return false; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
            public override void Terminate()
            {
                (_Target as TargetDMRecv).DirectMessageAdded -= new OdbDirectMessageAddedEventHandler(DirectMessageAdded);
                (_Target as TargetDMRecv).DirectMessageOpened -= new OdbDirectMessageOpenedEventHandler(DirectMessageOpened);
                (_Target as TargetDMRecv).CheckGetStarted -= new EventHandler(CheckStarted);
                (_Target as TargetDMRecv).CheckGetFinished -= new EventHandler(CheckFinished);
                base.Terminate();
            }
            /// <summary>
            /// Both DM providers read the same _Client.AllDM collection. This one passes false as
            /// the second argument to every page action, while the sent-message provider passes
            /// true; that argument is the only difference between their paging calls.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                EnterAction(_Client.AllDM, false);
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction(_Client.AllDM, false);
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction(_Client.AllDM, false);
            }
            public override Form CreateSettingForm()
            {
                return new FormTargetSetting(_Form, new ControlTargetSetting(this, "受信したDM", "受信したダイレクトメッセージが抽出されます。\r\nタイマーにより定期的に取得できます。"));
            }
            /// <summary>
            /// Unlike the timeline providers, the check label is the node's alias.
            /// </summary>
            private void CheckStarted(object sender, EventArgs e)
            {
                CheckStartedFunc(_Alias);
            }
            private void CheckFinished(object sender, EventArgs e)
            {
                CheckFinishedFunc();
            }
        }
        /// <summary>
        /// Counterpart of the received-DM provider for sent messages, registered under
        /// FixedIds.DMSend.
        /// </summary>
        public class ViewProviderDMSend : ViewProviderTargetDirectMessages
        {
            public ViewProviderDMSend(FormTwitter form, TreeNode node, string alias, TargetDMSend target)
                : base(form, node, alias, true, target)
            {
                _Form._FixedNodes.Add(FixedIds.DMSend, node);
                target.DirectMessageAdded += new OdbDirectMessageAddedEventHandler(DirectMessageAdded);
                target.DirectMessageOpened += new OdbDirectMessageOpenedEventHandler(DirectMessageOpened);
                target.CheckGetStarted += new EventHandler(CheckStarted);
                target.CheckGetFinished += new EventHandler(CheckFinished);
            }
            public override bool Removeable
            {
                get { return false; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
            public override void Terminate()
            {
                (_Target as TargetDMSend).DirectMessageAdded -= new OdbDirectMessageAddedEventHandler(DirectMessageAdded);
                (_Target as TargetDMSend).DirectMessageOpened -= new OdbDirectMessageOpenedEventHandler(DirectMessageOpened);
                (_Target as TargetDMSend).CheckGetStarted -= new EventHandler(CheckStarted);
                (_Target as TargetDMSend).CheckGetFinished -= new EventHandler(CheckFinished);
                base.Terminate();
            }
            /// <summary>
            /// Passes true where the received-message provider passes false, over the same AllDM
            /// collection.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                EnterAction(_Client.AllDM, true);
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction(_Client.AllDM, true);
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction(_Client.AllDM, true);
            }
            public override Form CreateSettingForm()
            {
                return new FormTargetSetting(_Form, new ControlTargetSetting(this, "送信したDM", "送信したダイレクトメッセージが抽出されます。\r\nタイマーにより定期的に取得できます。"));
            }
            private void CheckStarted(object sender, EventArgs e)
            {
                CheckStartedFunc(_Alias);
            }
            private void CheckFinished(object sender, EventArgs e)
            {
                CheckFinishedFunc();
            }
        }
        /// <summary>
        /// Removable provider for a list target. Unlike the fixed providers, it takes its items
        /// from the target's own GetItems and adds nothing to the fixed-node collection.
        /// </summary>
        public class ViewProviderList : ViewProviderTargetStatuses
        {
            public ViewProviderList(FormTwitter form, TreeNode node, string alias, TargetList target)
                : base(form, node, alias, true, target)
            {
                target.StatusAdded += new OdbStatusAddedEventHandler(StatusAdded);
                target.StatusOpened += new OdbStatusOpenedEventHandler(StatusOpened);
                target.CheckGetStarted += new EventHandler(CheckStarted);
                target.CheckGetFinished += new EventHandler(CheckFinished);
            }
            public override bool Removeable
            {
                get { return true; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
            public override void Terminate()
            {
                (_Target as TargetList).StatusAdded -= new OdbStatusAddedEventHandler(StatusAdded);
                (_Target as TargetList).StatusOpened -= new OdbStatusOpenedEventHandler(StatusOpened);
                (_Target as TargetList).CheckGetStarted -= new EventHandler(CheckStarted);
                (_Target as TargetList).CheckGetFinished -= new EventHandler(CheckFinished);
                base.Terminate();
            }
            /// <summary>
            /// GetItems is called again on each Enter, NextPage and PrevPage, so every paging step
            /// works on whatever the target returns at that moment.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                EnterAction((_Target as TargetList).GetItems());
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction((_Target as TargetList).GetItems());
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction((_Target as TargetList).GetItems());
            }
            /// <summary>
            /// Uses the list-specific settings control instead of the generic control with fixed
            /// texts.
            /// </summary>
            public override Form CreateSettingForm()
            {
                return new FormTargetSetting(_Form, new ControlTargetSettingList(this));
            }
            private void CheckStarted(object sender, EventArgs e)
            {
                CheckStartedFunc(_Alias);
            }
            private void CheckFinished(object sender, EventArgs e)
            {
                CheckFinishedFunc();
            }
        }
        /// <summary>
        /// Removable provider for one user's statuses. TargetUser also drives ViewProviderUserReply
        /// and ViewProviderUserAboutMe, which listen to its reply and about-me events instead of
        /// these.
        /// </summary>
        public class ViewProviderUser : ViewProviderTargetStatuses
        {
            public ViewProviderUser(FormTwitter form, TreeNode node, string alias, TargetUser target)
                : base(form, node, alias, true, target)
            {
                target.StatusAdded += new OdbStatusAddedEventHandler(StatusAdded);
                target.StatusOpened += new OdbStatusOpenedEventHandler(StatusOpened);
                target.CheckGetStarted += new EventHandler(CheckStarted);
                target.CheckGetFinished += new EventHandler(CheckFinished);
                // This fifth subscription lets the target trigger an alias and node refresh.
                // Terminate removes it together with the other four.
                target.ScreenNameDetected += new EventHandler(ScreenNameDetected);
            }
            public override bool Removeable
            {
                get { return true; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
            public override void Terminate()
            {
                (_Target as TargetUser).StatusAdded -= new OdbStatusAddedEventHandler(StatusAdded);
                (_Target as TargetUser).StatusOpened -= new OdbStatusOpenedEventHandler(StatusOpened);
                (_Target as TargetUser).CheckGetStarted -= new EventHandler(CheckStarted);
                (_Target as TargetUser).CheckGetFinished -= new EventHandler(CheckFinished);
                (_Target as TargetUser).ScreenNameDetected -= new EventHandler(ScreenNameDetected);
                base.Terminate();
            }
            /// <summary>
            /// Items are shown only when the client's UserDic already holds the target's UserId;
            /// otherwise only base.Enter runs. NextPage and PrevPage below call their page actions
            /// without this check.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                if (_Client.UserDic.Contains((_Target as TargetUser).UserId))
                {
                    EnterAction((_Target as TargetUser).GetItems());
                }
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction((_Target as TargetUser).GetItems());
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction((_Target as TargetUser).GetItems());
            }
            public override Form CreateSettingForm()
            {
                return new FormTargetSetting(_Form, new ControlTargetSettingUser(this));
            }
            private void CheckStarted(object sender, EventArgs e)
            {
                CheckStartedFunc(_Alias);
            }
            private void CheckFinished(object sender, EventArgs e)
            {
                CheckFinishedFunc();
            }
            /// <summary>
            /// Picks the alias from the user's Name in UserDic when the id is known, otherwise from
            /// the target's ScreenName. For example, with no UserDic entry for UserId, _Alias
            /// becomes the ScreenName.
            /// </summary>
            private void ScreenNameDetected(object sender, EventArgs e)
            {
                // Any exception from the casts, the lookup or the invoke call is caught and
                // dropped, so nothing propagates back to the target that raised the event.
                try
                {
                    OdbUser user;
                    if (_Client.UserDic.TryGetValue((_Target as TargetUser).UserId, out user)) { _Alias = user.Name; }
                    else { _Alias = (_Target as TargetUser).ScreenName; }

                    // _Alias is set on whichever thread raised the event, but the node refresh is
                    // handed to Base.SmartBeginInvoke with the form rather than called directly;
                    // UpdateNode then runs after the alias has been assigned.
                    Base.SmartBeginInvoke(_Form, new MethodInvoker(delegate
                    {
                        UpdateNode();
                    }));
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Reply view under a user target: not draggable (false to base), not removable and without
        /// a settings form. It has no check events, only ReplyAdded and ReplyOpened routed into the
        /// shared status handlers.
        /// </summary>
        public class ViewProviderUserReply : ViewProviderTargetStatuses
        {
            public ViewProviderUserReply(FormTwitter form, TreeNode node, string alias, TargetUser target)
                : base(form, node, alias, false, target)
            {
                target.ReplyAdded += new OdbStatusAddedEventHandler(StatusAdded);
                target.ReplyOpened += new OdbStatusOpenedEventHandler(StatusOpened);
            }
            public override bool Removeable
            {
                get { return false; }
            }
            public override bool HasSettingForm
            {
                get { return false; }
            }
            /// <summary>
            /// Overridden to return the target's NotReadReplyIds set, so reply read-state is kept
            /// apart from the user's own statuses.
            /// </summary>
            public override HashSetEx<long> NotReadIds
            {
                get
                {
                    return (_Target as TargetUser).NotReadReplyIds;
                }
            }
            /// <summary>
            /// Always the Fix image, whatever the target.
            /// </summary>
            public override TreeImage NodeImage
            {
                get { return TreeImage.Fix; }
            }
            public override void Terminate()
            {
                (_Target as TargetUser).ReplyAdded -= new OdbStatusAddedEventHandler(StatusAdded);
                (_Target as TargetUser).ReplyOpened -= new OdbStatusOpenedEventHandler(StatusOpened);
                base.Terminate();
            }
            public override void Enter()
            {
                base.Enter();
                // Pages come from GetReplyItems, not GetItems.
                EnterAction((_Target as TargetUser).GetReplyItems());
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction((_Target as TargetUser).GetReplyItems());
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction((_Target as TargetUser).GetReplyItems());
            }
            /// <summary>
            /// Returns null, consistent with HasSettingForm reporting false.
            /// </summary>
            public override Form CreateSettingForm()
            {
                return null;
            }
        }
        /// <summary>
        /// Same structure as the reply view, but bound to AboutMeAdded and AboutMeOpened,
        /// NotReadAboutMeIds and GetAboutMeItems.
        /// </summary>
        public class ViewProviderUserAboutMe : ViewProviderTargetStatuses
        {
            public ViewProviderUserAboutMe(FormTwitter form, TreeNode node, string alias, TargetUser target)
                : base(form, node, alias, false, target)
            {
                target.AboutMeAdded += new OdbStatusAddedEventHandler(StatusAdded);
                target.AboutMeOpened += new OdbStatusOpenedEventHandler(StatusOpened);
            }
            public override bool Removeable
            {
                get { return false; }
            }
            public override bool HasSettingForm
            {
                get { return false; }
            }
            /// <summary>
            /// Unread ids come from the target's about-me set, not from its reply set or main set.
            /// </summary>
            public override HashSetEx<long> NotReadIds
            {
                get
                {
                    return (_Target as TargetUser).NotReadAboutMeIds;
                }
            }
            public override TreeImage NodeImage
            {
                get { return TreeImage.Fix; }
            }
            public override void Terminate()
            {
                (_Target as TargetUser).AboutMeAdded -= new OdbStatusAddedEventHandler(StatusAdded);
                (_Target as TargetUser).AboutMeOpened -= new OdbStatusOpenedEventHandler(StatusOpened);
                base.Terminate();
            }
            public override void Enter()
            {
                base.Enter();
                EnterAction((_Target as TargetUser).GetAboutMeItems());
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction((_Target as TargetUser).GetAboutMeItems());
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction((_Target as TargetUser).GetAboutMeItems());
            }
            public override Form CreateSettingForm()
            {
                return null;
            }
        }
        /// <summary>
        /// Removable keyword provider. Its items come from the keyword target's GetItems, and its
        /// settings dialog uses ControlTargetSettingKeyword.
        /// </summary>
        public class ViewProviderKeyword : ViewProviderTargetStatuses
        {
            public ViewProviderKeyword(FormTwitter form, TreeNode node, string alias, TargetKeyword target)
                : base(form, node, alias, true, target)
            {
                target.StatusAdded += new OdbStatusAddedEventHandler(StatusAdded);
                target.StatusOpened += new OdbStatusOpenedEventHandler(StatusOpened);
                target.CheckGetStarted += new EventHandler(CheckStarted);
                target.CheckGetFinished += new EventHandler(CheckFinished);
            }
            public override bool Removeable
            {
                get { return true; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
            public override void Terminate()
            {
                (_Target as TargetKeyword).StatusAdded -= new OdbStatusAddedEventHandler(StatusAdded);
                (_Target as TargetKeyword).StatusOpened -= new OdbStatusOpenedEventHandler(StatusOpened);
                (_Target as TargetKeyword).CheckGetStarted -= new EventHandler(CheckStarted);
                (_Target as TargetKeyword).CheckGetFinished -= new EventHandler(CheckFinished);
                base.Terminate();
            }
            public override void Enter()
            {
                base.Enter();
                EnterAction((_Target as TargetKeyword).GetItems());
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction((_Target as TargetKeyword).GetItems());
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction((_Target as TargetKeyword).GetItems());
            }
            public override Form CreateSettingForm()
            {
                return new FormTargetSetting(_Form, new ControlTargetSettingKeyword(this));
            }
            private void CheckStarted(object sender, EventArgs e)
            {
                CheckStartedFunc(_Alias);
            }
            private void CheckFinished(object sender, EventArgs e)
            {
                CheckFinishedFunc();
            }
        }
        /// <summary>
        /// Removable geo provider, built like the keyword one with ControlTargetSettingGeo for its
        /// settings.
        /// </summary>
        public class ViewProviderGeo : ViewProviderTargetStatuses
        {
            public ViewProviderGeo(FormTwitter form, TreeNode node, string alias, TargetGeo target)
                : base(form, node, alias, true, target)
            {
                target.StatusAdded += new OdbStatusAddedEventHandler(StatusAdded);
                target.StatusOpened += new OdbStatusOpenedEventHandler(StatusOpened);
                target.CheckGetStarted += new EventHandler(CheckStarted);
                target.CheckGetFinished += new EventHandler(CheckFinished);
            }
            public override bool Removeable
            {
                get { return true; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
            public override void Terminate()
            {
                (_Target as TargetGeo).StatusAdded -= new OdbStatusAddedEventHandler(StatusAdded);
                (_Target as TargetGeo).StatusOpened -= new OdbStatusOpenedEventHandler(StatusOpened);
                (_Target as TargetGeo).CheckGetStarted -= new EventHandler(CheckStarted);
                (_Target as TargetGeo).CheckGetFinished -= new EventHandler(CheckFinished);
                base.Terminate();
            }
            public override void Enter()
            {
                base.Enter();
                EnterAction((_Target as TargetGeo).GetItems());
            }
            public override void NextPage()
            {
                base.NextPage();
                NextPageAction((_Target as TargetGeo).GetItems());
            }
            public override void PrevPage()
            {
                base.PrevPage();
                PrevPageAction((_Target as TargetGeo).GetItems());
            }
            public override Form CreateSettingForm()
            {
                return new FormTargetSetting(_Form, new ControlTargetSettingGeo(this));
            }
            private void CheckStarted(object sender, EventArgs e)
            {
                CheckStartedFunc(_Alias);
            }
            private void CheckFinished(object sender, EventArgs e)
            {
                CheckFinishedFunc();
            }
        }
        /// <summary>
        /// Folder container drawn with the Folder image, normal font and Color.Empty for both
        /// colors, where topic nodes use big bold DarkViolet text.
        /// </summary>
        public class ViewProviderFolder : ViewProviderCollection
        {
            public override TreeImage NodeImage
            {
                get { return TreeImage.Folder; }
            }
            public override TreeFont NodeFont
            {
                get { return TreeFont.Normal; }
            }
            public override Color NodeForeColor
            {
                get { return Color.Empty; }
            }
            public override Color NodeBackColor
            {
                get { return Color.Empty; }
            }
            public ViewProviderFolder(FormTwitter form, TreeNode node, string alias)
                : base(form, node, alias, true)
            { }
            /// <summary>
            /// Removable only while the tree node has no children. For example, a folder holding
            /// one list node reports false until that child is gone.
            /// </summary>
            public override bool Removeable
            {
                get { return _Node.Nodes.Count == 0; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
        }
        /// <summary>
        /// Base for container nodes that hold no data of their own: the node text is just the
        /// alias, fetching and updating do nothing, and settings open FormCollectionSetting.
        /// </summary>
        public abstract class ViewProviderCollection : ViewProvider
        {
            public override string NodeText
            {
                get
                {
                    return _Alias;
                }
            }
            public ViewProviderCollection(FormTwitter form, TreeNode node, string alias, bool dragable)
                : base(form, node, alias, dragable)
            { }
            /// <summary>
            /// Containers have nothing to fetch, so this returns null and CheckUpdate below ignores
            /// whatever it receives.
            /// </summary>
            public override object CheckGet()
            {
                return null;
            }
            public override void CheckUpdate(object getData, bool disableAlert)
            {
            }
            /// <summary>
            /// No unread items exist at container level, so this does nothing.
            /// </summary>
            public override void OpenAllNotReads()
            {
            }
            public override Form CreateSettingForm()
            {
                return new FormCollectionSetting(_Form, this);
            }
        }
        /// <summary>
        /// Top-level grouping node identified by a TopicIds value, drawn big, bold and dark violet
        /// with an image chosen from that id.
        /// </summary>
        public class ViewProviderTopic : ViewProviderCollection
        {
            /// <summary>
            /// Set once in the constructor from the topic id and never changed afterward.
            /// </summary>
            private TreeImage _TreeImage;
            protected TopicIds _TopicId;
            public TopicIds TopicId
            {
                get { return _TopicId; }
            }

            public override TreeImage NodeImage
            {
                get { return _TreeImage; }
            }
            public override TreeFont NodeFont
            {
                get { return TreeFont.BigBold; }
            }
            public override Color NodeForeColor
            {
                get { return Color.DarkViolet; }
            }
            public override Color NodeBackColor
            {
                get { return Color.Empty; }
            }
            public ViewProviderTopic(FormTwitter form, TreeNode node, string alias, TopicIds topicId)
                : base(form, node, alias, true)
            {
                // Registers the node in the form's topic-node collection under topicId before the
                // image is chosen.
                _Form._TopicNodes.Add(topicId, node);
                _TopicId = topicId;

                // Maps each known topic to its own image. For example, TopicIds.Keyword gives
                // TreeImage.TopicKeyword, and any id not listed falls back to TreeImage.Normal.
                switch (_TopicId)
                {
                    case TopicIds.All: _TreeImage = TreeImage.TopicAll; break;
                    case TopicIds.TL: _TreeImage = TreeImage.TopicTL; break;
                    case TopicIds.DM: _TreeImage = TreeImage.TopicDM; break;
                    case TopicIds.List: _TreeImage = TreeImage.TopicList; break;
                    case TopicIds.User: _TreeImage = TreeImage.TopicUser; break;
                    case TopicIds.Keyword: _TreeImage = TreeImage.TopicKeyword; break;
                    case TopicIds.Geo: _TreeImage = TreeImage.TopicGeo; break;
                    default: _TreeImage = TreeImage.Normal; break;
                }
            }
            /// <summary>
            /// Topic nodes cannot be removed but still offer the collection settings form inherited
            /// from ViewProviderCollection.
            /// </summary>
            public override bool Removeable
            {
                get { return false; }
            }
            public override bool HasSettingForm
            {
                get { return true; }
            }
        }
        /// <summary>
        /// Small holder pairing a drag-permission flag with the provider that owns a tree node.
        /// Both fields are public and set only by the constructor here.
        /// </summary>
        private class TvTagItem
        {
            public bool Dragable;
            public ViewProvider ViewProvider;
            public TvTagItem(bool dragable, ViewProvider viewProvider)
            {
                Dragable = dragable;
                ViewProvider = viewProvider;
            }
        }
        /// <summary>
        /// Abstract grid item: subclasses report opened state, talking state and creation time,
        /// build their DataGridViewRow and perform the open action against the form.
        /// </summary>
        private abstract class DgvTagItem
        {
            public abstract bool Opened { get; }
            public abstract bool Talking { get; }
            public abstract DateTime CreatedAt { get; }

            public abstract DataGridViewRow CreateRow(FormTwitter form);
            public abstract void Open(FormTwitter form);


            /// <summary>
            /// Plain mutable flags with no logic in this class; both start as false.
            /// </summary>
            public bool SizeFited;
            public bool Light;
        }
        private partial class DgvTagItemStatus : DgvTagItem
        {
            /// <summary>
            /// Opened and CreatedAt read straight from this wrapped status, so they follow any
            /// change to it, while Talking is held separately.
            /// </summary>
            public OdbStatus OdbStatus;

            /// <summary>
            /// Internal, so code in the same assembly can set the talking state while the public
            /// Talking property stays read-only.
            /// </summary>
            internal bool _Talking;
            public DgvTagItemStatus(OdbStatus odbStatus)
            {
                OdbStatus = odbStatus;
            }
            public override bool Talking
            {
                get { return _Talking; }
            }
            public override bool Opened
            {
                get { return OdbStatus.Opened; }
            }
            public override DateTime CreatedAt
            {
                get { return OdbStatus.CreatedAt; }
            }
        }
    }
}
