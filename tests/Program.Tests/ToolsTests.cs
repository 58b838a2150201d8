using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using IxreVex.Shell.ContextMenu;
using Microsoft.Win32;
using PcUninstaller;
using Xunit;

namespace Program.Tests
{
    // 004's menu registration and the parts of 005's uninstaller that name no WPF type. Under Mono a
    // method naming MessageBox cannot be compiled: the uninstaller's constructor stops at the first
    // one (GetInstallationPath), and its log file, made by another such method, is set beforehand.
    public class ToolsTests
    {
        /// <summary>
        /// The handler keys are named by this CLSID and hold it again as their default value.
        /// </summary>
        const string MenuGuid = "{5c145051-5e59-4e7b-a256-4a589d283a86}";
        static readonly string[] MenuTargets = { "*", "Directory", "Drive" };
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        static RegistryKey User(string path) => Registry.CurrentUser.OpenSubKey(path);
        static string Handler(string target) => $@"Software\Classes\{target}\shellex\ContextMenuHandlers\{MenuGuid}";

        [Fact]
        public void ContextMenu_registers_for_files_folders_and_drives_and_unregisters()
        {
            // Registration writes under the current user's classes, which is where the test looks.
            ContextMenu.RegisterFunction(typeof(ContextMenu));
            foreach (var target in MenuTargets)
                using (var key = User(Handler(target)))
                    Assert.Equal(MenuGuid, (string)key.GetValue(""), StringComparer.OrdinalIgnoreCase);

            ContextMenu.UnregisterFunction(typeof(ContextMenu));
            foreach (var target in MenuTargets)
                Assert.Null(User(Handler(target)));
        }

