/*
 * Installs, checks and removes an Explorer icon-overlay handler made of two libraries, the handler
 * and SharpShell, copied from the source directory's SharpShellFileLock folder into the
 * destination directory. Registration goes under the local machine hive: a COM class key pointing
 * the .NET runtime at the copied handler, a duplicate under WOW6432Node on 64-bit Windows, and an
 * entry under Explorer's ShellIconOverlayIdentifiers key naming the class. Install uninstalls
 * first when the handler's file version differs from the source, then copies both files and
 * registers. CheckInstalled requires both files, matching handler versions and the registry keys;
 * Uninstall removes registry entries before files.
 */
using Common;
using Foundation.OS;
using System;
using System.IO;
using Installer.Common.Interfaces;

namespace Installer.Common.Components
{
    class FileIconOverlay : BaseComponent, IElevatedComponentInstaller
    {
        /// <summary>
        /// Class identifier used in both CLSID paths and as the default value of the overlay
        /// identifier key; registration, removal and the installed check all derive their keys from
        /// it.
        /// </summary>
        private const string typeGuid = "2D54C9B5-4A4D-4A33-B992-0CEEB7B4C13A";
        /// <summary>
        /// Key Explorer reads to find overlay handlers. The spaces before the handler name are part
        /// of the key name, and the create, check and delete paths all use this constant, so they
        /// stay identical only while they keep using it.
        /// </summary>
        private const string regPathOverlay = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\  FileIconOverlayHandler";
        private readonly IFileSystemHelper m_fileSystemHelper;
       
        private readonly IRegistry m_registry;

        public FileIconOverlay(string sourceDirectory, string destinationDirectory, IInstallerLog log, IRegistry registry)
          : this(sourceDirectory,  destinationDirectory,  log,  Factory.Instance.FileSystemHelper, registry)
        {
        }

        public string Name { get; } = "File Icon Overlay";

        public FileIconOverlay(string sourceDirectory, string destinationDirectory, IInstallerLog log, IFileSystemHelper fileSystemHelper, IRegistry registry)
          : base(sourceDirectory, destinationDirectory, log, fileSystemHelper)
        {
            this.m_fileSystemHelper = fileSystemHelper;
            this.m_registry = registry;
        }

        private string SourceHandlerDllPath => Path.Combine(this.SourceDirectory, "SharpShellFileLock", "FileIconOverlayHandler.dll");

    

        /// <summary>
        /// Copied alongside the handler and required by CheckInstalled, but its version is never
        /// compared, so a changed SharpShell library alone does not make the component count as
        /// outdated.
        /// </summary>
        private string SourceSharpShellDllPath => Path.Combine(this.SourceDirectory, "SharpShellFileLock", "SharpShell.dll");

        /// <summary>
        /// Destination files sit directly in the destination directory; the handler path is also
        /// written into the registry as the CodeBase.
        /// </summary>
        private string DestinationHandlerDllPath => Path.Combine(this.DestinationDirectory, "FileIconOverlayHandler.dll");

        private string DestinationSharpShellDllPath => Path.Combine(this.DestinationDirectory, "SharpShell.dll");

        public void AppendTo(ref ApplicationComponents components) => components = components | ApplicationComponents.ShellIconOverlay;

        /// <summary>
        /// Registry entries go first and their errors are only logged. A failed file delete maps to
        /// RestartRequired; the SharpShell file is only attempted after the handler file deletes
        /// without error.
        /// </summary>
        public OperationResult Uninstall()
        {
            this.UnregisterShell();
            if (!this.DeleteOldDlls())
                return OperationResult.RestartRequired;
            return OperationResult.Ok;
        }

        /// <summary>
        /// Each failing step logs its reason before returning false, so the log shows whether
        /// files, version or registry made the component count as missing.
        /// </summary>
        public bool CheckInstalled()
        {
            this.Log.WriteMessage(string.Format("--- {0}: checking if installed", this.Name));
            if (!this.m_fileSystemHelper.FileExists(this.DestinationHandlerDllPath) || !this.m_fileSystemHelper.FileExists(this.DestinationSharpShellDllPath))
            {
                this.Log.WriteMessage(string.Format("--- {0}: one of the dlls is missing", this.Name));
                this.Log.WriteMessage(string.Format("IconHandler dll path checked: {0}", this.DestinationHandlerDllPath));
                this.Log.WriteMessage(string.Format("SharpShell dll path checked: {0}", this.DestinationSharpShellDllPath));
                return false;
            }
            var currentVersion = m_fileSystemHelper.GetFileVersion(this.DestinationHandlerDllPath);
            var newVersion = m_fileSystemHelper.GetFileVersion(this.SourceHandlerDllPath);

            // Any difference, older or newer, counts as outdated.
            if (currentVersion != newVersion)
            {
                Log.WriteMessage($"--- {Name}: dlls are outdated");
                return false;
            }
              
            this.Log.WriteMessage(string.Format("--- {0}: checking if registered", this.Name));
            return this.IsShellRegistered();
        }

