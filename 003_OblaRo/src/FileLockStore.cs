using System.Collections.Generic;
using System.Linq;

namespace OblaRo
{
    /// <summary>
    /// Thread-safe list of active file locks. The lock object is static, so all instances share one
    /// lock.
    /// </summary>
    class FileLockStore
    {
        private static readonly object _lock = new object();

        private readonly List<FileLockStoreItem> _items;
        public FileLockStore()
        {
            _items = new List<FileLockStoreItem>();
        }

        public void Add(FileLockStoreItem lockStoreItem)
        {
            lock (_lock)
            {
                _items.Add(lockStoreItem);
            }
        }

        public FileLockStoreItem FindByFileName(string fileName)
        {
            lock (_lock)
            {
                // The stored name matches when it equals the query, or when its last path segment
                // equals a bare file name (the lock-removed journal passes PublicName). Part of a
                // name does not match. The first match in insertion order wins; null is returned
                // if nothing matches.
                return _items.FirstOrDefault(i => i.FileName == fileName || i.FileName.EndsWith("\\" + fileName));
            }
        }

        public void Remove(FileLockStoreItem lockStoreItem)
        {
            lock (_lock)
            {
                // Removing an item that is absent does nothing. Equality is by reference, since
                // the item does not override Equals.
                if (_items.Contains(lockStoreItem))
                    _items.Remove(lockStoreItem);
            }
        }
    }
}
