/*
 * Removes two Explorer context-menu entries from HKEY_CLASSES_ROOT: the one for all files under
 * "*\shell" and the one for folders under "Directory\shell". Each deletion runs in its own try
 * block and its exceptions are discarded. Main ignores the result.
 */
using System;
using Microsoft.Win32;

namespace MenuUninstaller
{
    class Program
    {
        /// <summary>
        /// Subkey name deleted under both shell keys, so both entries must share it.
        /// </summary>
        private const string KeyName = "RFV2Menu_anchor";

        static void Main(string[] args)
        {
            RemoveContextMenu();
        }

        public static bool RemoveContextMenu()
        {
            try
            {
                string fileShell = (@"{0}\shell\{1}");
                // With "*" the path becomes *\shell\RFV2Menu_anchor, the verb key Windows applies
                // to every file type.
                string formatFile = string.Format(fileShell, "*", KeyName);
                Registry.ClassesRoot.DeleteSubKeyTree(formatFile);
            }
            catch (Exception ex) { var message = ex.Message; }

            // A separate try block lets the folder entry still be removed when the file entry is
            // missing or inaccessible.
            try
            {
                string directoryShell = (@"{0}\shell\{1}");
                string formatDirectory = string.Format(directoryShell, "Directory", KeyName);
                Registry.ClassesRoot.DeleteSubKeyTree(formatDirectory);
            }
            catch (Exception ex) { var message = ex.Message; }
            // Returns true whatever happened above, so callers cannot tell whether anything was
            // deleted.
            return true;
        }
    }
}
