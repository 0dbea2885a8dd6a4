// Stands in for Prism's PubSubEvent<TPayload>: an event with a payload.
using System;

namespace Prism.Events
{
    /// <summary>An event with a payload. Subscribers are held weakly unless keepSubscriberReferenceAlive.</summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive = false)
        {
            return InternalSubscribe(action, keepSubscriberReferenceAlive);
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            InternalUnsubscribe(subscriber);
        }

        public void Publish(TPayload payload)
        {
            InternalPublish(d => ((Action<TPayload>)d)(payload));
        }
    }
}
