/*
 * Implements an Explorer context-menu handler on top of BaseContextMenu. When the shell asks for
 * the menu, AssembleMenu queries a status service over a named pipe for the selected path. It then
 * builds one root item with a child for each returned action, and clicking a child sends
 * InvokeAction back over a fresh channel. Icon bitmaps are cached through weak references in a
 * repository shared by all instances, while each menu instance keeps strong references to them.
 * _menuReady, set by AssembleMenu, gates ShouldDisplayMenu, which BaseContextMenu checks right
 * after AssembleMenu returns.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace IxreVex.Shell.ContextMenu
{
    /// <summary>
    /// Registers and Unregister the Shell Extension.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("5C145051-5E59-4E7B-A256-4A589D283A86")]
    public class ContextMenu : Utils.ShellContextMenu.BaseContextMenu
    {
        /// <summary>
        /// Strong references to every bitmap handed to a menu item; the repository holds only weak
        /// ones, so without this list the handle could be finalized and its bitmap deleted while
        /// the menu still uses the raw pointer.
        /// </summary>
        private readonly System.Collections.Generic.List<SafeBitmapHandle> _iconsHardReferences = new System.Collections.Generic.List<SafeBitmapHandle>();
        /// <summary>
        /// Static, so every ContextMenu instance in the process shares one cache.
        /// </summary>
        private static readonly IconsRepository IconsRepository = new IconsRepository();
        private bool _menuReady = false;

        /// <summary>
        /// Runs during COM registration and adds this class's GUID as a handler under the current
        /// user's classes for the "*", Directory and Drive keys, so the menu appears for files,
        /// folders and drive roots.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            Utils.ShellContextMenu.RegisterContextMenu.Register("*", t.GUID);
            Utils.ShellContextMenu.RegisterContextMenu.Register("Directory", t.GUID);
            Utils.ShellContextMenu.RegisterContextMenu.Register("Drive", t.GUID);
        }


        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            Utils.ShellContextMenu.RegisterContextMenu.Unregister("*", t.GUID);
            Utils.ShellContextMenu.RegisterContextMenu.Unregister("Directory", t.GUID);
            Utils.ShellContextMenu.RegisterContextMenu.Unregister("Drive", t.GUID);
        }


        public override void AssembleMenu()
        {
            // Collects step markers that are written to the event log on each exit path, so a
            // failed run shows which stage it reached.
            var runLog = string.Empty;

            // Cleared first so that any early return leaves the menu hidden.
            _menuReady = false;
            ClientPC.IPC.ItemInfo info;

            // Query client UI service
            try
            {
                runLog = runLog + "AssembleMenu1" + Environment.NewLine;

                // A new channel is opened for each query; if nothing listens on the pipe or the
                // call fails, the catch logs and returns with no menu. FileName was set by
                // QueryContextMenu before it called AssembleMenu.
                using (var factory = new System.ServiceModel.ChannelFactory<ClientPC.IPC.IStatusService>(
                    new System.ServiceModel.NetNamedPipeBinding(),
                    new System.ServiceModel.EndpointAddress(ClientPC.IPC.Utilities.StatusServiceFullPath)))
                {
                    var proxy = factory.CreateChannel();
                    info = proxy.QueryItemInfo(FileName);
                    factory.Close();
                }

                runLog = runLog + "AssembleMenu2" + Environment.NewLine;
            }
            catch (Exception ex)
            {
                runLog = runLog + "AssembleMenu3 " + ex + Environment.NewLine;
                ShellContextMenu.Log.LogMessage(runLog);
                return;
            }


            // Build menu
            try
            {
                runLog = runLog + "AssembleMenu4" + Environment.NewLine;

                // A null or empty root name means there is nothing to show, so _menuReady stays
                // false.
                if (string.IsNullOrEmpty(info.RootNode.Name))
                {
                    ShellContextMenu.Log.LogMessage(runLog);
                    return;
                }

                var menu = new Utils.ShellContextMenu.MenuItems(info.RootNode.Name, 0, false, 
                    GetIconHandle(info.RootNode.IconPath));
                InsertMenu(menu);

                // Enabled only when at least one action was added; this matters only for a
                // childless root, since BuildMenus applies IsEnabled to leaf items and not to
                // popups.
                menu.IsEnabled = CreateSubMenus(menu, FileName, info.InternalId, info.Actions);
                _menuReady = true;

                runLog = runLog + "AssembleMenu5" + Environment.NewLine;
            }
            catch (Exception ex)
            {
                ShellContextMenu.Log.LogMessage($"AssembleMenu(), Exception: {ex}");
            }
            
            ShellContextMenu.Log.LogMessage(runLog);
        }

        internal override bool ShouldDisplayMenu(string filename)
        {
            // Shows the menu only if the last AssembleMenu finished building it and the base check
            // passes.
            return _menuReady && base.ShouldDisplayMenu(filename);
        }

        /// <summary>
        /// Each action becomes a child whose Location is its array index. BuildMenus gives a leaf
        /// the command ID Location plus idCmdFirst and stores it in hsIDCommand under Location, so
        /// with idCmdFirst 100, three actions get IDs 100 to 102, and a click on the second maps
        /// back through offset 1.
        /// </summary>
        private bool CreateSubMenus(Utils.ShellContextMenu.MenuItems root, string path, string itemId,
            ClientPC.IPC.Action[] actions)
        {
            if (actions == null || actions.Length == 0)
                return false;

            for (var i = 0; i < actions.Length; ++i)
                AddMenu(root, new RemoteMenuItem(path, itemId, actions[i].Type, actions[i].Name, i, GetIconHandle(actions[i].IconPath)));

            return true;
        }

        /// <summary>
        /// Returns IntPtr.Zero when there is no icon or loading failed; otherwise it records the
        /// SafeBitmapHandle before exposing the raw handle, since DangerousGetHandle adds no
        /// reference of its own.
        /// </summary>
        private IntPtr GetIconHandle(string path)
        {
            var iconHandle = IconsRepository.GetIconHandle(path);

            var handle = IntPtr.Zero;

            if (iconHandle != null)
            {
                _iconsHardReferences.Add(iconHandle);
                handle = iconHandle.DangerousGetHandle();
            }

            return handle;
        }
    }



    /// <summary>
    /// Maps icon file paths to weak references of loaded bitmaps, keyed case-insensitively so
    /// differently cased spellings of one path share an entry.
    /// </summary>
    class IconsRepository
    {
        private readonly System.Collections.Generic.Dictionary<string, System.WeakReference<SafeBitmapHandle>> _cache
            = new System.Collections.Generic.Dictionary<string, WeakReference<SafeBitmapHandle>>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// A missing file yields null and is never cached, so it is checked again on each call;
        /// load exceptions are logged and also yield null.
        /// </summary>
        public SafeBitmapHandle GetIconHandle(string path)
        {
            // Empty icon
            if (string.IsNullOrEmpty(path))
                return null;

            // Try to find in memory
            SafeBitmapHandle handle;
            if (TryGetCachedValue(path, out handle))
                return handle;

            // Not found in cache, try to load file from disk
            try
            {
                handle = LoadIconFromFile(path);

                CacheNewlyLoadedBitmap(path, ref handle);
            }
            catch (Exception ex)
            {
                ShellContextMenu.Log.LogMessage($"GetIconHandle({path}),Exception: {ex}");
                return null;
            }

            return handle;
        }

        /// <summary>
        /// Succeeds only for an entry whose target is still alive, open and valid. Stale entries
        /// are removed, so a later Add for the same path cannot hit a duplicate key, and the
        /// re-entrant lock lets CacheNewlyLoadedBitmap call this while holding it.
        /// </summary>
        private bool TryGetCachedValue(string path, out SafeBitmapHandle handle)
        {
            handle = null;
            lock (_cache)
            {
                WeakReference<SafeBitmapHandle> weakReference;
                if (!_cache.TryGetValue(path, out weakReference))
                    return false;

                // Weak reference is still there
                if (weakReference.TryGetTarget(out handle) && !handle.IsClosed && !handle.IsInvalid)
                    return true;

                // Dead weak reference or closed handle, drop it
                _cache.Remove(path);
                return false;
            }
        }

        /// <summary>
        /// Loading happens outside the lock, so two threads can load the same path; whichever
        /// publishes second swaps in the cached handle through the ref parameter and disposes its
        /// own copy in finally, after the lock is released.
        /// </summary>
        private void CacheNewlyLoadedBitmap(string path, ref SafeBitmapHandle newlyCreatedBitmapHandle)
        {
            SafeBitmapHandle redundantHandle = null;

            try
            {
                lock (_cache)
                {
                    SafeBitmapHandle concurrentLoad;
                    if (TryGetCachedValue(path, out concurrentLoad))
                    {
                        // Another thread put it in cache in the meantime
                        // Return it for the caller to use
                        redundantHandle = newlyCreatedBitmapHandle;
                        newlyCreatedBitmapHandle = concurrentLoad;

                        // The finally block will clean up the redundant handle
                        return;
                    }

                    // Not found in cache, store it as weak reference
                    if (newlyCreatedBitmapHandle != null)
                        _cache.Add(path, new WeakReference<SafeBitmapHandle>(newlyCreatedBitmapHandle));
                }
            }
            finally
            {
                if (redundantHandle != null)
                    redundantHandle.Dispose();
            }
        }

        /// <summary>
        /// Returns null when the file does not exist. The directory is shortened with
        /// ToShortPathName and rejoined with the file name. GetHbitmap creates a separate GDI
        /// bitmap, which stays valid after the Bitmap is disposed.
        /// </summary>
        private SafeBitmapHandle LoadIconFromFile(string filePath)
        {
            SafeBitmapHandle result = null;

            if (System.IO.File.Exists(filePath))
            {
                using (var bitmap = new System.Drawing.Bitmap(
                    string.Format(@"{0}\{1}",
                        Utils.ShellContextMenu.Win32.ToShortPathName(System.IO.Path.GetDirectoryName(filePath)),
                        System.IO.Path.GetFileName(filePath))))
                {
                    result = new SafeBitmapHandle(bitmap.GetHbitmap());
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Owns a GDI bitmap handle and frees it with DeleteObject once, when disposed or finalized;
    /// zero and -1 count as invalid and are never released.
    /// </summary>
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
    public class SafeBitmapHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public SafeBitmapHandle(IntPtr handle)
            : base(true)
        {
            this.handle = handle;
        }

        protected override bool ReleaseHandle()
        {
            return DeleteObject(handle);
        }
    }


    /// <summary>
    /// Leaf item bound to one action; InvokeCommand reaches Execute through DoAction and the Click
    /// event wired in the constructor.
    /// </summary>
    class RemoteMenuItem : Utils.ShellContextMenu.MenuItems
    {
        private readonly ClientPC.IPC.ActionType _actionType;
        private readonly string _internalId;
        private readonly string _path;

        public RemoteMenuItem(string path, string itemId, ClientPC.IPC.ActionType actionType, string actionName, int location, IntPtr iconHwnd)
            : base(actionName ?? "<unknown>", location, false, iconHwnd)
        {
            _path = path;
            _actionType = actionType;
            _internalId = itemId;

            this.Click += Execute;

            // None entries are shown but greyed out.
            IsEnabled = _actionType != ClientPC.IPC.ActionType.None;
        }

        /// <summary>
        /// Opens a fresh channel for each click; failures are only logged, so InvokeCommand still
        /// reports success to the shell.
        /// </summary>
        private void Execute()
        {
            try
            {
                using (var factory = new System.ServiceModel.ChannelFactory<ClientPC.IPC.IStatusService>(
                    new System.ServiceModel.NetNamedPipeBinding(),
                    new System.ServiceModel.EndpointAddress(ClientPC.IPC.Utilities.StatusServiceFullPath)))
                {
                    var proxy = factory.CreateChannel();
                    proxy.InvokeAction(_actionType, _path, _internalId);
                    factory.Close();
                }
            }
            catch (Exception ex)
            {
                ShellContextMenu.Log.LogMessage($"ExecuteAction(), Action: {_actionType}, Item: {_internalId} ,Exception: {ex}");
            }
        }
    }
}
