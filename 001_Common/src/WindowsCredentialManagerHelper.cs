using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Common
{
    /// <summary>
    /// Keeps a user name and password as a generic credential in the Windows Credential Manager,
    /// under a target name, for the local machine's user profile.
    /// </summary>
    public class WindowsCredentialManagerHelper
    {
        /// <summary>
        /// Generic type: a blob that only the application reads back, not a Windows logon
        /// credential.
        /// </summary>
        private const int CredTypeGeneric = 1;
        /// <summary>
        /// Kept for this user on this machine only; it survives logoff and reboot but does not
        /// roam.
        /// </summary>
        private const int CredPersistLocalMachine = 2;

        /// <summary>
        /// Null when no credential is stored under the target.
        /// </summary>
        public CredentialsDto GetCredentials(string target)
        {
            // CredRead fails both when nothing is stored and on other errors; both cases give
            // null.
            if (!CredRead(target, CredTypeGeneric, 0, out var credentialPtr))
                return null;

            try
            {
                // Windows owns this buffer and it is freed in finally, so every field is copied
                // out first.
                var credential = Marshal.PtrToStructure<NativeCredential>(credentialPtr);
                // CredentialBlobSize is in bytes; UTF-16 makes 10 bytes into five characters.
                return new CredentialsDto
                {
                    UserName = credential.UserName,
                    Password = credential.CredentialBlob == IntPtr.Zero
                        ? null
                        : Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2)
                };
            }
            finally
            {
                CredFree(credentialPtr);
            }
        }

        public void SaveCredentials(string userName, string password, string target)
        {
            // Stored as UTF-16 without a terminator, matching the halved length on read; a null
            // password is saved as empty.
            var blob = Encoding.Unicode.GetBytes(password ?? string.Empty);
            // The struct carries a pointer, so the bytes need unmanaged memory; it is freed in
            // finally whether CredWrite succeeds or not.
            var blobPtr = Marshal.AllocHGlobal(blob.Length);
            try
            {
                Marshal.Copy(blob, 0, blobPtr, blob.Length);
                var credential = new NativeCredential
                {
                    Type = CredTypeGeneric,
                    TargetName = target,
                    UserName = userName,
                    CredentialBlob = blobPtr,
                    CredentialBlobSize = blob.Length,
                    Persist = CredPersistLocalMachine
                };

                // CredWrite replaces an existing credential of the same target and type.
                if (!CredWrite(ref credential, 0))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(blobPtr);
            }
        }

        /// <summary>
        /// A target with no credential is left as it is.
        /// </summary>
        public void DeleteCredentials(string target)
        {
            // The result is not checked, so any other failure is silent too.
            CredDelete(target, CredTypeGeneric, 0);
        }

        /// <summary>
        /// Mirrors the native credential layout; field order and sizes must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        /// <summary>
        /// Frees the buffer that CredRead allocated; this must be called once per successful read.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);
    }
}
