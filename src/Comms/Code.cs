using System;

namespace brateZa.Comms
{
	/// <summary>
	/// Json.NET writes Action as its integer, so reordering members changes its meaning when
	/// serialized.
	/// </summary>
	public class Code
	{
		public enum Action
		{
			None,
			Arm,
			Disarm
		}

		public string Who;

		public string Pin;

		// ID of the where part of the code ie which panel/area
		public int AreaId;

		public Action RequestedAction;
	}
}
