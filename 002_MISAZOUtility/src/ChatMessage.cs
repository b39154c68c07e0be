using System.Collections.Generic;

namespace MISAZO.Utility
{
	/// <summary>
	/// One comment received from the comment server.
	/// </summary>
	public class ChatMessage : IMessage
	{
		public string Text;

		// 匿名モード
		public int Anonymity;		// nullable

		// 書き込みされた時刻
		public long Date;
		public string Mail;

		// 書き込み番号(コメント番号)
		public int No;

		public int Premium;		// nullable
		public long Thread;

		public string UserId;		// nullable
		public int VPos;

		// 新形式
		public string Name;
		public int YourPost;		// nullable

		// ■■■NG2■■■　hitした物を入れる
		public List<string> AdminCommand;
	}
}
