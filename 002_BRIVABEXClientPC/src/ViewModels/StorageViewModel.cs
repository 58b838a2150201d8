/*
 * Caliburn.Micro conductor that holds a single local-storage screen and restarts that screen
 * whenever the conductor itself is activated.
 */
using Caliburn.Micro;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class StorageViewModel : Conductor<IScreen>.Collection.OneActive
    {
        private readonly LocalStorageViewModel _localStorageViewModel;

        public StorageViewModel(LocalStorageViewModel localStorage)
        {
            _localStorageViewModel = localStorage;
            Items.Add(_localStorageViewModel);
        }

        protected override void OnActivate()
        {
            var itm = Items[0];
            // Deactivating the child first, even when it is already active, makes the following
            // activation run its activation logic again.
            if (itm.IsActive) itm.Deactivate(false);
            ActivateItem(Items[0]);
        }

        protected override void OnDeactivate(bool close) { }
    }
}
