using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Myint = System.Int32;
using Mybool = System.Boolean;
using Myint_ptr = System.IntPtr;

namespace Utils.ShellContextMenu
{
    /// <summary>
    /// BaseContextMenu is base abstract class for implementing shell extension interface functions.
    /// 
    /// Derive your context menu handler from this BaseContextMenu.This class contains all the basic functions needed  
    /// to interact with Windows. 
    /// 
    /// </summary>
    public abstract class BaseContextMenu : Win32.IContextMenu, Win32.IShellExtInit
    {

        /// <summary>
        ///  This hold drop file pointer
        /// </summary>
        private Myint_ptr drop = IntPtr.Zero;

        /// <summary>
        /// This hold data object interface used to retrive files info
        /// </summary>
        private IDataObject dataObject;

        /// <summary>
        ///  Hashtable to hold all menuids and the corresponding menus 
        /// </summary>
        private Hashtable hsIDCommand = new Hashtable();

        /// <summary>
        /// Base position in main menu 
        /// </summary>
        private int basePosition = 0;


        /// <summary>
        /// Base position of current menu
        /// </summary>
        private int currentPosition = 0;

        /// <summary>
        /// MenuItems list
        /// </summary>
        private MenuItems menus = new MenuItems();

        /// <summary>
        /// Root intpointer
        /// </summary>
        private readonly IntPtr roolIntPtr = IntPtr.Zero;


        /// <summary>
        /// Set this value in constructor to allow multi-select operation
        /// </summary>
        private Mybool allowMultiSelect = false;

        /// <summary>
        /// Builds the menu items for the current file
        /// </summary>
        public abstract void AssembleMenu();


        /// <summary>
        /// Allows multi-file selection
        /// </summary>
        public bool AllowMultiSelect
        {
            get
            {
                return allowMultiSelect;
            }

            set
            {
                allowMultiSelect = value;
            }
        }


        private string _fileName;

        /// <summary>
        /// Current file name
        /// </summary>
        public string FileName => _fileName;


        public BaseContextMenu()
        {
            this.drop = IntPtr.Zero;
        }


        /// <summary>
        /// Recursive funciton to find parent menu in given side menu
        /// </summary>
        /// <param name="menuContainer">Side container</param>
        /// <param name="parentMenu">Main container</param>
        /// <param name="foundMenu"></param>
        private void GetParentMenu(MenuItems menuContainer, MenuItems parentMenu, ref MenuItems foundMenu)
        {
            // Keeps searching after a match, so if the same instance appears more than once the
            // last one visited is the one returned.
            foreach (MenuItems menu in menuContainer)
            {
                if (menu == parentMenu)
                {
                    foundMenu = menu;
                }
                else
                {
                    if (menu != null && menu.Count > 0)
                        GetParentMenu(menu, parentMenu, ref foundMenu);
                }
            }

        }
        #region IShellExtInit Members

        /// <summary>
        /// Hook for subclasses to hide the menu after it has been assembled; the base class always
        /// shows it.
        /// </summary>
        internal virtual bool ShouldDisplayMenu(string filename)
        {
            return true;
        }

        #endregion


        #region IContextMenu Members

        /// <summary>
        /// Per the shell contract the return value is the number of command ids used; here it is
        /// the count of items walked by BuildMenus, or 0 when nothing was added.
        /// </summary>
        Myint Win32.IContextMenu.QueryContextMenu(Win32.HMenu hMenu, uint indexMenu, uint idCmdFirst, int idCmdLast, Win32.ContextMenuFlag uFlags)
        {
            // Every command id given to the shell is an item Location offset by this value;
            // InvokeCommand receives that offset back out.
            basePosition = (int)idCmdFirst;
            currentPosition = 0;

            // Adds items for a normal menu or an Explorer tree menu, and skips calls that ask only
            // for the default verb or only for verbs.
            if (0 == (uFlags & Win32.ContextMenuFlag.CMF_DEFAULTONLY) && 0 == (uFlags & Win32.ContextMenuFlag.CMF_VERBSONLY) &&
                 0 == (uFlags & Win32.ContextMenuFlag.CMF_NOVERBS) || 0 != (uFlags & Win32.ContextMenuFlag.CMF_EXPLORE))
            {
                // only a single selected item is handled
                uint fileCount = Win32.DragQueryFileW(drop, 0xFFFFFFFF, null, 0);
                // Passing 0xFFFFFFFF as the index returns the file count; any count other than
                // one, including zero from a missing drop handle, adds no menu.
                if (fileCount == 1)
                {
                    // Paths longer than 4096 characters are truncated by DragQueryFileW.
                    StringBuilder buff = new StringBuilder(4096);
                    Win32.DragQueryFileW(drop, 0, buff, buff.Capacity);
                    _fileName = buff.ToString();

                    // AssembleMenu must run before ShouldDisplayMenu because subclasses may set
                    // their display flag inside it.
                    hsIDCommand.Clear();
                    menus.Clear();
                    AssembleMenu();

                    if (ShouldDisplayMenu(FileName))
                        BuildMenus(hMenu, menus);

                }
            }

            return currentPosition;
        }

