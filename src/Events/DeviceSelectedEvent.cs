/*
 * Wraps one DeviceBroadcastEvent that describes a discovered device.
 */
namespace brateZa.Events
{
	public class DeviceSelectedEvent : IEvent
	{
		public DeviceBroadcastEvent Device { get; private set; }
		public DeviceSelectedEvent(DeviceBroadcastEvent device)
		{
			Device = device;
		}
	}
}
