/*
 * Event for an area together with its sensors; the list is copied, so later changes to the
 * caller's list do not show up here.
 */
using System.Collections.Generic;
using brateZa.Comms;

namespace brateZa.Events
{
	public class AreaSelectedEvent : IEvent
	{
		public AlarmAreas.Area Area { get; private set; }

		public List<AlarmState.Sensor> Sensors { get; private set; }

		public AreaSelectedEvent(AlarmAreas.Area area, List<AlarmState.Sensor> sensors)
		{
			this.Area = area;
			this.Sensors = new List<AlarmState.Sensor>(sensors);
		}
	}
}
