namespace MISAZO.Utility
{
	/// <summary>
	/// コメントサーバとの接続が切れた理由
	/// </summary>
	public enum NicoDisconnectType
	{
		// 自分から切断した
		User,
		// サーバから切断された
		Server,
		// 放送が終了した(/disconnect)
		BroadcastEnd,
		// 通信エラー
		Error,
	}
}
