using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SharpShell.Interop;
using Xunit;

namespace Program.Tests
{
    // The lock overlay handler (007) asked as Explorer asks it, through IShellIconOverlayIdentifier.
    // Linux paths have no drive letter, so the "drive" is the first two characters of the temp path.
    public class OverlayTests
    {
        /// <summary>
        /// The attribute that marks a file as locked for the overlay.
        /// </summary>
        const FILE_ATTRIBUTE Device = FILE_ATTRIBUTE.FILE_ATTRIBUTE_DEVICE;
        static readonly IShellIconOverlayIdentifier Handler = new FileIconOverlayHandler.FileIconOverlayHandler();

        [Theory]
        [InlineData("drive", "file", Device, true)]
        [InlineData("drive", "file", (FILE_ATTRIBUTE)0, false)]
        [InlineData("drive", "folder", Device, false)]
        [InlineData("drive", "missing", Device, false)]
        [InlineData("drive\\", "file", Device, false)]
        [InlineData("/x", "file", Device, false)]
        public void Overlay_shows_on_locked_files_of_the_drive_only(string driveLetter, string item, FILE_ATTRIBUTE attributes, bool expected)
        {
            var temp = Path.Combine(Path.GetTempPath(), "ovl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(temp, "folder"));
            File.WriteAllText(Path.Combine(temp, "file"), "");
            // The handler takes the drive from this value. A trailing backslash or another prefix
            // matches nothing.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IxreVexV2"))
                key.SetValue("driveLetter", driveLetter.Replace("drive", temp.Substring(0, 2)));

            // 0 (S_OK) shows the overlay and 1 (S_FALSE) does not.
            Assert.Equal(expected ? 0 : 1, Handler.IsMemberOf(Path.Combine(temp, item), attributes));
        }

        [Fact]
        public void Overlay_gives_its_icon_file_at_highest_priority()
        {
            // 520 bytes hold 260 UTF-16 characters; the size passed to the handler is in
            // characters.
            var buffer = Marshal.AllocHGlobal(520);
            Assert.Equal(0, Handler.GetOverlayInfo(buffer, 260, out var index, out var flags));
            var iconFile = Marshal.PtrToStringUni(buffer);
            Marshal.FreeHGlobal(buffer);

            Assert.Equal(0, Handler.GetPriority(out var priority));
            // 0 is the highest overlay priority.
            Assert.Equal(0, priority);
            // Only the icon file is given, so the returned index is not used.
            Assert.Equal(ISIOI.ISIOI_ICONFILE, flags);
            Assert.True(File.Exists(iconFile));
        }
    }
}
