/*
 * Installs, checks and removes an Explorer context-menu extension: a .NET library copied from the
 * source directory's AddRightClickMenu folder into the destination directory and registered as a
 * COM in-process server under the classes root. Install compares the file versions of the
 * installed and the source library, uninstalls first when they differ, then copies the library and
 * writes the registry keys. CheckInstalled uses the same version comparison plus the presence of
 * the class key to tell whether a fresh install is needed. Uninstall removes the registry entries
 * before deleting the file and reports RestartRequired when the file cannot be deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Foundation.OS;
using Installer.Common.Interfaces;

namespace Installer.Common.Components
{
  internal class ContextMenu : BaseComponent, IElevatedComponentInstaller
  {
    /// <summary>
    /// Class identifier shared by the CLSID key and the handler key under each shell path;
    /// registration, removal and the installed check all build their paths from it, so changing it
    /// leaves keys written under the old value untouched by Uninstall.
    /// </summary>
    private const string typeGuid = "5C145051-5E59-4E7B-A256-4A589D283A86";
    /// <summary>
    /// Doubled braces in the format string produce literal braces, giving CLSID\{guid} relative to
    /// the classes root.
    /// </summary>
    private static readonly string clsidPath = string.Format(@"CLSID\{{{0}}}", typeGuid);
    /// <summary>
    /// Classes-root entries the handler is attached to: all files (*), folders and drives.
    /// Registration and removal iterate this same array, so an entry added here is both created and
    /// deleted.
    /// </summary>
    private static readonly string[] shellExtensionPaths = {
      "*",
      "Directory",
      "Drive"
    };

    private readonly string m_destinationExtensionFile;
    private readonly IFileSystemHelper m_fileSystemHelper;
    private readonly IRegistry m_registry;
    private readonly string m_sourceExtensionFile;

    /// <summary>
    /// Takes the file-system helper from the shared factory; the second constructor lets a caller
    /// supply its own.
    /// </summary>
    public ContextMenu(string sourceDirectory, string destinationDirectory, IInstallerLog log, IRegistry registryWrapper)
      : this(sourceDirectory, destinationDirectory, log, Factory.Instance.FileSystemHelper, registryWrapper)
    {
    }

    public ContextMenu(string sourceDirectory, string destinationDirectory, IInstallerLog log, IFileSystemHelper fileSystem, IRegistry registry)
      : base(sourceDirectory, destinationDirectory, log, fileSystem)
    {
      m_fileSystemHelper = fileSystem;
      m_registry = registry;
      // The installed library sits directly in the destination directory, while the source copy
      // lives in an AddRightClickMenu subfolder.
      m_destinationExtensionFile = Path.Combine(DestinationDirectory, "ShellContextMenu.dll");
      m_sourceExtensionFile = Path.Combine(SourceDirectory, "AddRightClickMenu", "ShellContextMenu.dll");
    }

    public string Name
    {
      get { return "Shell Context Menu"; }
    }

    /// <summary>
    /// Returns true only when the installed library exists, its file version equals the source
    /// library's, and the CLSID key is present; the handler keys under each shell path are not
    /// checked.
    /// </summary>
    public bool CheckInstalled()
    {
      if (!m_fileSystemHelper.FileExists(m_destinationExtensionFile))
      {
        return false;
      }

      var currentVersion = m_fileSystemHelper.GetFileVersion(m_destinationExtensionFile);
      var newVersion = m_fileSystemHelper.GetFileVersion(m_sourceExtensionFile);

      // A mismatch in either direction counts as not installed, so an older source library also
      // triggers a reinstall.
      if (newVersion != currentVersion)
      {
        return false;
      }

      return HasRegistryEntry();
    }

    /// <summary>
    /// Sets the ShellContextMenu flag in the caller's flag set without clearing other bits.
    /// </summary>
    public void AppendTo(ref ApplicationComponents components)
    {
      components = components | ApplicationComponents.ShellContextMenu;
    }

    /// <summary>
    /// Registry entries are removed first even when the file is already gone, so a half-removed
    /// install is still cleaned up. A failed delete is logged and returned as RestartRequired
    /// instead of being thrown.
    /// </summary>
    public OperationResult Uninstall()
    {
      UnregisterShell();

      if (!m_fileSystemHelper.FileExists(m_destinationExtensionFile))
      {
        return OperationResult.Ok;
      }

      try
      {
        Log.WriteMessage(string.Format("Removing file : {0}", m_destinationExtensionFile));
        m_fileSystemHelper.DeleteFile(m_destinationExtensionFile);
        Log.WriteMessage("------------------------------------------------------------------------------");
        return OperationResult.Ok;
      }
      catch (Exception ex)
      {
        Log.WriteError(string.Format("Error deleting file : {0}", m_destinationExtensionFile), ex);
        return OperationResult.RestartRequired;
      }
    }

    /// <summary>
    /// When an installed library's version differs from the source, the old one is fully
    /// uninstalled first and any non-Ok result is returned without copying. Copy and registration
    /// failures are logged and rethrown, so the caller gets an exception, not a result code.
    /// </summary>
    public OperationResult Install()
    {
      try
      {
        if (m_fileSystemHelper.FileExists(m_destinationExtensionFile))
        {
          var currentVersion = m_fileSystemHelper.GetFileVersion(m_destinationExtensionFile);
          var newVersion = m_fileSystemHelper.GetFileVersion(m_sourceExtensionFile);

          if (currentVersion != newVersion)
          {
            Log.WriteMessage("New version menu detected: " + newVersion);
            Log.WriteMessage("Uninstall old version");
            var uninstallResult = Uninstall();
            if (uninstallResult != OperationResult.Ok)
            {
              return uninstallResult;
            }
          }
        }

        CopyExtensionDll();
        Log.WriteMessage("Registering");
        RegisterShell();
        Log.WriteMessage("Menu is installed");
      }
      catch (Exception e)
      {
        Log.WriteError("Menu not added ", e);
        throw;
      }

      Log.WriteMessage("------------------------------------------------------------------------------");
      return OperationResult.Ok;
    }

    /// <summary>
    /// An existing file is deleted first and the library is then copied. A deletion error is
    /// logged; a copy error is logged and thrown.
    /// </summary>
    private void CopyExtensionDll()
    {
      if (m_fileSystemHelper.FileExists(m_destinationExtensionFile))
      {
        try
        {
          Log.WriteMessage(string.Format("Trying to delete existing file ({0})", m_destinationExtensionFile));
          // A delete failure is only logged here; the copy that follows then determines whether
          // the step fails.
          RetryHelper.Execute(() => m_fileSystemHelper.DeleteFile(m_destinationExtensionFile));
        }
        catch (Exception ex)
        {
          Log.WriteError(string.Format("Could not delete current file ({0})", m_destinationExtensionFile), ex);
        }
      }

      Log.WriteMessage("Menu copy starts");
      Log.WriteMessage(string.Format("From {0} to {1}{2}", m_sourceExtensionFile, Environment.NewLine,
        m_destinationExtensionFile));

      try
      {
        RetryHelper.Execute(() => m_fileSystemHelper.CopyFile(m_sourceExtensionFile, m_destinationExtensionFile));
      }
      catch (Exception ex)
      {
        Log.WriteError(string.Format("Could not copy file ({0})", m_destinationExtensionFile), ex);
        throw;
      }
    }

    private bool HasRegistryEntry()
    {
      return ShellIsRegistered(clsidPath);
    }

    private void UnregisterShell()
    {
      // Opened through the same writable classes-root opener that registration uses, so removal
      // works on the same keys that were written.
      using (var hkcr = m_registry.OpenClassesRootHiveNoWow(true))
      {
        Unregister(hkcr);
      }
      Log.WriteMessage("Unregistered");
    }

    /// <summary>
    /// Disposes the passed key itself. Handler keys under each shell path are deleted before the
    /// CLSID tree.
    /// </summary>
    private static void Unregister(IRegistryKey root)
    {
      using (root)
      {
        UnRegisterShellExtensions(root);
        root.DeleteSubKeyTree(clsidPath, false);
      }
    }

    /// <summary>
    /// Collects the single check into a list and requires every entry to be true; with one entry
    /// the result equals IsRegistered for the classes root.
    /// </summary>
    private bool ShellIsRegistered(string clsidKey)
    {
        List<bool> results = new List<bool>();
      using (var hkcr = m_registry.OpenClassesRootHiveNoWow(true))
      {
        results.Add(IsRegistered(clsidKey, hkcr));
      }

      var allRegistered = results.TrueForAll(r=> r);
        return allRegistered;
    }

    private bool IsRegistered(string clsidKey, IRegistryKey root)
    {
      // Opened read-only; a null key means the CLSID key is absent, and the using block disposes
      // the key when one was found.
      using (var keyCLSID = root.OpenSubKey(clsidKey, false))
      {
        return keyCLSID != null;
      }
    }

    private void RegisterShell()
    {
      using (var hkcr = m_registry.OpenClassesRootHiveNoWow(true))
      {
        Register(hkcr);
      }
      Log.WriteMessage("Registered");
    }

    /// <summary>
    /// Writes the registration for a .NET COM server: mscoree.dll as the in-process server, with
    /// Assembly, Class, CodeBase and RuntimeVersion telling the runtime which managed class to
    /// load. CodeBase points at the copied library, so the file must already be at the destination;
    /// handler keys are added last.
    /// </summary>
    private void Register(IRegistryKey root)
    {
      using (var keyCLSID = root.CreateSubKey(clsidPath))
      {
        keyCLSID.SetValue("", "IxreVex.Shell.ContextMenu.ContextMenu");

        using (var keyInprocServer32 = keyCLSID.CreateSubKey(@"InprocServer32"))
        {
          keyInprocServer32.SetValue("", "mscoree.dll");
          keyInprocServer32.SetValue("Assembly", "ShellContextMenu, Version=1.2.0.0, Culture=neutral, PublicKeyToken=d817f432146c4d4b");
          keyInprocServer32.SetValue("Class", "IxreVex.Shell.ContextMenu.ContextMenu");
          keyInprocServer32.SetValue("CodeBase", string.Format("file:///{0}", m_destinationExtensionFile));
          keyInprocServer32.SetValue("RuntimeVersion", "v4.0.30319");
          keyInprocServer32.SetValue("ThreadingModel", "Both");
        }
      }
      RegisterShellExtensions(root);
    }

    private static void RegisterShellExtensions(IRegistryKey root)
    {
      foreach (var extensionPath in shellExtensionPaths)
      {
        // For Directory this gives Directory\shellex\ContextMenuHandlers\{guid}; the key is
        // created without values, its name being the braced class identifier.
        var regPath = string.Format(@"{0}\shellex\ContextMenuHandlers\{{{1}}}", extensionPath, typeGuid);
        root.CreateSubKey(regPath);
      }
    }

    private static void UnRegisterShellExtensions(IRegistryKey root)
    {
      foreach (var extensionPath in shellExtensionPaths)
      {
        var regPath = string.Format(@"{0}\shellex\ContextMenuHandlers\{{{1}}}", extensionPath, typeGuid);
        root.DeleteSubKeyTree(regPath, false);
      }
    }
  }
}
