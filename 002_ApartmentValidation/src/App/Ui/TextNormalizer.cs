using System;
using System.Collections.Generic;
using App.Text;

namespace App.Ui
{
    internal static class TextNormalizer
    {
        public static string ToCleanString(object aa)
        {
            if (aa == null)
                return StringTable.StringEntry9();

            string ab = Convert.ToString(aa, System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(ab))
                return StringTable.StringEntry9();

            string[] ac = ab.Split(new[] { ' ', '\t', '\r', '\n', '\f', '\v' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(StringTable.StringEntry417(), ac);
        }

        public static string ToKey(object aa)
        {
            if (aa == null)
                return null;

            string ab = ToCleanString(aa).ToUpperInvariant().Replace(StringTable.StringEntry1123(), StringTable.StringEntry1124());
            return !string.IsNullOrEmpty(ab) ? ab : null;
        }

        public static string NormalizeDomain(object aa)
        {
            if (aa == null) return null;

            string ab = Convert.ToString(aa, System.Globalization.CultureInfo.InvariantCulture);
            if (ab == null) return null;
            ab = ab.Trim();
            if (ab.Length == 0) return null;

            // Strip an enumeration suffix such as ".BEAM" or ".WALL" from the class value.
            int abb = ab.IndexOf('.');
            if (abb > 0) ab = ab.Substring(0, abb).Trim();
            if (ab.Length == 0) return null;

            var abl = ab.ToUpperInvariant().Replace(StringTable.StringEntry417(), StringTable.StringEntry9()).Replace(StringTable.StringEntry676(), StringTable.StringEntry9()).Replace(StringTable.StringEntry74(), StringTable.StringEntry9());
            if (ApartmentBuckets.CategoryMaps.GenericClassNames.Contains(abl)) return null;
            if (!abl.StartsWith(StringTable.StringEntry1125(), StringComparison.Ordinal)) abl = StringTable.StringEntry1125() + abl;

            // Remove trailing type suffixes, keeping more than three characters of the name.
            foreach (var bam in ApartmentBuckets.CategoryMaps.ClassSuffixes)
            {
                if (abl.EndsWith(bam, StringComparison.Ordinal) && abl.Length > bam.Length + 3)
                    abl = abl.Substring(0, abl.Length - bam.Length);
            }
            return abl.Length > 0 ? abl : null;
        }

        public static bool ContainsEquivalent(string aa, IEnumerable<string> ab)
        {
            string ac = NormalizeDomain(aa);
            if (ac == null)
                return false;

            foreach (string ag in ab)
            {
                string ae = NormalizeDomain(ag);
                if (ae != null && string.Equals(ac, ae, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        public static Dictionary<string, string> BuildIndex(IEnumerable<string> aa)
        {
            Dictionary<string, string> ab = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string ad in aa)
            {
                string ae = NormalizeDomain(ad);
                if (ae != null)
                    ab[ae] = ad.ToUpperInvariant();
            }

            return ab;
        }

        public static string FindValue(string aa, Dictionary<string, string> ab)
        {
            string ac = NormalizeDomain(aa);
            if (ac == null)
                return null;

            if (ab.TryGetValue(ac, out string ad))
                return ad;

            foreach (KeyValuePair<string, string> af in ab)
            {
                if (ac.StartsWith(af.Key, StringComparison.Ordinal) || af.Key.StartsWith(ac, StringComparison.Ordinal))
                    return af.Value;
            }

            return null;
        }

        public static string Truncate(string aa, int ab)
        {
            if (string.IsNullOrEmpty(aa) || aa.Length <= ab)
                return aa ?? StringTable.StringEntry9();

            return aa.Substring(0, ab);
        }

        /// <summary>
        /// Truncates to the given length, ending with an ellipsis marker.
        /// </summary>
        public static string TruncateWithEllipsis(string aa, int ab)
        {
            if (string.IsNullOrEmpty(aa) || aa.Length <= ab)
                return aa ?? StringTable.StringEntry9();
            return aa.Substring(0, ab - 3) + StringTable.StringEntry1126();
        }

        public static string JoinLines(IEnumerable<string> aa)
        {
            var ab = new System.Text.StringBuilder();
            foreach (var ad in aa)
            {
                if (ab.Length > 0) ab.Append(Environment.NewLine);
                ab.Append(ad);
            }

            return ab.ToString();
        }
    }
}