        void Win32.IContextMenu.GetCommandString(UInt32 idCmd, UInt32 uFlags, Myint_ptr pwReserved, Myint_ptr pszName, UInt32 cchMax)
        {
            Win32.GCSFlags flags = (Win32.GCSFlags)uFlags;

        }

        /// <summary>
        /// Called when user selects our menu option
        /// Implement here menu clicking action.
        /// </summary>
        /// <param name="pici"></param>
        /// <returns></returns>
        Myint Win32.IContextMenu.InvokeCommand(Myint_ptr pici)
        {
            try
            {

                Win32.CMINVOKECOMMANDINFO ici = (Win32.CMINVOKECOMMANDINFO)
                    Marshal.PtrToStructure(
                    pici, typeof(Win32.CMINVOKECOMMANDINFO));

                // Verb is read as an integer offset from idCmdFirst, which matches the Location
                // key stored in hsIDCommand; a verb string pointer or unknown id simply finds
                // nothing.
                var id = (hsIDCommand[ici.verb.ToInt32()] as MenuItems);
                if (id != null)//only perform if item is handled
                {
                    id.DoAction();
                }
                // Returns S_OK even when the id is not ours; any exception becomes 1 (S_FALSE).
                return 0;
            }
            catch (Exception ex)
            {
                return 1;
            }
        }
        #endregion




        #region IShellExtInit Members

        /// <summary>
        /// Called by the shell before QueryContextMenu; keeps the CF_HDROP global handle that
        /// QueryContextMenu later reads with DragQueryFileW.
        /// </summary>
        public void Initialize(IntPtr pidlFolder, IntPtr lpdobj, IntPtr hkeyProgID)
        {

            try
            {
                this.dataObject = null;

                // Get the dataObject

                if (lpdobj != (IntPtr)0)
                {
                    //define where I want the data from, and what type

                    FORMATETC fmt = new FORMATETC
                    {
                        cfFormat = (short)Win32.CLIPFORMAT.CF_HDROP,
                        ptd = (IntPtr)0,
                        dwAspect = DVASPECT.DVASPECT_CONTENT,
                        lindex = -1,
                        tymed = TYMED.TYMED_HGLOBAL
                    };

                    // The medium is not released here because drop still points into it.
                    STGMEDIUM stg = new STGMEDIUM();

                    // The dataobject is retrieved in FORMATETC structure representation

                    dataObject = (IDataObject)Marshal.GetObjectForIUnknown(lpdobj);

                    //the structure is given the data when GetData is called.

                    dataObject.GetData(ref fmt, out stg);

                    // For TYMED_HGLOBAL the union member is the HDROP handle.
                    drop = stg.unionmember;
                }
            }
            catch (Exception ex)
            {

            }
        }
        #endregion


        /// <summary>
        /// Recursive method to builds context menu based on supplied menu list
        /// </summary>
        /// <param name="parentMenu"></param>
        /// <param name="menuItems"></param>
        private void BuildMenus(Win32.HMenu parentMenu, MenuItems menuItems)

        {
            // Recurses into sub-items first, so children are counted before the popup holding them
            // is inserted into its parent.
            foreach (MenuItems menuItem in menuItems)
            {
                // Separators and popups are counted too, so the count can exceed the number of ids
                // actually given to the shell.
                currentPosition++;
                if (menuItem.Count > 0)
                {
                    Win32.HMenu newParentMenu = Win32.CreatePopupMenu();

                    menuItem.Container = newParentMenu;
                    BuildMenus(newParentMenu, menuItem);


                    Win32.InsertMenuW(
                        parentMenu,
                        menuItem.Location,
                        Win32.MenuFlags.MF_BYPOSITION | Win32.MenuFlags.MF_POPUP,
                        newParentMenu.handle,
                        menuItem.Text);
                    Win32.SetMenuItemBitmaps(parentMenu, menuItem.Location, Win32.MenuFlags.MF_BYPOSITION, menuItem.IconHandle, menuItem.IconHandle);
                }
                else
                {

                    // roolIntPtr is always zero, so this branch runs only when the parent menu
                    // handle is zero.
                    if (roolIntPtr == parentMenu.handle)
                    {



                        Win32.HMenu nmenu = Win32.CreatePopupMenu();
                        Mybool bres = Win32.InsertMenuW(parentMenu, menuItem.Location, Win32.MenuFlags.MF_BYPOSITION, nmenu.handle, menuItem.Text);
                        menuItem.Container = nmenu;
                        Win32.SetMenuItemBitmaps(menuItem.Parent.Container, menuItem.Location, Win32.MenuFlags.MF_BYPOSITION, menuItem.IconHandle, menuItem.IconHandle);


                    }
                    else
                        if (menuItem.IsSeperator)
                        Win32.AppendMenuW(parentMenu, Win32.MenuFlags.MF_SEPARATOR, (IntPtr)menuItem.Location, menuItem.Text);
                    else
                    {

                        // Leaf items use the shell id Location + basePosition, while hsIDCommand
                        // is keyed by the raw Location to match InvokeCommand's offset.
                        menuItem.Container = parentMenu;
                        Win32.AppendMenuW(parentMenu,
                            Win32.MenuFlags.MF_STRING | (menuItem.IsEnabled ? 0 : Win32.MenuFlags.MF_GRAYED | Win32.MenuFlags.MF_DISABLED),
                            (IntPtr)(menuItem.Location + basePosition), menuItem.Text);

                        // Hashtable.Add throws on a duplicate Location, so sibling leaves need
                        // distinct locations across one menu build.
                        hsIDCommand.Add(menuItem.Location, menuItem);

                        // Looked up by command id, since the leaf was appended without a known
                        // position.
                        Win32.SetMenuItemBitmaps(parentMenu, menuItem.Location + basePosition, Win32.MenuFlags.MF_BYCOMMAND, menuItem.IconHandle, menuItem.IconHandle);
                    }
                }
            }
        }

