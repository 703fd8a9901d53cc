/*
 * Event wrapping an AlarmState packet that holds the current sensor states.
 */
using brateZa.Comms;

namespace brateZa.Events
{
	public class AlarmStatusEvent : IEvent
	{
		public AlarmState State { get; private set; }
		public AlarmStatusEvent(AlarmState state)
		{
			State = state;
		}
	}
}
