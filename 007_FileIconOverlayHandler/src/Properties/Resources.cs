using System.Drawing;

namespace FileIconOverlayHandler.Properties
{
    /// <summary>
    /// The handler's resources. The lock icon (lock.ico, embedded) is a blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Icon _lock => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("FileIconOverlayHandler.Properties.lock.ico"));
    }
}
