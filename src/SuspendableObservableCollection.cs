/*
 * Observable collection that can hold back change events: while suspended it drops every
 * CollectionChanged event, and resuming raises one Reset so listeners reload the whole list.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Helpers
{
    public class SuspendableObservableCollection<T> : ObservableCollection<T>
    {
        private bool _suspended;

        public void SuspendNotifications()
        {
            _suspended = true;
        }

        public void ResumeNotifications()
        {
            _suspended = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Only CollectionChanged is filtered; the base class still raises PropertyChanged for
        /// Count and the indexer.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_suspended)
            {
                base.OnCollectionChanged(e);
            }
        }
    }
}
