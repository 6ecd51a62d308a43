/*
 * Turns a host's runtime track into a capability profile and uses that profile to decide which
 * command keys may run. RuntimeCapabilityResolver.Resolve builds the profile from an
 * AutoCadCompatibilityInfo, and a RuntimeCommandSurface constructed with that profile answers
 * CanRun and supplies the text shown when a command is refused.
 */
using System;
using System.Collections.Generic;

namespace RaldaRix.Services
{
    public sealed class RuntimeCapabilityProfile
    {
        public string RuntimeTrack { get; set; } = "modern";
        public bool SupportsAdvancedAiFeatures { get; set; } = false;
        public bool SupportsRealtimeVectorization { get; set; } = false;
        public bool SupportsModernUpdateUi { get; set; } = false;
        public string Message { get; set; } = string.Empty;
    }

    public static class RuntimeCapabilityResolver
    {
        public static RuntimeCapabilityProfile Resolve(AutoCadCompatibilityInfo host)
        {
            // Only a track equal to "legacy", ignoring case, selects the legacy profile; any other
            // value, null included, falls through to the modern profile.
            var legacy = string.Equals(host.RuntimeTrack, "legacy", StringComparison.OrdinalIgnoreCase);
            if (!legacy)
            {
                return new RuntimeCapabilityProfile
                {
                    RuntimeTrack = "modern",
                    SupportsAdvancedAiFeatures = true,
                    SupportsRealtimeVectorization = true,
                    SupportsModernUpdateUi = true,
                    Message = "Modern runtime track loaded. All AI-assisted workflows are enabled."
                };
            }

            // Legacy hosts lose advanced AI and realtime vectorization but keep the modern update
            // UI.
            return new RuntimeCapabilityProfile
            {
                RuntimeTrack = "legacy",
                SupportsAdvancedAiFeatures = false,
                SupportsRealtimeVectorization = false,
                SupportsModernUpdateUi = true,
                Message = "Legacy runtime track loaded. Core commands remain available; advanced AI drawing flows are capability-gated."
            };
        }
    }

    public sealed class RuntimeCommandSurface : IRuntimeCommandSurface
    {
        private readonly RuntimeCapabilityProfile _profile;
        private static readonly HashSet<string> AdvancedCommands = new(StringComparer.OrdinalIgnoreCase)
        {
            "vectorize",
            "double_line",
            "room_dimensions",
            "area_labels",
            "room_names",
            "section_generation"
        };

        public RuntimeCommandSurface(RuntimeCapabilityProfile profile)
        {
            _profile = profile;
        }

        public bool CanRun(string commandKey)
        {
            // A null, empty or whitespace-only key is not gated at all.
            if (string.IsNullOrWhiteSpace(commandKey))
            {
                return true;
            }

            if (_profile.SupportsAdvancedAiFeatures)
            {
                return true;
            }

            // Reached only on a profile without advanced AI: the key is trimmed and compared
            // ignoring case, so " Vectorize " is refused while any key outside the six listed
            // names runs.
            return !AdvancedCommands.Contains(commandKey.Trim());
        }

        public string DescribeFallback(string commandKey)
        {
            // Formats the refusal text only; it does not itself check whether the command is
            // gated.
            return $"Command '{commandKey}' is not available on the {_profile.RuntimeTrack} runtime track. Use core commands or upgrade to a newer AutoCAD host.";
        }
    }
}
