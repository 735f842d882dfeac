using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace CalvaVo.Utilities
{
    /// <summary>
    /// Passes on only the Add notifications of the wrapped collection, with this wrapper as sender.
    /// Removes, moves, replaces and resets are never raised.
    /// </summary>
    internal class NoneAppendedCollection<T> : INotifyCollectionChanged
    {
        // We subscribe to Collection to avoid recursion, which would otherwise happen
        // if we subscribed directly to this; we would be notified of our own notifications
        private ObservableCollection<T> Collection;
        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        public NoneAppendedCollection(ObservableCollection<T> Collection)
        {
            this.Collection = Collection;
            Collection.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    CollectionChanged?.Invoke(this, e);
                }
            };
        }
    }

}
