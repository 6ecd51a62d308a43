/*
 * Merges two string-keyed dictionaries into a new one, with entries from the second overwriting
 * same-named keys from the first.
 */
using System.Collections.Generic;

namespace RaldaRix.Services
{
    public static class DictionaryExtensions
    {
        public static Dictionary<string, object> MergeWith(this Dictionary<string, object> dict, Dictionary<string, object> other)
        {
            // A null second dictionary returns the receiver itself, not a copy.
            if (other == null) return dict;
            var merged = new Dictionary<string, object>(dict);
            foreach (var kvp in other)
            {
                merged[kvp.Key] = kvp.Value;
            }
            return merged;
        }
    }
}
