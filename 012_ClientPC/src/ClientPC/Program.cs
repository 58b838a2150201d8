/*
 * Launches CM.ClientPC.exe from the application's base directory and returns at once without
 * waiting for it. A failed start is only written to debug output.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ClientPC
{
    class Program
    {      

        static void Main(string[] args)
        {
            try
            {   
                // The path uses the base directory rather than the working directory, so the
                // executable is still found when the launcher is started from elsewhere.
                var executablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CM.ClientPC.exe");
                Process.Start(executablePath);
            }
            catch (Exception e)
            {
                Debug.WriteLine("----------------------------------------------");
                Debug.WriteLine(e.Message);
                Debug.WriteLine("----------------------------------------------");
            }
        }

    }
}
