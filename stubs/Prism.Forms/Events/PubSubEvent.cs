// Stands in for Prism's PubSubEvent: an event without a payload.
using System;

namespace Prism.Events
{
    /// <summary>An event without a payload. Subscribers are held weakly unless keepSubscriberReferenceAlive.</summary>
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action, bool keepSubscriberReferenceAlive = false)
        {
            return InternalSubscribe(action, keepSubscriberReferenceAlive);
        }

        public void Unsubscribe(Action subscriber)
        {
            InternalUnsubscribe(subscriber);
        }

        public void Publish()
        {
            InternalPublish(d => ((Action)d)());
        }
    }
}
