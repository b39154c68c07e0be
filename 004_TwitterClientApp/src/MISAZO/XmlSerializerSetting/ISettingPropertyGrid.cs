namespace MISAZO.XmlSerializerSetting
{
	/// <summary>
	/// PropertyGridで編集する設定画面のページ
	/// </summary>
	public interface ISettingPropertyGrid
	{
		/// <summary>ページ名</summary>
		string GetName();
	}
}
