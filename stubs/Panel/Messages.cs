// Part of the stand-in for the alarm panel (a device that can't be had here), not the real panel.
// The messages that go on the wire (a class's name is its packet's type name) and the config file's shape.
using System.Collections.Generic;

namespace Panel
{
	public enum SensorType
	{
		AZT_PIR = 0, AZT_Smoke = 1, AZT_Panic = 2, AZT_Tamper = 3, AZT_Disabled = 4, AZT_GeneralPurpose = 5, AST_Delay = 6
	}

	public enum ZoneState
	{
		AZS_Unknown = 0, AZS_Disarmed = 1, AZS_Arming = 2, AZS_Armed = 3, AZS_Warning = 4, AZS_Alarming = 5, AZS_Alarmed = 6, AZS_Cooldown = 7
	}

	public class Ack
	{
	}

	public class CodeAccepted
	{
	}

	public class Cipher
	{
		public byte[] Key, IV;
	}

	public class Validate
	{
		public string DeviceId, TemporaryCode, Version;
	}

	public class Validated
	{
		public bool Success;
	}

	public class Code
	{
		public string Who, Pin;
		public int AreaId;
		public int RequestedAction;  // 0 None, 1 Arm, 2 Disarm
	}

	public class Message
	{
		public string Text;
	}

	public class AlarmUsers
	{
		public List<object> Users;  // UserId and Name of each user, never the PIN
	}

	public class Area
	{
		public int Id;
		public string Name;
		public byte[] ZoneMap = new byte[0];  // in the config an array of 0/1, one per zone; on the wire base64
	}

	public class AlarmAreas
	{
		public List<Area> Areas;
	}

	public class Sensor
	{
		public string Name;
		public SensorType Type;  // names in the config, ints on the wire
		public ZoneState State;
	}

	public class AlarmState
	{
		public List<Sensor> Sensors;
	}

	public class User
	{
		public string UserId, Name, Pin;
	}

	public class PanelConfig
	{
		public string Serial, Version, Address;
		public List<User> Users = new List<User>();
		public List<Area> Areas = new List<Area>();
		public List<Sensor> Zones = new List<Sensor>();
	}

	public class Config
	{
		public List<PanelConfig> Panels = new List<PanelConfig>();
	}

	public class PrivateKey
	{
		public byte[] Exponent, Modulus, D, P, Q, DP, DQ, InverseQ;
	}
}
