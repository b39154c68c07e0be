/*
 * Message holding two integers, Id and Video.
 */
namespace MISAZO.Utility
{
	// コンバートもどき
	public class ViewCounterMessage : IMessage
	{
		public int Id;
		public int Video;
	}
}
