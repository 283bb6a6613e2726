/*
 * Lists the catalogue entries for a schedule configuration and resolves each to a code. MapAll
 * walks each field name, or the label when there are none, and asks CategoryRegistry for its
 * entries. ToCandidate then picks the code: entry.Key by default, replaced by a saved link from
 * the flat map or else the nested map.
 */
using System.Collections.Generic;
using ApartmentBuckets;
using Localization;

namespace ApartmentValidation
{
    /// <summary>One catalogue entry together with the code it resolves to and how that code was found.</summary>
    internal sealed class MappingResult
    {
        public MappingEntry Source;
        public string ResolvedCode;
        public string MatchKind;

        /// <summary>
        /// These read through Source, which must be set first.
        /// </summary>
        public string Name => Source.Name;

        public string Label => Source.Label;

        public bool IsTagged => Source.HasTag;
    }

    internal static class ScheduleMapper
    {
        public static List<MappingResult> MapAll(ScheduleConfig config, ValueMap savedLinks)
        {
            // Falls back to the single label when FieldNames is null or empty.
            string[] keys = config.FieldNames != null && config.FieldNames.Length > 0
                ? config.FieldNames
                : new[] { config.Label };
            HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            List<MappingResult> items = new List<MappingResult>();

            foreach (string key in keys)
            {
                foreach (MappingEntry entry in CategoryRegistry.GetEntriesByKey(key))
                {
                    MappingResult candidate = ToCandidate(entry, key, savedLinks);
                    // Entries are deduplicated by resolved code, ignoring case, across all
                    // keys, and the first wins: codes "ab" then "AB" keep only the first.
                    if (seen.Add(candidate.ResolvedCode)) items.Add(candidate);
                }
            }

            return items;
        }

        private static MappingResult ToCandidate(MappingEntry entry, string key, ValueMap savedLinks)
        {
            MappingResult candidate = new MappingResult();
            candidate.Source = entry;
            candidate.ResolvedCode = entry.Key;
            candidate.MatchKind = Messages.MatchDefault;
            if (savedLinks == null) return candidate;

            // When ToRuleKey returns null, the upper-cased raw key is used as the rule key
            // instead.
            string ruleKey = TextNormalizer.ToRuleKey(key.Replace(Messages.RuleKeyStrip, Messages.Empty())) ?? key.ToUpperInvariant();
            string name = entry.Name.ToUpperInvariant();
            string category = (entry.Category ?? Messages.Empty()).ToUpperInvariant();

            // The flat lookup needs a non-empty category, and a hit there wins over the nested
            // rule-key-then-name lookup below.
            if (category.Length > 0 && savedLinks.Flat.TryGetValue(ValueMap.MakeKey(ruleKey, category, name), out string savedCode))
            {
                candidate.ResolvedCode = savedCode;
                candidate.MatchKind = Messages.MatchMapped;
                return candidate;
            }

            // Uses the upper-cased entry name; with no hit the candidate keeps entry.Key and
            // Messages.MatchDefault.
            if (savedLinks.Nested.TryGetValue(ruleKey, out Dictionary<string, string> byName) && byName.TryGetValue(name, out string code))
            {
                candidate.ResolvedCode = code;
                candidate.MatchKind = Messages.MatchMapped;
            }
            return candidate;
        }
    }
}
