/*
 * Event reporting whether the device accepted the validation.
 */
namespace brateZa.Events
{
	public class ValidatedEvent : IEvent
	{
		public bool IsValidated { get; private set; }
		public ValidatedEvent(bool validated)
		{
			IsValidated = validated;
		}
	}
}
