using System;
using System.Diagnostics;
using System.IO;
using ApiInterface;
using Common;
using Common.Skinning;
using Foundation.Logging;
using Serilog;

namespace Updating
{
	public class Updater
	{
		public static bool Update( ILog log = null )
		{
			try
			{
				// False means this is not a reinstall, so the normal update runs instead.
				if (!ReinstallIfNeeded(log))
				{
					//Normal update : download webinstaller & Start process

					var filePath = DownloadWebInstaller( Paths.ProgramDataPath, log );
					// The installer is started with /Q, and this process is killed without waiting
					// for the installer.
					System.Diagnostics.Process.Start( filePath, "/Q" );
					System.Diagnostics.Process.GetCurrentProcess().Kill();
				}

				return true;
			}
			catch (Exception e)
			{
				log?.LogException(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, "Could not start process");
				return false;
			}
		}
		
		private static bool ReinstallIfNeeded( ILog log )
		{
			var currentLocation = AppDomain.CurrentDomain.BaseDirectory;

			// A case-sensitive "Local" anywhere in the base directory triggers a reinstall. The
			// installer is then downloaded into the current location rather than ProgramData.
			if (currentLocation.Contains("Local"))
			{
				Log.Information( "Reinstall is needed" );
				ReInstall( currentLocation, log );
				return true;
			}
            else
            {
                Log.Information("Reinstall is not needed");
                return false;
            }
		}

		public static void ReInstall( ILog log )
		{
            Log.Information( "Updater.ReInstall called" );

			// Does nothing when the location does not contain "Local".
			ReinstallIfNeeded( log );
		}

        private static void ReInstall(string currentLocation, ILog log)
        {
            var filePath = DownloadWebInstaller( currentLocation, log );
            RunWebInstallerReinstall( filePath );
            Process.GetCurrentProcess().Kill();
        }

        private static void RunWebInstallerReinstall( string webInstallerPath )
        {
            var processStartInfo = new ProcessStartInfo( webInstallerPath, "/R" );
            // The reinstall runs with a hidden window and /R, and this process is killed right
            // after it starts.
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            System.Diagnostics.Process.Start( processStartInfo );
        }

        private static string DownloadWebInstaller(string downloadLocation, ILog log)
        {
            var client = new UpdateApiClient();
            var skinningLabels = new SkinningManager( log ).LoadSkinningLabels();
            var filePath = client.DownloadWebInstaller( downloadLocation, skinningLabels.UpdateName, skinningLabels.WebInstallerName );
            return filePath;
        }

        public static void InstallVCPlusPlus()
        {
            var currentPath = AppDomain.CurrentDomain.BaseDirectory;

            var bootStrapperPath = Path.Combine( currentPath, "VCRedistributable" );

            var arguments = "/install /passive /norestart";
            var processStartInfo = new ProcessStartInfo( Path.Combine( bootStrapperPath, "vc_redist.x64.exe" ) );
            processStartInfo.Arguments = arguments;

            var process = Process.Start(processStartInfo );
            // Blocks until the redistributable installer exits. Process.Start may return null, in
            // which case nothing is awaited.
            process?.WaitForExit();
        }
	}
}
