// Stand-in for Prism's PubSubEvent (no payload), written for this project from its callers.
using System;

namespace Prism.Events
{
    /// <summary>An event without payload.</summary>
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action)
        {
            return Subscribe(action, ThreadOption.PublisherThread);
        }

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption)
        {
            return AddSubscription(action, threadOption);
        }

        /// <summary>Subscribers are always kept alive here, so keepSubscriberReferenceAlive changes nothing.</summary>
        public SubscriptionToken Subscribe(Action action, bool keepSubscriberReferenceAlive)
        {
            return AddSubscription(action, ThreadOption.PublisherThread);
        }

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return AddSubscription(action, threadOption);
        }

        public virtual void Publish()
        {
            PublishCore(d => ((Action)d)());
        }

        public virtual void Unsubscribe(Action subscriber)
        {
            RemoveSubscription(subscriber);
        }

        public virtual bool Contains(Action subscriber)
        {
            return ContainsSubscription(subscriber);
        }
    }
}
