/*
 * Text message packet whose Text is forwarded in a MessageEvent.
 */
namespace brateZa.Comms
{
	public class Message
	{
		public string Text;
	}
}
