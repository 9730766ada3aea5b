// Stand-in for Prism's SubscriptionToken, written for this project from its callers.
using System;

namespace Prism.Events
{
    /// <summary>Identifies one subscription; disposing it removes the subscription.</summary>
    public sealed class SubscriptionToken : IDisposable
    {
        private Action<SubscriptionToken> _unsubscribe;

        public SubscriptionToken(Action<SubscriptionToken> unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            var unsubscribe = _unsubscribe;
            _unsubscribe = null;
            unsubscribe?.Invoke(this);
        }
    }
}
