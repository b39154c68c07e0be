/*
 * Message that wraps a disconnect type, fixed at construction.
 */
using System;

namespace MISAZO.Utility
{
	public class DisconnectMessage : IMessage
	{
		public NicoDisconnectType Type;

		public DisconnectMessage(NicoDisconnectType type)
		{
			Type = type;
		}
	}
}