        /// <summary>
        /// When the installed handler's version differs, Uninstall runs first and the flow
        /// continues to the copy whatever it returns; CopyExtensionDlls then deletes any files
        /// still present. Every exception is logged and rethrown, so the only returned result is
        /// Ok.
        /// </summary>
        public OperationResult Install()
        {
            try
            {
                this.Log.WriteMessage("OverlayFileLockIcon Install starts");
                if (m_fileSystemHelper.FileExists(this.DestinationHandlerDllPath))
                {
                    var currentVersion = m_fileSystemHelper.GetFileVersion(this.DestinationHandlerDllPath);
                    var newVersion = m_fileSystemHelper.GetFileVersion(this.SourceHandlerDllPath);

                    if (currentVersion != newVersion)
                    {
                        Log.WriteMessage($"New extesnion file version detected: {newVersion}");
                        Log.WriteMessage($"Uninstall old version");
                        this.Uninstall();
                    }
                }

                // Registration runs only after the copy succeeds, because copy errors are
                // rethrown.
                this.CopyExtensionDlls();
                this.Log.WriteMessage("OverlayFileLockIcon copy finish, install starts");
                this.RegisterShell();
                this.Log.WriteMessage("OverlayFileLockIcon install finished");
                return OperationResult.Ok;
            }
            catch (Exception ex)
            {
                this.Log.WriteError("OverlayFileLockIcon not added ", ex);
                throw;
            }     
        }

        /// <summary>
        /// If either library already exists, both are deleted first; the libraries are then
        /// copied from the source.
        /// </summary>
        private void CopyExtensionDlls()
        {
            if (this.m_fileSystemHelper.FileExists(this.DestinationHandlerDllPath) || this.m_fileSystemHelper.FileExists(this.DestinationSharpShellDllPath))
            {
                // Both are removed even if only one exists; RemoveCurrentDll skips a missing file
                // and only logs a failed delete, leaving the copies below to decide the outcome.
                this.RemoveCurrentDll(this.DestinationHandlerDllPath);
                this.RemoveCurrentDll(this.DestinationSharpShellDllPath);
            }

            Log.WriteMessage("OverlayFileLockIcon Extensions copy starts");
            Log.WriteMessage(string.Format("From {0} to {1}{2}", this.SourceHandlerDllPath, Environment.NewLine, this.DestinationHandlerDllPath));
            // The handler is copied before SharpShell; if the handler copy throws, SharpShell is
            // not copied and registration does not run.
            this.CopyDll(this.SourceHandlerDllPath, this.DestinationHandlerDllPath);
            this.CopyDll(this.SourceSharpShellDllPath, this.DestinationSharpShellDllPath);
        }

