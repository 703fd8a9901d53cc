/*
 * A publish/subscribe hub keyed by type, where each event type maps to one multicast delegate.
 * Subscribe wraps the typed callback in an Action<IEvent> and returns that wrapper, which is the
 * handle UnSubscribe expects.
 */
using System;
using System.Collections.Generic;

namespace brateZa.Events
{
	public class EventHandler : IEventHandler
	{
		private Dictionary<Type, Action<IEvent>> _actions = new Dictionary<Type,Action<IEvent>>();
		public Action<IEvent> Subscribe<T>(Action<T> action) where T : class, IEvent
		{
			Action<IEvent> eventAction = GetAction(action);
			if(_actions.ContainsKey(typeof(T)))
			{
				_actions[typeof(T)] += eventAction;
			}
			else
			{
				_actions[typeof(T)] = eventAction;
			}
			return eventAction;
		}

		/// <summary>
		/// The lookup uses the declared type T, not the runtime type, so a subclass instance
		/// reaches only the subscribers of T.
		/// </summary>
		public void Notify<T>(T ev) where T : IEvent
		{
			Action<IEvent> action;
			if(_actions.TryGetValue(typeof(T), out action))
			{
				action?.Invoke(ev);
			}
		}
		
		/// <summary>
		/// Throws KeyNotFoundException if nothing was ever subscribed for T.
		/// </summary>
		public void UnSubscribe<T>(Action<IEvent> subscription)
		{
			_actions[typeof(T)] -= subscription;
		}
		
		public void UnSubscribe(Type t, Action<IEvent> subscription)
		{
			_actions[t] -= subscription;
		}
		
		private Action<IEvent> GetAction<T>(Action<T> action) where T : class, IEvent
		{
			return (ev) =>
			{
				// The as cast gives null when the event does not match T.
				action(ev as T);
			};
		}
	}

	public class BroadcastRequestedEvent : IEvent
	{

	}

	public class NoNetworkEvent : IEvent
	{

	}
}
