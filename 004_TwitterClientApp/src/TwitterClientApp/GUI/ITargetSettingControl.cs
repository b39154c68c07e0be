/*
 * Contract for one page of the target settings form. The owner calls Initialize first. The page
 * then supplies its tree title, heading, three point descriptions and the ViewProvider value. It
 * ends with Accept, which commits and returns true, or with Cancel, which may have to undo
 * settings that were applied at once.
 */
namespace TwitterClientApp.GUI
{
  public interface ITargetSettingControl : System.Windows.Forms.IContainerControl 
  {
    /// <summary>初期化時にTargetSettingControlから呼ばれます。</summary>
    void Initialize(GUI.FormTargetSetting owner);

    /// <summary>ViewProviderのプロパティ値として使われます。</summary>
    FormTwitter.ViewProviderTarget ViewProvider { get; }

    ///<summary>選択ツリーのタイトルに使われます</summary>
    string Title { get; }

    ///<summary>選択時に左下クライアント部分の見出しに使われます</summary>
    string Description { get; }

    ///<summary>Pointに関する主な説明部分A</summary>
    string PointDescriptionA { get; }

    ///<summary>Pointに関する主な説明部分B</summary>
    string PointDescriptionB { get; }

    ///<summary>Pointに関する主な説明部分C</summary>
    string PointDescriptionC { get; }

    ///<summary>このページの設定を確定してtrueを返す</summary>
    bool Accept();

    ///<summary>キャンセルにより設定へ反映する前に呼ばれます。一部の設定は即時反映されているので何らかのUndoが必要かもしれない。</summary>
    void Cancel();  
  }
}
