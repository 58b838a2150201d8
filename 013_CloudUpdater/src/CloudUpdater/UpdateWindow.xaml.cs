/*
 * Waits for a running client process in the same Windows session to exit, killing it after a grace
 * period, and then gets an update zip. The zip comes either from a local path named through an
 * environment variable or from UpdateApiClient, which reports the latest version and downloads it.
 * The zip is extracted over the installation directory, the client is restarted and the
 * application shuts down. The constructor reads command-line arguments to choose the directory,
 * process name and update name, then runs StartUpdate on a background task. That task reaches the
 * UI only through ProgressUpdate and the Dispatcher. The localfile and installationDirectory
 * fields are shared by both update paths and must be set before InstallUpdate runs.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using ApiInterface;
using Common;
using Common.Skinning;
using Ionic.Zip;
using Localization.Cultures;
using Newtonsoft.Json;

namespace CloudUpdater
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow
    {
        /// <summary>
        /// Folder the updater runs from, used to find the optional window icon.
        /// </summary>
        private readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly bool beta;
        private readonly string forceVersion = null;
        /// <summary>
        /// Folder the zip is extracted into and the client is restarted from; quote characters are
        /// stripped in the constructor.
        /// </summary>
        private readonly string installationDirectory;
        
        /// <summary>
        /// Name of the client process to wait for; with ".exe" appended it is also the executable
        /// restarted after extraction.
        /// </summary>
        private readonly string ixrevexProcessName ;
        private readonly SkinningLabels _skinningLabels;
        /// <summary>
        /// Wait counter that UpdateIt raises by 3 each polling round; GetProcess reads it to decide
        /// when to kill the client.
        /// </summary>
        private int Current_Wait;
        /// <summary>
        /// Set on the first kill attempt, so GetProcess tries to kill the client at most once per
        /// run.
        /// </summary>
        private bool KillIt;
        /// <summary>
        /// Path of the zip that InstallUpdate extracts; set by DoLocalUpdate or UpdateIt before
        /// InstallUpdate is called.
        /// </summary>
        private string localfile;
        private AdvancedWebClient webClient;

        /// <summary>
        /// Passed to the update service to choose which product's latest version is fetched.
        /// </summary>
        private string _updateName;

        public UpdateWindow()
        {
            InitializeComponent();

            Log("------------------------ Starting ---------------------");

            var skinningManager = new SkinningManager();
            // These labels supply the product name that UpdateWindow_OnLoaded shows in the title.
            _skinningLabels = skinningManager.LoadSkinningLabels();
            // Any failure loading the icon is ignored, so a missing or unreadable icon never stops
            // the update.
            try
            {

                var cloudIconPath = Path.Combine(BaseDir, "StartUpdateCloud.ico");
                if(File.Exists(cloudIconPath))
                    Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(cloudIconPath));
            }
            catch
            {
            }

            SetMainInFront();
            // Default install folder two levels above the updater's folder; this relies on
            // BaseDirectory ending with a separator.
            installationDirectory = AppDomain.CurrentDomain.BaseDirectory + @"..\..\IxreVexV2";
            ixrevexProcessName = "CM.ClientPC";
            _updateName = "IxreVex";
            var args = Environment.GetCommandLineArgs();
            // Three arguments after the executable path override directory, process name and
            // update name in that order; args[0] is the updater itself.
            if (args.Length == 4)
            {
                installationDirectory = args[1];
                ixrevexProcessName = args[2];
                _updateName = args[3];
            }
            else if (args.Length == 2 && args[1] == "/vcpp")
            {
                // With "/vcpp" the updater installs the VC++ runtime, launches the client from the
                // parent folder and kills its own process, so no update is attempted.
                var installer = new VCPlusPlusInstaller();
                installer.InstallVCPlusPlus();
                var ixreVexPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "CM.ClientPc.exe");
                Process.Start(ixreVexPath);
                Process.GetCurrentProcess().Kill();
            }

            installationDirectory = installationDirectory.Replace("\"", "");


            // Runs the update on a thread-pool task so the constructor returns and the window can
            // render while it waits and downloads.
            System.Threading.Tasks.Task.Factory.StartNew(StartUpdate);
        }

        /// <summary>
        /// Close button handler: closes the window and shuts the application down on the UI thread,
        /// ignoring failures.
        /// </summary>
        private void closeAction(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    Close();
                    Application.Current.Shutdown();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true when a process with the client name runs in this session; matches in other
        /// sessions are only logged, so other users' clients do not block the update. Once
        /// Current_Wait passes 90 (31 rounds of 3, roughly 93 seconds), the match is killed once.
        /// </summary>
        private bool GetProcess()
        {
            var processes = Process.GetProcesses();

            foreach (var process in processes)
                if (process.ProcessName == ixrevexProcessName)
                {
                    Log("IxreVex Running");
                    if (process.SessionId == Process.GetCurrentProcess().SessionId)
                    {
                        Log("Same ID:" + process.SessionId);
                        if (Current_Wait > 90 && !KillIt)
                        {
                            KillIt = true;
                            try
                            {
                                Log("Kill:" + process.SessionId);
                                process.Kill();
                            }
                            catch (Exception e)
                            {
                                Log("Kill Failed" + e.Message);
                            }
                        }

                        // Still returns true right after a kill, so the caller's next poll decides
                        // whether the process has really exited.
                        return true;
                    }

                    Log("Not Same ID:" + process.SessionId + " - " + Process.GetCurrentProcess().SessionId);
                }

            return false;
        }

        private void StartUpdate()
        {
            UpdateIt();
        }

        /// <summary>
        /// Updates the bar, the percentage text and the taskbar progress, which takes a 0–1
        /// fraction (85 becomes 0.85); Invoke blocks the background task until the UI has applied
        /// it.
        /// </summary>
        private void ProgressUpdate(Int32 procentage)
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    updateProgress.Value = procentage;
                    progressText.Text = $"{procentage.ToString()}%";
                    taskProgress.ProgressValue = procentage / 100.0;
                });
            }
            catch (Exception e)
            {
                Log($"Error: {e.Message}");
            }
        }

        /// <summary>
        /// Raises the window; switching Topmost on and then off brings it above other windows
        /// without leaving it pinned there.
        /// </summary>
        private void SetMainInFront()
        {
            if (!IsVisible)
                Show();

            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;

            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// Appends a timestamped line to Updater.log beside the executing assembly, opening and
        /// closing the file for each message; errors are swallowed so logging cannot abort the
        /// update.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var logPath = Path.Combine(exePath, "Updater.log");

                using (var sw = new StreamWriter(logPath, true))
                {
                    sw.WriteLine($"{DateTime.Now}: {message}");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The environment variable names a text file that must hold exactly two lines, the second
        /// an existing zip path; the first line is not used. Returning true makes UpdateIt stop
        /// because InstallUpdate already runs on its own long-running task, while false falls
        /// through to the download.
        /// </summary>
        private bool DoLocalUpdate()
        {
            var localFilesInfoPath = Environment.GetEnvironmentVariable("IXREVEX_LOCAL_UPDATE_INFO", EnvironmentVariableTarget.Process);
            if (string.IsNullOrEmpty(localFilesInfoPath))
                return false;
            string[] lineCount;
            try
            {
                lineCount = File.ReadAllLines(localFilesInfoPath);
                if (lineCount.Length == 0 || lineCount.Length != 2 || !File.Exists(lineCount[1]))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            localfile = Path.GetFullPath(lineCount[1]);
            System.Threading.Tasks.Task.Factory.StartNew(() => InstallUpdate(), System.Threading.Tasks.TaskCreationOptions.LongRunning);
            return true;
        }

        private void UpdateIt()
        {
            // Nothing is ever added to this collection, so each TryTake simply waits its 3000 ms
            // timeout and serves as the pause between polls.
            var dd = new BlockingCollection<string>();
            Current_Wait = 0;
            // At 3 per round this allows at most 67 rounds (0, 3, … 198), about 200 seconds of
            // waiting.
            var maxWait = 200;


            Log("Establish contact with the server");
            while (GetProcess() && Current_Wait < maxWait)
            {
                Current_Wait += 3;
                // Integer division maps the counter onto the first part of the bar: 90 gives 9%,
                // and the final 201 gives 20%.
                ProgressUpdate(Current_Wait / 10);

                dd.TryTake(out var item, 3000);
                Log("Waiting for client shutdown");
            }


            // If the client is still running after the wait, the update is abandoned and the
            // window is left open.
            if (GetProcess())
            {
                Log("Client should be closed");
                return;
            }



            ProgressUpdate(20);
            // A local zip takes precedence over contacting the update service.
            if (DoLocalUpdate()) return;
            try
            {
                var client = new UpdateApiClient();
                // The updater's own folder comes from the assembly's CodeBase URI converted to a
                // local path, and the JSON reply describing that version is deserialized into
                // VersionInfo.
                var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                var path = new Uri(codeBase).LocalPath;
                var myDir = Path.GetDirectoryName(path);
                var downloaderString = client.GetLatestVersion(myDir, _updateName);

                ProgressUpdate(22);

                var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(downloaderString);

                ProgressUpdate(25);
                // The download target is Update.zip in the base folder; an existing copy is
                // deleted first.
                localfile = $@"{AppDomain.CurrentDomain.BaseDirectory}Update.zip";
                var installLocalPath = $@"{AppDomain.CurrentDomain.BaseDirectory}Update.zip";
                Log($"Downloading {versionInfo.VersionNumber} to:{localfile}");

                if (File.Exists(installLocalPath))
                {
                    try
                    {
                        File.Delete(installLocalPath);
                    }
                    catch (Exception e)
                    {
                        Log("Error deleting localfile: " + e.Message + " - " + localfile);
                    }
                }

                if (File.Exists(installLocalPath))
                {
                    try
                    {
                        File.Move(localfile, installLocalPath);
                    }
                    catch (Exception e)
                    {
                        Log("Error moving localfile: " + e.Message + " - " + localfile + " -> " + installLocalPath);
                    }
                }


                // Downloads the reported version into localfile and installs it on this same task;
                // any exception while fetching, parsing or downloading is logged and ends the
                // update without closing the window.
                client.DownloadUpdateZip(versionInfo.VersionNumber, localfile);
                InstallUpdate();
             
            }
            catch (Exception e)
            {
                Log($"Error: {e.Message}");
            }
        }

        /// <summary>
        /// Extracts localfile with retries, maps extraction to 85–100% progress and restarts the
        /// client only if every entry was extracted; afterwards the window is closed and the
        /// application shut down whatever the outcome.
        /// </summary>
        private void InstallUpdate()
        {
            try
            {
                // Culture subfolders are cleared before extraction, so afterwards only those the
                // zip contains remain.
                DeleteSatelliteAssemblies();
                if (File.Exists(localfile) || Debugger.IsAttached)
                {
                    Log("Extracting files to " + installationDirectory);
                    var success = false;
                    try
                    {
                        using (var zip = ZipFile.Read(localfile))
                        {
                            var amount = zip.Entries.Count;
                            var done = 0;
                            var allExtracted = true;
                            foreach (var zipEntry in zip)
                            {
                                var sleeptimes = 0;
                                while (true)
                                {
                                    // Counts attempts for this entry; a failure gives up once the
                                    // count exceeds 5, so each entry gets up to six attempts.
                                    sleeptimes++;
                                    try
                                    {
                                        zipEntry.Extract(installationDirectory, ExtractExistingFileAction.OverwriteSilently);
                                        done++;
                                        // Decimal division keeps the fraction: with 10 entries, 4
                                        // done gives 0.4 and progress 85 + 6 = 91.
                                        var perc = (decimal)done / (decimal)amount;
                                        ProgressUpdate(85 + (Int32)(15 * perc));
                                        break;

                                    }
                                    catch (Exception e)
                                    {
                                        Log($"Failed to overwrite file {zipEntry.FileName}{e.Message}");
                                        if (sleeptimes > 5)
                                        {
                                            Log($"Failed to overwrite file after 5 tries {zipEntry.FileName}{e.Message}");
                                            // A failed entry marks the whole install unsuccessful,
                                            // but extraction goes on with the remaining entries.
                                            allExtracted = false;
                                            break;
                                        }

                                        Log("Sleeping ");
                                        // After a failed attempt it waits one second and removes
                                        // any leftover .tmp and .PendingOverwrite files for that
                                        // entry before retrying.
                                        Thread.Sleep(1000);
                                        if (File.Exists($@"{installationDirectory}\{zipEntry.FileName}.tmp"))
                                        {
                                            Log($"Trying to delete {installationDirectory}\\{zipEntry.FileName}.tmp  ");
                                            try
                                            {
                                                File.Delete($@"{installationDirectory}\{zipEntry.FileName}.tmp");
                                            }
                                            catch (Exception e2)
                                            {
                                                Log($"Failed to delete {installationDirectory}\\{zipEntry.FileName}.tmp    {e2.Message}");
                                            }
                                        }

                                        if (File.Exists($@"{installationDirectory}\{zipEntry.FileName}.PendingOverwrite"))
                                        {
                                            Log($"Trying to Deleting {installationDirectory}\\{zipEntry.FileName}.PendingOverwrite");
                                            try
                                            {
                                                File.Delete($@"{installationDirectory}\{zipEntry.FileName}.PendingOverwrite");
                                            }
                                            catch (Exception e2)
                                            {
                                                Log($"Failed to delete {installationDirectory}\\{zipEntry.FileName}.PendingOverwrite  {e2.Message}");
                                            }
                                        }

                                    }




                                }
                            }

                            // Stays false if opening or reading the zip throws, which also
                            // prevents the client restart.
                            success = allExtracted;
                        }
                    }
                    catch (Exception e)
                    {
                        Log("Failed to overwrite files. " + e.Message);
                    }

                    // The bar is set to 100% even when extraction failed.
                    ProgressUpdate(100);



                    var filename = $@"{installationDirectory}\" + ixrevexProcessName + ".exe";
                    if (success)
                    {
                        Log($"Starting updated PC client");


                        var foo = new ProcessStartInfo();
                        foo.FileName = filename;
                        // With shell execution off, the executable is started directly from its
                        // path.
                        foo.UseShellExecute = false;
                        foo.WindowStyle = ProcessWindowStyle.Normal;
                        foo.CreateNoWindow = false;
                        Process.Start(foo);
                        Log("Process should be started");
                    }
                }
                else
                {
                    Log("Local Zip not found");
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
            }

            // Runs whether or not the install succeeded, so the updater always exits after
            // InstallUpdate.
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    Close();
                    Application.Current.Shutdown();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes every immediate subfolder of the install directory whose name contains a hyphen,
        /// such as "de-DE": first its top-level files, then the folder recursively. The first error
        /// silently stops all remaining deletions.
        /// </summary>
        private void DeleteSatelliteAssemblies()
        {
            try
            {
                var directories = Directory.GetDirectories(installationDirectory);
                var languageSpesificDirs = directories.Where(d => Path.GetFileName(d).Contains('-'));
                foreach (var directory in languageSpesificDirs)
                {
                    var dirInfo = new DirectoryInfo(directory);
                    foreach (var fileInfo in dirInfo.GetFiles())
                        fileInfo.Delete();

                    Directory.Delete(directory, true);
                }
            }
            catch
            {
            }
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Combines the localized update label with the product name from the skinning labels
        /// loaded in the constructor.
        /// </summary>
        private void UpdateWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplicationTitle.Text =
                string.Format("{0} {1}", Localization.Cultures.Resources.ButtonUpdate, _skinningLabels.ProductName);
        }
    }
}
