// Stand-in for Prism's IEventAggregator, written for this project from its callers.
namespace Prism.Events
{
    /// <summary>Hands out one event instance per event type.</summary>
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }
}
