/*
 * Derives identifiers and display labels for chats. Drawings with rooted paths get a key hashed
 * from the normalized path, unsaved ones get a random key, and users get a hashed id. IsSavedPath
 * decides which case applies and also picks the label form that ContextLabel builds from
 * FileLabel.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RaldaRix.Services
{
    /// <summary>
    /// Central place for chat project keys and user scoping.
    /// </summary>
    internal static class ChatProjectResolver
    {
        public static bool IsSavedPath(string documentName)
        {
            return !string.IsNullOrWhiteSpace(documentName) && Path.IsPathRooted(documentName);
        }

        /// <summary>
        /// Resolves to an absolute path, then trims and lowercases it so differently cased
        /// spellings of one file share a key; if GetFullPath throws on a malformed path, the raw
        /// text is normalized the same way without being resolved.
        /// </summary>
        public static string KeyForSavedPath(string fullPath)
        {
            var normalized = fullPath ?? "";
            try
            {
                normalized = Path.GetFullPath(normalized).Trim().ToLowerInvariant();
            }
            catch
            {
                normalized = normalized.Trim().ToLowerInvariant();
            }

            return Sha1Hex(normalized);
        }

        /// <summary>
        /// A new value on every call, so the key lasts only as long as the caller keeps it:
        /// "unsaved-" plus 32 hex digits.
        /// </summary>
        public static string NewUnsavedKey()
        {
            return "unsaved-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// All blank ids share one fixed key; other ids are trimmed but not lowercased before
        /// hashing, so ids differing only in case get different keys.
        /// </summary>
        public static string UserKey(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
                return "signed-out";
            return Sha1Hex(userId.Trim());
        }

        /// <summary>
        /// Rooted paths show only the file name, e.g. C:\plans\a.dwg gives a.dwg, and a bare root
        /// with no name falls back to "drawing"; unrooted names are returned unchanged.
        /// </summary>
        public static string FileLabel(string documentName)
        {
            if (string.IsNullOrWhiteSpace(documentName))
                return "drawing";
            if (Path.IsPathRooted(documentName))
            {
                var name = Path.GetFileName(documentName);
                return string.IsNullOrWhiteSpace(name) ? "drawing" : name;
            }
            return documentName;
        }

        public static string ContextLabel(string documentName)
        {
            var file = FileLabel(documentName);
            if (!IsSavedPath(documentName))
                return "Chat for " + file + " (unsaved)";
            return "Chat for " + file;
        }

        /// <summary>
        /// SHA-1 of the UTF-8 bytes as 40 lowercase hex digits, two per byte, so 0x0A becomes "0a";
        /// null is hashed as empty text.
        /// </summary>
        public static string Sha1Hex(string text)
        {
            using (var sha = SHA1.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new StringBuilder(bytes.Length * 2);
                for (var i = 0; i < bytes.Length; i++)
                    sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
