using System;

namespace Foundation.OS
{
    public interface IRegistryKey : IDisposable
    {
        /// <summary>
        /// Null when the key does not exist.
        /// </summary>
        IRegistryKey OpenSubKey(string name, bool writable);

        IRegistryKey CreateSubKey(string name);
        void DeleteSubKeyTree(string name, bool throwOnMissingSubKey);
        void DeleteSubKey(string name, bool throwOnMissingSubKey);
        void SetValue(string name, object value);
    }
}
