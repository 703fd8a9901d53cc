/*
 * Event wrapping the AlarmUsers list received from the device.
 */
using brateZa.Comms;

namespace brateZa.Events
{
	public class AlarmUsersEvent : IEvent
	{
		public AlarmUsers AlarmUsers { get; private set; }
		public AlarmUsersEvent(AlarmUsers users)
		{
			AlarmUsers = users;
		}
	}
}
