/*
 * Waits for a named process in the current session to exit, then starts the executable of that
 * name from this program's own directory. Main polls GetProcess about every three seconds.
 * GetProcess reports whether a matching process still runs and, once the shared Current_Wait
 * counter passes 90, tries one time to kill it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
namespace UpdateSettings
{
	internal class SettingUpdate
	{
		private static string ixrevexProcessName;
		private static int Current_Wait = 0;
		private static int Max_Wait = 300;
		private static bool KillIt = false;
		private static BlockingCollection<string> idle = new BlockingCollection<string>();
		private static string testIdle;
		private static bool GetProcess()
		{
			Process[] processes = Process.GetProcesses();
			foreach (Process process in processes)
			{
				if (process.ProcessName == ixrevexProcessName && process.SessionId == Process.GetCurrentProcess().SessionId)
				{
					if (Current_Wait > 90 && !KillIt)
					{
						KillIt = true;
						try
						{
							process.Kill();
						}
						catch (Exception)
						{
						}
					}
					return true;
				}
			}
			return false;
		}
		private static void Main(string[] args)
		{
			ixrevexProcessName = ((args.Length == 0) ? "CM.ClientPC" : args[0]);
			Current_Wait = 0;
			Max_Wait = 5 * 60;
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			// Current_Wait grows by 3 per pass, so the kill happens when GetProcess sees 93. The
			// loop gives up at 300 even if the process is still there.
			while (GetProcess() && Current_Wait < Max_Wait)
			{
				Current_Wait += 3;
				// Nothing is ever added to idle, so this call just blocks for the 3000 ms timeout
				// and acts as a pause.
				idle.TryTake(out testIdle, 3000);
			}
			if (GetProcess())
			{
			}
			string filename = baseDirectory + ixrevexProcessName + ".exe";
			ProcessStartInfo processStartInfo = new ProcessStartInfo();
			processStartInfo.FileName = filename;
			processStartInfo.UseShellExecute = false;
			processStartInfo.WindowStyle = ProcessWindowStyle.Normal;
			processStartInfo.CreateNoWindow = false;
			Process.Start(processStartInfo);
		}
	}
}
