// Does Explorer's part for the lock overlay: asks the handler, through the shell's
// IShellIconOverlayIdentifier, whether a file with the given attributes gets the overlay.
// Usage: OverlayHost <path> <attributes>   (attributes: names or a number, e.g. "Device" or "Archive, Device" or 64)
using System;
using System.IO;
using System.Runtime.InteropServices;
using SharpShell.Interop;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("Usage: OverlayHost <path> <attributes>");
            return 1;
        }

        var attributes = (FILE_ATTRIBUTE)(FileAttributes)Enum.Parse(typeof(FileAttributes), args[1], true);
        var handler = (IShellIconOverlayIdentifier)new FileIconOverlayHandler.FileIconOverlayHandler();

        handler.GetPriority(out var priority);
        var buffer = Marshal.AllocHGlobal(260 * 2);
        try
        {
            var result = handler.GetOverlayInfo(buffer, 260, out var index, out var flags);
            Console.WriteLine(result == 0 ? $"overlay: {Marshal.PtrToStringUni(buffer)} (index {index}), priority {priority}" : $"overlay: none (0x{result:X8})");
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        var isMember = handler.IsMemberOf(args[0], attributes) == 0;
        Console.WriteLine($"{args[0]} [{args[1]}]: {(isMember ? "yes" : "no")}");
        return 0;
    }
}
