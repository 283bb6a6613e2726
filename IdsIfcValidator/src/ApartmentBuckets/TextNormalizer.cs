/*
 * Reduces strings to a comparable form and summarizes lists of strings. Normalize trims,
 * uppercases with the invariant culture and collapses whitespace runs to one space. It also maps
 * each character found in Messages.aoT to the character at the same index in Messages.aot.
 * AreEquivalent compares two normalized forms, and the list helpers trim and drop blank entries
 * before working on exact ordinal text.
 */
namespace ApartmentBuckets;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal static class TextNormalizer
{
    private const string LatinLookalikes = "ABCEHKMOPTXY";
    private const string CyrillicLookalikes = "АВСЕНКМОРТХУ";

    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Localization.Messages.e();
        }

        var builder = new StringBuilder(value.Length);
        var pendingSpace = false;
        var text = value.Trim().ToUpperInvariant();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c))
            {
                // A space is only remembered after some output exists, and it is written only
                // before the next visible character. So "a \t  b" becomes "A B" before mapping.
                pendingSpace = builder.Length > 0;
            }
            else
            {
                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                // Messages.aot must be at least as long as Messages.aoT, because the index found
                // in one is used to read the other.
                var index = Localization.Messages.aoT().IndexOf(c);
                _ = builder.Append((index >= 0) ? Localization.Messages.aot()[index] : c);
            }
        }

        return builder.ToString();
    }

    public static bool AreEquivalent(string first, string second)
    {
        return string.Equals(Normalize(first), Normalize(second), StringComparison.Ordinal);
    }

    public static string MostFrequent(IEnumerable<string> values)
    {
        var trimmed = (from val in values ?? Enumerable.Empty<string>()
                       select (val ?? Localization.Messages.e()).Trim() into val
                       where val.Length > 0
                       select val).ToList();
        if (trimmed.Count == 0)
        {
            return Localization.Messages.e();
        }

        // Highest count wins, and ties go to the key that sorts first. For " b", "a", "b", "a",
        // "c" the counts are 2, 2 and 1, so "a" is returned.
        return (from grouping in trimmed.GroupBy(n => n, StringComparer.Ordinal)
                orderby grouping.Count()
                descending, grouping.Key
                select grouping).First().Key;
    }

    public static List<string> DistinctExcept(IEnumerable<string> values, string excluded)
    {
        // Excluded is compared exactly against the trimmed values. For " x", "y", "x", "z" with
        // "y" excluded, the result is "x", "z".
        return (from x in (from val in values ?? Enumerable.Empty<string>()
                           select (val ?? Localization.Messages.e()).Trim() into val
                           where val.Length > 0 && !string.Equals(val, excluded, StringComparison.Ordinal)
                           select val).Distinct(StringComparer.Ordinal)
                orderby x
                select x).ToList();
    }
}
