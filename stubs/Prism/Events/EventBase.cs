// Stand-in for Prism's EventBase, written for this project from its callers.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    /// <summary>
    /// Keeps an event's subscriptions and delivers a publication to each on the publishing thread.
    /// Subscribers are held strongly until they unsubscribe or their token is disposed.
    /// </summary>
    public abstract class EventBase
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        protected SubscriptionToken AddSubscription(Delegate action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var token = new SubscriptionToken(Unsubscribe);
            lock (_subscriptions)
                _subscriptions.Add(new Subscription(action, token));
            return token;
        }

        /// <summary>Removes the first subscription whose delegate equals action (same target and method).</summary>
        protected void RemoveSubscription(Delegate action)
        {
            lock (_subscriptions)
            {
                var index = _subscriptions.FindIndex(s => s.Action.Equals(action));
                if (index >= 0)
                    _subscriptions.RemoveAt(index);
            }
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
                _subscriptions.RemoveAll(s => s.Token == token);
        }

        /// <summary>Calls invoke with each subscriber's delegate, over a snapshot of the subscriptions.</summary>
        protected void PublishCore(Action<Delegate> invoke)
        {
            Subscription[] snapshot;
            lock (_subscriptions)
                snapshot = _subscriptions.ToArray();

            foreach (var subscription in snapshot)
                invoke(subscription.Action);
        }

        private sealed class Subscription
        {
            public Subscription(Delegate action, SubscriptionToken token)
            {
                Action = action;
                Token = token;
            }

            public Delegate Action { get; }

            public SubscriptionToken Token { get; }
        }
    }
}
