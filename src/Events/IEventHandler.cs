/*
 * Subscription contract for the event hub; unsubscribing takes the wrapper that Subscribe
 * returned.
 */
using System;

namespace brateZa.Events
{
	public interface IEventHandler
	{
		Action<IEvent> Subscribe<T>(Action<T> action) where T : class, IEvent;

		void Notify<T>(T ev) where T : IEvent;

		void UnSubscribe<T>(Action<IEvent> subscription);
	}
}
