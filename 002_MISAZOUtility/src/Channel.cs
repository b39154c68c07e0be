/*
 * Holds one channel as GetChannels parses it: its kind, id, number, name, video string and its
 * list of threads.
 */
using System.Collections.Generic;

namespace MISAZO.Utility
{
	public class Channel
	{
		public ChannelKind Kind;

		// jkXXXかch.XXXのid
		public int Id;
		public int No;

		public string Name;
		public string Video;

		public List <Thread> Threads = new List<Thread>();

		public class Thread
		{
			public int Id;
			public string LastRes;
			public int Force;
		}

		public enum ChannelKind
		{
			Event,
			Tv,
			Radio,
			User,
		}
	}
}