        /// <summary>
        /// Add child to exsting menu using it's parent name
        /// </summary>
        /// <param name="parentMenu">Parent of child menu</param>
        /// <param name="childMenu">Child menu</param>
        /// <returns></returns>
        public Mybool AddMenu(MenuItems parentMenu, MenuItems childMenu)
        {
            Mybool isAdded = false;
            try
            {

                MenuItems foundMenu = null;

                // Only items already reachable from the top-level list can be parents; a root must
                // go through InsertMenu first.
                GetParentMenu(menus, parentMenu, ref foundMenu);


                // Returns false and adds nothing when the parent is not found; exceptions also
                // yield false.
                if (foundMenu == null)
                {
                    return false;
                }

                childMenu.Parent = foundMenu;
                foundMenu.Add(childMenu);

                isAdded = true;
            }
            catch (Exception ex)
            {

            }
            return isAdded;
        }


        /// <summary>
        /// Insert top level menu
        /// </summary>
        /// <param name="menus"></param>
        /// <returns></returns>
        public Mybool InsertMenu(MenuItems menus)
        {
            Mybool isAdded = false;


            // Always returns false even though the menu is added.
            this.menus.Add(menus);
            menus.Parent = this.menus;
            return isAdded;
        }

    }

    /// <summary>
    /// Menu item list collection
    /// </summary>
    public class MenuItems : CollectionBase
    {
        private string sText;
        private Mybool bSeperator;
        private Mybool bEnabled;
        private Myint iLocation;
        private IntPtr imgIcon;
        private Mybool isIconTransparent;
        private Win32.HMenu container;
        private MenuItems parent;

        internal Win32.HMenu Container
        {
            get
            {
                return container;
            }
            set
            {
                container = value;
            }
        }

        internal MenuItems Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }

        /// <summary>
        /// Check's whether the location is empty or filled.
        /// If filled some other position should be specified.
        /// </summary>
        /// <param name="iLoc"></param>
        /// <param name="mItems"></param>
        /// <param name="isExist"></param>
        private void IsLocationExist(Myint iLoc, MenuItems mItems, ref Mybool isExist)
        {

            // Searches only this item's own descendants, so two siblings can still share a
            // Location.
            foreach (MenuItems menuItems in mItems)
            {
                if (menuItems.Location == iLoc)
                {

                    isExist = true;
                }
                if (menuItems.Count > 0)
                {
                    IsLocationExist(iLoc, menuItems, ref isExist);
                }
            }
        }



        /// <summary>
        /// Represent icon transparent status
        /// </summary>
        public Mybool IsIconTransparent
        {
            get
            {
                return isIconTransparent;
            }
            set
            {
                isIconTransparent = value;
            }
        }

        /// <summary>
        /// Represents status of the menu item
        /// enabled or disabled
        /// </summary>
        public Mybool IsEnabled
        {
            get
            {
                return bEnabled;
            }
            set
            {
                bEnabled = value;
            }
        }

        /// <summary>
        /// Menu item text
        /// </summary>
        public string Text
        {
            get { return sText; }
            set { sText = value; }
        }


        /// <summary>
        /// Wether the menu item is a seperator or a regular menu item
        /// </summary>
        public Mybool IsSeperator
        {
            get { return bSeperator; }
            set { bSeperator = value; }
        }


