/*
 * View model item for one share in a list, holding its name, company, transfer flags and sizes in
 * gigabytes, and raising change notices so bound views refresh. Setting any size re-raises
 * DisplaySize and SizeToolTip. Both are computed on each read from the local size as a percentage
 * of the server size. The name tooltip shows the server name and, when it differs, the local name
 * too. A LanguageChangedMessage re-raises both tooltips so they read Resources again.
 */
using System;
using BRIVABEX.ClientPC.Events.Messages;
using Caliburn.Micro;
using Localization;
using Localization.Cultures;

namespace BRIVABEX.ClientPC.Models
{
    public class ShareListItem : PropertyChangedBase, IHandle<LanguageChangedMessage>
    {
        private string _companyName;
        private bool _downloading;
        private bool _editing;
        private double _localSizeInGygaBytes;
        private string _name;
        private string _nameOnServer;
        private double _serverSizeInGygaBytes;
        private double _sizeInGygaBytes;
        private bool _syncing;
        private bool _uploading;
        public string Id { get; set; }

        public bool Downloading
        {
            get => _downloading;

            set
            {
                _downloading = value;
                NotifyOfPropertyChange(() => Downloading);
            }
        }

        public string IconColorCode { get; set; }

        public bool Editing
        {
            get => _editing;

            set
            {
                _editing = value;
                NotifyOfPropertyChange(() => Editing);
            }
        }

        public string Name
        {
            get => _name;

            set
            {
                _name = value;
                NotifyOfPropertyChange(() => Name);
                // NameToolTip depends on Name, so it is re-raised as well.
                NotifyOfPropertyChange(() => NameToolTip);
            }
        }

        public string NameOnServer
        {
            get => _nameOnServer;

            set
            {
                _nameOnServer = value;
                NotifyOfPropertyChange(() => NameToolTip);
            }
        }

        public string CompanyName
        {
            get => _companyName;

            set
            {
                _companyName = value;
                NotifyOfPropertyChange(() => CompanyName);
            }
        }

        public double ServerSizeInGygaBytes
        {
            get => _serverSizeInGygaBytes;

            set
            {
                // Zero is ignored: once a size is stored, setting 0 keeps the old value and raises
                // no notice.
                if (value == 0)
                {
                    return;
                }

                _serverSizeInGygaBytes = value;
                NotifyOfPropertyChange(() => DisplaySize);
                NotifyOfPropertyChange(() => SizeToolTip);
            }
        }

        public double LocalSizeInGygaBytes
        {
            get => _localSizeInGygaBytes;

            set
            {
                // Follows the same zero rule as ServerSizeInGygaBytes.
                if (value == 0)
                {
                    return;
                }

                _localSizeInGygaBytes = value;
                NotifyOfPropertyChange(() => DisplaySize);
                NotifyOfPropertyChange(() => SizeToolTip);
            }
        }

        public double SizeInGygaBytes
        {
            get => _sizeInGygaBytes;

            set
            {
                // Unlike the two sizes above, this one accepts zero.
                _sizeInGygaBytes = value;
                NotifyOfPropertyChange(() => DisplaySize);
                NotifyOfPropertyChange(() => SizeToolTip);
            }
        }

        public string DisplaySize => BuildSizeString();

        public string SizeToolTip => BuildSizeToolTip();

        public string NameToolTip => BuildNameToolTip();

        public bool Uploading
        {
            get => _uploading;

            set
            {
                _uploading = value;
                NotifyOfPropertyChange(() => Uploading);
            }
        }

        public bool Syncing
        {
            get => _syncing;

            set
            {
                _syncing = value;
                NotifyOfPropertyChange(() => Syncing);
            }
        }

        /// <summary>
        /// Only texts taken from Resources need refreshing; DisplaySize uses fixed literals.
        /// </summary>
        public void Handle(LanguageChangedMessage message)
        {
            NotifyOfPropertyChange(() => NameToolTip);
            NotifyOfPropertyChange(() => SizeToolTip);
        }

        public override string ToString() => DisplaySize;

        private string BuildNameToolTip()
        {
            var toolTip = $"{Resources.ShareName}: {NameOnServer}";

            return Name != NameOnServer ? $"{toolTip}{Environment.NewLine}{Resources.LocalName}: {Name}" : toolTip;
        }

        private string BuildSizeToolTip()
        {
            var localSizePercentage = CalculateLocalPercentage();

            // A server size under 0.05 GB formats as "0". If the local copy is also complete, for
            // example 0.03 of 0.03 GB, the tooltip shows 0 and 0 instead of 100 and 0.
            if ((int)localSizePercentage == 100 && $"{ServerSizeInGygaBytes:0.#}" == "0")
            {
                return LocalizationHandler.FormatTranslation(Resources.ShareSizeToolTip, "0", "0");
            }

            // Example: a local size of 2.5 against a server size of 10 passes "25" and "10".
            return LocalizationHandler.FormatTranslation(Resources.ShareSizeToolTip, localSizePercentage.ToString("0.##"), ServerSizeInGygaBytes.ToString("0.##"));
        }

        private string BuildSizeString()
        {
            var localSizePercentage = CalculateLocalPercentage();

            // Example: a local size of 2.5 against a server size of 10 gives "25% (10GB)". A
            // server size that formats as "0" gives "0% (0GB)" whatever the percentage is.
            return $"{ServerSizeInGygaBytes:0.#}" == "0" ? "0% (0GB)" : $"{localSizePercentage:0.##}% ({ServerSizeInGygaBytes:0.#}GB)";
        }

        private double CalculateLocalPercentage()
        {
            // When both sizes are 0, 0/0 gives NaN, which is returned as 0.
            var percentage = (LocalSizeInGygaBytes / ServerSizeInGygaBytes) * 100;

            return double.IsNaN(percentage) ? 0 : percentage;
        }
    }
}
