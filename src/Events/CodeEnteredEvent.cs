/*
 * Event carrying a Code: who entered it, the PIN, the area and the requested action.
 */
using brateZa.Comms;

namespace brateZa.Events
{
	public class CodeEnteredEvent : IEvent
	{
		public Code Code { get; private set; }
		public CodeEnteredEvent(Code code)
		{
			Code = code;
		}
	}
}
