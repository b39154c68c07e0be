/*
 * Adds viewer, room and broadcast details parsed from the getplayerstatus XML. The owner and time
 * fields stay zero unless the response supplies parsable values.
 */
namespace MISAZO.Utility
{
	public class ChannelInformationLive : ChannelInformation
	{
		public string NickName;
		public string RoomLabel;			// 通常は立ち見A-0-0のような文字列
		public int RoomSeatNo;				// コメント番号の代わりのやつ

		// 視聴者総数/コメント数
		public int WatchCount;
		public int CommentCount;

		public string Title;
		public string Description;

		public string DefaultCommunity;

		// 以下放送者であった場合

		public bool IsOwner;
		public long OwnerId;
		public long BaseTime;
		public long OpenTime;
		public long StartTime;

		public long Time;
	}
}
