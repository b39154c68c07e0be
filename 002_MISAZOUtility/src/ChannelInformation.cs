/*
 * Connection data that both GetChannelInformation variants fill in and check before returning.
 */
namespace MISAZO.Utility
{
	// 番組情報
	public class ChannelInformation
	{
		// コメントサーバの情報
		public long ThreadId;

		public string MessageServer;
		public int MessageServerPort;

		public string UserId;
		public int Premium;
	}
}
