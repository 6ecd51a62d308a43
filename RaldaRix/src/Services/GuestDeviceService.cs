/*
 * Produces a stable device identifier and exposes the Windows machine GUID. GetOrCreateDeviceId
 * first prefers a UUIDv5 derived from the machine GUID. Failing that, it takes any valid GUID
 * already stored in the registry or in the machine-wide or per-user device files. Only as a last
 * resort does it generate a random GUID. Whichever value it picks is cached for the process and
 * written to all three stores, unless one of them already holds it. Every registry and file access
 * swallows its own exceptions, so a failing store is skipped rather than stopping the others.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace RaldaRix.Services
{
    /// <summary>
    /// Device identity for guest sessions: UUIDv5 from MachineGuid.
    /// </summary>
    public static class GuestDeviceService
    {
        /// <summary>
        /// RFC 4122 namespace UUID.
        /// </summary>
        private static readonly Guid GuestNamespaceUuid = new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8");
        /// <summary>
        /// The same file name is used under both the per-user and the machine-wide Lanretia
        /// folders.
        /// </summary>
        private const string DeviceFileName = "device.id";
        private const string RegistrySubKey = @"Software\Lanretia";
        private const string RegistryDeviceValue = "DeviceId";
        /// <summary>
        /// Both caches count only non-blank values, so a failed lookup is retried on the next call.
        /// </summary>
        private static string _cachedDeviceId;
        private static string _cachedMachineAnchor;

        public static string GetOrCreateDeviceId()
        {
            if (!string.IsNullOrWhiteSpace(_cachedDeviceId))
            {
                return _cachedDeviceId;
            }

            // The same machine GUID always yields the same id, so the id survives deleted files or
            // registry values.
            var machineAnchor = TryGetMachineAnchor();
            if (!string.IsNullOrWhiteSpace(machineAnchor))
            {
                var deterministic = CreateDeterministicDeviceId(machineAnchor);
                _cachedDeviceId = deterministic;
                PersistDeviceIdIfNeeded(deterministic);
                return deterministic;
            }

            // Stores are tried in the order registry, machine-wide file, per-user file; null,
            // blank or non-GUID entries fail Guid.TryParse and are skipped.
            foreach (var raw in ReadPersistedDeviceIds())
            {
                if (Guid.TryParse(raw, out _))
                {
                    _cachedDeviceId = raw;
                    PersistDeviceIdIfNeeded(raw);
                    return raw;
                }
            }

            var generated = Guid.NewGuid().ToString();
            PersistDeviceIdIfNeeded(generated);
            _cachedDeviceId = generated;
            return generated;
        }

        /// <summary>Raw machine GUID from Windows.</summary>
        public static string GetMachineAnchor()
        {
            if (!string.IsNullOrWhiteSpace(_cachedMachineAnchor))
            {
                return _cachedMachineAnchor;
            }

            // A null result is stored too, but the check above treats it as unset, so the registry
            // is read again on the next call.
            _cachedMachineAnchor = TryGetMachineAnchor();
            return _cachedMachineAnchor;
        }

        private static string TryGetMachineAnchor()
        {
            try
            {
                // Opens the key read-only under HKLM; a missing key or value, or any exception,
                // yields null.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var machineGuid = (key?.GetValue("MachineGuid") as string)?.Trim();
                    if (string.IsNullOrWhiteSpace(machineGuid))
                    {
                        return null;
                    }

                    return machineGuid.ToLowerInvariant();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// UUIDv5 from MachineGuid.
        /// </summary>
        private static string CreateDeterministicDeviceId(string machineAnchor)
        {
            // Trimming and lowercasing here make the id independent of the GUID's case or stray
            // whitespace.
            var name = (machineAnchor ?? string.Empty).Trim().ToLowerInvariant();
            return UuidV5(GuestNamespaceUuid, name).ToString();
        }

        private static void PersistDeviceIdIfNeeded(string deviceId)
        {
            // If any one store already holds the id (ignoring case), none of the stores is
            // rewritten.
            foreach (var raw in ReadPersistedDeviceIds())
            {
                if (string.Equals(raw, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            PersistDeviceId(deviceId);
        }

        /// <summary>
        /// Writes the per-user file, the machine-wide file and the per-user registry value in turn;
        /// each write is attempted even if an earlier one failed.
        /// </summary>
        private static void PersistDeviceId(string deviceId)
        {
            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Lanretia");
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, DeviceFileName), deviceId);
            }
            catch
            {
            }

            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Lanretia");
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, DeviceFileName), deviceId);
            }
            catch
            {
            }

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    key?.SetValue(RegistryDeviceValue, deviceId, RegistryValueKind.String);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Always returns three entries in a fixed order, each null when its store is missing or
        /// unreadable and trimmed otherwise.
        /// </summary>
        private static string[] ReadPersistedDeviceIds()
        {
            string registryId = null;
            string legacyPath = null;
            string userDataPath = null;

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                {
                    registryId = (key?.GetValue(RegistryDeviceValue) as string)?.Trim();
                }
            }
            catch
            {
            }

            try
            {
                var filePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Lanretia",
                    DeviceFileName);
                if (File.Exists(filePath))
                {
                    legacyPath = (File.ReadAllText(filePath) ?? string.Empty).Trim();
                }
            }
            catch
            {
            }

            try
            {
                var filePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Lanretia",
                    DeviceFileName);
                if (File.Exists(filePath))
                {
                    userDataPath = (File.ReadAllText(filePath) ?? string.Empty).Trim();
                }
            }
            catch
            {
            }

            return new[] { registryId, legacyPath, userDataPath };
        }

        private static Guid UuidV5(Guid namespaceId, string name)
        {
            // Guid.ToByteArray stores the first three fields little-endian; swapping puts the
            // namespace into network byte order before hashing, as the UUID standard requires.
            var nsBytes = namespaceId.ToByteArray();
            SwapGuidByteOrder(nsBytes);
            var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
            var hashInput = Concat(nsBytes, nameBytes);
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                var hash = sha1.ComputeHash(hashInput);
                var guidBytes = new byte[16];
                // Only the first 16 of SHA-1's 20 bytes are kept.
                Array.Copy(hash, 0, guidBytes, 0, 16);
                // Sets the high nibble of byte 6 to 5, the version, and the top two bits of byte 8
                // to binary 10, the variant.
                guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50);
                guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
                // Swaps back so that the Guid constructor, which reads those fields little-endian,
                // reproduces the big-endian layout.
                SwapGuidByteOrder(guidBytes);
                return new Guid(guidBytes);
            }
        }

        private static void SwapGuidByteOrder(byte[] guidBytes)
        {
            if (guidBytes.Length < 16)
            {
                return;
            }

            void swap(ref byte a, ref byte b)
            {
                var t = a;
                a = b;
                b = t;
            }

            // Reverses the 4-byte first field and each of the two 2-byte fields that follow; the
            // last 8 bytes have the same order in both layouts.
            swap(ref guidBytes[0], ref guidBytes[3]);
            swap(ref guidBytes[1], ref guidBytes[2]);
            swap(ref guidBytes[4], ref guidBytes[5]);
            swap(ref guidBytes[6], ref guidBytes[7]);
        }

        private static byte[] Concat(byte[] left, byte[] right)
        {
            var buffer = new byte[left.Length + right.Length];
            Buffer.BlockCopy(left, 0, buffer, 0, left.Length);
            Buffer.BlockCopy(right, 0, buffer, left.Length, right.Length);
            return buffer;
        }
    }
}
