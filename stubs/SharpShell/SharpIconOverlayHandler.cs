// Stand-in for SharpShell: the icon-overlay server base class. It answers the shell's
// IShellIconOverlayIdentifier through the handler's overrides. Written from the callers.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using SharpShell.Diagnostics;
using SharpShell.Interop;

namespace SharpShell.SharpIconOverlayHandler
{
    public abstract class SharpIconOverlayHandler : SharpShellServer, IShellIconOverlayIdentifier
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// 0 is the highest priority, 100 the lowest.
        /// </summary>
        protected abstract int GetPriority();

        protected abstract bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes);

        protected abstract Icon GetOverlayIcon();

        int IShellIconOverlayIdentifier.IsMemberOf(string path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                return CanShowOverlay(path, attributes) ? S_OK : S_FALSE;
            }
            catch (Exception ex)
            {
                Logging.Error("IsMemberOf failed for " + path, ex);
                return S_FALSE;
            }
        }

        /// <summary>
        /// Saves the overlay icon as a file in the temp folder and hands its path to the shell.
        /// </summary>
        int IShellIconOverlayIdentifier.GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out ISIOI flags)
        {
            iconIndex = 0;
            flags = ISIOI.ISIOI_ICONFILE;
            try
            {
                var iconFile = Path.Combine(Path.GetTempPath(), GetType().Name + ".ico");
                using (var stream = File.Create(iconFile))
                    GetOverlayIcon().Save(stream);

                var chars = (iconFile + '\0').ToCharArray();
                if (chars.Length > iconFileBufferSize)
                    return E_FAIL;
                Marshal.Copy(chars, 0, iconFileBuffer, chars.Length);
                return S_OK;
            }
            catch (Exception ex)
            {
                Logging.Error("GetOverlayInfo failed", ex);
                return E_FAIL;
            }
        }

        int IShellIconOverlayIdentifier.GetPriority(out int priority)
        {
            priority = Math.Max(0, Math.Min(100, GetPriority()));
            return S_OK;
        }
    }
}
