using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Common
{
    /// <summary>
    /// Runs work that needs administrator rights. A process without them tells the user why,
    /// starts itself again elevated (UAC) with the given arguments, and leaves the work to that
    /// process.
    /// </summary>
    public class AdminRunner
    {
        private const uint MbOk = 0x0;
        private const uint MbIconInformation = 0x40;

        /// <summary>
        /// Runs action here when elevated; otherwise restarts elevated and ends this process once
        /// the elevated one has started. When the user refuses, nothing runs.
        /// </summary>
        public void RunActionAsAdmin(string args, Action action, string restartMessage)
        {
            if (IsRunningAsAdmin())
            {
                action();
                return;
            }

            if (RestartAsAdmin(args, restartMessage))
                Environment.Exit(0);
        }

        /// <summary>
        /// True when elevated. Otherwise restarts elevated and returns false, so the caller
        /// closes.
        /// </summary>
        public bool EnsureRunningAsAdmin(string args, string message)
        {
            if (IsRunningAsAdmin())
                return true;

            RestartAsAdmin(args, message);
            return false;
        }

        private static bool IsRunningAsAdmin()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private static bool RestartAsAdmin(string args, string message)
        {
            var executable = Process.GetCurrentProcess().MainModule.FileName;
            MessageBox(IntPtr.Zero, message, AppDomain.CurrentDomain.FriendlyName, MbOk | MbIconInformation);
            try
            {
                Process.Start(new ProcessStartInfo(executable, args) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr owner, string text, string caption, uint type);
    }
}
