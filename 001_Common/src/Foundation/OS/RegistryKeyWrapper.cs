using Microsoft.Win32;

namespace Foundation.OS
{
    internal class RegistryKeyWrapper : IRegistryKey
    {
        private readonly RegistryKey _key;

        /// <summary>
        /// Takes over the key: Dispose of this wrapper closes it.
        /// </summary>
        public RegistryKeyWrapper(RegistryKey key)
        {
            _key = key;
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            return Wrap(_key.OpenSubKey(name, writable));
        }

        public IRegistryKey CreateSubKey(string name)
        {
            return Wrap(_key.CreateSubKey(name));
        }

        public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
        {
            _key.DeleteSubKeyTree(name, throwOnMissingSubKey);
        }

        public void DeleteSubKey(string name, bool throwOnMissingSubKey)
        {
            _key.DeleteSubKey(name, throwOnMissingSubKey);
        }

        public void SetValue(string name, object value)
        {
            _key.SetValue(name, value);
        }

        /// <summary>
        /// The wrapper must not be used after this call.
        /// </summary>
        public void Dispose()
        {
            _key.Dispose();
        }

        public override string ToString()
        {
            return _key.ToString();
        }

        /// <summary>
        /// A missing subkey stays null, so callers test for null instead of getting an empty
        /// wrapper.
        /// </summary>
        private static IRegistryKey Wrap(RegistryKey key)
        {
            return key == null ? null : new RegistryKeyWrapper(key);
        }
    }
}
