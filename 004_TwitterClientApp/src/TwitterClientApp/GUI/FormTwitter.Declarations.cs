/*
 * Exposes the form's state to other code as read-only properties over private backing fields, plus
 * one event whose handlers are kept in a private delegate field. The only property that computes
 * anything is NowShowTempViewProvider, which is false when no view provider is current and
 * otherwise reports that provider's IsTemp flag. Nothing here assigns the fields, so their values
 * depend on the rest of the form.
 */
using System;
using System.Windows.Forms;
using System.Web;
using System.Xml.Serialization;
using System.Collections.Generic;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
    #region 宣言
    /// <summary>
    /// TwitterClientフォーム
    /// </summary>
    public sealed partial class FormTwitter : System.Windows.Forms.Form
    {
        #region プロパティ
        /// <summary>Twitterの情報</summary>
        public TwitterClient Client { get { return this._Client; } }
        /// <summary>ユーザー設定情報</summary>
        public FormTwitterSetting Setting { get { return this._Setting; } }
        /// <summary>Twitterの実装しやすいように変換したフォームの設定情報</summary>
        public FormTwitterSettingFormData SettingFormData { get { return this._SettingFormData; } }
        /// <summary>各ノードオブジェクト。投稿ノードを設定する際に使用します。</summary>
        public Dictionary<TopicIds, TreeNode> TopicNodes { get { return this._TopicNodes; } }
        /// <summary>各ノードオブジェクト。投稿ノードを設定する際に使用します。</summary>
        public Dictionary<FixedIds, TreeNode> FixedNodes { get { return this._FixedNodes; } }
        /// <summary>ビュープロバイダを格納します。</summary>
        public List<ViewProvider> ViewProviders { get { return this._ViewProviders; } }
        /// <summary>初期化が完了したか</summary>
        public bool Initialized { get { return this._Initialized; } }
        /// <summary>現在表示しているViewProvider</summary>
        public ViewProvider NowViewProvider { get { return this._NowViewProvider; } }
        /// <summary>現在表示しているViewProviderが一時的なものかどうか</summary>
        public bool NowShowTempViewProvider { get { return (this._NowViewProvider != null && this._NowViewProvider.IsTemp); } }
        /// <summary>Twitterのイメージファイル情報</summary>
        public ImageFileData ImageFiles { get { return this._ImageFiles; } }
        #endregion
        #region イベント
        /// <summary>
        /// FormLoadで処理が完了されたときに発生するイベントです。
        /// </summary>
        public event EventHandler FormLoadComplete
        {
            // Combines the handler into the delegate field with +=, so subscribing the same
            // handler twice makes it run twice per raise.
            add { this._FormLoadComplete += value; }
            // Removes the last matching entry only; removing an unsubscribed handler changes
            // nothing, and removing the last one leaves the field null.
            remove { this._FormLoadComplete -= value; }
        }
        #endregion
    }
    #endregion
}
