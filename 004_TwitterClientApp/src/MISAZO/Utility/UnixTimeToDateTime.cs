/*
 * Converts UNIX seconds by adding them to a UTC epoch and then shifting the result to the
 * machine's time zone. For example, 60 gives one minute past the epoch in local time.
 */
using System;

namespace MISAZO.Utility
{
	/// <summary>
	/// UNIX時刻(1970/01/01 00:00:00 UTCからの秒数)の変換
	/// </summary>
	public static class UnixTimeToDateTime
	{
		private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// UNIX時刻を地方時のDateTimeにする
		/// </summary>
		public static DateTime Parse(long unixTime)
		{
			return UNIX_EPOCH.AddSeconds(unixTime).ToLocalTime();
		}
	}
}
