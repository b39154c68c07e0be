using System.Windows.Forms;

namespace MISAZO.XmlSerializerSetting
{
	/// <summary>
	/// 独自のコントロールで編集する設定画面のページ
	/// </summary>
	public interface ISettingUserControl
	{
		/// <summary>ページ名</summary>
		string GetName();

		/// <summary>ページに表示するコントロール(OnSettingFormShownの後で呼ばれる)</summary>
		Control GetUserControl();

		/// <summary>設定画面が表示された</summary>
		void OnSettingFormShown(SettingForm form);

		/// <summary>設定画面が閉じられた</summary>
		void OnSettingFormClosed(SettingForm.CloseKind closeKind);
	}
}
