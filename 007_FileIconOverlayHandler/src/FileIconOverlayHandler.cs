/*
 * Puts a lock overlay icon on shell items that lie on one drive named in the current user's
 * registry, that are not directories, and whose shell-supplied attributes carry the device flag.
 * The shell calls CanShowOverlay for each item, which first asks IsInDrive and only then reads the
 * item's attributes from disk. The registry is read again on every call, so a changed drive value
 * takes effect without restarting. Any exception in either check is logged and means no overlay.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using FileIconOverlayHandler.Properties;
using SharpShell;
using SharpShell.Attributes;
using SharpShell.Diagnostics;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;

namespace FileIconOverlayHandler
{
    /// <summary>
    /// Registers the class as a COM icon overlay handler for all files; the Guid is the class
    /// identity the shell loads it by.
    /// </summary>
    [ComVisible(true)]
    [COMServerAssociation(AssociationType.AllFiles)]
    [DisplayName("AAAAAAAFileIconOverlayHandler")]
    [Guid("2D54C9B5-4A4D-4A33-B992-0CEEB7B4C13A")]
    [ServerType(ServerType.ShellIconHandler)]
    public class FileIconOverlayHandler : SharpIconOverlayHandler
    {
        protected override int GetPriority()
        {
            return 0; // 0 highest to 100 lowest
        }

        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            try
            {
                Logging.Log(string.Format("* CanShowOverlay for {0}", path));
                bool isMemberOfDrive = IsInDrive(path);
                Logging.Log(string.Format("*** IsMember for {0}: {1}", path, isMemberOfDrive));

                if (!isMemberOfDrive)
                    return false;

                FileInfo fileInfo = new FileInfo(path);
                // If the path cannot be read from disk, the exception lands in the catch below and
                // the item gets no overlay.
                bool isDirectory = fileInfo.Attributes.HasFlag(FileAttributes.Directory);
                Logging.Log(string.Format("****** IsDirectory for {0}: {1}", path, isDirectory));

                bool hasFlag = attributes.HasFlag(FILE_ATTRIBUTE.FILE_ATTRIBUTE_DEVICE);
                Logging.Log(string.Format("****** IsDeviceArgAttributes for {0}: {1}", path, hasFlag));

                // For example, a file on the configured drive whose attributes include
                // FILE_ATTRIBUTE_DEVICE gets the overlay; a folder there never does, whatever its
                // attributes.
                return !isDirectory && hasFlag;
            }
            catch (Exception ex)
            {
                // Errors go to both the plain log and the error log, and the shell sees false
                // rather than an exception.
                Logging.Log(ex.Message);
                Logging.Error("CanShowOverlay error", ex);

                return false;
            }
        }

        protected override Icon GetOverlayIcon()
        {
            return Resources._lock;
        }

        private bool IsInDrive(string path)
        {
            try
            {
                // A missing key returns null rather than throwing, which is handled just below.
                using (RegistryKey procKey = Registry.CurrentUser.OpenSubKey("Software\\IxreVexV2"))
                {
                    if (procKey == null)
                    {
                        return false;
                    }

                    // A missing value yields the empty default, and a value that is not a string
                    // is read through its text form.
                    string driveLetter = procKey.GetValue("driveLetter", string.Empty).ToString();

                    // Only a two-character prefix such as "E:" is accepted; "E" or "E:\" fail this
                    // check.
                    if (driveLetter.Length != 2)
                    {
                        // Not configured or driveletter not readable, return false
                        return false;
                    }

                    // With "e:" stored and path "E:\docs\a.txt", the first two characters "E:"
                    // match ignoring case, giving true; the length check keeps Substring from
                    // throwing on one-character paths.
                    if (path.Length > 1 && path.Substring(startIndex: 0, length: 2).Equals(driveLetter, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message);
                Logging.Error(ex.Message, null);
                return false;
            }
        }

        public sealed class ShellInterop
        {
            /// <summary>
            /// Declares the shell's change-notification function for calling from managed code.
            /// </summary>
            [DllImport("shell32.dll")]
            public static extern void SHChangeNotify(int eventID, uint flags, nint item1, nint item2);

            /// <summary>
            /// The private constructor keeps the class from being instantiated, so it serves only
            /// as a holder for the native declaration.
            /// </summary>
            private ShellInterop()
            {
            }
        }
    }
}

/// <summary>
/// Fixed build and version constants, in both text and integer form.
/// </summary>
internal static class Metadata
{
    public const string COMPANY = "IxreVex A/S";
    public const string PRODUCT = "Ixrevex";
    public const string DESCRIPTION = "";
    public const string TITLE = "Ixrevex";
    public const string COPYRIGHT_NOTICE = "Copyright © IxreVex A/S 2024";
    public const string FILE_VERSION = "2.5.0.302";
    public const string ASSEMBLY_VERSION = "2.5.0.302";
    public const string ASSEMBLY_INFO_VERSION = "2.5.0.302 Custom;2.5.3.302";
    public const string ASSEMBLY_DESCRIPTION = " (Custom;2.5.3.302)";
    public const string BUILD_YEAR = "2024";
    public const string PRODUCT_VERSION_MAJOR = "2";
    public const string PRODUCT_VERSION_MINOR = "5";
    public const string PRODUCT_VERSION_BUILD = "0";
    public const string PRODUCT_VERSION_REVISION = "302";
    public const Int32 VERSION_MAJOR = 2;
    public const Int32 VERSION_MINOR = 5;
    public const Int32 VERSION_BUILD = 0;
    public const Int32 VERSION_REVISION = 302;
    public const string BUILD_INFO = "Custom;2.5.3.302";
}
