/*
 * Raised when the device sends a CodeAccepted packet; it carries no data.
 */
using brateZa.Comms;

namespace brateZa.Events
{
	public class CodeAcceptedEvent : IEvent
	{
		public CodeAcceptedEvent()
		{
			
		}
	}
}
