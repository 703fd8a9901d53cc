/*
 * Carries the device address when a connect fails, the link drops or the client is closed.
 */
namespace brateZa.Events
{
	public class ConnectionLostEvent : IEvent
	{
		public string IpAddress { get; private set; }
		public ConnectionLostEvent(string ipAddress)
		{
			IpAddress = ipAddress;
		}
	}
}
