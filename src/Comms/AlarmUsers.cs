/*
 * Holds the user list received as JSON; each user shows as its name wherever it is turned into
 * text.
 */
using System.Collections.Generic;

namespace brateZa.Comms
{
	public class AlarmUsers
	{
		public class AlarmUser
		{
			public string UserId;
			public string Name;
			public override string ToString ()
			{
				return Name;
			}
		}

		public List<AlarmUser> Users;
	}
}
