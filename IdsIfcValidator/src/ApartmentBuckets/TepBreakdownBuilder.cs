/*
 * Turns a list of classified spaces into the rows of an area breakdown table. BuildBreakdown
 * groups the spaces by a composite key and labels each group. It then calls FillTotals for the
 * group, which fills eleven rule-area columns through SumArea and ContainsCode, and the apartment
 * count through CountApartments. Rows are ordered by text and by a numeric floor key from
 * FloorSortKey. When there is more than one row, a total row is built from all the input spaces.
 * Everything is static, and no state is kept between calls.
 */
namespace ApartmentBuckets {
    using App.Dialogs;
    using IdsIfcValidator.Core;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;

    internal static class TepBreakdownBuilder {
        // Repackages classified spaces into per-(source,object,subobject[,floor]) rows.
        // Grouping uses normalized Object/Subobject values and the trimmed floor. The displayed
        // Object/Subobject values are the most frequent ones in the group. Elements = count of source spaces.
        public static List<TepBreakdownRow> BuildBreakdown(IEnumerable<TepSpaceRow> spaces, TepBreakdownMode mode) {
            // A null input becomes an empty list. The list is built once because it is read twice:
            // by the grouping and again by the total row.
            List<TepSpaceRow> rows = (spaces ?? Enumerable.Empty<TepSpaceRow>()).ToList();
            List<TepBreakdownRow> result = new List<TepBreakdownRow>();
            // Floor mode drops Object and Subobject from the key, and Section mode drops the floor.
            // Any other mode keeps all four, so each floor of each object gets its own row.
            bool includeObjects = mode != TepBreakdownMode.Floor;
            bool includeFloor = mode != TepBreakdownMode.Section;

            // A dropped component gets the same placeholder for every space, so it never splits
            // groups. Source is used as is, while Object and Subobject go through
            // TextNormalizer.Normalize.
            foreach (IGrouping<CompositeKey<string, string, string, string>, TepSpaceRow> group in rows.GroupBy(row => new CompositeKey<string, string, string, string>(
                row.Source,
                includeObjects ? TextNormalizer.Normalize(row.Object) : Localization.Messages.Empty(),
                includeObjects ? TextNormalizer.Normalize(row.Subobject) : Localization.Messages.Empty(),
                includeFloor ? (row.Floor ?? Localization.Messages.Empty()).Trim() : Localization.Messages.Empty()))) {
                // Floor is shown from the trimmed key. Object and Subobject are shown from the raw
                // values that TextNormalizer.MostFrequent picks from the group. Blank values
                // become the Unspecified label.
                TepBreakdownRow breakdownRow = new TepBreakdownRow() {
                    Source = group.Key.First(),
                    Object = includeObjects ? TepBreakdownBuilder.DisplayValue(TextNormalizer.MostFrequent(group.Select(row => row.Object))) : Localization.Messages.Ungrouped(),
                    Subobject = includeObjects ? TepBreakdownBuilder.DisplayValue(TextNormalizer.MostFrequent(group.Select(row => row.Subobject))) : Localization.Messages.Ungrouped(),
                    Floor = includeFloor ? TepBreakdownBuilder.DisplayValue(group.Key.Fourth()) : Localization.Messages.Ungrouped(),
                    Elements = group.Count().ToString(CultureInfo.InvariantCulture)
                };
                // Totals come from the group's own spaces, not from other rows.
                TepBreakdownBuilder.FillTotals(breakdownRow, group);
                result.Add(breakdownRow);
            }
            // Text columns sort by current culture. Floors sort by numeric key first and then by
            // text. For example, "10", "2" and "Roof" come out as 2, 10, Roof, because Roof gets
            // double.MaxValue.
            result = result.OrderBy(row => row.Source, StringComparer.CurrentCulture).ThenBy(row => row.Object, StringComparer.CurrentCulture).ThenBy(row => row.Subobject, StringComparer.CurrentCulture).ThenBy(row => TepBreakdownBuilder.FloorSortKey(row.Floor)).ThenBy(row => row.Floor, StringComparer.CurrentCulture).ToList();
            // With zero rows or one row, no total is added, since it would only repeat that row.
            if (result.Count > 1) {
                TepBreakdownRow totalRow = new TepBreakdownRow() {
                    Source = Localization.Messages.TotalLabel(),
                    Object = Localization.Messages.Empty(),
                    Subobject = Localization.Messages.Empty(),
                    Floor = Localization.Messages.Empty(),
                    IsTotal = true,
                    Elements = rows.Count.ToString(CultureInfo.InvariantCulture)
                };
                // The total is recounted from every input space rather than by adding up row
                // strings. An apartment spread over several floors is counted in each floor row
                // but only once here.
                TepBreakdownBuilder.FillTotals(totalRow, rows);
                result.Add(totalRow);
            }
            return result;
        }

