/*
 * Flag set of installable components; each member is its own bit, so ShellContextMenu | Office
 * combines to 18.
 */
using System;

namespace Installer.Common {
    [Flags]
    public enum ApplicationComponents : byte {
        None = 0,
        Cbfs = 1,
        ShellContextMenu = 2,
        ShellIconOverlay = 4,
        CommonServices = 8,
        Office = 16,
        Thumbnails = 32,
        Runtime = 64,
        IxreVex = 128,
    }
}
