/*
 * Turns chat JSON into bytes bound to the current Windows user's DPAPI keys, and reverses it.
 * TryUnprotect checks the header that Protect writes before decrypting, so both rely on the same
 * Magic and FormatVersion, and changing either makes older files unreadable.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RaldaRix.Services
{
    /// <summary>
    /// Wraps chat JSON on disk with Windows DPAPI (CurrentUser) so files are not plain JSON.
    /// Format: magic + version + protected blob.
    /// </summary>
    internal static class ChatFileProtector
    {
        internal const byte FormatVersion = 1;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("PLNVCHAT1");

        /// <summary>
        /// Null input is stored as empty text. For example, a 200-byte DPAPI blob gives a 210-byte
        /// result: 9 marker bytes, the version byte at index 9, then the blob.
        /// </summary>
        public static byte[] Protect(string json)
        {
            var plain = Encoding.UTF8.GetBytes(json ?? "");
            var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            var outp = new byte[Magic.Length + 1 + cipher.Length];
            Buffer.BlockCopy(Magic, 0, outp, 0, Magic.Length);
            outp[Magic.Length] = FormatVersion;
            Buffer.BlockCopy(cipher, 0, outp, Magic.Length + 1, cipher.Length);
            return outp;
        }

        /// <summary>
        /// Returns false with json set to empty for null or short input, a wrong marker or version,
        /// or a decryption failure such as a file from another user; only the failures that throw
        /// are logged.
        /// </summary>
        public static bool TryUnprotect(byte[] fileBytes, out string json)
        {
            json = "";
            try
            {
                // At least one blob byte must follow the 10-byte header, so a file of exactly 10
                // bytes is rejected.
                if (fileBytes == null || fileBytes.Length <= Magic.Length + 1)
                    return false;
                for (var i = 0; i < Magic.Length; i++)
                {
                    if (fileBytes[i] != Magic[i])
                        return false;
                }

                if (fileBytes[Magic.Length] != FormatVersion)
                    return false;
                var blobLen = fileBytes.Length - Magic.Length - 1;
                var blob = new byte[blobLen];
                Buffer.BlockCopy(fileBytes, Magic.Length + 1, blob, 0, blobLen);
                var plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                json = Encoding.UTF8.GetString(plain);
                return true;
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("ChatFileProtector.TryUnprotect", ex);
                json = "";
                return false;
            }
        }
    }
}
