// Stand-in for Prism's event aggregator, which no registry here serves: one instance of each event
// type per aggregator, and events that call each subscriber with the published payload.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.Composite.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, object> events = new Dictionary<Type, object>();

        public TEvent GetEvent<TEvent>() where TEvent : new()
        {
            lock (events)
            {
                object evt;
                if (!events.TryGetValue(typeof(TEvent), out evt))
                {
                    evt = new TEvent();
                    events[typeof(TEvent)] = evt;
                }
                return (TEvent)evt;
            }
        }
    }

    public class CompositeEvent<TPayload>
    {
        private Action<TPayload> subscribers;

        public void Subscribe(Action<TPayload> action)
        {
            subscribers += action;
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload> current = subscribers;
            if (current != null)
            {
                current(payload);
            }
        }
    }
}
