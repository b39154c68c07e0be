/*
 * Message carrying a number, a status code and a thread id.
 */
namespace MISAZO.Utility
{
	public class ChatResultMessage : IMessage
	{
		public int No;
		public int Status;
		public long Thread;
	}
}
