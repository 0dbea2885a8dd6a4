// Stands in for Prism's EventAggregator.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    /// <summary>Keeps one instance per event type.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    // No SynchronizationContext is given to the new event in this stub, unlike
                    // Prism.
                    _events[typeof(TEventType)] = existing = new TEventType();
                }
                return (TEventType)existing;
            }
        }
    }
}
