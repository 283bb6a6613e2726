/*
 * Finds apartment rooms in a Revit document, groups them by a composite key and records rule
 * violations in a ValidationResult. ValidateApartments builds an ordered list of candidate number
 * parameters, and CollectApartments reads each placed room into a RoomRecord. Each key group that
 * HasApartment accepts is checked for duplicate or missing apartment-specific zones and for too
 * few counted rooms. Messages collect per element id and Merge folds them into existing report
 * rows or new failing rows, before summary and log lines are written.
 */
using Autodesk.Revit.DB;
using ApartmentBuckets;
using IdsIfcValidator.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Messages = Localization.Messages;

namespace ApartmentValidation
{
    internal static class ApartmentChecker
    {
        public const string GroupNumberParameter = "RUS_GroupNumber";
        /// <summary>
        /// Lower bound on a group's rooms whose HasCustomNumber is false; a group with only 2 such
        /// rooms is flagged.
        /// </summary>
        public const int MinRoomsPerApartment = 3;
        /// <summary>
        /// Groups with more rooms than this are counted as oversized and skipped entirely, so 21
        /// rooms sharing one key give no room messages, only one oversized count.
        /// </summary>
        private const int MaxRoomsPerGroup = 20;

        /// <summary>
        /// Zone values that mark a room as apartment-specific; IsApartmentSpecific matches them
        /// exactly and case-sensitively, and the missing-zone message lists all of them.
        /// </summary>
        public static readonly string[] ApartmentParameterNames = new[]
        {
            Messages.ApartmentZoneValue1(),
            Messages.ApartmentZoneValue2(),
            Messages.ApartmentZoneValue3()
        };

        /// <summary>
        /// Snapshot of one room's values, read once so grouping and checks never touch the Revit
        /// element again; RoomNumber, ZoneName, UnitNumber and Remarks are trimmed on collection,
        /// RoomName, Category and TypeName are not.
        /// </summary>
        private sealed class RoomRecord
        {
            public long ElementId;
            public string Category = Messages.Empty();
            public string TypeName = Messages.Empty();
            public string RoomNumber = Messages.Empty();
            public string ZoneName = Messages.Empty();
            public string RoomName = Messages.Empty();
            public string UnitNumber = Messages.Empty();
            public string Remarks = Messages.Empty();
            /// <summary>
            /// Front and back group values plus the upper-cased room number, joined by the key
            /// separator; rooms with equal keys form one apartment group.
            /// </summary>
            public string CompositeKey = Messages.Empty();

            public bool IsApartmentSpecific() => ApartmentParameterNames.Contains(ZoneName, StringComparer.Ordinal);
            public bool HasNamePrefix() => ZoneName.StartsWith(Messages.ApartmentNamePrefix(), StringComparison.Ordinal);
            /// <summary>
            /// Tests UnitNumber when it has text and falls back to RoomName only when it is blank.
            /// </summary>
            public bool HasCustomNumber() => UnitNumber.Length > 0 ? ReportFields.IsSummerRoomName(UnitNumber) : ReportFields.IsSummerRoomName(RoomName);
        }


