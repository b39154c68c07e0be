namespace MISAZO.Utility
{
	/// <summary>
	/// コメントサーバから届くメッセージ(チャット、スレッド情報、切断、例外など)の共通の型
	/// </summary>
	public interface IMessage
	{
	}
}
