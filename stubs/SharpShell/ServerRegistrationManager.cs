// Stand-in for SharpShell: registration of an icon-overlay server in the registry (Mono emulates
// it). Install writes the COM class (HKCR\CLSID\{guid}, run by mscoree), register adds the
// overlay identifier the shell reads (HKLM\...\ShellIconOverlayIdentifiers\<type name>).
// Written from the callers.
using Microsoft.Win32;

namespace SharpShell.ServerRegistration
{
    public enum RegistrationType
    {
        OS32Bit,
        OS64Bit
    }

    /// <summary>
    /// PartiallyRegistered: the class is installed but not registered with the shell.
    /// </summary>
    public enum ServerRegistationType
    {
        PartiallyRegistered,
        Registered
    }

    public class ShellExtensionRegistrationInfo
    {
        public ServerRegistationType ServerRegistationType { get; set; }
    }

    public static class ServerRegistrationManager
    {
        private const string OverlayIdentifiersPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";

        public static void InstallServer(ISharpShellServer server, RegistrationType registrationType, bool codeBase)
        {
            var type = server.GetType();
            using (var classesRoot = OpenBaseKey(RegistryHive.ClassesRoot, registrationType))
            using (var classKey = classesRoot.CreateSubKey(ClassPath(server)))
            {
                var displayName = (Attributes.DisplayNameAttribute)System.Attribute.GetCustomAttribute(type, typeof(Attributes.DisplayNameAttribute));
                classKey.SetValue("", displayName?.DisplayName ?? type.Name);
                using (var inprocServer = classKey.CreateSubKey("InprocServer32"))
                {
                    inprocServer.SetValue("", "mscoree.dll");
                    inprocServer.SetValue("ThreadingModel", "Both");
                    inprocServer.SetValue("Class", type.FullName);
                    inprocServer.SetValue("Assembly", type.Assembly.FullName);
                    inprocServer.SetValue("RuntimeVersion", type.Assembly.ImageRuntimeVersion);
                    if (codeBase)
                        inprocServer.SetValue("CodeBase", type.Assembly.CodeBase);
                }
            }
        }

        /// <summary>
        /// False when the class was not installed.
        /// </summary>
        public static bool UninstallServer(ISharpShellServer server, RegistrationType registrationType)
        {
            using (var classesRoot = OpenBaseKey(RegistryHive.ClassesRoot, registrationType))
            {
                using (var classKey = classesRoot.OpenSubKey(ClassPath(server)))
                {
                    if (classKey == null)
                        return false;
                }
                classesRoot.DeleteSubKeyTree(ClassPath(server), false);
                return true;
            }
        }

        /// <summary>
        /// Every server is written here as an icon overlay; SharpShell registers each kind of
        /// server under the keys of that kind.
        /// </summary>
        public static void RegisterServer(ISharpShellServer server, RegistrationType registrationType)
        {
            using (var localMachine = OpenBaseKey(RegistryHive.LocalMachine, registrationType))
            using (var identifierKey = localMachine.CreateSubKey(IdentifierPath(server)))
            {
                identifierKey.SetValue("", server.GetType().GUID.ToString("B").ToUpperInvariant());
            }
        }

        public static void UnregisterServer(ISharpShellServer server, RegistrationType registrationType)
        {
            using (var localMachine = OpenBaseKey(RegistryHive.LocalMachine, registrationType))
            {
                localMachine.DeleteSubKeyTree(IdentifierPath(server), false);
            }
        }

        /// <summary>
        /// Null when the class is not installed.
        /// </summary>
        public static ShellExtensionRegistrationInfo GetServerRegistrationInfo(ISharpShellServer server, RegistrationType registrationType)
        {
            using (var classesRoot = OpenBaseKey(RegistryHive.ClassesRoot, registrationType))
            using (var classKey = classesRoot.OpenSubKey(ClassPath(server)))
            {
                if (classKey == null)
                    return null;
            }

            using (var localMachine = OpenBaseKey(RegistryHive.LocalMachine, registrationType))
            using (var identifierKey = localMachine.OpenSubKey(IdentifierPath(server)))
            {
                return new ShellExtensionRegistrationInfo
                {
                    ServerRegistationType = identifierKey == null ? ServerRegistationType.PartiallyRegistered : ServerRegistationType.Registered
                };
            }
        }

        private static string ClassPath(ISharpShellServer server)
        {
            return @"CLSID\" + server.GetType().GUID.ToString("B").ToUpperInvariant();
        }

        private static string IdentifierPath(ISharpShellServer server)
        {
            return OverlayIdentifiersPath + @"\" + server.GetType().Name;
        }

        private static RegistryKey OpenBaseKey(RegistryHive hive, RegistrationType registrationType)
        {
            return RegistryKey.OpenBaseKey(hive, registrationType == RegistrationType.OS64Bit ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
