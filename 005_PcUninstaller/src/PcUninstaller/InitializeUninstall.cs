/*
 * Uninstalls a Windows desktop client for the current user, working out its folders from where
 * this executable runs. The constructor finds the installation folder, ends the client processes,
 * loads the saved configuration, sets up localized text and reads the command line; with "/abort"
 * it runs Uninstall straight away. Uninstall first unregisters and deletes the Explorer extension
 * DLLs. If one is locked, it arranges to run again at logon and asks for a shutdown; otherwise it
 * recovers cached files, deletes client files, shortcuts, registry keys and the stored credential,
 * and finally removes the installation folder. Every step logs to one shared log file and adds to
 * a failure list instead of stopping.
 */
using Common;
using Foundation.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace PcUninstaller
{
    /// <summary>
    /// Much state is static (InstallationLocation, LogPath, Config) so that the static registry and
    /// logging helpers can use it. The host must assign InitializeBranding and SendClose before
    /// constructing an instance, because the constructor and ExtractLanguagesXml invoke them.
    /// </summary>
    public class InitializeUninstall
    {
        /// <summary>
        /// Name of the HKCU Uninstall subkey that RemoveShortCuts opens to read the DisplayName
        /// used for the shortcut file names.
        /// </summary>
        private readonly string dirName = "IxrevexV2";

        /// <summary>
        /// Filled by InitializeParms. Flags are stored with their slash ("/s", "/abort"); named
        /// options are stored without slashes and map to their lower-cased value.
        /// </summary>
        private Dictionary<string, string> arguments = new Dictionary<string, string>();

        /// <summary>
        /// Each failed step appends 1, so only Count matters; Uninstall logs it as the failure
        /// total at the end.
        /// </summary>
        private List<int> failedList = new List<int>();

        public bool wasRestart = false;

        private const string MenuTypeGuid = "5C145051-5E59-4E7B-A256-4A589D283A86";

        private const string OverlayHandlerGuid = "2D54C9B5-4A4D-4A33-B992-0CEEB7B4C13A";

        private const string UninstallWindowsTaskName = "RFUninstall";

        private const string CreateUninstallWindowsTask = "/Create /TN RFUninstall /SC ONLOGON /TR {0} /RL HIGHEST";

        private const string DeleteUninstallWindowsTask = "/Delete /TN RFUninstall /F";

        private const string CheckUninstallWindowsTaskExists = "/Query /TN RFUninstall";

        private const string RegistryMountPointsLocation = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\";

        /// <summary>
        /// Set by RemoveAndDeleteExtensions and read by DeleteFiles so the three extension DLLs are
        /// not deleted twice. They stay empty until RemoveAndDeleteExtensions has run.
        /// </summary>
        private string rightClickMenuPath = string.Empty;

        private string fileLockOverlayPath = string.Empty;

        private string fileLockSharShellPath = string.Empty;

        /// <summary>
        /// Set by DeleteExplorerExtensionsFile when an extension DLL cannot be deleted. Uninstall
        /// checks it right after the extension step to choose between finishing now and waiting for
        /// a restart.
        /// </summary>
        private bool restartRequired = false;

        private readonly string ixrevexLogFolder = "IxreVex";

        private readonly string rFUserData = "RfUserData";

        /// <summary>
        /// Parent of the folder this executable runs from. It is the root for the extension DLL
        /// paths, the file and folder deletion, and the final rd command.
        /// </summary>
        private static string InstallationLocation;

        /// <summary>
        /// Empty until the first WriteTolog call triggers CreateLogFile; after that it holds the
        /// full path of the timestamped log file.
        /// </summary>
        private static string LogPath;

        /// <summary>
        /// Null when the config file exists but cannot be parsed. Later steps that read it catch
        /// the resulting exception and log with Config?. so the log line itself does not throw.
        /// </summary>
        private static ClientPcConfiguration Config;

        /// <summary>
        /// Called with 1 when the language resource cannot be read.
        /// </summary>
        internal static Action<int> SendClose;

        /// <summary>
        /// Receives the installation path during construction, before localization is set up.
        /// </summary>
        internal static Action<string> InitializeBranding;

        private const string ProductName = "IxreVex";

        private const string MainApplicationStartupName = "IxrevexV2";

        private const string UninstallerStartupName = "IxrevexUninstall";

        private LocalizationHandler localizationHandler;

        /// <summary>
        /// Raised only on the restart path of Uninstall, after the restart message has been shown.
        /// </summary>
        public event Action RequestNoPromptShutdown;

        public InitializeUninstall()
        {
            try
            {
                // The installation path is worked out first because the branding callback below
                // needs it. Every call made from here on also writes to the log.
                string installationPath = GetInstallationPath();
                // Both client variants are ended at construction, before Uninstall can run against
                // their files.
                EndOldPcClient();
                EndNewPcClient();
                Config = LoadConfig();
                InitializeBranding(installationPath);
                InstallationLocation = installationPath;
                // Keeps the two-letter language part of the UI culture, e.g. "en" from "en-US", as
                // the language key for LocalizationHandler.
                string currentLang = Thread.CurrentThread.CurrentUICulture.Name.Substring(0, 2);
                string langDoc = ExtractLanguagesXml();
                localizationHandler = new LocalizationHandler(currentLang, langDoc);
                bool isOk = InitializeParms();
                // When argument parsing failed, no path was found, or the config could not be
                // loaded, this log line is skipped, but construction still goes on.
                if (isOk && !string.IsNullOrEmpty(installationPath) && Config != null)
                {
                    WriteTolog("Uninstall Initialize: InstallationLocation " + InstallationLocation);
                }
                // Parsing may have stopped early and left the dictionary partly filled; only a
                // stored "/abort" key starts the uninstall from the constructor.
                if (arguments.ContainsKey("/abort"))
                {
                    WriteTolog("Uninstaller started with argument abort");
                    Uninstall();
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above lands here. The later steps are skipped, so
                // localizationHandler or the arguments may be left unset.
                failedList.Add(1);
                WriteTolog("FAIL: InitializeUninstall  " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Moves the files from the client's file folder into a file-cache folder under
        /// moveFilePath, which DeleteFromFilePath passes as the data drive. Each stored file has a
        /// .RFMETA sidecar that names its upload name, its public name and an optional archive
        /// folder. A failure on one meta file is logged and the loop goes on to the next.
        /// </summary>
        private void ReloadFilesCache(string configurationFilePath, string moveFilePath)
        {
            WriteTolog("ReloadFilesCache Share starts!");
            try
            {
                // Meta files whose stored file cannot be found are moved into this folder rather
                // than deleted.
                string missingMetaFolder = Path.Combine(moveFilePath, "IxrevexFileCache", "FilesRecoverRFMetaMissingFile");
                CreateDir(missingMetaFolder);
                string sourceFolder = Path.Combine(configurationFilePath);
                List<string> metaFiles = Directory.EnumerateFiles(sourceFolder, "*.RFMETA").ToList();
                foreach (string metaFile in metaFiles)
                {
                    string sourceFile = string.Empty;
                    string targetFile = string.Empty;
                    string metaFilePath = string.Empty;
                    RfVirtualFile virtualFile = new RfVirtualFile();
                    try
                    {
                        // Long meta paths are not read as JSON. The upload name is taken from the
                        // 74 characters after the folder separator, or from 73 if no file of the
                        // 74-character name exists; when neither exists, the entry is skipped.
                        if (metaFile.Length > 249)
                        {
                            virtualFile.UploadName = metaFile.Substring(sourceFolder.Length + 1, 74);
                            sourceFile = Path.Combine(sourceFolder, virtualFile.UploadName);
                            if (!File.Exists(sourceFile))
                            {
                                virtualFile.UploadName = metaFile.Substring(sourceFolder.Length + 1, 73);
                                sourceFile = Path.Combine(sourceFolder, virtualFile.UploadName);
                                if (!File.Exists(sourceFile))
                                {
                                    continue;
                                }
                            }
                            virtualFile.ArchivedFullName = "FilesMissingFolder";
                            // For long paths, the public name is the meta file name with the
                            // upload name and ".RFMETA" removed. The file then goes into
                            // FilesMissingFolder.
                            virtualFile.PublicName = Path.GetFileName(metaFile).Replace(virtualFile.UploadName, "").Replace(".RFMETA", "");
                        }
                        else
                        {
                            metaFilePath = metaFile;
                            // Shorter meta paths are parsed as JSON into the virtual file record.
                            virtualFile = JsonConvert.DeserializeObject<RfVirtualFile>(File.ReadAllText(metaFilePath));
                        }

                        // When the record has no upload name, it is rebuilt from the meta file
                        // name. For example, with public name "report.pdf",
                        // "abc-report.pdf.RFMETA" gives "abc".
                        if (string.IsNullOrEmpty(virtualFile.UploadName))
                        {
                            string uploadName = Path.GetFileName(metaFilePath);
                            uploadName = !string.IsNullOrEmpty(uploadName) ? uploadName.Replace("-" + virtualFile.PublicName + ".RFMETA", "") : "";
                            sourceFile = Path.Combine(sourceFolder, uploadName);
                        }
                        else
                        {
                            sourceFile = Path.Combine(sourceFolder, virtualFile.UploadName);
                        }

                        // Files with no archived folder name are collected under
                        // IxrevexFileCache\FilesMissingFolder.
                        if (!string.IsNullOrEmpty(virtualFile.ArchivedFullName))
                        {
                            // The target is the cache folder, then the archive folder, then the
                            // public name. Records with an archive folder keep that folder
                            // structure.
                            targetFile = Path.Combine(moveFilePath, "IxrevexFileCache", virtualFile.ArchivedFullName, virtualFile.PublicName);
                        }
                        else
                        {
                            targetFile = Path.Combine(moveFilePath, "IxrevexFileCache", "FilesMissingFolder", virtualFile.PublicName);
                        }

                        string extension;
                        try
                        {
                            // Path.GetExtension can throw on invalid path characters; in that case
                            // the extension counts as empty, so the file is still recovered.
                            extension = Path.GetExtension(targetFile);
                        }
                        catch (Exception ex)
                        {
                            WriteTolog("ReloadFilesCache can't found mime: " + ex.Message);
                            extension = "";
                        }

                        // Files that end in ".ini" are not recovered; the stored file and its meta
                        // file are both deleted.
                        if (extension != ".ini")
                        {
                            string archiveFolder = Path.Combine(moveFilePath, "IxrevexFileCache", !string.IsNullOrEmpty(virtualFile.ArchivedFullName) ? virtualFile.ArchivedFullName : "FilesMissingFolder");
                            CreateDir(archiveFolder);
                            string recoverMetaFile = Path.Combine(missingMetaFolder, virtualFile.PublicName + ".RFMETA");
                            // When the stored file exists, it is moved and its meta file deleted.
                            // When it does not, the meta file goes to the recover-meta folder,
                            // renamed to the public name.
                            if (File.Exists(sourceFile))
                            {
                                try
                                {
                                    MoveFileWithDuplicate(sourceFile, targetFile, 0);
                                    File.Delete(metaFilePath);
                                }
                                catch (Exception ex)
                                {
                                    WriteTolog("ReloadFilesCache ->MoveFileWithDuplicate Fail: " + ex.Message);
                                }
                            }
                            else
                            {
                                MoveFileWithDuplicate(metaFilePath, recoverMetaFile, 0);
                            }
                        }
                        else
                        {
                            File.Delete(sourceFile);
                            File.Delete(metaFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteTolog("ReloadMissingShare Fail:" + ex.Message + "RfMetaFilePath:" + metaFilePath + "copy froim path:" + sourceFile + "copy to path: " + targetFile);
                    }
                }
                WriteTolog("ReloadFilesCache ends, files recovered:" + metaFiles.Count);
                WriteTolog("ReloadFilesCache DONE");
            }
            catch (Exception ex)
            {
                WriteTolog("ReloadMissingShare Fail: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves pathFrom to pathTo; if pathTo is taken, it retries with a counter before the
        /// extension. For example, "a.txt" becomes "a(1).txt", then "a(2).txt": RemoveCount strips
        /// "(1)" before "(2)" is added. After the move, the Hidden attribute is cleared so the
        /// recovered file is visible.
        /// </summary>
        private void MoveFileWithDuplicate(string pathFrom, string pathTo, int count = 0)
        {
            if (File.Exists(pathTo))
            {
                string directory = Path.GetDirectoryName(pathTo);
                string extension = Path.GetExtension(pathTo);
                string fileName = Path.GetFileNameWithoutExtension(pathTo);
                // On the first retry the count is 0 and the name has no counter yet; later retries
                // strip the previous counter so counters do not pile up.
                if (count > 0)
                {
                    fileName = RemoveCount(fileName, count);
                }
                count++;
                string newFileName = fileName + "(" + count + ")" + extension;
                MoveFileWithDuplicate(pathFrom, Path.Combine(directory, newFileName), count);
            }
            else
            {
                File.Move(pathFrom, pathTo);
                FileAttributes attributes = File.GetAttributes(pathTo);
                if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    attributes = RemoveAttribute(attributes, FileAttributes.Hidden);
                    File.SetAttributes(pathTo, attributes);
                }
            }
        }

        /// <summary>
        /// Removes every occurrence of "(count)" from the name, not just a trailing one.
        /// </summary>
        private string RemoveCount(string name, int count)
        {
            return name.Replace("(" + count + ")", "");
        }

        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            // Clears the given flags with a bitwise AND-NOT, leaving all other attribute bits as
            // they were.
            return attributes & ~attributesToRemove;
        }

        /// <summary>
        /// Creates the folder if it is missing. A failure is logged but not counted in failedList,
        /// so callers continue and may fail later on the missing folder.
        /// </summary>
        private void CreateDir(string dirTmp)
        {
            try
            {
                if (!Directory.Exists(dirTmp))
                {
                    Directory.CreateDirectory(dirTmp);
                }
            }
            catch (Exception ex)
            {
                WriteTolog("FAIL: CreateDir " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Adds the IxrevexUninstall Run value pointing at this uninstaller, so it runs again at
        /// the next logon after a restart. The main application's IxrevexV2 entry is removed first.
        /// </summary>
        private void SetAutoStart()
        {
            WriteTolog("SetAutoStart starts");
            try
            {
                // The main application's Run entry is removed, so after the restart only the
                // uninstaller starts at logon.
                RemoveAutoStart("IxrevexV2");
                AddAutoStart();
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAILED; SetAutoStart: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// The Run value name is fixed to the uninstaller's startup name, and its data is this
        /// assembly's file location.
        /// </summary>
        private static void AddAutoStart()
        {
            AddRegistryStartupValue("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        }

        /// <summary>
        /// Cleans both the Run key and Explorer's StartupApproved\Run key for the given name.
        /// Exceptions are not caught here and reach the caller's catch.
        /// </summary>
        private static void RemoveAutoStart(string startupName)
        {
            DeleteRegistryStartupValue("Software\\Microsoft\\Windows\\CurrentVersion\\Run", startupName);
            DeleteRegistryStartupValue("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run", startupName);
        }

        private static void AddRegistryStartupValue(string subKey)
        {
            try
            {
                // Opened for writing under HKCU; a missing Run key leaves autostart unchanged
                // without an error.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (registryKey == null)
                    {
                        return;
                    }
                    string location = Assembly.GetExecutingAssembly().Location;
                    WriteTolog(string.Format("AddRegistryStartupValue-> Adding {0} to {1}", location, subKey));
                    registryKey.SetValue("IxrevexUninstall", location);
                }
            }
            catch (Exception ex)
            {
                WriteTolog("AddRegistryStartupValue-> Error: " + ex);
            }
        }

        private static void DeleteRegistryStartupValue(string subKey, string startupName)
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(subKey, true))
            {
                if (registryKey != null)
                {
                    WriteTolog(string.Format("DeleteRegistryStartupValue-> Removing {0} from {1}", startupName, subKey));
                    // DeleteValue is called only when the value exists, so a missing entry does
                    // not throw.
                    if (registryKey.GetValue(startupName) != null)
                    {
                        registryKey.DeleteValue(startupName);
                        WriteTolog(string.Format("DeleteRegistryStartupValue-> Removed {0} from {1}", startupName, subKey));
                    }
                    WriteTolog(string.Format("DeleteRegistryStartupValue-> Removing {0} from {1} not necessary", startupName, subKey));
                }
                WriteTolog(string.Format("DeleteRegistryStartupValue-> Removing {0} from {1} not necessary", startupName, subKey));
            }
        }

        /// <summary>
        /// Removes only the uninstaller's own Run entry, under the name UninstallerStartupName.
        /// </summary>
        public void RemoveAutoStart()
        {
            RemoveAutoStart("IxrevexUninstall");
        }

        public void Uninstall()
        {
            try
            {
                WriteTolog("Starting Uninstall version: 1.90.1");
                WriteTolog("Uninstall -> RemoveExtensionsFiles");
                // Extensions are handled first because a locked DLL sets restartRequired, and
                // nothing else may be deleted before that decision is made.
                RemoveAndDeleteExtensions();
                // On the restart path only autostart is changed. The uninstaller then runs again
                // at the next logon, and client files, registry keys and credentials stay until
                // that run.
                if (restartRequired)
                {
                    SetAutoStart();
                    WriteTolog("Uninstall Exit ->  User need to restart");
                    MessageBox.Show(GetText("l_Restart_required_1", null));
                    OnRequestNoPromptShutdown();
                    return;
                }
                WriteTolog("Uninstall -> RemoveClientFiles");
                // File removal must come before RemoveShortCuts and RemoveRegistryKeys, and it
                // relies on RemoveAndDeleteExtensions having set the DLL paths that DeleteFiles
                // skips.
                RemoveClientFiles();
                WriteTolog("Uninstall-> RemoveShortCuts");
                // Must run before RemoveRegistryKeys, because the shortcut name is read from the
                // Uninstall key that RemoveRegistryKeys deletes.
                RemoveShortCuts();
                WriteTolog("Uninstall-> RemoveRegistryKeys");
                RemoveRegistryKeys();
                WriteTolog("Uninstall-> RemoveCredentials");
                RemoveCredentials();
                WriteTolog("Uninstall-> RemoveSelfAutoStart");
                RemoveAutoStart("IxrevexUninstall");
                WriteTolog("Uninstall-> RemoveAutoStart(MainApplicationStartupName)");
                RemoveAutoStart("IxrevexV2");
                WriteTolog("Uninstall-> SelfDelete");
                // Runs last, because it deletes the installation folder or the uninstaller
                // executable.
                SelfDelete();
                WriteTolog("Uninstall finish -> FAILED: " + failedList.Count);
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL -> Uninstall: " + ex);
            }
        }

        /// <summary>
        /// Starts cmdkey to delete the stored Windows credential "Ixrevex". The call is not
        /// awaited, and its result is not checked.
        /// </summary>
        private void RemoveCredentials()
        {
            Process.Start("cmdkey", "/delete Ixrevex");            
        }

        private void OnRequestNoPromptShutdown()
        {
            RequestNoPromptShutdown?.Invoke();
        }

        /// <summary>
        /// With a base directory such as C:\A\B\FirstTime\, the first GetParent drops the trailing
        /// separator and gives C:\A\B\FirstTime; the second gives C:\A\B. So the installation
        /// folder is the parent of the folder that holds this executable.
        /// </summary>
        private string GetInstallationPath()
        {
            try
            {
                string baseDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory);
                string parentPath = GetParentPath(baseDirectory);
                parentPath = GetParentPath(parentPath);
                WriteTolog("GetInstallationPath -> path: " + parentPath);
                return parentPath;
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL -> GetInstallationPath: " + ex.GetBaseException());
                MessageBox.Show("Can't found Installation Path");
                return string.Empty;
            }
        }

        /// <summary>
        /// Splits on the separator, drops the last steps parts and joins the rest. A trailing
        /// separator leaves an empty last part, so "C:\A\B\FirstTime\" with 3 steps drops "",
        /// "FirstTime" and "B" and gives "C:\A". A failure leaves the result empty.
        /// </summary>
        private string GoBackInPath(int steps, string originalPath)
        {
            string shortenedPath = string.Empty;
            try
            {
                shortenedPath = (from s1 in originalPath.Split(Path.DirectorySeparatorChar).Reverse()
                                 .Skip(steps)
                                 .Reverse()
                                 select s1)
                                .Aggregate((string s1, string s2) => $"{s1}{Path.DirectorySeparatorChar}{s2}");
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: GoBackInPath " + ex);
            }
            return shortenedPath;
        }

        private ClientPcConfiguration LoadConfig()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory);
            // Three steps from the base directory is the parent of the installation folder. The
            // RfUserData folder there holds the config file, the same folder DeleteRfUserData
            // clears.
            string configFilePath = GoBackInPath(3, path);
            configFilePath = Path.Combine(configFilePath, rFUserData, "ClientPcConfiguration.cfg");
            // The manager's Configuration is the result when no config file exists; a file that
            // exists replaces it with its parsed contents.
            ClientPcConfigurationManager clientPcConfigurationManager = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper(), null);
            ClientPcConfiguration result = clientPcConfigurationManager.Configuration;
            WriteTolog("Loading Config File from: " + configFilePath);
            try
            {
                if (File.Exists(configFilePath))
                {
                    string configJson = File.ReadAllText(configFilePath);
                    WriteTolog("Reading config file " + configJson);
                    result = JsonConvert.DeserializeObject<ClientPcConfiguration>(configJson);
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("Config loading failed: " + ex.GetBaseException());
                // A parse failure gives null rather than the manager's default, and the
                // constructor then skips its log line.
                result = null;
            }
            return result;
        }

        private void DeleteExplorerExtensionsFile(string path)
        {
            try
            {
                File.Delete(path);
                WriteTolog("Deleting Extensions File DONE, file: " + path);
            }
            catch (UnauthorizedAccessException)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Deleting Extensions File: " + path + " NOT deleted as it's locked");
                restartRequired = true;
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Deleting Extensions File: " + path + " , ex: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Registry entries are removed before the DLL files are deleted. The three paths are also
        /// stored in fields so DeleteFiles can skip them later.
        /// </summary>
        private void RemoveAndDeleteExtensions()
        {
            rightClickMenuPath = Path.Combine(InstallationLocation, "ShellContextMenu.dll");
            fileLockOverlayPath = Path.Combine(InstallationLocation, "FileIconOverlayHandler.dll");
            fileLockSharShellPath = Path.Combine(InstallationLocation, "SharpShell.dll");
            WriteTolog("RemoveClientFiles-> Remove Extension file");
            WriteTolog("Remove Extension files-> Uninstall RightClickMenu from Reg");
            UninstallMenu();
            WriteTolog("Remove Extension files-> Uninstall FileLockOverlay from Reg");
            UninstallFileIconOverlayHandler();
            WriteTolog("Deleting Extensions Files, path " + rightClickMenuPath);
            DeleteExplorerExtensionsFile(rightClickMenuPath);
            WriteTolog("Deleting Extensions Files, path " + fileLockOverlayPath);
            DeleteExplorerExtensionsFile(fileLockOverlayPath);
            WriteTolog("Deleting Extensions Files, path " + fileLockSharShellPath);
            DeleteExplorerExtensionsFile(fileLockSharShellPath);
        }

        /// <summary>
        /// Deletes each file except the three extension DLLs, compared by exact string equality. A
        /// failure on one file is logged but not counted, and the loop goes on; only an error
        /// outside the per-file try is counted.
        /// </summary>
        private void DeleteFiles(string[] files)
        {
            try
            {
                using (List<string>.Enumerator enumerator = files.ToList<string>().GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        string file = enumerator.Current;
                        if (!file.Equals(rightClickMenuPath) && !file.Equals(fileLockOverlayPath) && !file.Equals(fileLockSharShellPath))
                        {
                            try
                            {
                                WriteTolog("Deleting file: " + file);
                                File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                WriteTolog("FAIL: Removing file from InstallationLocation: " + InstallationLocation + " threw exection: " + ex.GetBaseException());
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Removing file from InstallationLocation: " + InstallationLocation + " threw exection: " + ex2.GetBaseException());
            }
        }

        /// <summary>
        /// Kills every process named "explorer", then sleeps two seconds before returning.
        /// </summary>
        private void RestartExplorer()
        {
            (from p in Process.GetProcessesByName("explorer").ToList()
             select p).ToList<Process>().ForEach(delegate (Process p)
             {
                 p.Kill();
                 WriteTolog("RestartExplorer-> Killed proces: " + p.ProcessName + "-" + p.Id);
             });
            Thread.Sleep(2000);
            WriteTolog("RestartExplorer-> Waited 2 seconds after killing explorer.");
        }

        /// <summary>
        /// Recursively deletes each folder, except the FirstTime folder under the installation
        /// folder and any path ending in "Logs". The try surrounds the whole loop, so the first
        /// failing folder stops the remaining ones.
        /// </summary>
        private void DeleteFolders(string[] folders)
        {
            try
            {
                using (List<string>.Enumerator enumerator = folders.ToList<string>().GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        string folder = enumerator.Current;
                        if (folder.Equals(Path.Combine(InstallationLocation, "FirstTime")))
                        {
                            WriteTolog("FirstTime folder skipped: contains uninstaller.exe");
                        }
                        else if (!folder.EndsWith("Logs"))
                        {
                            WriteTolog("Deleting folder: " + folder);
                            Directory.Delete(folder, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Removing folder from InstallationLocation: " + InstallationLocation + " threw exection: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Order matters: the file folder is recovered and deleted before its grandparent cache
        /// folder is removed. The installation folder's own files and subfolders are cleared last,
        /// each in its own try.
        /// </summary>
        private void RemoveClientFiles()
        {
            WriteTolog("RemoveClientFiles -> Starting remove FilePath");
            DeleteFromFilePath();
            WriteTolog("RemoveClientFiles -> Starting remove TmpFolder");
            DeleteFromTmpFolder();
            WriteTolog("RemoveClientFiles -> Starting remove DeleteFileCacheFolder");
            DeleteFileCacheFolder();
            WriteTolog("RemoveClientFiles -> Remove FileCache DONE");
            WriteTolog("RemoveClientFiles -> Remove RfUserData");
            DeleteRfUserData();
            WriteTolog("RemoveClientFiles -> Remove RfFolder folder");
            DeleteLogRfFolder();
            WriteTolog("RemoveClientFiles -> Remove RfUserData DONE");
            try
            {
                string[] files = Directory.GetFiles(InstallationLocation);
                WriteTolog("RemoveClientFiles -> Starting remove files");
                DeleteFiles(files);
                WriteTolog("RemoveClientFiles -> Remove files DONE");
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: RemoveClientFiles  from path: " + InstallationLocation + " threw exection: " + ex.GetBaseException());
            }
            try
            {
                WriteTolog("RemoveClientFiles -> Starting remove folders");
                string[] folders = Directory.GetDirectories(InstallationLocation);
                DeleteFolders(folders);
                WriteTolog("RemoveClientFiles -> Remove folders DONE");
            }
            catch (Exception ex2)
            {
                failedList.Add(1);
                WriteTolog("FAIL: RemoveClientFolders  from path: " + InstallationLocation + " threw exection: " + ex2.GetBaseException());
            }
        }

        /// <summary>
        /// Subfolders are first flattened into FilePath so ReloadFilesCache, which reads only the
        /// top level, can see their files. Recovery runs only when top-level files remain, and the
        /// whole FilePath tree is deleted afterwards either way.
        /// </summary>
        private void DeleteFromFilePath()
        {
            try
            {
                if (Directory.Exists(Config.FilePath))
                {
                    WriteTolog("RemoveClientFiles -> Remove FilePath file");
                    PrepareFilesToRecover();
                    string[] files = Directory.GetFiles(Config.FilePath);
                    if (files.Length != 0)
                    {
                        ReloadFilesCache(Config.FilePath, Config.DataDrive);
                    }
                    Directory.Delete(Config.FilePath, true);
                }
                else
                {
                    WriteTolog("RemoveClientFiles -> Ends FilePath not exsits");
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Removing file from RfUserData: " + Config?.FilePath + Environment.NewLine + " threw exection: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Moves each file from one level of subfolders up into FilePath. A file whose name already
        /// exists at the top is left where it is and is removed with the tree later.
        /// </summary>
        private void PrepareFilesToRecover()
        {
            try
            {
                string[] directories = Directory.GetDirectories(Config.FilePath);
                if (directories.Any())
                {
                    foreach (string directory in directories)
                    {
                        string[] files = Directory.GetFiles(directory);
                        foreach (string file in files)
                        {
                            try
                            {
                                FileInfo fileInfo = new FileInfo(file);
                                string targetFile = Path.Combine(Config.FilePath, fileInfo.Name);
                                if (!File.Exists(targetFile))
                                {
                                    File.Move(file, targetFile);
                                }
                            }
                            catch (Exception ex)
                            {
                                failedList.Add(1);
                                WriteTolog("FAIL: Moving files for FilesToRecover -> path:" + file + Environment.NewLine + " execption: " + ex.GetBaseException());
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                WriteTolog("FAIL: Moving files for FilesToRecover: " + Config.FilePath + " execption: " + ex2.GetBaseException());
            }
        }

        private void DeleteFromTmpFolder()
        {
            try
            {
                if (Directory.Exists(Config.TempFilePath))
                {
                    WriteTolog("RemoveClientFiles -> Remove TempFilePath");
                    Directory.Delete(Config.TempFilePath, true);
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Removing files from TempFilePath: " + Config?.TempFilePath + Environment.NewLine + " threw exection: " + ex.GetBaseException());
            }
        }

        private void DeleteFileCacheFolder()
        {
            try
            {
                // Deletes the grandparent of FilePath; for example D:\X\Cache\Files gives D:\X. A
                // null or invalid FilePath makes GetParentPath return null and stops here with a
                // counted failure.
                string parentPath = GetParentPath(Config.FilePath);
                string fileCacheFolder = GetParentPath(parentPath);
                if (string.IsNullOrEmpty(fileCacheFolder))
                {
                    failedList.Add(1);
                    WriteTolog("FAIL: DeleteLogRfFolder -> Can't find Ixrevex file cache folder path ");
                    return;
                }
                if (Directory.Exists(fileCacheFolder))
                {
                    WriteTolog("DeleteLogRfFolder -> Remove DeleteFileCacheFolder path: " + fileCacheFolder);
                    Directory.Delete(fileCacheFolder, true);
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Delete DeleteFileCacheFolder " + Config?.TempFilePath + Environment.NewLine + " threw exection: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Returns the parent's full path, or null after logging a null or invalid path. Other
        /// exceptions are not caught here and reach the caller.
        /// </summary>
        private string GetParentPath(string path)
        {
            try
            {
                DirectoryInfo directoryInfo = Directory.GetParent(path);
                return directoryInfo.FullName;
            }
            catch (ArgumentNullException)
            {
                failedList.Add(1);
                WriteTolog("FAIL: GetParentPath -> Path is a null reference.");
            }
            catch (ArgumentException)
            {
                failedList.Add(1);
                WriteTolog("FAIL: GetParentPath-> Path is an empty string, contains only white spaces, or contains invalid characters.");
            }
            return null;
        }

        private void DeleteLogRfFolder()
        {
            try
            {
                // The whole UserConfigPath tree is deleted, if it exists.
                string upOneDir = Config.UserConfigPath;
                if (Directory.Exists(upOneDir))
                {
                    WriteTolog("DeleteLogRfFolder -> Remove RfFolder path: " + upOneDir);
                    Directory.Delete(upOneDir, true);
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Delete DeleteLogRfFolder " + Config?.UserConfigPath + Environment.NewLine + " threw exection: " + ex.GetBaseException());
            }
        }

        private void DeleteRfUserData()
        {
            try
            {
                // Resolves to the same RfUserData folder as LoadConfig. Its files and subfolders
                // are deleted, but the folder itself is kept.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", rFUserData);
                string[] files = Directory.GetFiles(path);
                DeleteFiles(files);
                string[] folders = Directory.GetDirectories(path);
                DeleteFolders(folders);
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL:  Remove RfUserData threw exection: " + ex.GetBaseException());
            }
        }

        private void RemoveShortCuts()
        {
            string shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string name = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + dirName;
            try
            {
                // The shortcut name comes from the DisplayName of the HKCU Uninstall entry. When
                // the key is missing, nothing is removed. When the value is missing, ToString
                // throws and the failure is counted.
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(name, true);
                if (registryKey != null)
                {
                    string displayName = registryKey.GetValue("DisplayName").ToString();
                    WriteTolog("RemoveShortCuts at: Desktop  path: " + displayName);
                    if (!string.IsNullOrEmpty(displayName))
                    {
                        shortcutPath = shortcutPath + "\\" + displayName + ".lnk";
                        if (File.Exists(shortcutPath))
                        {
                            File.Delete(shortcutPath);
                        }
                    }
                    // Called even when the name is empty; a link file is deleted only if it
                    // exists.
                    RemoveFavIcon(displayName);
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: RemoveShortCuts at: Desktop " + Environment.NewLine + "Exception " + ex.GetBaseException());
            }
        }

        private void RemoveFavIcon(string name)
        {
            // Deletes UserProfile\Links\<name>.lnk if it exists. No exception is caught here; the
            // catch in RemoveShortCuts handles it.
            string linkPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Links\\" + name + ".lnk";
            if (File.Exists(linkPath))
            {
                File.Delete(linkPath);
            }
        }

        /// <summary>
        /// Removes the GUID's subkey, wrapped in braces by the tripled-brace interpolation, from
        /// the type's ContextMenuHandlers key in HKCU\Software\Classes. Passing false means a
        /// missing subkey does not throw.
        /// </summary>
        public static void Unregister(string type, string typeGuid)
        {
            string name = $"Software\\Classes\\{type}\\shellex\\ContextMenuHandlers";
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(name, true))
            {
                if (registryKey != null)
                {
                    registryKey.DeleteSubKey($"{{{typeGuid}}}", false);
                }
            }
        }

        /// <summary>
        /// Only logs a subkey that is still present; unlike the other checks it does not add to
        /// failedList.
        /// </summary>
        public static void CheckUnregister(string type, string typeGuid)
        {
            string name = $"Software\\Classes\\{type}\\shellex\\ContextMenuHandlers";
            WriteTolog("Unregister check:  " + name + $"\\{typeGuid}");
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(name, true))
            {
                if (registryKey != null)
                {
                    using (RegistryKey subKey = registryKey.OpenSubKey($"{{{typeGuid}}}", true))
                    {
                        if (subKey != null)
                        {
                            WriteTolog("CHECK DETECT: key NOT has been removed in REG , path: " + name + typeGuid);
                        }
                    }
                }
            }
        }

        private void RemoveRegistryKeys()
        {
            try
            {
                RemoveApplicationRegistryKeys();
                // The application keys are handled before the mount points. An exception in either
                // escapes to the catch below, which logs it without counting.
                RemoveMountPointRegistryKeys();
            }
            catch (Exception ex)
            {
                WriteTolog("FAIL: Error when removing registry keys: " + Environment.NewLine + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Removes every MountPoints2 subkey that has any value equal to "IxreVex". The break stops
        /// reading values from a key that has just been deleted.
        /// </summary>
        private void RemoveMountPointRegistryKeys()
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RegistryMountPointsLocation, true))
            {
                string[] subKeyNames = registryKey?.GetSubKeyNames();
                if (subKeyNames != null)
                {
                    foreach (string subKeyName in subKeyNames)
                    {
                        using (RegistryKey subKey = registryKey.OpenSubKey(subKeyName, true))
                        {
                            string[] valueNames = subKey?.GetValueNames();
                            if (valueNames != null)
                            {
                                foreach (string name in valueNames)
                                {
                                    object value = subKey.GetValue(name);
                                    if (value != null && (string)value == "IxreVex")
                                    {
                                        registryKey.DeleteSubKeyTree(subKeyName);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void RemoveApplicationRegistryKeys()
        {
            string[] registryKeyPaths = new string[4]
            {
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\IxrevexV2",
                "Software\\Microsoft\\Windows\\CurrentVersion\\Run\\IxrevexV2",
                "Software\\IxreVexV2",
                "Software\\Microsoft\\Office\\Common\\Cloud Storage\\ecc30fd0-4546-11e2-bcfd-0800200c9aff"
            };
            // The Uninstall entry is moved from index 0 to the end, so it is deleted after the
            // Run, settings and cloud storage keys.
            List<string> orderedKeyPaths = new List<string>();
            orderedKeyPaths.Add(registryKeyPaths[1]);
            orderedKeyPaths.Add(registryKeyPaths[2]);
            orderedKeyPaths.Add(registryKeyPaths[3]);
            orderedKeyPaths.Add(registryKeyPaths[0]);            
            foreach (string regDir in orderedKeyPaths)
            {
                WriteTolog("RemoveRegistryKeys -> Remove in reg:  CurrentUser-" + regDir);
                RemoveRegistryKey(regDir);
                WriteTolog("RemoveRegistryKeys -> Removing check: CurrentUser-" + regDir);
                CheckRegistryKeysRemoved(regDir);
            }
        }

        private void RemoveRegistryKey(string regDir)
        {
            try
            {
                // Checks for existence first, because DeleteSubKeyTree throws when the key does
                // not exist.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(regDir, true))
                {
                    if (registryKey == null)
                    {
                        WriteTolog("Remove in reg -> Subkey is not exist");
                        return;
                    }
                }
                Registry.CurrentUser.DeleteSubKeyTree(regDir);
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: RemoveRegistryKeys key: " + regDir + Environment.NewLine + "Threw exception: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Each key that can still be opened after deletion counts as one failure.
        /// </summary>
        private void CheckRegistryKeysRemoved(string regDir)
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(regDir))
                {
                    if (registryKey == null)
                    {                        
                        return;
                    }
                    failedList.Add(1);
                    WriteTolog("CHECK DETECT: subkey has NOT been removed: " + registryKey);
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Check RegistryKeysRemove key: " + regDir + Environment.NewLine + "Threw exception: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Works on HKLM, so writing needs admin rights; an access error reaches the catch below
        /// and is counted. On 64-bit Windows the same CLSID subkeys are also removed under
        /// WOW6432Node.
        /// </summary>
        private void UninstallFileIconOverlayHandler()
        {
            try
            {
                WriteTolog("UninstallFileIconOverlayHandler-> Start");
                string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\";
                WriteTolog("------ Calling DeleteRegistrySubKeyTree without spaces");
                var result1 = DeleteRegistrySubKeyTree(
                    key,
                    $"FileIconOverlayHandler");
                // The spaced name is tried only when the first call returned false, which happens
                // only when the parent key could not be opened.
                if(result1 == false)
                {
                    WriteTolog("------ Calling DeleteRegistrySubKeyTree with spaces");
                    DeleteRegistrySubKeyTree(
                        key,
                        $"  FileIconOverlayHandler");
                }
                WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {key}");
                key = $"Software\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\";
                DeleteRegistrySubKeyTree(key, $"ProgId");
                WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {key}");
                key = $"Software\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\";
                DeleteRegistrySubKeyTree(key, $"InprocServer32");
                WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {key}");
                key = $"Software\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\InprocServer32\\";
                DeleteRegistrySubKeyTree(key, $"1.0.0.0");
                WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {key}");
                if (Environment.Is64BitOperatingSystem)
                {
                    key = $"Software\\WOW6432Node\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\";
                    DeleteRegistrySubKeyTree(key, $"ProgId");
                    WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {key}");
                    key = $"Software\\WOW6432Node\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\";
                    DeleteRegistrySubKeyTree(key, $"InprocServer32");
                    WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {key}");
                    key = $"Software\\WOW6432Node\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\InprocServer32\\";
                    DeleteRegistrySubKeyTree(key, $"1.0.0.0");
                    WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {key}");
                }
                WriteTolog($"UninstallFileIconOverlayHandler-> End");

                CheckOverlayHandlerIsRemoved();
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: UninstallFileIconOverlayHandler,  path: " + InstallationLocation + " threw exection: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Opens key under HKLM for writing and deletes subKey with its whole tree if it is listed.
        /// Returns true whenever the parent key opens, whether or not the subkey was there, and
        /// false when it cannot be opened.
        /// </summary>
        private static bool DeleteRegistrySubKeyTree(string key, string subKey)
        {
            WriteTolog(string.Format("--- DeleteRegistrySubKeyTree: Deleting {0} from {1}", subKey, key));
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key, true))
            {
                if (registryKey != null)
                {
                    WriteTolog(string.Format("--- Opened key {0}", key));
                    if (registryKey.GetSubKeyNames().Contains(subKey))
                    {
                        WriteTolog(string.Format("--- Key {0} contains subKey {1}", key, subKey));
                        registryKey.DeleteSubKeyTree(subKey);
                        WriteTolog("--- subKey deleted");
                    }
                    WriteTolog(string.Format("--- Key {0} DOES NOT contain subKey {1}", key, subKey));
                    return true;
                }
                WriteTolog(string.Format("--- Did not open key {0}", key));
            }
            return false;
        }

        /// <summary>
        /// Checks the overlay identifier under its spaced name and the three CLSID subkeys, plus
        /// their WOW6432Node copies on 64-bit Windows. Every key that still opens adds one failure.
        /// </summary>
        private void CheckOverlayHandlerIsRemoved()
        {
            WriteTolog($"Uninstall FileLockOverlay -> Removing check");
            string strReg1 = $"\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\  FileIconOverlayHandler";
            WriteTolog($"Removing check:" + strReg1);
            if (!CheckRegistryKeyIsDeleted(strReg1))
            {
                failedList.Add(1);
                WriteTolog($"CHECK DETECT: FileLockOverlay has NOT been removed:" + strReg1);
            }
            string strReg2 = $"Software\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\ProgId";
            string strReg3 = $"Software\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\InprocServer32";
            string strReg4 = $"Software\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\InprocServer32\\1.0.0.0";
            RemovingCheck(strReg2, strReg3, strReg4);
            if (Environment.Is64BitOperatingSystem)
            {
                strReg2 = $"Software\\WOW6432Node\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\ProgId";
                strReg3 = $"Software\\WOW6432Node\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\InprocServer32";
                strReg4 = $"Software\\WOW6432Node\\Classes\\CLSID\\{{{OverlayHandlerGuid}}}\\InprocServer32\\1.0.0.0";
                RemovingCheck(strReg2, strReg3, strReg4);
            }
            WriteTolog($"Uninstall FileLockOverlay -> Removing check DONE");
        }

        private void RemovingCheck(string strReg1, string strReg2, string strReg3)
        {
            List<string> keyPaths = new List<string>();
            keyPaths.Add(strReg1);
            keyPaths.Add(strReg2);
            keyPaths.Add(strReg3);
            foreach (string keyPath in keyPaths)
            {
                WriteTolog("Removing check:" + keyPath);
                if (!CheckRegistryKeyIsDeleted(keyPath))
                {
                    failedList.Add(1);
                    WriteTolog("CHECK DETECT: FileLockOverlay has NOT been removed: " + keyPath);
                }
            }
        }

        /// <summary>
        /// Returns true only when the HKLM key cannot be opened; an exception returns false, so a
        /// failed check counts as not removed.
        /// </summary>
        private static bool CheckRegistryKeyIsDeleted(string strReg)
        {
            bool result = false;
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(strReg))
                {
                    result = registryKey == null;
                }
            }
            catch (Exception ex)
            {
                WriteTolog("FAIL: CheckRegistryKeyIsDeleted  " + Environment.NewLine + ex.GetBaseException());
            }
            return result;
        }

        /// <summary>
        /// Runs the overlay handler installer from the installation folder with "/U" through the
        /// shell's "runas" verb, which asks for elevation. It blocks until that process exits, and
        /// a non-zero exit code counts as a failure. Errors from Process.Start, such as a declined
        /// elevation prompt, reach the caller.
        /// </summary>
        public void StartFileLockOverlayUninstallerAsAdmin()
        {
            WriteTolog("Uninstall FileLockOverlay -> run (LanletixOverlayHandlerInstaller) ");
            string path = Path.Combine(InstallationLocation, "LanletixOverlayHandlerInstaller.exe");
            string arguments = "/U";
            if (!File.Exists(path))
            {
                WriteTolog("FAIL: can't find the OverlayHandlerInstaller: " + path);
            }
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = arguments,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = true,
                Verb = "runas"
            };
            Process process = Process.Start(startInfo);
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                failedList.Add(1);
                WriteTolog("FAIL: LanletixOverlayHandlerInstaller call failed, arguments: " + arguments);
            }
            else
            {
                WriteTolog("Uninstall FileLockOverlay -> OverlayHandlerInstaller removed FileLockOverlay from the register");
            }
        }

        /// <summary>
        /// Arguments at index 1 and later are read. "/s" and "/abort" are flags stored lower-cased,
        /// with the slash. Any other argument takes the next one as its value and is
        /// stored lower-cased with all "/" removed, e.g. "/Path X" gives "path" = "x". A missing
        /// value or a duplicate key throws and makes the whole parse return false.
        /// </summary>
        public bool InitializeParms()
        {
            WriteTolog("InitializeParms starting");
            // Index 0 is the program itself, so parsing starts at 1.
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            int i = 1;
            while (i < commandLineArgs.Length)
            {
                try
                {
                    string argument = commandLineArgs[i].ToLower();
                    if (argument.Equals("/s") || argument.Equals("/abort"))
                    {
                        arguments.Add(argument, string.Empty);
                    }
                    else if (i >= 0 && i < commandLineArgs.Length)
                    {
                        string name = commandLineArgs[i].ToLower();
                        // Reading i + 1 past the end throws and lands in the catch below, which
                        // returns false with the arguments parsed so far kept.
                        string value = commandLineArgs[i + 1].ToLower();
                        if (name.StartsWith("/"))
                        {
                            name = name.Replace("/", string.Empty);
                        }
                        arguments.Add(name, value);
                        // Skips the value just consumed; with the increment at the end of the
                        // loop, i moves past both name and value.
                        i++;
                    }
                    else
                    {
                        failedList.Add(1);
                        WriteToConsole("Error parsing argument invaild Identifier or value");
                        return false;
                    }
                }
                catch (Exception)
                {
                    failedList.Add(1);
                    WriteToConsole("Error parsing argument: " + commandLineArgs[i] + " invalid parameter");
                    return false;
                }
                i++;
            }
            return true;
        }

        /// <summary>
        /// The log goes in a RfUninstallerLogs folder at the root of the system drive; the folder
        /// is made hidden when it is created. The file name has a timestamp to the second, and
        /// LogPath ends up as the full file path.
        /// </summary>
        private static void CreateLogFile()
        {
            try
            {
                string systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                string fileName = $"NewIxreVexUninstallerLog{DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss")}.txt";
                LogPath = systemRoot + "RfUninstallerLogs\\";
                string logFile = LogPath;
                logFile += fileName;
                if (File.Exists(logFile))
                {
                    FileStream fileStream = File.Create(logFile);
                    fileStream.Close();
                }
                else
                {
                    if (!Directory.Exists(LogPath))
                    {
                        DirectoryInfo directoryInfo = Directory.CreateDirectory(LogPath);
                        directoryInfo.Attributes = (FileAttributes.Hidden | FileAttributes.Directory);
                    }
                    FileStream fileStream = File.Create(logFile);
                    fileStream.Close();
                }
                LogPath += fileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to create log file:" + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Creates the log file lazily; after that, each message is appended with a timestamp, and
        /// exceptions from appending reach the caller.
        /// </summary>
        public static void WriteTolog(string message)
        {
            if (string.IsNullOrEmpty(LogPath))
            {
                CreateLogFile();
                return;
            }
            File.AppendAllText(LogPath, DateTime.Now + " " + message + Environment.NewLine);
        }

        /// <summary>
        /// Removes the context menu handler's CLSID key from HKCU in the view that matches the OS
        /// bitness. It then removes its ContextMenuHandlers entries, using the same GUID, for all
        /// files ("*"), directories and drives, and checks those three entries.
        /// </summary>
        public static void UninstallMenu()
        {
            string strReg = $"Software\\Classes\\CLSID\\{{{MenuTypeGuid}}}";
            WriteTolog("Uninstall  RightClickMenu -> UninstallServer in reg");
            UninstallServer(strReg);
            WriteTolog("Removing check:" + strReg);
            if (!CheckServerIsUninstalled(strReg))
                WriteTolog("CHECK DETECT: key NOT has been removed in REG , path: " + strReg);
            WriteTolog("Uninstall  RightClickMenu -> Unregister remaining");

            List<string> types = new List<string>();
            types.Add("*");
            types.Add("Directory");
            types.Add("Drive");
            
            Unregister("*", "5C145051-5E59-4E7B-A256-4A589D283A86");
            Unregister("Directory", "5C145051-5E59-4E7B-A256-4A589D283A86");
            Unregister("Drive", "5C145051-5E59-4E7B-A256-4A589D283A86");
            foreach (string item in types)
            {                
                CheckUnregister(item, "5C145051-5E59-4E7B-A256-4A589D283A86");
            }
        }

        private static void UninstallServer(string strReg)
        {
            // Passing false to DeleteSubKeyTree means a missing key does not throw.
            RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32));
            registryKey.DeleteSubKeyTree(strReg, false);
        }

        private static bool CheckServerIsUninstalled(string strReg)
        {
            bool result = false;
            try
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)))
                {
                    RegistryKey serverKey = registryKey.OpenSubKey(strReg);
                    result = serverKey == null;
                }
            }
            catch (Exception ex)
            {
                WriteTolog("check failed : " + ex);
            }
            return result;
        }

        public static bool RegistryValueExists(string hive_HKLM_or_HKCU, string registryRoot, string valueName)
        {
            RegistryKey registryKey;
            // The hive name is matched case-insensitively; any other name throws
            // InvalidOperationException.
            switch (hive_HKLM_or_HKCU.ToUpper())
            {
                case "HKLM":
                    registryKey = Registry.LocalMachine.OpenSubKey(registryRoot, false);
                    break;
                case "HKCU":
                    registryKey = Registry.CurrentUser.OpenSubKey(registryRoot, false);
                    break;
                default:
                    throw new InvalidOperationException("parameter registryRoot must be either HKLM or HKCU");
            }
            if (registryKey != null)
            {
                return registryKey.GetValue(valueName) == null;
            }
            return true;
        }

        public void EndOldPcClient()
        {
            WriteTolog("Checking if old client is running");
            KillClientProcess("RfClientPCV2");
        }

        public void EndNewPcClient()
        {
            WriteTolog("Checking if new client is running");
            KillClientProcess("CM.ClientPC");
        }

        /// <summary>
        /// Only the first process returned with this name is killed; other instances keep running.
        /// </summary>
        private static void KillClientProcess(string processName)
        {
            Process[] processesByName = Process.GetProcessesByName(processName);
            if (processesByName.Length != 0)
            {
                processesByName[0].Kill();
            }
        }

        [DllImport("Kernel32.dll", EntryPoint = "AttachConsole")]
        public static extern bool AttachConsole(int processId);

        private void WriteToConsole(string message)
        {
            // -1 attaches to the parent process's console, so the message shows in the command
            // window that started the uninstaller.
            AttachConsole(-1);
            Console.WriteLine(message);
        }

        private void SelfDelete()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // On an abort only the uninstaller in FirstTime is deleted. "choice ... /T 3" waits
            // three seconds before Del runs. Otherwise the whole installation folder is removed
            // with rd /s /q, and this method waits for cmd to finish.
            if (arguments.ContainsKey("/abort"))
            {
                WriteTolog("SelfDelete-> This is a abort: PcUninstaller marked for self Delete");
                startInfo.Arguments = "/C choice /C Y /N /D Y /T 3 & Del " + Path.Combine(InstallationLocation, "FirstTime\\uninstall.exe");
            }
            else
            {
                startInfo.Arguments = "/C rd /s /q \"" + InstallationLocation + "\"";
                WriteTolog("SelfDelete-> Deleting InstallationLocation...");
            }
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            startInfo.FileName = "cmd.exe";
            Process process = Process.Start(startInfo);
            process.WaitForExit();
            WriteTolog("SelfDelete-> Deleted Uninstaller or InstallationLocation");
        }

        private string ExtractLanguagesXml()
        {
            try
            {
                // Uses the embedded resource, or a Language2.xml file from the current directory
                // if the resource is missing. On failure, SendClose(1) is called and an empty
                // document is returned.
                Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PcUninstaller.Language.Language2.xml") ?? File.OpenRead("Language2.xml");
                using (manifestResourceStream)
                {
                    StreamReader streamReader = new StreamReader(manifestResourceStream);
                    return streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("002: ExtractLanguagesXml: + " + ex.GetBaseException());
                SendClose(1);
                return string.Empty;
            }
        }

        /// <summary>
        /// Looks up a localized string by label, passing variables on to LocalizationHandler. It
        /// needs the constructor to have created localizationHandler.
        /// </summary>
        public string GetText(string label, string[] variables)
        {
            return localizationHandler.GetText(label, variables);
        }
    }
}
