using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests
{
    // The small programs, run under Mono from a folder of their own as they are installed.
    // They run alone: under Mono, a process that ends while UpdateSettings lists the processes
    // throws there (Windows lists a snapshot), and the other tests start and end processes.
    [Collection(nameof(ProgramsTests))]
    public class ProgramsTests
    {
        static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "prog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Each program runs from a folder of its own, beside only what the test puts there.
        /// </summary>
        static void CopyProgram(string name, string dir) =>
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(dir, name));

        // A program that, when started, writes "started" beside itself.
        static void WriteMarkerProgram(string path)
        {
            // The marker lets a test see that a program found and started the file beside it.
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path };
            var result = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(options,
                "class P { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"started\", \"\"); } }");
            Assert.False(result.Errors.HasErrors);
        }

        /// <summary>
        /// The working directory is the temp folder, so a program cannot find its siblings through
        /// it.
        /// </summary>
        static Process Mono(string exe, string args) =>
            Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });

        static bool WaitForFile(string path)
        {
            // Up to 300 polls of 100 ms, 30 s in all.
            for (int i = 0; i < 300 && !File.Exists(path); i++)
                Thread.Sleep(100);
            return File.Exists(path);
        }

        [Fact]
        public void Launcher_starts_the_client_beside_it()
        {
            var dir = NewFolder();
            CopyProgram("BRIVABEX.ClientPC.exe", dir);
            // The launcher has to start CM.ClientPC.exe from its own folder.
            WriteMarkerProgram(Path.Combine(dir, "CM.ClientPC.exe"));

            Assert.True(Mono(Path.Combine(dir, "BRIVABEX.ClientPC.exe"), "").WaitForExit(30000));
            Assert.True(WaitForFile(Path.Combine(dir, "started")));
        }

        [Fact]
        public void UpdateSettings_waits_for_the_process_then_starts_it_again()
        {
            var dir = NewFolder();
            // A random name, so no other process on the machine matches it.
            var name = "updwait" + new Random().Next(1000, 9999);
            CopyProgram("UpdateSettings.exe", dir);
            WriteMarkerProgram(Path.Combine(dir, name + ".exe"));
            // sleep, copied without an extension, becomes the running process of that name. The
            // marker takes the .exe name that UpdateSettings starts afterwards.
            File.Copy("/bin/sleep", Path.Combine(dir, name));
            // Sleeps 8 s. The loop below allows up to 5 s for it to show in the process list.
            var running = Process.Start(new ProcessStartInfo(Path.Combine(dir, name), "8") { UseShellExecute = false });
            for (int i = 0; i < 50 && Process.GetProcessesByName(name).Length == 0; i++)
                Thread.Sleep(100);

            var watch = Stopwatch.StartNew();
            Assert.True(Mono(Path.Combine(dir, "UpdateSettings.exe"), name).WaitForExit(60000));

            Assert.True(running.HasExited);
            // Taking over 2 s shows that UpdateSettings waited instead of starting the marker at
            // once.
            Assert.True(watch.Elapsed > TimeSpan.FromSeconds(2));
            Assert.True(WaitForFile(Path.Combine(dir, "started")));
        }

        [Fact]
        public void MenuUninstaller_removes_both_menu_keys_only()
        {
            Registry.ClassesRoot.CreateSubKey(@"*\shell\RFV2Menu_anchor\command").Close();
            Registry.ClassesRoot.CreateSubKey(@"Directory\shell\RFV2Menu_anchor").Close();
            Registry.ClassesRoot.CreateSubKey(@"Directory\shell\KeepMe").Close();

            // Main is non-public, so it is invoked by reflection, inside this process and against
            // its registry.
            System.Reflection.Assembly.Load("MenuUninstaller").GetType("MenuUninstaller.Program").GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Invoke(null, new object[] { new string[0] });

            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"*\shell\RFV2Menu_anchor"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"Directory\shell\RFV2Menu_anchor"));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(@"Directory\shell\KeepMe"));
            // The kept key is removed here so the next run starts without it.
            Registry.ClassesRoot.DeleteSubKeyTree(@"Directory\shell\KeepMe");
        }
    }

    [CollectionDefinition(nameof(ProgramsTests), DisableParallelization = true)]
    public class ProgramsTestsCollection
    {
    }
}
