using Common.Skinning;
using Foundation.Logging;
using System.Windows;
using System.Windows.Media;

namespace BRIVABEX.ClientPC
{
    public partial class App : Application
    {
        /// <summary>
        /// The bootstrapper hooks Startup in its constructor, so it is created before the
        /// generated Main runs the application.
        /// </summary>
        public App()
        {
            new Bootstrapper();
        }

        /// <summary>
        /// Puts the skin colour into application resources under the key "SkinningColor" so views
        /// can bind to it. The cast assumes the colour string converts to a solid colour; any other
        /// brush type or an unparsable string throws here, during startup.
        /// </summary>
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            var skinningManager = new SkinningManager(null);
            var color = skinningManager.LoadSkinningLabels().Color;
            var converter = new BrushConverter();
            var brush = (SolidColorBrush)converter.ConvertFrom(color);
            Current.Resources.Add("SkinningColor", brush);
        }
    }
}