        [Fact]
        public void Uninstaller_reads_switches_case_insensitively_and_named_values_lower_cased()
        {
            // A fresh folder per run, so the copies and the compiled host never collide with an
            // earlier run.
            var dir = Path.Combine(Path.GetTempPath(), "uninst-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The host references uninstall.exe and loads it from its own folder, so these must
            // sit beside it.
            foreach (var file in new[] { "uninstall.exe", "Common.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            var options = new CompilerParameters(new[] { Path.Combine(dir, "uninstall.exe") }) { GenerateExecutable = true, OutputAssembly = Path.Combine(dir, "host.exe") };
            // The switches go on the host's command line, so they are parsed in a process of their
            // own. LogPath is set before the constructor runs.
            var compiled = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(options, @"
                using System.Reflection;
                class P { static void Main() {
                    var t = typeof(PcUninstaller.InitializeUninstall);
                    t.GetField(""LogPath"", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ""log.txt"");
                    var u = new PcUninstaller.InitializeUninstall();
                    System.Console.Write(u.InitializeParms());
                    foreach (var a in (System.Collections.Generic.Dictionary<string, string>)t.GetField(""arguments"", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(u))
                        System.Console.Write("" "" + a.Key + ""="" + a.Value);
                } }");
            Assert.False(compiled.Errors.HasErrors);

            // The working folder is the copy folder, so the relative log.txt and the referenced
            // assemblies resolve there.
            var host = Process.Start(new ProcessStartInfo("mono", "host.exe /S /Lang DA") { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true });
            // "/S /Lang DA" gives the key "/s" with an empty value, and the key "lang" with the
            // value "da". "True" is what InitializeParms returns.
            Assert.Equal("True /s= lang=da", host.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void Uninstaller_removes_its_run_values_the_menu_keys_and_the_application_keys()
        {
            // LogPath is static and must be set before the constructor runs.
            typeof(InitializeUninstall).GetField("LogPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.GetTempFileName());
            var uninstall = new InitializeUninstall();
            void Call(string method) => typeof(InitializeUninstall).GetMethod(method, Private).Invoke(uninstall, null);

            // A run that needs a restart starts the uninstaller at logon instead of the client;
            // cancelling the uninstall takes that back.
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Registry.CurrentUser.CreateSubKey(run).SetValue("IxrevexV2", "CM.ClientPC.exe");
            // The client's Run value is swapped for one that starts this assembly.
            Call("SetAutoStart");
            using (var key = User(run))
            {
                Assert.Null(key.GetValue("IxrevexV2"));
                Assert.Equal(typeof(InitializeUninstall).Assembly.Location, key.GetValue("IxrevexUninstall"));
            }
            uninstall.RemoveAutoStart();
            using (var key = User(run))
                Assert.Null(key.GetValue("IxrevexUninstall"));

            // The menu as regasm registers it, with its class key; another handler stays.
            ContextMenu.RegisterFunction(typeof(ContextMenu));
            // A class key with a child, as regasm leaves it, so removing it must take the whole
            // tree.
            Registry.CurrentUser.CreateSubKey($@"Software\Classes\CLSID\{MenuGuid}\InprocServer32").Close();
            // A foreign handler under the same parent, which must survive.
            Registry.CurrentUser.CreateSubKey(@"Software\Classes\Directory\shellex\ContextMenuHandlers\Other").Close();
            InitializeUninstall.UninstallMenu();
            Assert.Null(User($@"Software\Classes\CLSID\{MenuGuid}"));
            foreach (var target in MenuTargets)
                Assert.Null(User(Handler(target)));
            Assert.NotNull(User(@"Software\Classes\Directory\shellex\ContextMenuHandlers\Other"));

            // The uninstall entry, the settings and the drive's mount point; another drive stays.
            const string mountPoints = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\";
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxrevexV2").SetValue("DisplayName", "IxreVex");
            Registry.CurrentUser.CreateSubKey(@"Software\IxreVexV2\Sub").Close();
            // A mount point is recognised by its _LabelFromReg value, not by its key name.
            Registry.CurrentUser.CreateSubKey(mountPoints + "##ours").SetValue("_LabelFromReg", "IxreVex");
            Registry.CurrentUser.CreateSubKey(mountPoints + "##other").SetValue("_LabelFromReg", "Other");
            Call("RemoveRegistryKeys");
            Assert.Null(User(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxrevexV2"));
            Assert.Null(User(@"Software\IxreVexV2"));
            Assert.Null(User(mountPoints + "##ours"));
            Assert.NotNull(User(mountPoints + "##other"));
        }

        [Fact]
        public void Uninstaller_recovers_cached_files_with_long_paths_and_goes_on_without_a_configuration()
        {
            typeof(InitializeUninstall).GetField("LogPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.GetTempFileName());
            var uninstall = new InitializeUninstall();
            var config = typeof(InitializeUninstall).GetField("Config", BindingFlags.NonPublic | BindingFlags.Static);
            void Call(string method) => typeof(InitializeUninstall).GetMethod(method, Private).Invoke(uninstall, null);

            // A cached upload whose meta file's path is over 249 characters goes to the recovered files.
            var root = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));
            // The meta file's path is "rec-" plus 32 hex digits (36), then 150, then 74 + 18 = 92
            // characters. With its separators that is 280 characters past the temp folder.
            var cache = Directory.CreateDirectory(Path.Combine(root, new string('c', 150))).FullName;
            var upload = new string('u', 74);
            File.WriteAllText(Path.Combine(cache, upload), "content");
            File.WriteAllText(Path.Combine(cache, upload + "-report.pdf.RFMETA"), "");
            config.SetValue(null, new Common.ClientPcConfiguration { FilePath = cache, DataDrive = root });
            Call("DeleteFromFilePath");
            // The recovered file takes the meta name minus the upload name and ".RFMETA", and
            // holds the upload's content.
            Assert.Equal("content", File.ReadAllText(Path.Combine(root, "IxrevexFileCache", "FilesMissingFolder", "-report.pdf")));

            // A configuration that could not be read: each step logs its failure and the uninstall goes on.
            config.SetValue(null, null);
            // Invoke would rethrow any exception as a TargetInvocationException, so each step must
            // swallow its own failure.
            foreach (var step in new[] { "DeleteFromFilePath", "DeleteFromTmpFolder", "DeleteFileCacheFolder", "DeleteLogRfFolder" })
                Call(step);
        }
    }
}
