/*
 * Installs and removes a shell context-menu extension, which is a managed DLL copied from the
 * source's AddRightClickMenu folder into the destination directory and registered as a COM class
 * in the registry. Install first removes an existing copy whose file version differs from the
 * source. It then copies the DLL and writes the class registration under each class-ID path into
 * four registry views: the machine and classes-root hives, each opened with and without the NoWow
 * variant. It also adds ContextMenuHandlers entries for all files, directories and drives.
 * CheckInstalled reports true only when the file exists, its version matches the source, and every
 * expected class key is present. Uninstall clears the registry first and then deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Foundation.OS;
using Installer.Common.Interfaces;

namespace Installer.Common.Components {
    internal class ShellContextMenu : BaseComponent, IElevatedComponentInstaller {
        /// <summary>
        /// Takes the file-system helper from Factory.Instance; the registry wrapper still comes
        /// from the caller.
        /// </summary>
        public ShellContextMenu(
            string sourceDirectory, string destinationDirectory, IInstallerLog log, IRegistry registryWrapper) : this(
            sourceDirectory, destinationDirectory, log, Factory.Instance.FileSystemHelper, registryWrapper) { }
        public string Name { get; } = "Shell Context Menu";

        /// <summary>
        /// Braced into every class key name and handler subkey name, so clsidPath becomes
        /// Software\Classes\CLSID\{5C145051-...}.
        /// </summary>
        private const string typeGuid = "5C145051-5E59-4E7B-A256-4A589D283A86";
        /// <summary>
        /// RegisterShell writes each of these three paths into all four registry views, so a 64-bit
        /// install creates twelve class keys and a 32-bit install creates eight.
        /// </summary>
        private static readonly string clsidPath = $"Software\\Classes\\CLSID\\{{{typeGuid}}}";
        private static readonly string sysWowClsidPath =
            $"Software\\WOW6432Node\\Classes\\CLSID\\{{{typeGuid}}}";
        private static readonly string shortClsidPath = $"CLSID\\{{{typeGuid}}}";
        private readonly string m_destinationExtensionFile;

        private readonly IFileSystemHelper m_fileSystemHelper;
        private readonly IRegistry m_registry;
        private readonly string m_sourceExtensionFile;

        public ShellContextMenu(
            string sourceDirectory,
            string destinationDirectory,
            IInstallerLog log,
            IFileSystemHelper fileSystem,
            IRegistry registry) :
            base(sourceDirectory, destinationDirectory, log, fileSystem) {
            this.m_fileSystemHelper = fileSystem;
            this.m_registry = registry;
            // The destination DLL sits directly in DestinationDirectory, while the source sits one
            // folder deeper; Install and CheckInstalled compare the file versions of these two
            // paths.
            this.m_destinationExtensionFile = Path.Combine(this.DestinationDirectory, "ShellContextMenu.dll");
            this.m_sourceExtensionFile = Path.Combine(
                this.SourceDirectory, "AddRightClickMenu", "ShellContextMenu.dll");
        }

        /// <summary>
        /// The cheap file-existence check comes first. A version mismatch counts as not installed,
        /// so a newer source DLL makes the component look missing.
        /// </summary>
        public bool CheckInstalled() {
            if (!this.m_fileSystemHelper.FileExists(this.m_destinationExtensionFile)) {
                return false;
            }
            var currentVersion = this.m_fileSystemHelper.GetFileVersion(this.m_destinationExtensionFile);
            var newVersion = this.m_fileSystemHelper.GetFileVersion(this.m_sourceExtensionFile);
            if (newVersion != currentVersion) {
                return false;
            }
            return this.HasRegistryEntry();
        }

        public void AppendTo(ref ApplicationComponents components) => components |= ApplicationComponents.ShellContextMenu;

        public OperationResult Uninstall() {
            // Runs before the file check, so leftover registry keys are removed even when the DLL
            // is already gone.
            this.UnregisterShell();
            var destinationExtensionFile = this.m_destinationExtensionFile;
            if (!this.m_fileSystemHelper.FileExists(destinationExtensionFile)) {
                return OperationResult.Ok;
            }
            try {
                this.Log.WriteMessage($"Removing file : {destinationExtensionFile}");
                this.m_fileSystemHelper.DeleteFile(destinationExtensionFile);
                return OperationResult.Ok;
            }
            catch (Exception ex) {
                this.Log.WriteError($"Error deleting file : {destinationExtensionFile}", ex);
                return OperationResult.RestartRequired;
            }
        }

        public OperationResult Install() {
            try {
                // Only an existing destination file is version-checked; a first install goes
                // straight to the copy.
                if (this.m_fileSystemHelper.FileExists(this.m_destinationExtensionFile)) {
                    var oldVersion = this.m_fileSystemHelper.GetFileVersion(this.m_destinationExtensionFile);
                    var newVersion = this.m_fileSystemHelper.GetFileVersion(this.m_sourceExtensionFile);
                    if (oldVersion != newVersion) {
                        this.Log.WriteMessage($"New version menu detected: {newVersion}");
                        this.Log.WriteMessage("Uninstall old version");
                        // This clears the registry keys and deletes the old DLL; its
                        // OperationResult is not checked, and CopyExtensionDll runs next either
                        // way.
                        this.Uninstall();
                    }
                }
                // The copy happens before registration, and the CodeBase values point at this
                // destination file; a throwing copy skips all registration.
                this.CopyExtensionDll();
                this.RegisterShell(clsidPath);
                // The WOW6432Node key is only written on a 64-bit OS, and HasRegistryEntry
                // only checks it there.
                if (Environment.Is64BitOperatingSystem) {
                    this.RegisterShell(sysWowClsidPath);
                }
                this.RegisterShell(shortClsidPath);
                this.Log.WriteMessage("Menu is installed");
            }
            catch (Exception ex) {
                this.Log.WriteError("Menu not added ", ex);
                // Rethrows after logging, so the caller sees the failure, including a failed
                // copy inside CopyExtensionDll.
                throw;
            }
            // Reached only when no step threw; any failure leaves this method by the rethrow
            // instead.
            return OperationResult.Ok;
        }

        /// <summary>
        /// Delete failures are logged but swallowed; a copy failure is logged and rethrown, so
        /// registration does not proceed when the file was not replaced.
        /// </summary>
        private void CopyExtensionDll() {
            // The pre-delete runs through RetryHelper. If it still fails, the error is logged and
            // the copy below is attempted anyway.
            if (this.m_fileSystemHelper.FileExists(this.m_destinationExtensionFile)) {
                try {
                    this.Log.WriteMessage($"Trying to delete existing file ({this.m_destinationExtensionFile})");
                    RetryHelper.Execute(() => {
                        this.m_fileSystemHelper.DeleteFile(this.m_destinationExtensionFile);
                    });
                }
                catch (Exception ex) {
                    this.Log.WriteError(
                        $"Could not delete current file ({this.m_destinationExtensionFile})", ex);
                }
            }
            this.Log.WriteMessage("Menu copy starts");

            this.Log.WriteMessage(
                $"From {this.m_sourceExtensionFile} to {Environment.NewLine}" +
                $"{this.m_destinationExtensionFile}");
            try {
                RetryHelper.Execute(() => {
                    this.m_fileSystemHelper.CopyFile(this.m_sourceExtensionFile, this.m_destinationExtensionFile);
                });
            }
            catch (Exception ex) {
                this.Log.WriteError($"Could not copy file ({this.m_destinationExtensionFile})", ex);
                throw;
            }
        }

        /// <summary>
        /// All class-ID paths must be present in all four hive views (the WOW6432Node path only on a
        /// 64-bit OS); any single missing key means not registered.
        /// </summary>
        private bool HasRegistryEntry() {
            var hasClsid = this.ShellIsRegistered(clsidPath);
            // On a 32-bit OS the WOW6432Node path counts as present without being looked up.
            var hasWowClsid = !Environment.Is64BitOperatingSystem || this.ShellIsRegistered(sysWowClsidPath);
            var hasShortClsid = this.ShellIsRegistered(shortClsidPath);
            return hasClsid && hasWowClsid && hasShortClsid;
        }

        private void UnregisterShell() {
            // Uses the same pairing as RegisterShell: long paths in the two machine views, short
            // paths in the two classes-root views.
            using (var hklm64 = this.m_registry.OpenMachineHiveNoWow(true)) {
                Unregister(hklm64, longPath: true);
            }
            using (var hklm32 = this.m_registry.OpenMachineHive(true)) {
                Unregister(hklm32, longPath: true);
            }
            using (var hkcr64 = this.m_registry.OpenClassesRootHiveNoWow(true)) {
                Unregister(hkcr64, longPath: false);
            }
            using (var hkcr32 = this.m_registry.OpenClassesRootHive(true)) {
                Unregister(hkcr32, longPath: false);
            }
        }

        /// <summary>
        /// longPath affects only the handler paths; all class-ID paths are deleted from every root.
        /// Missing keys do not throw, so a partly registered state is removed without error.
        /// </summary>
        private static void Unregister(IRegistryKey root, bool longPath) {
            using (root) {
                UnRegisterShellExtensions(root, longPath);
                // Removes the whole class tree, including InprocServer32, its version subkey and
                // ProgId.
                root.DeleteSubKeyTree(clsidPath, throwOnMissingSubKey: false);
                if (Environment.Is64BitOperatingSystem) {
                    root.DeleteSubKeyTree(sysWowClsidPath, throwOnMissingSubKey: false);
                }
                root.DeleteSubKeyTree(shortClsidPath, throwOnMissingSubKey: false);
            }
        }

        /// <summary>
        /// Records one result per registry view and returns true only when all four contain the
        /// key. For example, a key present in three views and missing from the 32-bit classes-root
        /// view gives false.
        /// </summary>
        private bool ShellIsRegistered(string clsidKey) {
            var results = new List<bool>();
            using (var hklm64 = this.m_registry.OpenMachineHiveNoWow(true)) {
                results.Add(IsRegistered(clsidKey, hklm64));
            }
            using (var hklm32 = this.m_registry.OpenMachineHive(true)) {
                results.Add(IsRegistered(clsidKey, hklm32));
            }
            using (var hkcr64 = this.m_registry.OpenClassesRootHiveNoWow(true)) {
                results.Add(IsRegistered(clsidKey, hkcr64));
            }
            using (var hkcr32 = this.m_registry.OpenClassesRootHive(true)) {
                results.Add(IsRegistered(clsidKey, hkcr32));
            }

            var isRegistered = results.TrueForAll(r => r == true);
            return isRegistered;
        }

        private bool IsRegistered(string clsidKey, IRegistryKey root) {
            // Opens read-only; a null result means the key is absent in this view.
            using (var clsidPaths = root.OpenSubKey(clsidKey, false)) {
                return clsidPaths != null;
            }
        }

        /// <summary>
        /// Writes identical class data to all four views; only the longPath flag differs between
        /// the machine and classes-root calls.
        /// </summary>
        private void RegisterShell(string clsidKey) {
            using (var hklm64 = this.m_registry.OpenMachineHiveNoWow(true)) {
                Register(clsidKey,
                         "62C8FE65-4EBB-45e7-B440-6E39B2CDBF29",
                         "ShellContextMenu, Version=1.2.0.0, Culture=neutral, PublicKeyToken=d817f432146c4d4b",
                         "IxreVex.Shell.ContextMenu.ContextMenu",
                         hklm64, longPath: true);
            }
            using (var hklm32 = this.m_registry.OpenMachineHive(true)) {
                Register(clsidKey,
                         "62C8FE65-4EBB-45e7-B440-6E39B2CDBF29",
                         "ShellContextMenu, Version=1.2.0.0, Culture=neutral, PublicKeyToken=d817f432146c4d4b",
                         "IxreVex.Shell.ContextMenu.ContextMenu",
                         hklm32, longPath: true);
            }
            using (var hkcr64 = this.m_registry.OpenClassesRootHiveNoWow(true)) {
                Register(clsidKey,
                         "62C8FE65-4EBB-45e7-B440-6E39B2CDBF29",
                         "ShellContextMenu, Version=1.2.0.0, Culture=neutral, PublicKeyToken=d817f432146c4d4b",
                         "IxreVex.Shell.ContextMenu.ContextMenu",
                         hkcr64, longPath: false);
            }
            using (var hkcr32 = this.m_registry.OpenClassesRootHive(true)) {
                Register(clsidKey,
                         "62C8FE65-4EBB-45e7-B440-6E39B2CDBF29",
                         "ShellContextMenu, Version=1.2.0.0, Culture=neutral, PublicKeyToken=d817f432146c4d4b",
                         "IxreVex.Shell.ContextMenu.ContextMenu",
                         hkcr32, longPath: false);
            }
        }

        /// <summary>
        /// Builds the COM class key. Its default value is the type name, it has an Implemented
        /// Categories subkey named by the braced category id, an InprocServer32 subkey, and a
        /// ProgId subkey. The handler entries follow at the end.
        /// </summary>
        private void Register(string clsidKey,
                                      string implementedCategories,
                                      string assembly,
                                      string typeName,
                                      IRegistryKey root,
                                      bool longPath) {
            this.Log.WriteMessage($"Registering {clsidKey} in {root}");
            using (var clsid = root.CreateSubKey(clsidKey)) {
                clsid.SetValue("", typeName);
                using (var categories = clsid.CreateSubKey("Implemented Categories")) {
                    // Only the subkey's existence is needed, so the handle is disposed at once.
                    categories.CreateSubKey($"{{{implementedCategories}}}").Dispose();
                }
                using (var server = clsid.CreateSubKey("InprocServer32")) {
                    // mscoree.dll is the .NET runtime host, which loads the class named in
                    // Assembly and Class from the CodeBase file.
                    server.SetValue("", "mscoree.dll");
                    server.SetValue("Assembly", assembly);
                    server.SetValue("Class", typeName);
                    server.SetValue(
                        "CodeBase", $"file:///{this.m_destinationExtensionFile}");
                    server.SetValue("RuntimeVersion", "v4.0.30319");
                    server.SetValue("ThreadingModel", "Both");
                    using (var version = server.CreateSubKey("1.0.0.0")) {
                        version.SetValue("Assembly", assembly);
                        version.SetValue("Class", typeName);
                        version.SetValue(
                            "CodeBase", $"file:///{this.m_destinationExtensionFile}");
                        version.SetValue("RuntimeVersion", "v4.0.30319");
                    }
                }
                using (var progid = clsid.CreateSubKey("ProgId")) {
                    progid.SetValue("", typeName);
                }
            }
            // Runs on every Register call, so the same handler keys are rewritten once per class
            // path; the repeated writes set the same default value.
            RegisterShellExtensions(root, longPath);
        }

        /// <summary>
        /// For each shell class it creates &lt;class&gt;\shellex\ContextMenuHandlers\{typeGuid}
        /// with the braced id as its default value. With longPath set and "*", the key is
        /// Software\Classes\*\shellex\ContextMenuHandlers\{5C145051-...}.
        /// </summary>
        private static void RegisterShellExtensions(IRegistryKey root, bool longPath) {
            const string classesPath = @"Software\Classes\";
            foreach (var extensionPath in shellExtensionPaths) {
                var shellExtensionRegPath =
                    $"{extensionPath}\\shellex\\ContextMenuHandlers\\{{{typeGuid}}}";
                var regPath = string.Empty;
                if (longPath) {
                    regPath = $@"{classesPath}{shellExtensionRegPath}";
                }
                else {
                    regPath = shellExtensionRegPath;
                }
                using (var path = root.CreateSubKey(regPath)) {
                    path.SetValue("", $"{{{typeGuid}}}");
                }
            }
        }

        /// <summary>
        /// Deletes only this component's subkey under each ContextMenuHandlers key and leaves other
        /// handlers in place. A class that has no handler key is skipped.
        /// </summary>
        private static void UnRegisterShellExtensions(IRegistryKey root, bool longPath) {
            const string classesPath = @"Software\Classes\";
            foreach (var extensionPath in shellExtensionPaths) {

                var shellExtensionRegPath = $"{extensionPath}\\shellex\\ContextMenuHandlers";
                var regPath = string.Empty;
                if (longPath) {
                    regPath = $@"{classesPath}{shellExtensionRegPath}";
                }
                else {
                    regPath = shellExtensionRegPath;
                }

                using (var path = root.OpenSubKey(regPath, true)) {
                    if (path == null) {
                        continue;
                    }
                    path.DeleteSubKey($"{{{typeGuid}}}", throwOnMissingSubKey: false);
                }
            }
        }

        /// <summary>
        /// "*" covers every file type, while Directory and Drive cover folders and drives in the
        /// shell.
        /// </summary>
        private static readonly string[] shellExtensionPaths = new[] {
            "*", "Directory", "Drive"
        };
    }
}
