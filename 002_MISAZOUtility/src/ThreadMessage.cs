/*
 * Message holding a thread's last res, result code, server time, ticket and revision.
 */
namespace MISAZO.Utility
{
	public class ThreadMessage : IMessage
	{
		public long Thread;
		public int LastRes;
		public int ResultCode;
		public long ServerTime;
		public string Ticket;
		public int Revision;
	}
}
