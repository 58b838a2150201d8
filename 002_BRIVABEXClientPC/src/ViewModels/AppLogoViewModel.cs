/*
 * Supplies the logo path the view binds to: a bundled default image, replaced on activation by a
 * Logo.png found in the skinning folder, if one exists there.
 */
using System.IO;
using Caliburn.Micro;
using Common;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class AppLogoViewModel : Screen
    {
        private const string DefaultLogo = "/Images/Logo.png";
        private const string LogoName = "Logo.png";
        private string _logo = DefaultLogo;

        public string Logo
        {
            get => _logo;
            set
            {
                _logo = value;
                NotifyOfPropertyChange(() => Logo);
            }
        }

        protected override void OnActivate()
        {
            // Logo changes only when this file exists; otherwise it keeps its previous value.
            var logoPath = Path.Combine(Paths.SkinningPath, LogoName);

            if (File.Exists(logoPath))
                Logo = logoPath;
        }
    }
}
