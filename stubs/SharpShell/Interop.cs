// Stand-in for SharpShell: the shell's icon-overlay interface and its types (Windows shell
// definitions). Written from the callers.
using System;
using System.Runtime.InteropServices;

namespace SharpShell.Interop
{
    [Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_DEVICE = 0x40
    }

    /// <summary>
    /// What GetOverlayInfo filled in: the icon file, the icon index.
    /// </summary>
    [Flags]
    public enum ISIOI : uint
    {
        ISIOI_ICONFILE = 0x1,
        ISIOI_ICONINDEX = 0x2
    }

    /// <summary>
    /// The interface the shell asks an overlay handler through. IsMemberOf answers S_OK (0) for
    /// yes and S_FALSE (1) for no.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0C6C4200-C589-11D0-999A-00C04FD655E1")]
    public interface IShellIconOverlayIdentifier
    {
        [PreserveSig]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string path, FILE_ATTRIBUTE attributes);

        [PreserveSig]
        int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out ISIOI flags);

        [PreserveSig]
        int GetPriority(out int priority);
    }
}
