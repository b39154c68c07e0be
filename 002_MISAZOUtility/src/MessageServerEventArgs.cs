/*
 * Event arguments that carry any single IMessage to a handler.
 */
using System;

namespace MISAZO.Utility
{
	public class MessageServerEventArgs : EventArgs
	{
		public IMessage Message;
		
		public MessageServerEventArgs(IMessage message)
		{
			Message = message;
		}
	}
}
