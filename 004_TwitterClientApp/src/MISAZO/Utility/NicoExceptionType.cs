namespace MISAZO.Utility
{
	/// <summary>
	/// NicoExceptionの原因
	/// </summary>
	public enum NicoExceptionType
	{
		// ログインしていない(サーバからnotloginが返された場合も)
		NotLogin,
		// サーバがエラーを返した
		Error,
		// 部屋(チャンネル)が既に閉じている
		Closed,
		// 接続に必要な情報が揃わなかった
		ConnectFailed,
	}
}