        /// <summary>
        /// fromElements counts existing report rows newly switched to fail and fromReport counts
        /// rows added for rooms absent from the report; both stay zero when doc or res is null or
        /// no rooms are found.
        /// </summary>
        public static void ValidateApartments(Document doc, ValueMap? map, string keyword, ValidationResult res,
            out int fromElements, out int fromReport)
        {
            fromElements = 0; fromReport = 0;
            if (doc == null || res == null) return;

            // candidates[0] is the trimmed keyword when non-blank, otherwise the first non-blank
            // fallback, and is the parameter name shown in every summary line.
            var candidates = BuildCandidates(keyword, map);
            var entries = CollectApartments(doc, map, candidates);

            // With no usable rooms only a not-found line is written; report rows and FailedIds
            // stay untouched.
            if (entries.Count == 0)
            {
                res.ApartmentLines.Add(string.Format(Messages.ApartmentsNotFoundFormat(), candidates[0]));
                return;
            }

            var issues = new Dictionary<long, List<string>>();

            int checkedGroups = 0, missingSpecificGroups = 0, tooFewRoomsGroups = 0;
            int duplicateSpecificGroups = 0, noZoneGroups = 0;
            int oversizedGroups = 0;

            // Grouping is ordinal, so keys are equal only when their characters match exactly; the
            // room-number part was already unified by ToUpperInvariant.
            foreach (var grp in entries.GroupBy(e => e.CompositeKey, StringComparer.Ordinal))
            {
                var rooms = grp.ToList();
                // Groups that do not look like apartments are skipped without being counted
                // anywhere.
                if (!HasApartment(rooms)) continue;

                // Oversized groups are skipped before any check, so they add no issues and are not
                // counted in checkedGroups.
                if (rooms.Count > MaxRoomsPerGroup) { oversizedGroups++; continue; }

                checkedGroups++;
                var number = Label(rooms);

                var specificRooms = rooms.Where(e => e.IsApartmentSpecific()).ToList();
                // Counts rooms with any zone value, specific or not; it decides whether a group
                // with no specific zone gets a missing-zone message or is only counted as
                // zone-less.
                var zoneCount = rooms.Count(e => e.ZoneName.Length > 0);

                // Exactly one apartment-specific room is the passing case. Two or more flag only
                // the specific rooms, while none with other zones present flags every room; for
                // example two specific rooms plus one other-zone room give a duplicate message,
                // count 2, on the two specific rooms.
                if (specificRooms.Count > 1)
                {
                    duplicateSpecificGroups++;
                    var msg = string.Format(
                        CultureInfo.CurrentCulture, Messages.DuplicateSpecificFormat(), Messages.ApartmentTag(), number, specificRooms.Count);
                    foreach (var entry in specificRooms)
                        AddIssue(issues, entry.ElementId, msg);
                }
                else if (specificRooms.Count == 0 && zoneCount > 0)
                {
                    missingSpecificGroups++;
                    var msg = string.Format(
                        CultureInfo.CurrentCulture, Messages.MissingSpecificFormat(), Messages.ApartmentTag(), number, string.Join(Messages.ListSeparator(), ApartmentParameterNames));
                    foreach (var entry in rooms)
                        AddIssue(issues, entry.ElementId, msg);
                }
                else if (zoneCount == 0)
                {
                    noZoneGroups++;
                }

                // Runs independently of the zone checks, so one group can collect both kinds of
                // message. With 4 rooms of which 2 have HasCustomNumber false, 2 < 3 flags all 4
                // rooms, and the partial wording is inserted because 2 differs from 4.
                var countedRooms = rooms.Count(e => !e.HasCustomNumber());
                if (countedRooms < MinRoomsPerApartment)
                {
                    tooFewRoomsGroups++;
                    var msg = string.Format(
                        CultureInfo.CurrentCulture, Messages.TooFewRoomsFormatStart() + (countedRooms == rooms.Count ? Messages.Empty() : Messages.TooFewRoomsPartial()) + Messages.TooFewRoomsFormatEnd(), Messages.ApartmentTag(), number, countedRooms, MinRoomsPerApartment);
                    foreach (var entry in rooms)
                        AddIssue(issues, entry.ElementId, msg);
                }
            }

            // Merge runs before the summary so fromElements and fromReport are final when the
            // method returns.
            Merge(issues, entries, res, ref fromElements, ref fromReport);

            res.ApartmentLines.Add(string.Format(CultureInfo.CurrentCulture, Messages.ApartmentSummaryFormat(), candidates[0], checkedGroups, entries.Count));
            if (duplicateSpecificGroups > 0) res.ApartmentLines.Add(string.Format(CultureInfo.CurrentCulture, Messages.DuplicateSpecificSummary(), duplicateSpecificGroups));
            if (missingSpecificGroups > 0) res.ApartmentLines.Add(string.Format(CultureInfo.CurrentCulture, Messages.MissingSpecificSummary(), missingSpecificGroups));
            if (tooFewRoomsGroups > 0) res.ApartmentLines.Add(string.Format(CultureInfo.CurrentCulture, Messages.TooFewRoomsSummary(), MinRoomsPerApartment, tooFewRoomsGroups));
            if (noZoneGroups > 0) res.ApartmentLines.Add(string.Format(CultureInfo.CurrentCulture, Messages.NoZoneSummary(), noZoneGroups));
            if (oversizedGroups > 0) res.ApartmentLines.Add(string.Format(CultureInfo.CurrentCulture, Messages.OversizedGroupSummary(), MaxRoomsPerGroup, oversizedGroups, candidates[0]));
            // The all-clear line ignores the zone-less and oversized counts, so it can appear
            // alongside those summaries.
            if (duplicateSpecificGroups == 0 && missingSpecificGroups == 0 && tooFewRoomsGroups == 0)
                res.ApartmentLines.Add(Messages.ApartmentsOk());

            // Invariant culture keeps the log line independent of the user's locale; issues.Count
            // is the number of distinct flagged rooms, not of messages.
            Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Messages.ApartmentLogFormat(),
                candidates[0], checkedGroups, duplicateSpecificGroups, missingSpecificGroups, tooFewRoomsGroups, issues.Count));
        }



        /// <summary>
        /// The order sets lookup priority in ReadFirstValue: caller keyword, alternate parameter,
        /// mapped names for the space and alternate classes, then the two fixed names.
        /// </summary>
        private static List<string> BuildCandidates(string keyword, ValueMap? map)
        {
            var list = new List<string>();
            Add(keyword, list);
            Add(Messages.ApartmentNumberAltParameter(), list);
            if (map != null)
            {
                Add(MappingLoader.Lookup(Messages.ApartmentNumberParameter(), map, Messages.SpaceClassName(), null), list);
                Add(MappingLoader.Lookup(Messages.ApartmentNumberParameter(), map, Messages.AltClassName(), null), list);
            }
            Add(Messages.ApartmentNumberParameter(), list);
            Add(Messages.ApartmentNumberFallbackParameter(), list);
            return list;
        }

        private static void Add(string? value, List<string> list)
        {
            var text = (value ?? Messages.Empty()).Trim();
            // The duplicate check ignores case, so the first spelling wins and later variants
            // differing only in case are dropped.
            if (text.Length > 0 && !list.Contains(text, StringComparer.OrdinalIgnoreCase))
                list.Add(text);
        }

        private static List<RoomRecord> CollectApartments(Document doc, ValueMap? map, List<string> candidates)
        {
            // Each name array holds mapped parameter names first and the fixed keyword last, so
            // ReadFirstValue prefers mapped names.
            var zoneNames = Names(map, Messages.ZoneParameter());
            var unitNumberNames = Names(map, Messages.UnitNumberParameter());
            var remarksNames = Names(map, Messages.RemarksParameter());
            var groupFront = Names(map, Messages.GroupFrontParameter());
            var groupBack = Names(map, Messages.GroupBackParameter());
            var list = new List<RoomRecord>();

            IList<Element> rooms;
            try
            {
                // Only placed room instances are collected; a failed collection is logged and
                // yields an empty list, which the caller reports as not found.
                rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().ToElements();
            }
            catch (Exception e) { Logger.AppendLine(Messages.RoomCollectionFailed() + e.Message); return list; }

            foreach (var el in rooms)
            {
                if (!(el is SpatialElement sp)) continue;
                // Rooms with near-zero area or no location are skipped, as is any room whose
                // properties throw when read.
                try { if (sp.Area <= 1e-6 || sp.Location == null) continue; } catch { continue; }

                var roomNumber = ReadFirstValue(el, candidates);
                // The first non-blank candidate value is the room number; rooms whose number
                // ApartmentAggregator rejects never enter grouping.
                if (!ApartmentAggregator.IsUsableApartmentNumber(roomNumber)) continue;

                var entry = new RoomRecord
                {
                    ElementId = ElementIdConverter.ToLong(el.Id),
                    RoomNumber = roomNumber.Trim(),
                    ZoneName = ReadFirstValue(el, zoneNames).Trim(),
                    UnitNumber = ReadFirstValue(el, unitNumberNames).Trim(),
                    Remarks = ReadFirstValue(el, remarksNames).Trim(),
                    RoomName = Name(el),
                    Category = GetCategoryName(el),
                    TypeName = GetTypeName(el),
                };
                entry.CompositeKey = TextNormalizer.Normalize(ReadFirstValue(el, groupFront)) + Messages.KeySeparator() + TextNormalizer.Normalize(ReadFirstValue(el, groupBack)) + Messages.KeySeparator() + entry.RoomNumber.ToUpperInvariant();
                list.Add(entry);
            }
            return list;
        }



        /// <summary>
        /// Keeps the trimmed, non-blank, distinct mapped names for the space and alternate classes,
        /// then appends the keyword itself unless present; without a map the result is just the
        /// keyword.
        /// </summary>
        private static string[] Names(ValueMap? map, string keyword)
        {
            var list = new List<string>();
            if (map != null)
            {
                foreach (var p in new[] { Messages.SpaceClassName(), Messages.AltClassName() })
                {
                    var v = MappingLoader.Lookup(keyword, map, p, null);
                    if (!string.IsNullOrWhiteSpace(v) && !list.Contains(v.Trim(), StringComparer.Ordinal))
                        list.Add(v.Trim());
                }
            }
            if (!list.Contains(keyword, StringComparer.Ordinal)) list.Add(keyword);
            return list.ToArray();
        }

        /// <summary>
        /// Returns the first non-blank value in name order; string parameters use AsString and
        /// others their formatted value string. Exceptions for one name are swallowed so the search
        /// moves on to the next.
        /// </summary>
        private static string ReadFirstValue(Element el, IEnumerable<string>? names)
        {
            if (el == null || names == null) return Messages.Empty();
            foreach (var name in names)
            {
                try
                {
                    var p = el.LookupParameter(name);
                    if (p == null || !p.HasValue) continue;
                    var v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
                catch { }
            }
            return Messages.Empty();
        }

        /// <summary>
        /// When any room has remarks, only remarks decide and at least one must contain the
        /// apartment marker without the exclude marker; otherwise a zone starting with the name
        /// prefix is enough. A group whose only remarks contain both markers is rejected even if a
        /// zone has the prefix.
        /// </summary>
        private static bool HasApartment(List<RoomRecord> group)
        {
            var withRemarks = group.Where(e => e.Remarks.Length > 0).ToList();
            return withRemarks.Count > 0
                ? withRemarks.Any(MatchesRemarksPattern)
                : group.Any(e => e.HasNamePrefix());
        }

        private static bool MatchesRemarksPattern(RoomRecord entry)
        {
            // Remarks are lower-cased before the ordinal search, so only lower-case marker text
            // can match.
            var text = entry.Remarks.ToLowerInvariant();
            if (text.IndexOf(Messages.RemarksApartmentMarker(), StringComparison.Ordinal) < 0) return false;
            return text.IndexOf(Messages.RemarksExcludeMarker(), StringComparison.Ordinal) < 0;
        }

        private static string Label(List<RoomRecord> group)
        {
            // Members share the room number up to letter case, so this picks the most common
            // spelling, falling back to the first room's number when none is returned.
            var number = TextNormalizer.MostFrequent(group.Select(e => e.RoomNumber));
            return !string.IsNullOrEmpty(number) ? number : group[0].RoomNumber;
        }



        /// <summary>
        /// Creates the per-element list on first use and drops exact duplicate messages, so a room
        /// hit twice by the same rule keeps one copy.
        /// </summary>
        private static void AddIssue(Dictionary<long, List<string>> issues, long id, string text)
        {
            if (!issues.TryGetValue(id, out var list)) { list = new List<string>(); issues[id] = list; }
            if (!list.Contains(text, StringComparer.Ordinal)) list.Add(text);
        }

        /// <summary>
        /// Only rows without a link name are matched, so rows from linked models never take these
        /// messages; among unlinked rows sharing an id the last one wins.
        /// </summary>
        private static void Merge(Dictionary<long, List<string>> issues, List<RoomRecord> entries, ValidationResult res, ref int fromElements, ref int fromReport)
        {
            if (issues.Count == 0) return;

            var roomRows = new Dictionary<long, ReportRow>();
            foreach (var row in res.ReportRows)
                if (string.IsNullOrEmpty(row.LinkName)) roomRows[row.ElementId] = row;

            // The set mirrors FailedIds so each id is appended at most once, even when it was
            // already listed.
            var failed = new HashSet<long>(res.FailedIds);
            var meta = entries.GroupBy(e => e.ElementId).ToDictionary(g => g.Key, g => g.First());

            foreach (var kv in issues)
            {
                var msg = string.Join(Messages.ErrorSeparator(), kv.Value);

                if (roomRows.TryGetValue(kv.Key, out var row))
                {
                    // Only rows not yet failing are counted in fromElements; existing errors are
                    // kept and the new text is appended after the separator.
                    if (!row.IsFail) { fromElements++; row.Status = Messages.FailStatus(); }
                    row.Errors = string.IsNullOrEmpty(row.Errors) ? msg : row.Errors + Messages.ErrorSeparator() + msg;
                }
                else
                {
                    // Every issue id comes from entries, so meta normally holds the record; the
                    // null-coalescing defaults cover its absence.
                    meta.TryGetValue(kv.Key, out var entry);
                    res.ReportRows.Add(new ReportRow
                    {
                        ElementId = kv.Key,
                        Category = entry?.Category ?? Messages.UnknownCategory(),
                        TypeName = entry?.TypeName ?? Messages.Empty(),
                        IfcClass = Messages.SpaceClassName(),
                        ExportIfc = Messages.Empty(),
                        Status = Messages.FailStatus(),
                        Errors = msg,
                        IdsSpecs = Messages.Empty()
                    });
                    fromReport++;
                }

                if (failed.Add(kv.Key)) res.FailedIds.Add(kv.Key);
            }
        }



        /// <summary>
        /// Name, category and type reads are wrapped so a throwing element yields a placeholder
        /// instead of aborting collection.
        /// </summary>
        private static string Name(Element el)
        {
            try { return el.Name ?? Messages.Empty(); }
            catch { return Messages.Empty(); }
        }

        private static string GetCategoryName(Element el)
        {
            try { return el.Category != null ? el.Category.Name : Messages.UnknownCategory(); }
            catch { return Messages.UnknownCategory(); }
        }

        private static string GetTypeName(Element el)
        {
            try
            {
                var id = el.GetTypeId();
                // A null or invalid type id gives an empty type name without a document lookup.
                if (id == null || id == ElementId.InvalidElementId) return Messages.Empty();
                var type = el.Document.GetElement(id);
                return type != null ? type.Name ?? Messages.Empty() : Messages.Empty();
            }
            catch { return Messages.Empty(); }
        }
    }
}
