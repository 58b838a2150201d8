using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApiInterface.Dtos;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.UIL;
using BRIVABEX.ClientPC.ViewModels;
using Caliburn.Micro;
using Common;
using Common.Skinning;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The client's screens (002) whose view models touch no WPF type.
    /// </summary>
    public class ClientUiTests
    {
        /// <summary>
        /// The public-link dialog, as ShellViewModel shows it: it offers what the company allows,
        /// refuses an empty password or recipient list and turns the choices into the link request.
        /// </summary>
        [Fact]
        public void PublicLinkDialogFollowsCompanyLimits()
        {
            // The mail list is built here so the test can switch it on, fill it and check it
            // becomes the dialog's active item.
            var mailList = new MailListViewModel();
            var dialog = new PublicLinkCreateViewModel(new SkinningLabels(), mailList)
            {
                CompanyInfo = new CompanyDto
                {
                    CompanyDefault = new CompanyDefaultDto { EnforceDefault = true, PublicLinkExpireDefault = 14, PublicLinkDownloadLimit = 3 },
                    PublicLinkSettings = new PublicLinkSettingsDto { Enabled = true }
                }
            };
            ((IScreen)dialog).Activate();

            // With EnforceDefault set, the offered expirations stop at the company default: a
            // default of 14 leaves 1, 7 and 14.
            Assert.Equal(new[] { 1, 7, 14 }, dialog.ExpirationOptions.Select(o => o.Value));
            Assert.Equal(14, dialog.SelectedExpirationOption.Value);
            // A download limit of 3 gives one option per count, 1 to 3.
            Assert.Equal(new[] { 1, 2, 3 }, dialog.DownloadLimitOptions.Select(o => o.Value));
            Assert.Same(mailList, dialog.ActiveItem);

            // Preview links turn the download-limit choice off, yet the limit of 3 still reaches
            // the request below.
            dialog.SelectedLinkTypeOption = dialog.LinkTypeOptions.Single(o => o.Type == LinkTypes.Preview);
            Assert.False(dialog.DownloadLimitIsEnabled);

            dialog.PasswordEnabled = true;
            mailList.IsEnabled = true;
            // A password switched on but empty and a recipient list switched on but empty must
            // both block the link and set both error messages.
            dialog.Ok();
            Assert.Null(dialog.PublicLinkSettings);
            Assert.NotEmpty(dialog.PasswordErrorMessage);
            Assert.NotEmpty(mailList.EmailErrorMessage);

            // The surrounding spaces are trimmed, so the request carries "secret".
            dialog.Password = " secret ";
            mailList.Emails.Add("ann@example.com");
            // The same address twice yields a single collaborator.
            mailList.Emails.Add("ann@example.com");
            dialog.Ok();
            var link = dialog.PublicLinkSettings;
            Assert.Equal((14, "secret", LinkTypes.Preview, 3, LinkSharingOptions.CollaboratorsOnly),
                (link.DaysToExpire, link.Password, link.PublicLinkType, link.DownloadLimit, link.SharingOptions));
            Assert.Equal("ann@example.com", link.Collaborators.Single().Email);

            // A company default that no option offers: the first option is taken and the link is made.
            var unlisted = new PublicLinkCreateViewModel(new SkinningLabels(), new MailListViewModel())
                { CompanyInfo = new CompanyDto { CompanyDefault = new CompanyDefaultDto { PublicLinkExpireDefault = 90 } } };
            ((IScreen)unlisted).Activate();
            // 90 is not among the options, so the first option, 1 day, is used instead of leaving
            // the link unmade.
            unlisted.Ok();
            Assert.Equal(1, unlisted.PublicLinkSettings.DaysToExpire);
        }

        /// <summary>
        /// Settings: each choice is saved at once; a new drive letter, once confirmed, asks for the
        /// restart that the shell does through UpdateSettings.
        /// </summary>
        [Fact]
        public void SettingsSaveChoicesAndANewDriveLetterAsksForRestart()
        {
            // A fresh folder means no saved file, so every setting starts at its default.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ClientPcConfiguration.cfg");
            var events = new EventAggregator();
            var restarts = new Restarts();
            events.Subscribe(restarts);
            // The window manager answers every dialog with yes, so the drive-letter change is
            // confirmed without a user.
            var settings = new SettingsViewModel(events, new ClientPcConfigurationManager(null, file),
                new RFMessageBox(new ConfirmingWindowManager()), null, new SkinningLabels { ProductName = "Drive" });
            Assert.Equal("Z:", settings.SelectedDriveLetter.DisplayLetter);

            settings.SelectedCacheKeepPeriod = settings.CacheKeepPeriods.Single(p => p.NumberOfDays == 30);
            settings.SelectedDriveLetter = settings.DriveLetters.Single(d => d.Letter == "Y");

            // A second manager reads the file back, showing each choice was written on selection
            // with no explicit save.
            var saved = new ClientPcConfigurationManager(null, file).Configuration;
            Assert.Equal((30, "Y:"), (saved.CacheDelay, saved.DriveLetter));
            // Exactly one restart: the cache period change must not ask for one.
            Assert.Equal(1, restarts.Count);
        }

        /// <summary>
        /// Counts the RestartMessages the settings screen publishes.
        /// </summary>
        private class Restarts : IHandle<RestartMessage>
        {
            public int Count { get; private set; }

            public void Handle(RestartMessage message) => Count++;
        }

        private class ConfirmingWindowManager : IWindowManager
        {
            /// <summary>
            /// Always true, standing for the user confirming.
            /// </summary>
            public bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null) => true;

            public void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null)
            {
            }
        }
    }
}