        /// <summary>
        /// Menu location specify where to insert menu.
        /// </summary>
        public Myint Location
        {
            get
            {
                return iLocation;
            }
            set
            {
                Mybool isExist = false;
                // A value already used by a descendant is silently ignored and the old Location is
                // kept.
                IsLocationExist(value, this, ref isExist);

                if (!isExist)
                {
                    iLocation = value;
                }
                else
                {
                    //Should throw exception .but l show original text instead.Take care when deriving if want to handle handle exception
                }
            }
        }


        /// <summary>
        /// Get or sets the icon handle
        /// </summary>
        public IntPtr IconHandle
        {
            // Both branches return the same handle, so transparency has no effect here.
            get
            {
                if (isIconTransparent)
                    return imgIcon;
                else
                    return imgIcon;
            }
            set
            {
                imgIcon = value;
            }
        }

        /// <summary>
        /// Add's given menu to menu list    
        /// </summary>
        /// <param name="menus"></param>
        public void Add(MenuItems menus)
        {
            // Null entries are refused because the recursive walks cast and read every element.
            if (menus == null)
            {
                throw new Exception("MenuItems Object is null");
            }
            List.Add(menus);
        }

        /// <summary>
        /// Remove's given menu to menu list
        /// </summary>
        /// <param name="menus"></param>
        public void Remove(MenuItems menus)
        {

            if (menus == null)
            {
                throw new Exception("MenuItems Object is null");
            }
            List.Remove(menus);
        }


        /// <summary>
        /// Gets and sets menu item based on specified index.
        /// </summary>
        public MenuItems this[int index]
        {
            get { return (MenuItems)List[index]; }
            set { List[index] = value; }
        }


        /// <summary>
        /// Menu clicking event delegate
        /// </summary>
        public delegate void MenuClickHandler();
        /// <summary>
        /// MenuClick event handler
        /// </summary>
        public event MenuClickHandler Click;

        /// <summary>
        /// Contructor for MenuItems
        /// </summary>
        /// <param name="strText"></param>
        /// <param name="iLocation"></param>
        /// <param name="bSeperator"></param>
        /// <param name="imgIcon"></param>
        public MenuItems(string strText, Myint iLocation, Mybool bSeperator, IntPtr imgIcon)
        {

            // Separators keep Location 0 and no text or icon; only the flag is set.
            if (!bSeperator)
            {
                this.Text = strText;
                this.Location = iLocation;
                this.IconHandle = imgIcon;
            }
            else
            {
                this.IsSeperator = bSeperator;
            }
        }


        /// <summary>
        /// Contructor for MenuItems
        /// </summary>
        /// <param name="strText"></param>
        /// <param name="iLocation"></param>
        /// <param name="bSeperator"></param>
        public MenuItems(string strText, Myint iLocation, Mybool bSeperator)
        {

            if (!bSeperator)
            {
                this.Text = strText;
                this.Location = iLocation;
            }
            else
            {
                this.IsSeperator = bSeperator;
            }
        }


        /// <summary>
        /// Items made with the other constructors stay disabled, since bEnabled defaults to false.
        /// </summary>
        public MenuItems(string strText, Myint iLocation, Mybool bSeperator, IntPtr imgIcon, Mybool isEnabled)
            : this(strText, iLocation, bSeperator, imgIcon)
        {
            this.bEnabled = isEnabled;
        }


        /// <summary>
        /// Constructure    
        /// </summary>
        internal MenuItems()
        {

        }

        /// <summary>
        /// Perform action regarding the clicked menu specified by invokeid
        /// </summary>
        internal void DoAction()
        {
            // With no handler attached, a click does nothing.
            if (Click != null)
                Click();
        }

    }


    /// <summary>
    /// RegisterContextMenu is used to register and unregister menu dll
    /// </summary>
    public class RegisterContextMenu
    {
        public static void Register(string type, Guid classGuid)
        {
            try
            {
                // Yields the GUID in braces, the form the shell expects for handler keys.
                var classKey = $"{{{classGuid}}}";
                var subkey =  $@"Software\Classes\{type}\shellex\ContextMenuHandlers\{classKey}";
                
                // Writes under HKEY_CURRENT_USER, so the handler is registered only for the
                // current user and needs no admin rights.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + type))
                {
                    if (key != null)
                    {
                        using (var skey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subkey))
                        {
                            // The handler key's default value holds the class id of the COM
                            // object.
                            skey.SetValue("", classKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }


        public static void Unregister(string type, Guid classGuid)
        {
            try
            {

                var classKey = $"{{{classGuid}}}"; 
                var subkey  =  $@"Software\Classes\{type}\shellex\ContextMenuHandlers";

                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subkey, true))
                {
                    // Throws if the key is missing; the catch then makes unregistering a no-op.
                    key.DeleteSubKey(classKey, false);
                }
            }
            catch (Exception ex)
            {

            }

        }

    }
}
