using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Installer.Common;
using Installer.Common.InterProcess;
using Xunit;

namespace Program.Tests
{
    // installer.exe (010) as the client starts it through InstallerProcess (008), with the
    // CBFSConnect and SharpShell stand-ins; the registry is Mono's emulated one.
    public class InstallerTests
    {
        const ApplicationComponents All = ApplicationComponents.Cbfs | ApplicationComponents.ShellContextMenu | ApplicationComponents.ShellIconOverlay;
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Each call makes a new folder under a fresh random parent, so runs never share files.
        /// </summary>
        static string Dir(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inst-" + Guid.NewGuid().ToString("N"), name)).FullName;

        /// <summary>
        /// The menu's library is SharpShell.dll, copied under the folder and name the installer
        /// takes it from. Without withCab no cbfs.cab is written, and the driver component fails.
        /// </summary>
        static string Source(bool withCab)
        {
            var src = Dir("src");
            Directory.CreateDirectory(Path.Combine(src, "AddRightClickMenu"));
            File.Copy(Path.Combine(Bin, "SharpShell.dll"), Path.Combine(src, "AddRightClickMenu", "ShellContextMenu.dll"));
            if (withCab) File.WriteAllText(Path.Combine(src, "cbfs.cab"), "");
            return src;
        }

        /// <summary>
        /// Each run logs to log.txt inside the destination folder.
        /// </summary>
        static InstallerResult Run(bool uninstall, string src, string dst) =>
            new InstallerProcess(Path.Combine(Bin, "installer.exe")).Run(new InstallerOptions
                { Uninstall = uninstall, Components = All, SourceDirectory = src, DestinationDirectory = dst, LogFilePath = Path.Combine(dst, "log.txt") }, dst);

        /// <summary>
        /// One flag per component, in the order the factory returns them.
        /// </summary>
        static bool[] Installed(string src, string dst) =>
            ComponentsFactory.Instance.GetComponents(All, src, dst, null).Select(c => c.CheckInstalled()).ToArray();

        [Fact]
        public void Installer_installs_driver_menu_and_overlay_then_removes_them()
        {
            string src = Source(true), dst = Dir("dst");
            // Uninstalling first clears what an earlier run may have left in the registry, so the
            // first check starts from nothing installed.
            Run(true, src, dst);
            Assert.Equal(new[] { false, false, false }, Installed(src, dst));

            var installed = Run(false, src, dst);
            Assert.True(installed.Success);
            Assert.Equal(ApplicationComponents.None, installed.FailedComponents);
            Assert.Equal(new[] { true, true, true }, Installed(src, dst));
            Assert.True(File.Exists(Path.Combine(dst, "ShellContextMenu.dll")));
            Assert.Contains("Installer finished.", File.ReadAllText(Path.Combine(dst, "log.txt")));

            // Installing again over the same version keeps the menu's library in place.
            Assert.Equal(ApplicationComponents.None, Run(false, src, dst).FailedComponents);
            Assert.True(File.Exists(Path.Combine(dst, "ShellContextMenu.dll")));

            var removed = Run(true, src, dst);
            Assert.True(removed.Success);
            Assert.Equal(new[] { false, false, false }, Installed(src, dst));
            Assert.False(File.Exists(Path.Combine(dst, "ShellContextMenu.dll")));
        }

        [Fact]
        public void A_failing_component_is_recorded_and_the_others_still_run()
        {
            string src = Source(false), dst = Dir("dst");
            var result = Run(false, src, dst);
            var menuCopied = File.Exists(Path.Combine(dst, "ShellContextMenu.dll"));
            // Removed before the asserts, so a failing assert still leaves nothing installed.
            Run(true, src, dst);

            Assert.True(menuCopied);
            // A failed component does not fail the run: Success stays true and only Cbfs is listed
            // as failed.
            Assert.True(result.Success);
            Assert.Equal(ApplicationComponents.Cbfs, result.FailedComponents);
            Assert.Equal(ApplicationComponents.None, result.RestartRequiredComponents);
        }

        [Fact]
        public void Arguments_written_for_the_installer_parse_back_to_the_same_options()
        {
            var options = new InstallerOptions { Uninstall = true, Components = ApplicationComponents.ShellIconOverlay,
                SourceDirectory = @"C:\Program Files\Ixrevex\", DestinationDirectory = @"D:\dst", LogFilePath = @"C:\log file.txt", UserContextSid = "S-1-5-21", ResultFile = @"C:\r.txt" };
            // GetArguments is private, so it is reached by reflection.
            var line = (string)typeof(InstallerProcess).GetMethod("GetArguments", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { options });
            // Splits on spaces but keeps quoted parts whole, then drops the quotes, so paths with
            // spaces survive.
            var args = Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();

            var parsed = InstallerProcess.ParseArguments(args);

            // The source directory comes back without its trailing backslash, so the expected
            // value drops it too.
            options.SourceDirectory = @"C:\Program Files\Ixrevex";
            Assert.Equal(options, parsed);
        }

        /// <summary>
        /// With no switch, or /u alone, all components are selected. /C may repeat in either case
        /// and its values add up, so 2 and 4 give the menu and the overlay. A value that is not a
        /// number, a /LOG with no value and an unknown switch are all refused.
        /// </summary>
        [Theory]
        [InlineData(new string[0], All)]
        [InlineData(new[] { "/u" }, All)]
        [InlineData(new[] { "/C", "2", "/c", "4" }, ApplicationComponents.ShellContextMenu | ApplicationComponents.ShellIconOverlay)]
        [InlineData(new[] { "/C", "x" }, null)]
        [InlineData(new[] { "/LOG" }, null)]
        [InlineData(new[] { "/X" }, null)]
        public void Arguments_select_components_or_are_refused(string[] args, ApplicationComponents? expected)
        {
            if (expected == null)
                Assert.Throws<ArgumentException>(() => InstallerProcess.ParseArguments(args));
            else
                Assert.Equal(expected, InstallerProcess.ParseArguments(args).Components);
        }

        [Fact]
        public void A_bad_argument_exits_with_1()
        {
            // /C is given with no value; the process must exit within 30 s with code 1.
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "installer.exe")}\" /C") { UseShellExecute = false });
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(1, process.ExitCode);
        }

        /// <summary>
        /// The file holds "restart;failed" as flag numbers: 5 is Cbfs | ShellIconOverlay and 2 is
        /// ShellContextMenu. A single field, or fields that are not numbers, read as a failed
        /// result with no components.
        /// </summary>
        [Theory]
        [InlineData("5;2", true, ApplicationComponents.Cbfs | ApplicationComponents.ShellIconOverlay, ApplicationComponents.ShellContextMenu)]
        [InlineData("5", false, ApplicationComponents.None, ApplicationComponents.None)]
        [InlineData("a;b", false, ApplicationComponents.None, ApplicationComponents.None)]
        public void The_result_file_is_read_back_or_refused(string content, bool success, ApplicationComponents restart, ApplicationComponents failed)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, content);
            var read = InstallerResult.ReadFromFile(file);

            Assert.Equal((success, restart, failed), (read.Success, read.RestartRequiredComponents, read.FailedComponents));
            if (success)
            {
                // A result that was read back writes out as the same text.
                InstallerResult.WriteToFile(file, read);
                Assert.Equal(content, File.ReadAllText(file));
            }
        }
    }
}