        // Fills one breakdown row's per-rule areas and apartment count from the rows of its cell set.
        private static void FillTotals(TepBreakdownRow target, IEnumerable<TepSpaceRow> spaces) {
            // The list is built once because it is read eleven times by SumArea and once more by
            // CountApartments.
            List<TepSpaceRow> rows = spaces.ToList();
            target.Spp11 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleSpp11());
            target.Spp12 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleSpp12());
            target.Spp2 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleSpp2());
            target.Sn = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleSn());
            target.Sp = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleSp());
            target.S1 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleS1());
            target.S2 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleS2());
            target.S3 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleS3());
            target.S4 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleS4());
            target.S5 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleS5());
            target.L1 = TepBreakdownBuilder.SumArea(rows, Localization.Messages.RuleL1());
            target.Apartments = TepBreakdownBuilder.CountApartments(rows);
        }

        // Apartment count = distinct non-empty group numbers (per source) over room spaces with a
        // positive area whose group type carries the apartment marker and not the excluded one.
        // When some of them carry a listed code, only those are counted. Empty cell sets and rows
        // without numbers yield the empty string.
        private static string CountApartments(IEnumerable<TepSpaceRow> spaces) {
            HashSet<string> allKeys = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> codedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (TepSpaceRow row in spaces) {
                // Only room-kind spaces with an area above zero and a group number can count.
                if (!(row.Kind != Localization.Messages.RoomKind()) && !(row.Area <= 0d) && !string.IsNullOrEmpty(row.GroupNumber)) {
                    // The group type is lowered invariantly before the ordinal marker searches.
                    string groupType = (row.GroupType ?? Localization.Messages.Empty()).ToLowerInvariant();
                    if (groupType.IndexOf(Localization.Messages.ApartmentGroupMarker(), StringComparison.Ordinal) >= 0 && groupType.IndexOf(Localization.Messages.ExcludedGroupMarker(), StringComparison.Ordinal) < 0) {
                        // The key includes the source, so group 12 in two different sources counts
                        // as two apartments. Duplicates within a source collapse in the set.
                        string key = row.Source + Localization.Messages.KeySeparator() + row.GroupNumber;
                        allKeys.Add(key);
                        // The trimmed MsskCode must match an entry of ReportFields.LivingRoomCodes
                        // exactly, using ordinal comparison.
                        if (Enumerable.Contains(ReportFields.LivingRoomCodes, (row.MsskCode ?? Localization.Messages.Empty()).Trim(), StringComparer.Ordinal)) {
                            codedKeys.Add(key);
                        }
                    }
                }
            }
            // For example, 5 matching apartments of which 2 are coded gives 2. If none are coded,
            // the result is 5.
            int count = codedKeys.Count > 0 ? codedKeys.Count : allKeys.Count;
            return count > 0 ? count.ToString(CultureInfo.InvariantCulture) : Localization.Messages.Empty();
        }

        // Sums TepSpaceRow.Area over rows carrying the given rule id.
        // Empty string when no row carries the rule.
        private static string SumArea(IEnumerable<TepSpaceRow> spaces, string ruleId) {
            double total = 0d;
            bool found = false;
            foreach (TepSpaceRow row in spaces) {
                // A space with several rule hits adds its area to each matching column.
                if (TepBreakdownBuilder.ContainsCode(row.Hits, ruleId)) {
                    total += row.Area;
                    found = true;
                }
            }
            if (!found) {
                return Localization.Messages.Empty();
            }
            // The sum is formatted with the AreaFormat pattern and invariant culture, so the
            // decimal separator does not depend on the user's locale.
            return total.ToString(Localization.Messages.AreaFormat(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The hits are a comma-separated list. Each entry is trimmed and compared to the code
        /// exactly, using ordinal comparison. "S1, S2" matches "S2", but "S12" does not match "S1".
        /// </summary>
        public static bool ContainsCode(string hits, string code) {
            // Empty hits string means no rule hit by default.
            if (string.IsNullOrEmpty(hits)) {
                return false;
            }
            string[] parts = hits.Split(',');
            for (int i = 0; i < parts.Length; i++) {
                if (string.Equals(parts[i].Trim(), code, StringComparison.Ordinal)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Blank or whitespace values show as the Unspecified label, and all other values are
        /// trimmed.
        /// </summary>
        private static string DisplayValue(string value) {
            return string.IsNullOrWhiteSpace(value) ? Localization.Messages.Unspecified() : value.Trim();
        }

        private static double FloorSortKey(string floor) {
            // Sort key from the first number in the floor label; non-numeric floors sort last rather than first.
            if (string.IsNullOrEmpty(floor)) {
                // Floors that are null or empty sort after every numbered floor.
                return double.MaxValue;
            }
            int start = -1;
            int end = -1;
            for (int i = 0; i < floor.Length; i++) {
                bool isDigit = char.IsDigit(floor[i]);
                // A sign counts only when a digit follows it. "-1" therefore keeps its minus and
                // sorts before "1", while a lone "-" is not part of a number.
                bool isSign = (floor[i] == '-' || floor[i] == '+') && i + 1 < floor.Length && char.IsDigit(floor[i + 1]);
                if (isDigit || isSign) {
                    if (start < 0) {
                        start = i;
                    }
                    end = i;
                } else if (start >= 0) {
                    // Only the first run of digits and signs is used. "." ends the run, so "Level
                    // 1.5" gives the key 1.
                    break;
                }
            }
            if (start < 0) {
                return double.MaxValue;
            }
            double value;
            // If the run cannot be parsed as a number, the floor gets double.MaxValue and sorts
            // with the non-numeric labels, ordered among them by text.
            return double.TryParse(floor.Substring(start, end - start + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.MaxValue;
        }
    }
}
