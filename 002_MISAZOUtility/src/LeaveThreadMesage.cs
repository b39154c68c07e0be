/*
 * Message carrying a reason code and the thread it refers to.
 */
namespace MISAZO.Utility
{
	public class LeaveThreadMesage : IMessage
	{
		public int Reason;
		public long Thread;
	}
}
