// Stand-in for Caliburn.Micro 3: an observable collection whose changes happen on the UI thread,
// written from the callers (view models and managers; UniqueBindableCollection overrides
// InsertItemBase). AddRange and RemoveRange raise one Reset instead of one change per item.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Caliburn.Micro
{
    public class BindableCollection<T> : ObservableCollection<T>
    {
        private bool _isNotifying = true;

        public BindableCollection()
        {
        }

        public BindableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        protected sealed override void InsertItem(int index, T item) => Execute.OnUIThread(() => InsertItemBase(index, item));

        protected virtual void InsertItemBase(int index, T item) => base.InsertItem(index, item);

        protected sealed override void SetItem(int index, T item) => Execute.OnUIThread(() => base.SetItem(index, item));

        protected sealed override void RemoveItem(int index) => Execute.OnUIThread(() => base.RemoveItem(index));

        protected sealed override void ClearItems() => Execute.OnUIThread(() => base.ClearItems());

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_isNotifying) base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_isNotifying) base.OnPropertyChanged(e);
        }

        public void AddRange(IEnumerable<T> items) => Execute.OnUIThread(() =>
        {
            _isNotifying = false;
            foreach (var item in items) InsertItemBase(Count, item);
            _isNotifying = true;
            RaiseReset();
        });

        public void RemoveRange(IEnumerable<T> items) => Execute.OnUIThread(() =>
        {
            _isNotifying = false;
            foreach (var item in items)
            {
                var index = IndexOf(item);
                if (index >= 0) base.RemoveItem(index);
            }
            _isNotifying = true;
            RaiseReset();
        });

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
