// Stand-in for Prism's ThreadOption, written for this project from its callers.
namespace Prism.Events
{
    /// <summary>Where a subscriber is called when an event is published.</summary>
    public enum ThreadOption
    {
        /// <summary>Synchronously, on the publishing thread, before Publish returns.</summary>
        PublisherThread,
    }
}
