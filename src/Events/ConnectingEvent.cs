/*
 * Raised just before an asynchronous TCP connect to the given address begins.
 */
namespace brateZa.Events
{
	public class ConnectingEvent : IEvent
	{
		public string IpAddress { get; private set; }
		public ConnectingEvent(string ipAddress)
		{
			IpAddress = ipAddress;
		}
	}
}
