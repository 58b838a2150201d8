/*
 * Caliburn.Micro conductor with two child screens, the share list and the session log, showing one
 * at a time; each activation returns to the share list.
 */
using Caliburn.Micro;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class TabViewModel : Conductor<IScreen>.Collection.OneActive
    {
        private ShareListViewModel _shareListViewModel;
        private SessionLogViewModel _sessionLogViewModel;

        public TabViewModel(ShareListViewModel shareList, SessionLogViewModel sessionLog)
        {
            _shareListViewModel = shareList;
            _sessionLogViewModel = sessionLog;

            // The order items are added sets their indices, which activation relies on.
            Items.Add(_shareListViewModel);
            Items.Add(_sessionLogViewModel);
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Index 0 is the share list, added first above, so the tab always reopens on it.
            ActivateItem(Items[0]);
        }

        protected override void OnDeactivate(bool close) { }
    }
}
