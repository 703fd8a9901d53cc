/*
 * Event wrapping an AlarmAreas packet received from the device.
 */
using brateZa.Comms;

namespace brateZa.Events
{
	public class AlarmAreasEvent : IEvent
	{
		public AlarmAreas AlarmAreas { get; private set; }
		public AlarmAreasEvent(AlarmAreas areas)
		{
			AlarmAreas = areas;
		}
	}
}
