/*
 * Shows the shares held by ShareListItemManager in a name-sorted view and routes open, rename and
 * edit actions either to that manager or to the ShareListView control. It retranslates its title
 * on language changes and, on share state messages, updates the manager and, for error or offline
 * states, cancels a rename in progress for that share.
 */
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Interfaces;
using BRIVABEX.ClientPC.Managers;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.Views;
using Common;
using Common.Events.Messages;
using Localization.Cultures;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace BRIVABEX.ClientPC.ViewModels
{
    public sealed class ShareListViewModel : Screen, IHandle<LanguageChangedMessage>, IShareOpener, IHandle<SetShareStateMessage>
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ShareListItemManager _shareManager;
        private ICollectionView _shareListView;

        public ShareListViewModel(ShareListItemManager shareManager, IEventAggregator eventAggregator)
        {
            // Runs before subscribing, so the title is set before any LanguageChangedMessage
            // arrives.
            TranslateDisplayName();

            _eventAggregator = eventAggregator;
            _eventAggregator.Subscribe(this);

            _shareManager = shareManager;
            ShareListItems = _shareManager.Shares;

            // GetDefaultView returns the collection's shared default view, so the Name sort
            // applies wherever the collection is shown through that view.
            ShareListView = CollectionViewSource.GetDefaultView(ShareListItems);
            ShareListView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        }

        public BindableCollection<ShareListItem> ShareListItems { get; set; }

        public ICollectionView ShareListView
        {
            get => _shareListView;
            set
            {
                _shareListView = value;
                NotifyOfPropertyChange(() => ShareListView);
            }
        }

        public void Handle(LanguageChangedMessage message)
        {
            TranslateDisplayName();
        }

        public void Handle(SetShareStateMessage message)
        {
            _shareManager.SetShareState(message.ShareId, message.Value, message.State);
            // An error or offline state cancels any open cell edit for that share.
            if (message.State == ShareState.Error || message.State == ShareState.Offline)
                CancelShareRename(message.ShareId);
        }

        public void OpenShare(object dataContext)
        {
            if (dataContext is ShareListItem shareListItem)
                _shareManager.Explore(shareListItem);
        }

        private void CancelShareRename(string shareId)
        {
            var rootView = GetView();
            // With no view attached there is no cell edit to cancel.
            if (rootView == null) return;
            if (rootView is ShareListView shareListView)
                Execute.OnUIThread(() => shareListView.CancelCellEdit(shareId));
        }

        public void EditShare(object dataContext)
        {
            // Editing is refused while the share is uploading or downloading. The view is cast
            // directly, so it must be a ShareListView.
            if (dataContext is ShareListItem shareListItem && !shareListItem.Uploading && !shareListItem.Downloading)
            {
                var shareListView = (ShareListView)GetView();
                shareListItem.Editing = true;
                shareListView.Edit(dataContext);
            }
        }

        public void EndEditShare(object source)
        {
            // Also expects the attached view to be a ShareListView.
            var shareListView = (ShareListView)GetView();
            shareListView.EndEdit(source);
        }

        private void TranslateDisplayName()
        {
            DisplayName = Resources.l_ShareView;
        }

        public void RenameShare(ShareListItem shareListItem)
        {
            _shareManager.RenameShare(shareListItem);
        }
    }
}
