/*
 * Event carrying the text of a Message packet from the device.
 */
namespace brateZa.Events
{
	public class MessageEvent : IEvent
	{
		public string Text { get; private set; }
		public MessageEvent(string text)
		{
			Text = text;
		}
	}
}
