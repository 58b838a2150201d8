using Microsoft.Win32;

namespace Foundation.OS
{
    /// <summary>
    /// IRegistry over Microsoft.Win32. A base key is always opened as writable as the process
    /// rights allow, so the writable flag has no effect on it.
    /// </summary>
    internal class RegistryWrapper : IRegistry
    {
        public IRegistryKey OpenClassesRootHiveNoWow(bool writable)
        {
            return Open(RegistryHive.ClassesRoot, RegistryView.Registry64);
        }

        public IRegistryKey OpenClassesRootHive(bool writable)
        {
            return Open(RegistryHive.ClassesRoot, RegistryView.Registry32);
        }

        public IRegistryKey OpenMachineHiveNoWow(bool writable)
        {
            return Open(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        public IRegistryKey OpenMachineHive(bool writable)
        {
            return Open(RegistryHive.LocalMachine, RegistryView.Registry32);
        }

        private static IRegistryKey Open(RegistryHive hive, RegistryView view)
        {
            return new RegistryKeyWrapper(RegistryKey.OpenBaseKey(hive, view));
        }
    }
}