        private void CopyDll(string sourcePath, string destinationPath)
        {
            try
            {
                // The copy is retried through RetryHelper; a failure is logged and rethrown.
                RetryHelper.Execute(() => this.m_fileSystemHelper.CopyFile(sourcePath, destinationPath));
            }
            catch (Exception ex)
            {
                this.Log.WriteError(string.Format("Could not copy file ({0})", destinationPath), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns without action for a path File.Exists reports missing; a delete failure coming
        /// out of RetryHelper is logged and swallowed so the second file and the copies still run.
        /// </summary>
        private void RemoveCurrentDll(string dllPath)
        {
            try
            {
                if (!File.Exists(dllPath))
                    return;
                Log.WriteMessage(string.Format("Trying to delete existing file ({0})", dllPath));
                RetryHelper.Execute(() => this.m_fileSystemHelper.DeleteFile(dllPath));
            }
            catch (Exception ex)
            {
                this.Log.WriteError(string.Format("Could not delete current file ({0})", dllPath), ex);
            }
        }

        /// <summary>
        /// Opens the machine hive read-only; any exception, including one from opening the hive, is
        /// logged and reported as not registered instead of thrown.
        /// </summary>
        private bool IsShellRegistered()
        {
            try
            {
                return this.CheckRegistered(this.m_registry.OpenMachineHiveNoWow(false));
            }
            catch (Exception ex)
            {
                this.Log.WriteError("Error checking for OverlayComServer installation status", ex);
                return false;
            }
        }

        /// <summary>
        /// Disposes the passed key. Requires the overlay identifier key, then the CLSID key and its
        /// InprocServer32 subkey; only the Software\Classes path is checked, not the WOW6432Node
        /// copy.
        /// </summary>
        private bool CheckRegistered(IRegistryKey view)
        {
            using (view)
            {
                using (IRegistryKey subKey = view.OpenSubKey(FileIconOverlay.regPathOverlay, false))
                {
                    if (subKey == null)
                    {
                        this.Log.WriteMessage(string.Format("--- {0}: {1} not found", this.Name, FileIconOverlay.regPathOverlay));
                        return false;
                    }
                }
                using (IRegistryKey subKey = view.OpenSubKey(string.Format(@"Software\Classes\CLSID\{{{0}}}", FileIconOverlay.typeGuid), false))
                {
                    if (subKey == null)
                    {
                        this.Log.WriteMessage(string.Format("--- {0}: classes key not found", this.Name));
                        return false;
                    }
                    using (IRegistryKey openSubKey = subKey.OpenSubKey("InprocServer32", false))
                    {
                        if (openSubKey != null)
                        {
                            this.Log.WriteMessage(string.Format("--- {0}: classes key found and complete", this.Name));
                            return true;
                        }
                        this.Log.WriteMessage(string.Format("--- {0}: classes key found, but incomplete", this.Name));
                        return false;
                    }
                }
            }
        }

        private void RegisterShell()
        {
            try
            {
                Log.WriteMessage("InstallServer -> OpenBaseKey RegistryHive.LocalMachine");
                using (var key = this.m_registry.OpenMachineHiveNoWow(true))
                {
                    // Resolves to Software\Classes\CLSID\{guid} under the machine hive.
                    string strReg = string.Format(@"Software\Classes\CLSID\{{{0}}}", FileIconOverlay.typeGuid);

                    RegisterServer(key, strReg);

                    // On 64-bit Windows the same class is also written under WOW6432Node so that
                    // 32-bit processes can resolve it too.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        Log.WriteMessage("Registering in WOW node.");
                        strReg = string.Format(@"Software\WOW6432Node\Classes\CLSID\{{{0}}}", FileIconOverlay.typeGuid);

                        RegisterServer(key, strReg);
                    }
                    Log.WriteMessage(@"RegisterOverlayIdentifiers -> Create Key -> strReg: SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\  FileIconOverlayHandler");
                    using (var subKey = key.CreateSubKey(FileIconOverlay.regPathOverlay))
                    {
                        Log.WriteMessage(@"RegisterOverlayIdentifiers -> Set value -> strReg:SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\  FileIconOverlayHandler");
                        // The overlay key's default value is the braced class identifier, linking
                        // the overlay entry to the COM class written above.
                        subKey?.SetValue("", string.Format("{{{0}}}", FileIconOverlay.typeGuid));
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log.WriteError("FAIL InstallServer", ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the .NET COM server layout under the given class key: mscoree.dll as the server
        /// with assembly, class, CodeBase and runtime values, a subkey named after the assembly
        /// version repeating them, an implemented-category subkey and a ProgId. CodeBase uses
        /// DestinationHandlerDllPath, so the handler should already be copied.
        /// </summary>
        private void RegisterServer(IRegistryKey root, string subkeyPath)
        {
            using (var subKey1 = root.CreateSubKey(subkeyPath))
            {
                Log.WriteMessage("InstallServer -> SetValue -> strReg:" + subkeyPath);
                subKey1?.SetValue("", "FileIconOverlayHandler.FileIconOverlayHandler");

                // The category subkey is created without values; its name is the braced category
                // GUID.
                var categoriesKey = subKey1.CreateSubKey("Implemented Categories");
                categoriesKey?.CreateSubKey(string.Format("{{{0}}}", "62C8FE65-4EBB-45e7-B440-6E39B2CDBF29"));

                var serverKey = subKey1.CreateSubKey("InprocServer32");
                serverKey?.SetValue("", "mscoree.dll");
                serverKey?.SetValue("Assembly", "FileIconOverlayHandler, Version=1.1.1.0, Culture=neutral, PublicKeyToken=0bc5f75fd53a6fe4");
                serverKey?.SetValue("Class", "FileIconOverlayHandler.FileIconOverlayHandler");
                serverKey?.SetValue("CodeBase", string.Format("file:///{0}", this.DestinationHandlerDllPath));
                Log.WriteMessage(string.Format("Registered dll {0}", this.DestinationHandlerDllPath));
                serverKey?.SetValue("RuntimeVersion", "v4.0.30319");
                serverKey?.SetValue("ThreadingModel", "Both");

                var versionKey = serverKey?.CreateSubKey("1.1.1.0");
                versionKey?.SetValue("Assembly", "FileIconOverlayHandler, Version=1.1.1.0, Culture=neutral, PublicKeyToken=0bc5f75fd53a6fe4");
                versionKey?.SetValue("Class", "FileIconOverlayHandler.FileIconOverlayHandler");
                versionKey?.SetValue("CodeBase", string.Format("file:///{0}", this.DestinationHandlerDllPath));
                Log.WriteMessage(string.Format("Registered dll {0}", this.DestinationHandlerDllPath));
                versionKey?.SetValue("RuntimeVersion", "v4.0.30319");

                var progIdKey = subKey1.CreateSubKey("ProgId");
                progIdKey?.SetValue("", "FileIconOverlayHandler.FileIconOverlayHandler");
            }
        }

        /// <summary>
        /// The two phases have separate try blocks, so a failure deleting the class keys is logged
        /// and the overlay identifier key is still removed; nothing is thrown to the caller.
        /// </summary>
        private void UnregisterShell()
        {
            try
            {
                string strReg = string.Format(@"Software\Classes\CLSID\{{{0}}}", FileIconOverlay.typeGuid);

                using (IRegistryKey registryKey = this.m_registry.OpenMachineHiveNoWow(true))
                {
                    Log.WriteMessage("UninstallServer  -> Delete Key serReg:" + strReg);
                    registryKey.DeleteSubKeyTree(strReg, false);
                    Log.WriteMessage("UninstallServer  -> Key Deleted");
                    if (Environment.Is64BitOperatingSystem)
                    {
                        // Mirrors the WOW6432Node copy written by RegisterShell on 64-bit Windows.
                        strReg = string.Format(@"Software\WOW6432Node\Classes\CLSID\{{{0}}}", FileIconOverlay.typeGuid);
                        Log.WriteMessage("UninstallServer  -> Delete SpecialKey for 64 serReg: " + strReg);
                        registryKey.DeleteSubKeyTree(strReg, false);
                        Log.WriteMessage("UninstallServer  -> SpecialKey Deleted");
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log.WriteError("FAIL: UninstallServer", ex);
            }
            try
            {
                Log.WriteMessage(@"UninstallOverlayIdentifiers  -> Delete Key serReg:SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\  FileIconOverlayHandler");
                using (IRegistryKey registryKey = this.m_registry.OpenMachineHiveNoWow(true))
                    registryKey.DeleteSubKey(FileIconOverlay.regPathOverlay, false);
                Log.WriteMessage("UninstallOverlayIdentifiers -> Key Deleted");
            }
            catch (Exception ex)
            {
                this.Log.WriteError("FAIL: UninstallOverlayIdentifiers -> ex: ", ex);
            }
        }

        /// <summary>
        /// Deletes the handler before SharpShell without checking existence first; any exception
        /// stops the sequence and returns false, which Uninstall maps to RestartRequired.
        /// </summary>
        private bool DeleteOldDlls()
        {
            try
            {
                Log.WriteMessage("Try to delete old  extension .dll : " + this.DestinationHandlerDllPath);
                this.m_fileSystemHelper.DeleteFile(this.DestinationHandlerDllPath);
                m_fileSystemHelper.DeleteFile(this.DestinationSharpShellDllPath);
                Log.WriteMessage("Old extesion file dll is deleted");
                return true;
            }
            catch (Exception ex)
            {
                this.Log.WriteError("Can't delete old extension .dll path:  " + this.DestinationHandlerDllPath + " restart is required. ", ex);
                return false;
            }
        }
    }
}
