/*
 * Holds the sensor list deserialized from an AlarmState packet, pairing each sensor's name with
 * its type and its current zone state.
 */
using System;
using System.Collections.Generic;

namespace brateZa.Comms
{
	public class AlarmState
	{
		public enum SensorType
		{
			AZT_PIR = 0,
			AZT_Smoke = 1,
			AZT_Panic = 2,
			AZT_Tamper = 3,
			AZT_Disabled = 4,
			AZT_GeneralPurpose = 5,
			AST_Delay = 6
		}

		public enum ZoneState
		{
			AZS_Unknown = 0,
			AZS_Disarmed = 1,
			AZS_Arming = 2,
			AZS_Armed = 3,
			AZS_Warning = 4,
			AZS_Alarming = 5,
			AZS_Alarmed = 6,
			AZS_Cooldown = 7,
		}

		public class Sensor
		{
			public string Name;
			public SensorType Type;
			public ZoneState State;
		}

		public List<Sensor> Sensors;

		public AlarmState()
		{
			// A new instance starts with an empty list instead of null, before any JSON fills it.
			Sensors = new List<Sensor>();
		}
	}
}
