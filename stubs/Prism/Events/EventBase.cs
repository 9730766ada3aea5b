// Stand-in for Prism's EventBase, written for this project from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prism.Events
{
    /// <summary>
    /// Keeps an event's subscriptions and delivers a publication to each according to its
    /// ThreadOption. Subscribers are held strongly until they unsubscribe or their token is disposed.
    /// </summary>
    public abstract class EventBase
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        /// <summary>The context UIThread subscribers are posted to; set by the aggregator that creates the event.</summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        protected SubscriptionToken AddSubscription(Delegate action, ThreadOption threadOption)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var token = new SubscriptionToken(Unsubscribe);
            lock (_subscriptions)
                _subscriptions.Add(new Subscription(action, threadOption, token));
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

        protected bool ContainsSubscription(Delegate action)
        {
            lock (_subscriptions)
                return _subscriptions.Any(s => s.Action.Equals(action));
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
                _subscriptions.RemoveAll(s => s.Token == token);
        }

        public virtual bool Contains(SubscriptionToken token)
        {
            lock (_subscriptions)
                return _subscriptions.Any(s => s.Token == token);
        }

        /// <summary>Calls invoke with each subscriber's delegate, over a snapshot of the subscriptions.</summary>
        protected void PublishCore(Action<Delegate> invoke)
        {
            Subscription[] snapshot;
            lock (_subscriptions)
                snapshot = _subscriptions.ToArray();

            foreach (var subscription in snapshot)
            {
                var action = subscription.Action;
                switch (subscription.ThreadOption)
                {
                    case ThreadOption.UIThread when SynchronizationContext != null:
                        SynchronizationContext.Post(_ => invoke(action), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => invoke(action));
                        break;
                    default:
                        invoke(action);
                        break;
                }
            }
        }

        private sealed class Subscription
        {
            public Subscription(Delegate action, ThreadOption threadOption, SubscriptionToken token)
            {
                Action = action;
                ThreadOption = threadOption;
                Token = token;
            }

            public Delegate Action { get; }

            public ThreadOption ThreadOption { get; }

            public SubscriptionToken Token { get; }
        }
    }
}
