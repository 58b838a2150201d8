namespace Foundation.OS
{
    /// <summary>
    /// Opens the root keys of the machine and classes-root hives. "NoWow" is the 64-bit view;
    /// the other form is the 32-bit (WOW6432Node) view.
    /// </summary>
    public interface IRegistry
    {
        IRegistryKey OpenClassesRootHiveNoWow(bool writable);
        IRegistryKey OpenClassesRootHive(bool writable);
        IRegistryKey OpenMachineHiveNoWow(bool writable);
        IRegistryKey OpenMachineHive(bool writable);
    }
}
