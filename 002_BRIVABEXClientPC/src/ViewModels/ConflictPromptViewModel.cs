/*
 * Holds the data shown in a conflict prompt window, and every property raises a change
 * notification so bound controls update. On activation the icon and the product-name title are
 * filled in. FileName, Directory and RemoteUser are never set here, so whoever opens the prompt
 * has to assign them.
 */
using BRIVABEX.ClientPC.UIL;
using Caliburn.Micro;
using Common.Skinning;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class ConflictPromptViewModel : Screen
    {
        /// <summary>
        /// Read only in OnActivate, for the window title.
        /// </summary>
        private readonly SkinningLabels _skinningLabels;
        private string _directory;
        private string _fileName;
        private string _icon;
        private string _remoteUser;
        private string _title;

        public ConflictPromptViewModel(SkinningLabels skinningLabels)
        {
            _skinningLabels = skinningLabels;
        }

        public string Icon
        {
            get => _icon;
            set
            {
                _icon = value;
                NotifyOfPropertyChange(() => Icon);
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }

        public string FileName
        {
            get => _fileName;
            set
            {
                _fileName = value;
                NotifyOfPropertyChange(() => FileName);
            }
        }

        public string Directory
        {
            get => _directory;
            set
            {
                _directory = value;
                NotifyOfPropertyChange(() => Directory);
            }
        }

        public string RemoteUser
        {
            get => _remoteUser;
            set
            {
                _remoteUser = value;
                NotifyOfPropertyChange(() => RemoteUser);
            }
        }

        /// <summary>
        /// Runs on each activation, so the icon and title are refreshed every time the prompt is
        /// shown.
        /// </summary>
        protected override void OnActivate()
        {
            Icon = IconProvider.GetIconPath();
            Title = _skinningLabels.ProductName;
        }

        /// <summary>
        /// Closes through Caliburn.Micro's TryClose rather than through the window directly, so the
        /// owning conductor or window manager handles the close.
        /// </summary>
        public void Close()
        {
            TryClose();
        }
    }
}
