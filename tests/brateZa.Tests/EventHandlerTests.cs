/*
 * Checks that once a subscription token is handed back to UnSubscribe, a later Notify of the same
 * event type no longer reaches that handler.
 */
using brateZa.Events;
using Xunit;
using EventHandler = brateZa.Events.EventHandler;

namespace brateZa.Tests
{
	public class EventHandlerTests
	{
		[Fact]
		public void AnEventWhoseSubscribersAllLeftReachesNoOne()
		{
			var events = new EventHandler();
			var heard = 0;
			var subscription = events.Subscribe<CodeAcceptedEvent>(ev => heard++);
			events.Notify(new CodeAcceptedEvent());
			events.UnSubscribe<CodeAcceptedEvent>(subscription);

			events.Notify(new CodeAcceptedEvent());
			// One, not two: only the Notify made before UnSubscribe ran the handler.
			Assert.Equal(1, heard);
		}
	}
}
