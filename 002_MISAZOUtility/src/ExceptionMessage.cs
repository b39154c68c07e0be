/*
 * An exception that is also an IMessage, so it can be passed wherever an IMessage is expected,
 * such as MessageServerEventArgs.
 */
using System;

namespace MISAZO.Utility
{
	public class ExceptionMessage : Exception, IMessage
	{
		public ExceptionMessage(string message)
            : base(message)
        {
        }

        public ExceptionMessage(string message, Exception innerException)
            : base(message, innerException)
        {
        }
	}
}
