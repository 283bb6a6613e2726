/*
 * Builds apartment rows from space rows and tallies them by size. BuildApartments keeps spaces of
 * one kind with positive area and a usable apartment key, and groups them by source, object,
 * subobject and key. Each group becomes one apartment with its areas, floors and bucket. FillNotes
 * then runs once over the whole list, because the duplicate check needs every apartment at once,
 * and the result is sorted. CountUnassignedSpaces and CountByAreaBucket give summary counts that
 * use the same filters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IdsIfcValidator.Core;

namespace ApartmentBuckets
{
    internal static class ApartmentAggregator
    {
        public const double MediumAreaLimit = 70d;
        public const double LargeAreaLimit = 100d;
        private const int MaxRoomsPerApartment = 20;
        public static readonly string[] BucketNames = { Localization.Messages.amc(), Localization.Messages.amD(), Localization.Messages.amd() };

        /// <summary>
        /// The lower bound of each bucket is inclusive: 69.9 gives 0, 70 and 99.99 give 1, and 100
        /// gives 2. Zero or negative areas fall into bucket 0, so callers that tally buckets skip
        /// them first.
        /// </summary>
        public static int AreaBucket(double area)
        {
            if (area < MediumAreaLimit)
            {
                return 0;
            }

            return area < LargeAreaLimit ? 1 : 2;
        }

        public static List<TepApartmentRow> BuildApartments(IEnumerable<TepSpaceRow> spaces, bool includeSummerArea)
        {
            // Null input becomes an empty list. Rows whose key fails IsUsableApartmentNumber are
            // dropped here and counted by CountUnassignedSpaces, so the two together cover every
            // positive-area row of this kind.
            List<TepSpaceRow> apartmentSpaces = (spaces ?? Enumerable.Empty<TepSpaceRow>())
                .Where(space => space != null && space.Kind == Localization.Messages.ame() && space.Area > 0 && IsUsableApartmentNumber(space.ApartKey))
                .ToList();

            List<TepApartmentRow> apartments = new List<TepApartmentRow>();
            // The key compares ordinally but is built from normalized object names and an
            // upper-cased trimmed key, so "12a" and " 12A" in the same source and object become
            // one apartment.
            foreach (var group in apartmentSpaces.GroupBy(space => ApartmentGroupKey(space), StringComparer.Ordinal))
            {
                List<TepSpaceRow> rooms = group.ToList();
                // GroupBy never yields an empty group, so rooms[0] always exists. Number, Source
                // and the case of the key come from whichever row came first.
                TepSpaceRow first = rooms[0];
                double summerArea = rooms.Where(IsSummerSpace).Sum(space => space.Area);
                // The main area is the total minus the seasonal part. If every room is seasonal
                // and summer area is excluded, Area becomes 0 even though every input area was
                // positive, and FillNotes then adds the zero-area note.
                double mainArea = rooms.Sum(space => space.Area) - summerArea;
                TepApartmentRow apartment = new TepApartmentRow
                {
                    Number = (first.ApartKey ?? Localization.Messages.e()).Trim(),
                    Source = first.Source,
                    Object = ValueOrPlaceholder(TextNormalizer.MostFrequent(rooms.Select(space => space.Object))),
                    Subobject = ValueOrPlaceholder(TextNormalizer.MostFrequent(rooms.Select(space => space.Subobject))),
                    Floor = SummarizeFloors(rooms),
                    Rooms = rooms.Count,
                    RoomsText = rooms.Count.ToString(CultureInfo.InvariantCulture),
                    Area = includeSummerArea ? (mainArea + summerArea) : mainArea,
                    SummerText = summerArea > 0 ? summerArea.ToString(Localization.Messages.PF(), CultureInfo.InvariantCulture) : Localization.Messages.e(),
                    HasLivingRoom = rooms.Any(space => ReportFields.LivingRoomCodes.Contains((space.MsskCode ?? Localization.Messages.e()).Trim(), StringComparer.Ordinal))
                };

                // Text and bucket are derived after construction because both depend on the final
                // Area, which in turn depends on includeSummerArea.
                apartment.AreaText = apartment.Area.ToString(Localization.Messages.PF(), CultureInfo.InvariantCulture);
                apartment.BucketName = BucketNames[AreaBucket(apartment.Area)];
                apartments.Add(apartment);
            }

            // The notes must be filled before sorting, and only after the whole list is built.
            FillNotes(apartments);
            // Within one source, object and subobject, apartments order by the first run of digits
            // in their number, then by the full text. Numbers without digits get double.MaxValue,
            // so "Kv. 9" comes before "Kv. 10", and both come before "A".
            return apartments
                .OrderBy(apartment => apartment.Source, StringComparer.CurrentCulture)
                .ThenBy(apartment => apartment.Object, StringComparer.CurrentCulture)
                .ThenBy(apartment => apartment.Subobject, StringComparer.CurrentCulture)
                .ThenBy(apartment => ExtractNumber(apartment.Number))
                .ThenBy(apartment => apartment.Number, StringComparer.CurrentCulture)
                .ToList();
        }

        public static bool IsUsableApartmentNumber(string value)
        {
            // Leading and trailing dashes of three widths, dots and spaces are removed before
            // testing, so a key made only of such marks counts as empty.
            string trimmed = (value ?? Localization.Messages.e()).Trim().Trim(new[] { '-', '–', '—', '.', ' ' });
            if (trimmed.Length == 0)
            {
                return false;
            }

            // Folding ё to е and lower-casing with the invariant culture lets one spelling in the
            // list below match the variants.
            string lowered = trimmed.ToLowerInvariant().Replace('ё', 'е');
            if (lowered.StartsWith(Localization.Messages.aMu(), StringComparison.Ordinal))
            {
                return false;
            }

            if (lowered == Localization.Messages.ck()
                || lowered == Localization.Messages.aMV()
                || lowered == Localization.Messages.aMv()
                || lowered == Localization.Messages.aMW()
                || lowered == Localization.Messages.aMw()
                || lowered == Localization.Messages.aMX()
                || lowered == Localization.Messages.aMx()
                || lowered == Localization.Messages.aMy()
                || lowered == Localization.Messages.aMY()
                || lowered == Localization.Messages.aFL())
            {
                return false;
            }

            return true;
        }

        public static int CountUnassignedSpaces(IEnumerable<TepSpaceRow> spaces)
        {
            return (spaces ?? Enumerable.Empty<TepSpaceRow>()).Count(space => space != null && space.Kind == Localization.Messages.ame() && space.Area > 0 && !IsUsableApartmentNumber(space.ApartKey));
        }

        public static int[] CountByAreaBucket(IEnumerable<TepApartmentRow> apartments)
        {
            int[] counts = new[] { 0, 0, 0 };
            foreach (TepApartmentRow apartment in apartments ?? Enumerable.Empty<TepApartmentRow>())
            {
                // Apartments with no positive area or more than MaxRoomsPerApartment rooms are
                // left out of the tally, although they keep a bucket name in their row.
                if (apartment.Area <= 0 || apartment.Rooms > MaxRoomsPerApartment)
                {
                    continue;
                }

                counts[AreaBucket(apartment.Area)]++;
            }

            return counts;
        }

        private static string ApartmentGroupKey(TepSpaceRow space)
        {
            // The separator keeps the fields apart so that neighbouring values cannot run together
            // into the same key.
            return space.Source + Localization.Messages.Cy() + TextNormalizer.Normalize(space.Object) + Localization.Messages.Cy() + TextNormalizer.Normalize(space.Subobject) + Localization.Messages.Cy() + (space.ApartKey ?? Localization.Messages.e()).Trim().ToUpperInvariant();
        }

        private static bool IsSummerSpace(TepSpaceRow space)
        {
            string name = (space.MsskName ?? Localization.Messages.e()).Trim();
            // The MSSK name wins when it has text; only a blank one falls back to the plain space
            // name.
            return name.Length > 0 ? ReportFields.IsSummerRoomName(name) : ReportFields.IsSummerRoomName(space.Name);
        }

        private static void FillNotes(List<TepApartmentRow> apartments)
        {
            // Duplicates are keyed on source and upper-cased number only. Two apartments with
            // equal numbers under different objects or subobjects in one source are both flagged.
            HashSet<string> duplicates = new HashSet<string>(apartments
                .GroupBy(apartment => apartment.Source + Localization.Messages.Cy() + apartment.Number.ToUpperInvariant(), StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToList(),
                StringComparer.Ordinal);

            foreach (TepApartmentRow apartment in apartments)
            {
                List<string> notes = new List<string>();
                // Several notes can apply to one apartment. They are joined in a fixed order, and
                // an apartment with no problem gets a join of an empty list.
                if (apartment.Area <= 0)
                {
                    notes.Add(Localization.Messages.aMZ());
                }

                if (apartment.Rooms > MaxRoomsPerApartment)
                {
                    notes.Add(Localization.Messages.aMz() + apartment.Rooms.ToString(CultureInfo.CurrentCulture) + Localization.Messages.amA());
                }

                if (!apartment.HasLivingRoom)
                {
                    notes.Add(Localization.Messages.ama());
                }

                if (duplicates.Contains(apartment.Source + Localization.Messages.Cy() + apartment.Number.ToUpperInvariant()))
                {
                    notes.Add(Localization.Messages.amB());
                }

                apartment.Note = string.Join(Localization.Messages.Ek(), notes);
            }
        }

        private static string SummarizeFloors(IEnumerable<TepSpaceRow> spaces)
        {
            // Floors are deduplicated ignoring case but keep their first-seen order. Floors "3",
            // "3", "4", "5" give "3" followed by the separator and 2, the number of other distinct
            // floors.
            List<string> floors = spaces.Select(space => (space.Floor ?? Localization.Messages.e()).Trim()).Where(floor => floor.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            if (floors.Count == 0)
            {
                return Localization.Messages.e();
            }

            return floors.Count == 1
                ? floors[0]
                : floors[0] + Localization.Messages.amb() + (floors.Count - 1).ToString(CultureInfo.InvariantCulture);
        }

        private static string ValueOrPlaceholder(string value)
        {
            // Whitespace-only values count as missing, so object and subobject always show either
            // trimmed text or the placeholder.
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : Localization.Messages.amC();
        }

        private static double ExtractNumber(string value)
        {
            string text = value ?? Localization.Messages.e();
            int start = -1;
            int end = -1;
            // The loop takes only the first unbroken run of digits: "12-3" yields "12" and "Kv.
            // 7a" yields 7.
            for (int index = 0; index < text.Length; index++)
            {
                if (char.IsDigit(text[index]))
                {
                    if (start < 0)
                    {
                        start = index;
                    }

                    end = index;
                }
                else if (start >= 0)
                {
                    break;
                }
            }

            // char.IsDigit also accepts non-ASCII decimal digits that TryParse with the invariant
            // culture may reject. Such a run falls back to double.MaxValue like a number with no
            // digits.
            if (start < 0 || !double.TryParse(text.Substring(start, end - start + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                return double.MaxValue;
            }

            return number;
        }
    }
}
