namespace MISAZO.XmlSerializerSetting
{
	/// <summary>
	/// SettingFormに渡す設定画面のデータ
	/// 公開フィールドのISettingPropertyGrid/ISettingUserControlが1ページずつ表示される
	/// </summary>
	public interface ISettingFormData
	{
		/// <summary>設定画面のタイトル</summary>
		string Title { get; }

		/// <summary>PropertyGridの項目をすべて展開して表示する</summary>
		bool ExpandAll { get; }

		/// <summary>OKで閉じた時にWriteSettingsされる設定</summary>
		SettingsBase Setting { get; }
	}
}
