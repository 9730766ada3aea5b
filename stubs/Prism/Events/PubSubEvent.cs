// Stand-in for Prism's PubSubEvent (no payload), written for this project from its callers.
using System;

namespace Prism.Events
{
    /// <summary>An event without payload.</summary>
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption)
        {
            return AddSubscription(action);
        }

        public virtual void Publish()
        {
            PublishCore(d => ((Action)d)());
        }
    }
}
