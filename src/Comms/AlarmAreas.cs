/*
 * Describes the alarm areas received as JSON, each with an id, a name and a zone map.
 */
using System.Collections.Generic;

namespace brateZa.Comms
{
	public class AlarmAreas
	{
		public class Area
		{
			public int Id;
			public string Name;
			public byte[] ZoneMap;
		}

		public List<Area> Areas;
	}
}
