// Stand-in for Prism's PubSubEvent<TPayload>, written for this project from its callers.
using System;

namespace Prism.Events
{
    /// <summary>An event carrying a payload of type TPayload.</summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return AddSubscription(action);
        }

        /// <summary>Subscribers are always kept alive here, so keepSubscriberReferenceAlive changes nothing.</summary>
        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            return AddSubscription(action);
        }

        public virtual void Publish(TPayload payload)
        {
            PublishCore(d => ((Action<TPayload>)d)(payload));
        }

        public virtual void Unsubscribe(Action<TPayload> subscriber)
        {
            RemoveSubscription(subscriber);
        }
    }
}
