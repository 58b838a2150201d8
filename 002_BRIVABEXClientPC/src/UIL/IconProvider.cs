using System;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// The program icon of the skin (programIcon.ico in the skinning folder), for windows and the
    /// tray.
    /// </summary>
    public static class IconProvider
    {
        private const string IconName = "programIcon.ico";

        public static string GetIconPath() => Path.Combine(Paths.SkinningPath, IconName);

        public static ImageSource GetIconSource() => BitmapFrame.Create(new Uri(GetIconPath()));

        public static Icon GetIcon() => new Icon(GetIconPath());
    }
}
