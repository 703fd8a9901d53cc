/*
 * Empty packet type; when it arrives, it is turned into a CodeAcceptedEvent.
 */
namespace brateZa.Comms
{
	public class CodeAccepted
	{
		public CodeAccepted()
		{
			
		}
	}
}
