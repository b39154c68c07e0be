/*
 * Exception that carries a NicoExceptionType alongside its message text.
 */
using System;

namespace MISAZO.Utility
{
	public class NicoException : Exception
	{
		public NicoExceptionType Type;

		public NicoException(NicoExceptionType type, string message)
			: base(message)
		{
			Type = type;
		}
	}
}
