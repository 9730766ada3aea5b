// Stand-in for ObservableCollections' NotifyCollectionChangedEventHandler<T>, written for this project from its callers.
namespace ObservableCollections
{
    /// <summary>A collection-change handler without sender; the arguments are passed by readonly reference.</summary>
    public delegate void NotifyCollectionChangedEventHandler<T>(in NotifyCollectionChangedEventArgs<T> e);
}
