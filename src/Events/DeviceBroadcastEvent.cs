/*
 * A device found by UDP discovery, holding the sender's address and its serial. ToString shows the
 * serial, then the address in parentheses.
 */
namespace brateZa.Events
{
	public class DeviceBroadcastEvent : IEvent
	{
		public string IpAddress { get; private set; }
		public string SerialNumber { get; private set; }

		public DeviceBroadcastEvent(string ipAddress, string serialNumber)
		{
			IpAddress = ipAddress;
			SerialNumber = serialNumber;
		}

		public override string ToString()
		{
			return string.Format("{0} ({1})", SerialNumber, IpAddress);
		}
	}
}
