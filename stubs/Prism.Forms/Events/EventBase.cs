// Stands in for Prism's EventBase: the subscription list of one event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Prism.Events
{
    /// <summary>Keeps subscriptions and calls them on the publisher's thread.</summary>
    public abstract class EventBase
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Token == token);
            }
        }

        protected SubscriptionToken InternalSubscribe(Delegate action, bool keepSubscriberReferenceAlive)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            var subscription = new Subscription(action, keepSubscriberReferenceAlive);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }
            return subscription.Token;
        }

        protected void InternalUnsubscribe(Delegate action)
        {
            lock (_subscriptions)
            {
                var match = _subscriptions.FirstOrDefault(s => Equals(s.GetDelegate(), action));
                if (match != null)
                {
                    _subscriptions.Remove(match);
                }
            }
        }

        /// <summary>Calls <paramref name="invoke"/> with every live subscriber; drops those whose subscriber was collected.</summary>
        protected void InternalPublish(Action<Delegate> invoke)
        {
            var targets = new List<Delegate>();
            lock (_subscriptions)
            {
                for (var i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var target = _subscriptions[i].GetDelegate();
                    if (target == null)
                    {
                        _subscriptions.RemoveAt(i);
                    }
                    else
                    {
                        targets.Insert(0, target);
                    }
                }
            }
            foreach (var target in targets)
            {
                invoke(target);
            }
        }

        private sealed class Subscription
        {
            private readonly Delegate _strong;
            private readonly WeakReference _target;
            private readonly MethodInfo _method;
            private readonly Type _delegateType;

            public Subscription(Delegate action, bool keepAlive)
            {
                if (keepAlive || action.Target == null)
                {
                    _strong = action;
                }
                else
                {
                    _target = new WeakReference(action.Target);
                    _method = action.Method;
                    _delegateType = action.GetType();
                }
            }

            public SubscriptionToken Token { get; } = new SubscriptionToken();

            /// <summary>The subscriber's delegate, or null once a weakly held subscriber was collected.</summary>
            public Delegate GetDelegate()
            {
                if (_strong != null)
                {
                    return _strong;
                }
                var target = _target.Target;
                return target == null ? null : Delegate.CreateDelegate(_delegateType, target, _method);
            }
        }
    }
}
