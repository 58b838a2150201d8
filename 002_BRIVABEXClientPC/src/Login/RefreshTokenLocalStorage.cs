using System.IO;
using System.Security.Cryptography;
using System.Text;
using Common;

namespace BRIVABEX.ClientPC.Login
{
    /// <summary>
    /// Keeps the OIDC refresh token between runs in the user's configuration folder, encrypted for
    /// the current user.
    /// </summary>
    public class RefreshTokenLocalStorage
    {
        private readonly string _filePath;

        public RefreshTokenLocalStorage(ClientPcConfigurationManager configurationManager)
        {
            _filePath = Path.Combine(configurationManager.UserConfigPath, "RefreshToken.dat");
        }

        public string GetRefreshToken()
        {
            if (!File.Exists(_filePath)) return null;
            // Only the same Windows user can decrypt; another user's file or a damaged file throws
            // CryptographicException.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser));
        }

        public void Save(string refreshToken)
        {
            // A null or empty token leaves any existing file unchanged.
            if (string.IsNullOrEmpty(refreshToken)) return;
            File.WriteAllBytes(_filePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), null, DataProtectionScope.CurrentUser));
        }

        public void DeleteRefreshToken()
        {
            // No error if the file is absent.
            File.Delete(_filePath);
        }
    }
}
