/*
 * A list of Channel entries, built and returned by GetChannels.
 */
using System.Collections.Generic;

namespace MISAZO.Utility
{
	public class Channels : List<Channel>
	{
		public Channels()
			:base()
		{
		}
	}
}
