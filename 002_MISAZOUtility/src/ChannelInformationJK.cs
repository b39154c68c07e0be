/*
 * Adds the channel name and number read from the getflv response.
 */
namespace MISAZO.Utility
{
	public class ChannelInformationJK : ChannelInformation
	{
		// 細かいチャンネル情報
		public string ChannelName;
		public int ChannelNo;
	}
}
