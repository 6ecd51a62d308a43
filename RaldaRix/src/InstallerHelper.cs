/*
 * Finds an AutoCAD installation folder and checks it for required managed assemblies.
 * DetectAutoCADPath first asks DetectFromRegistry, which walks a fixed list of registry series and
 * flavor keys from newest to oldest. It then falls back to probing standard Program Files folders
 * by year. Both steps accept a folder only when it holds accoremgd.dll.
 * ValidateAutoCADInstallation applies a stricter five-assembly check to whatever path a caller
 * supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace RaldaRix
{
    public static class InstallerHelper
    {
        /// <summary>
        /// Detects AutoCAD installation path from registry, preferring newest versions.
        /// </summary>
        public static string DetectAutoCADPath()
        {
            // Method 1: Check registry for AutoCAD installation
            string registryPath = DetectFromRegistry();
            // The registry result has already passed the accoremgd.dll check, so only its
            // directory is checked again here.
            if (!string.IsNullOrEmpty(registryPath) && Directory.Exists(registryPath))
            {
                return registryPath;
            }

            // Method 2: Check common installation paths
            var commonPaths = new List<string>();
            // Builds 28 candidate folders from year 2027 down to 2000, so the newest existing one
            // wins; AutoCAD 2025 is tried before AutoCAD 2024.
            for (int year = 2027; year >= 2000; year--)
            {
                commonPaths.Add(string.Format(@"C:\Program Files\Autodesk\AutoCAD {0}", year));
            }

            foreach (string path in commonPaths)
            {
                if (Directory.Exists(path) && File.Exists(Path.Combine(path, "accoremgd.dll")))
                {
                    return path;
                }
            }

            // Null when neither step finds a folder; callers can then show
            // GetAutoCADNotFoundMessage.
            return null; // Not found
        }

        /// <summary>
        /// Probed in array order, and the first usable match is returned, so this order decides
        /// which installation wins when several are present.
        /// </summary>
        private static readonly AutoCadRegistryProbe[] RegistryProbeOrder =
        {
            new AutoCadRegistryProbe { Series = "R25.2", Flavor = "ACAD-5101" },
            new AutoCadRegistryProbe { Series = "R25.1", Flavor = "ACAD-5101" },
            new AutoCadRegistryProbe { Series = "R25.0", Flavor = "ACAD-4101" },
            new AutoCadRegistryProbe { Series = "R24.3", Flavor = "ACAD-2201" },
            new AutoCadRegistryProbe { Series = "R24.2", Flavor = "ACAD-6101" },
            new AutoCadRegistryProbe { Series = "R24.1", Flavor = "ACAD-4101" },
            new AutoCadRegistryProbe { Series = "R24.0", Flavor = "ACAD-3101" },
            new AutoCadRegistryProbe { Series = "R23.1", Flavor = "ACAD-8001" },
            new AutoCadRegistryProbe { Series = "R23.0", Flavor = "ACAD-7001" },
            new AutoCadRegistryProbe { Series = "R22.0", Flavor = "ACAD-7001" },
            new AutoCadRegistryProbe { Series = "R21.0", Flavor = "ACAD-6001" },
            new AutoCadRegistryProbe { Series = "R20.1", Flavor = "ACAD-5001" },
            new AutoCadRegistryProbe { Series = "R20.0", Flavor = "ACAD-4001" },
            new AutoCadRegistryProbe { Series = "R19.1", Flavor = "ACAD-3001" },
            new AutoCadRegistryProbe { Series = "R19.0", Flavor = "ACAD-2001" },
            new AutoCadRegistryProbe { Series = "R18.2", Flavor = "ACAD-1001" },
            new AutoCadRegistryProbe { Series = "R18.1", Flavor = "ACAD-0001" },
            new AutoCadRegistryProbe { Series = "R18.0", Flavor = "ACAD-9001" },
            new AutoCadRegistryProbe { Series = "R17.1", Flavor = "ACAD-8001" },
            new AutoCadRegistryProbe { Series = "R17.0", Flavor = "ACAD-7001" },
            new AutoCadRegistryProbe { Series = "R16.2", Flavor = "ACAD-5001" },
            new AutoCadRegistryProbe { Series = "R16.1", Flavor = "ACAD-4001" },
            new AutoCadRegistryProbe { Series = "R16.0", Flavor = "ACAD-3001" },
            new AutoCadRegistryProbe { Series = "R15.2", Flavor = "ACAD-1001" },
            new AutoCadRegistryProbe { Series = "R15.1", Flavor = "ACAD-0001" },
            new AutoCadRegistryProbe { Series = "R15.0", Flavor = "ACAD" }
        };

        /// <summary>
        /// One registry location: a series subkey under AutoCAD, with a flavor subkey beneath it.
        /// </summary>
        private sealed class AutoCadRegistryProbe
        {
            public string Series { get; set; } = string.Empty;
            public string Flavor { get; set; } = string.Empty;
        }

        private static string DetectFromRegistry()
        {
            // Any exception, such as denied key access, ends the whole registry search. Later
            // probes are then not tried, and DetectAutoCADPath falls back to folder scanning.
            try
            {
                foreach (AutoCadRegistryProbe probe in RegistryProbeOrder)
                {
                    // Each pair is tried first under the native registry path, then under the
                    // WOW6432Node path used for 32-bit entries.
                    string[] prefixes =
                    {
                        @"SOFTWARE\Autodesk\AutoCAD\" + probe.Series + @"\" + probe.Flavor,
                        @"SOFTWARE\WOW6432Node\Autodesk\AutoCAD\" + probe.Series + @"\" + probe.Flavor
                    };

                    foreach (string registryPath in prefixes)
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                        {
                            if (key == null)
                                continue;

                            // The first of the three value names that holds a string is used; a
                            // value of another type counts as missing.
                            string location = key.GetValue("Location") as string
                                ?? key.GetValue("AcadLocation") as string
                                ?? key.GetValue("InstallLocation") as string;

                            if (string.IsNullOrEmpty(location))
                                continue;

                            // Trailing backslashes are trimmed before the check, so "C:\AutoCAD\"
                            // becomes "C:\AutoCAD".
                            string normalized = location?.TrimEnd('\\');
                            if (Directory.Exists(normalized) && File.Exists(Path.Combine(normalized, "accoremgd.dll")))
                            {
                                return normalized;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Registry access failed, will use fallback method
            }

            // Also null when no probe key exists or none points at a folder holding accoremgd.dll.
            return null;
        }

        /// <summary>
        /// Validates that the detected AutoCAD path contains required assemblies.
        /// </summary>
        public static bool ValidateAutoCADInstallation(string autocadPath)
        {
            // A null, empty or missing folder fails at once.
            if (string.IsNullOrEmpty(autocadPath) || !Directory.Exists(autocadPath))
                return false;

            // All five files must sit directly in the folder; the first missing one returns false.
            string[] requiredAssemblies = {
                "accoremgd.dll",
                "acdbmgd.dll",
                "acmgd.dll",
                "AcWindows.dll",
                "AdWindows.dll"
            };

            foreach (string assembly in requiredAssemblies)
            {
                if (!File.Exists(Path.Combine(autocadPath, assembly)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Gets a user-friendly message about AutoCAD detection failure.
        /// </summary>
        public static string GetAutoCADNotFoundMessage()
        {
            // Fixed text, for use when DetectAutoCADPath returns null.
            return "AutoCAD installation not found. Please ensure AutoCAD 2000 or later is installed.";
        }
    }
}
