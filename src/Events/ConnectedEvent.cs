/*
 * Raised after the TCP connect completes and the cipher packet has been sent.
 */
namespace brateZa.Events
{
	public class ConnectedEvent : IEvent
	{
		public string IpAddress { get; private set; }
		public ConnectedEvent(string ipAddress)
		{
			IpAddress = ipAddress;
		}
	}
}
