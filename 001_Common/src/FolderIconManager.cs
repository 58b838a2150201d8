using System;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary>
    /// Sets or clears a folder's custom icon through the shell (desktop.ini), so Explorer shows
    /// it at once.
    /// </summary>
    public class FolderIconManager
    {
        /// <summary>
        /// Mask bit: only the icon file and index fields are applied, all other fields are ignored.
        /// </summary>
        private const uint FcsmIconFile = 0x00000010;
        /// <summary>
        /// Write mode: creates or overwrites the folder's settings instead of reading them.
        /// </summary>
        private const uint FcsForceWrite = 0x00000002;

        public void SetFolderIcon(string iconPath, string folderPath, int index)
        {
            WriteIcon(iconPath, folderPath, index);
        }

        public void DeleteFolderIcon(string folderPath)
        {
            // A null icon file under the icon mask clears the custom icon.
            WriteIcon(null, folderPath, 0);
        }

        private static void WriteIcon(string iconPath, string folderPath, int index)
        {
            // dwSize must be the marshalled struct size, or the shell rejects the call.
            var settings = new ShFolderCustomSettings
            {
                dwSize = (uint)Marshal.SizeOf<ShFolderCustomSettings>(),
                dwMask = FcsmIconFile,
                pszIconFile = iconPath,
                iIconIndex = index
            };

            // The result is an HRESULT; any nonzero value is thrown, positive codes included.
            var result = SHGetSetFolderCustomSettings(ref settings, folderPath, FcsForceWrite);
            if (result != 0)
                Marshal.ThrowExceptionForHR(result);
        }

        /// <summary>
        /// Field order and Unicode strings must match the native layout; reordering breaks the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShFolderCustomSettings
        {
            public uint dwSize;
            public uint dwMask;
            public IntPtr pvid;
            public string pszWebViewTemplate;
            public uint cchWebViewTemplate;
            public string pszWebViewTemplateVersion;
            public string pszInfoTip;
            public uint cchInfoTip;
            public IntPtr pclsid;
            public uint dwFlags;
            public string pszIconFile;
            public uint cchIconFile;
            public int iIconIndex;
            public string pszLogo;
            public uint cchLogo;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetSetFolderCustomSettings(ref ShFolderCustomSettings settings, string path, uint readWrite);
    }
}
