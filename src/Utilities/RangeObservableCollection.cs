/*
 * An ObservableCollection that can replace, append or overwrite many items while raising one Reset
 * notification instead of one per item. A flag makes the overridden change hooks swallow events
 * during the bulk loop. After clearing the flag, each bulk method raises the notifications itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CalvaVo.Utilities
{
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// True only during a bulk operation; while set, both overridden change hooks drop their
        /// events.
        /// </summary>
        private bool _suppressNotification;
        public RangeObservableCollection() { }
        public RangeObservableCollection(IEnumerable<T> list)
        {
            ResetRange(list);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Instead of casting e as PropertyChangedEventArgs, we just check
            // if notifications are suppressed; if not, call the base method.
            if (!_suppressNotification)
            {
                base.OnPropertyChanged(e);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Similarly, check suppression before calling the base method
            if (!_suppressNotification)
            {
                base.OnCollectionChanged(e);
            }
        }

        public void AddRange(IEnumerable<T> list)
        {
            ArgumentNullException.ThrowIfNull(list, nameof(list));

            _suppressNotification = true;

            foreach (T r in list)
            {
                Add(r);
            }

            _suppressNotification = false;
            // ObservableCollection reports Count and the indexer, named "Item[]", when items are
            // added. Reset tells listeners to re-read the whole list, since no per-item events
            // went out.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void ResetRange(IEnumerable<T> list)
        {
            ArgumentNullException.ThrowIfNull(list, nameof(list));

            _suppressNotification = true;
            // Clear also runs under suppression, so listeners see only the final Reset and never
            // an empty intermediate list.
            Clear();
            foreach (T r in list)
            {
                Add(r);
            }
            _suppressNotification = false;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Overwrites items by position without changing Count. For [a,b,c], input [x,y] gives
        /// [x,y,c], and input [x,y,z,w] gives [x,y,z] because extra items are ignored.
        /// </summary>
        public void SetRange(IEnumerable<T> list)
        {
            ArgumentNullException.ThrowIfNull(list, nameof(list));

            _suppressNotification = true;
            int i = 0;
            foreach (T r in list)
            {
                if (i >= Count)
                {
                    break;
                }

                this[i] = r;
                ++i;
            }

            _suppressNotification = false;
            // Count is unchanged here, so only the Reset notification is raised.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
