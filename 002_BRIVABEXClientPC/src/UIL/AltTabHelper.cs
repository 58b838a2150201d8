using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// Keeps a window out of the Alt+Tab list by giving it the tool window style.
    /// </summary>
    public static class AltTabHelper
    {
        private const int GwlExStyle = -20;
        private const int WsExToolWindow = 0x00000080;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public static void HideInAltTab(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExToolWindow);
        }
    }
}
