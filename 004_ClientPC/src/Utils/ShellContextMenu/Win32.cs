/*
 * Declares the interop surface BaseContextMenu uses: the shell's IShellExtInit and IContextMenu
 * interfaces, user32 menu and shell32 drag-drop functions, and their flags and structs. Initialize
 * receives the selection as CF_HDROP data, QueryContextMenu reads the path with DragQueryFileW and
 * builds items with the menu functions, and InvokeCommand reads CMINVOKECOMMANDINFO.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using Myint = System.Int32;

namespace Utils.ShellContextMenu
{
    /// <summary>
    /// My win32 core class. 
    /// Change to internal or add a public surface if intending to release library.
    /// </summary>
    class Win32
    {
        /// <summary>
        /// A single-field struct marshals exactly like the handle it wraps, so it can stand in for
        /// HMENU in P/Invoke and COM signatures.
        /// </summary>
        internal struct HMenu
        {

            public HMenu(IntPtr x)
            {
                this.handle = x;

            }
            public IntPtr handle;
        }




        #region enums

        [DllImport("user32")]
        internal static extern HMenu CreatePopupMenu();



        /// <summary>
        /// MF_BYCOMMAND, MF_ENABLED, MF_UNCHECKED and MF_STRING are all zero, so OR-ing them
        /// changes nothing; BuildMenus relies on this when it writes MF_STRING | 0 for enabled
        /// items.
        /// </summary>
        [Flags]
        internal enum MenuFlags : uint
        {
            MF_BYCOMMAND = 0x00000,
            MF_BYPOSITION = 0x00400,
            MF_SEPARATOR = 0x00800,
            MF_ENABLED = 0x00000,
            MF_GRAYED = 0x00001,
            MF_DISABLED = 0x00002,
            MF_UNCHECKED = 0x00000,
            MF_CHECKED = 0x00008,
            MF_STRING = 0x00000,
            MF_POPUP = 0x00010,
            MF_HILITE = 0x00080,

        }
        #endregion

        #region functions
        /// <summary>
        /// The third argument is a command ID for a string item, or a submenu handle when MF_POPUP
        /// is set.
        /// </summary>
        [DllImport("USER32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool AppendMenuW(
            HMenu hmenu,
            MenuFlags uflags,
            IntPtr uIDNewItemOrSubmenu,
            [MarshalAs(UnmanagedType.LPWStr)] string text
            );


        [DllImport("USER32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool InsertMenuW(
        HMenu hmenu,
        int position,
       MenuFlags uflags,
        IntPtr uIDNewItemOrSubmenu,
        [MarshalAs(UnmanagedType.LPWStr)] string text
        );

        [DllImport("shell32")]
        internal static extern uint DragQueryFile(
                                IntPtr hDrop,
                                uint iFile,
                                [Out] StringBuilder lpszFile,
                                int cch);




        /// <summary>
        /// BuildMenus passes the same handle for both states; IntPtr.Zero shows no bitmap.
        /// </summary>
        [DllImport("user32")]
        internal static extern bool SetMenuItemBitmaps(
            HMenu hmenu,
            int position,
            MenuFlags uflags,
            IntPtr hBitmapUnchecked,
            IntPtr hBitmapChecked);


        /// <summary>
        /// Passing 0xFFFFFFFF as the index returns the number of files in the drop, and any other
        /// index copies that file's path into the buffer up to the given character count;
        /// QueryContextMenu uses both and proceeds only when the count is 1.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public extern static uint DragQueryFileW(IntPtr param0, uint param1, [MarshalAs(UnmanagedType.LPWStr), In, Out] System.Text.StringBuilder param2, int param3);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetShortPathName(
                [MarshalAs(UnmanagedType.LPTStr)]   string lpszLongPath,
                [MarshalAs(UnmanagedType.LPTStr)]   StringBuilder lpszShortPath,
                uint cchBuffer);


        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetShortPathName(string lpszLongPath, char[] lpszShortPath, int cchBuffer);


        /// <summary>
        /// Asks GetShortPathName to fill a 256-character buffer and returns whatever text the call
        /// wrote into it.
        /// </summary>
        public static string ToShortPathName(string longName)
        {
            const uint MAX_PATH = 256;
            StringBuilder shortNameBuffer = new StringBuilder((int)MAX_PATH);
            uint shortNameLength = GetShortPathName(longName, shortNameBuffer, MAX_PATH);


            return shortNameBuffer.ToString();


        }

        /// <summary>
        /// Initialize requests CF_HDROP in an HGLOBAL medium to get the drop handle that
        /// DragQueryFileW reads.
        /// </summary>
        internal enum CLIPFORMAT : uint
        {
            CF_TEXT = 1,
            CF_BITMAP = 2,
            CF_METAFILEPICT = 3,
            CF_SYLK = 4,
            CF_DIF = 5,
            CF_TIFF = 6,
            CF_OEMTEXT = 7,
            CF_DIB = 8,
            CF_PALETTE = 9,
            CF_PENDATA = 10,
            CF_RIFF = 11,
            CF_WAVE = 12,
            CF_UNICODETEXT = 13,
            CF_ENHMETAFILE = 14,
            CF_HDROP = 15,
            CF_LOCALE = 16,
            CF_MAX = 17,
            CF_OWNERDISPLAY = 0x0080,
            CF_DSPTEXT = 0x0081,
            CF_DSPBITMAP = 0x0082,
            CF_DSPMETAFILEPICT = 0x0083,
            CF_DSPENHMETAFILE = 0x008E,
            CF_PRIVATEFIRST = 0x0200,
            CF_PRIVATELAST = 0x02FF,
            CF_GDIOBJFIRST = 0x0300,
            CF_GDIOBJLAST = 0x03FF
        }


        #endregion

        #region structures

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct POINT
        {
            public int X;
            public int Y;
        }
        [Flags]
        internal enum CMIC : uint
        {
            CMIC_MASK_ICON = 0x00000010,
            CMIC_MASK_HOTKEY = 0x00000020,
            CMIC_MASK_NOASYNC = 0x00000100,
            CMIC_MASK_FLAG_NO_UI = 0x00000400,
            CMIC_MASK_UNICODE = 0x00004000,
            CMIC_MASK_NO_CONSOLE = 0x00008000,
            CMIC_MASK_ASYNCOK = 0x00100000,
            CMIC_MASK_NOZONECHECKS = 0x00800000,
            CMIC_MASK_FLAG_LOG_USAGE = 0x04000000,
            CMIC_MASK_SHIFT_DOWN = 0x10000000,
            CMIC_MASK_PTINVOKE = 0x20000000,
            CMIC_MASK_CONTROL_DOWN = 0x40000000,
        }

        /// <summary>
        /// Marshaled from the pointer given to InvokeCommand. When verb holds a small integer, it
        /// is the item's offset from idCmdFirst, which BaseContextMenu reads with ToInt32 and looks
        /// up in hsIDCommand; a leaf with Location 2 is found under key 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CMINVOKECOMMANDINFO
        {
            public UInt32 cbSize;
            public CMIC fMask;
            public IntPtr hwnd;
            public IntPtr verb;
            [MarshalAs(UnmanagedType.LPStr)]
            public string parameters;
            [MarshalAs(UnmanagedType.LPStr)]
            public string directory;
            public Int32 nShow;
            public UInt32 dwHotKey;
            public IntPtr hIcon;
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CMINVOKECOMMANDINFOEX
        {
            public UInt32 cbSize;
            public CMIC fMask;
            public IntPtr hwnd;
            public IntPtr verb;
            [MarshalAs(UnmanagedType.LPStr)]
            public string parameters;
            [MarshalAs(UnmanagedType.LPStr)]
            public string directory;
            public Int32 nShow;
            public UInt32 dwHotKey;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.LPStr)]
            public string title;
            public IntPtr verbW;
            public string parametersW;
            public string directoryW;
            public string titleW;
            private POINT ptInvoke;
        }

        /// <summary>
        /// QueryContextMenu adds items when none of CMF_DEFAULTONLY, CMF_VERBSONLY and CMF_NOVERBS
        /// is set, or whenever CMF_EXPLORE is set; CMF_NORMAL is zero, so it meets the first
        /// condition.
        /// </summary>
        [Flags]
        internal enum ContextMenuFlag : uint
        {
            CMF_NORMAL = 0x00000000,
            CMF_DEFAULTONLY = 0x00000001,
            CMF_VERBSONLY = 0x00000002,
            CMF_EXPLORE = 0x00000004,
            CMF_NOVERBS = 0x00000008,
            CMF_CANRENAME = 0x00000010,
            CMF_NODEFAULT = 0x00000020,
            CMF_INCLUDESTATIC = 0x00000040,
            CMF_RESERVED = 0xffff0000
        }
        /// <summary>
        /// Each W value is its A value plus GCS_UNICODE (4): GCS_HELPTEXTW is 1 | 4 = 5, and
        /// GCS_VERBW is 0 | 4 = 4.
        /// </summary>
        [Flags]
        internal enum GCSFlags : int
        {
            GCS_HELPTEXTA = 0x00000001,
            GCS_HELPTEXTW = 0x00000005,
            GCS_UNICODE = 0x00000004,
            GCS_VALIDATEA = 0x00000002,
            GCS_VALIDATEW = 0x00000006,
            GCS_VERBA = 0x00000000,
            GCS_VERBW = 0x00000004
        }

        #endregion

        #region interfaces

        /// <summary>
        /// Method order must match the shell's vtable. PreserveSig passes the int through as the
        /// HRESULT, so the item count BaseContextMenu returns from QueryContextMenu arrives as a
        /// success code carrying that count.
        /// </summary>
        [ComImport]
        [Guid("000214e4-0000-0000-c000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IContextMenu
        {
            [PreserveSig]
            Myint QueryContextMenu(
                   HMenu hmenu,
                   uint iMenu,
                   uint idCmdFirst,
                   Myint idCmdLast,
                   ContextMenuFlag uFlags);

            [PreserveSig]
            Myint InvokeCommand(IntPtr pici);

            [PreserveSig]
            void GetCommandString(
                 uint idCmd,
                 uint uFlags,
                 IntPtr pwReserved,
                 IntPtr pszName,
                 uint cchMax);


        }

        /// <summary>
        /// The shell calls this before QueryContextMenu with the selection's data object, and
        /// BaseContextMenu keeps the drop handle for later DragQueryFileW calls.
        /// </summary>
        [ComImport]
        [Guid("000214e8-0000-0000-c000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IShellExtInit
        {
            [PreserveSig]
            void Initialize(
                    IntPtr pidlFolder,
                    IntPtr lpdobj,
                    IntPtr hKeyProgID);
        }


        #endregion
    }
}
