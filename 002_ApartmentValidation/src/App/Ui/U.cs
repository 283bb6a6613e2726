using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using App.Text;

namespace App.Ui
{
    /// <summary>
    /// Reads requirement specifications from buildingSMART IDS files.
    /// </summary>
    internal static class FeedLoader
    {
        public static List<Filter> LoadFilters(string aa)
        {
            List<Filter> ab = new List<Filter>();
            XDocument av = XDocument.Load(aa);
            string ac = Path.GetFileName(aa);

            foreach (XElement aw in av.Descendants(awn + StringTable.StringEntry1108()))
            {
                string ae = (string)aw.Attribute(StringTable.StringEntry473()) ?? ac;

                XElement af = aw.Element(awn + StringTable.StringEntry1109());
                XElement ag = aw.Element(awn + StringTable.StringEntry1110());

                List<string> ah = new List<string>();
                List<FilterItem> ai = new List<FilterItem>();
                if (af != null)
                {
                    foreach (XElement am in af.Elements())
                    {
                        string an = am.Name.LocalName;
                        if (an == StringTable.StringEntry1111())
                        {
                            foreach (string ap in ReadEntityNames(am))
                            {
                                if (!ah.Contains(ap))
                                    ah.Add(ap);
                            }
                        }
                        else if (an == StringTable.StringEntry1112())
                        {
                            FilterItem aq = ReadFacet(am);
                            if (aq != null)
                                ai.Add(aq);
                        }
                    }
                }

                List<FilterItem> aj = new List<FilterItem>();
                if (ag != null)
                {
                    foreach (XElement be in ag.Elements(awn + StringTable.StringEntry1112()))
                    {
                        FilterItem ar = ReadFacet(be);
                        if (ar != null)
                            aj.Add(ar);
                    }
                }

                if (ah.Count == 0 || aj.Count == 0)
                    continue;

                List<string> ak = new List<string>();
                foreach (string bd in ah)
                {
                    string @as = TextNormalizer.NormalizeDomain(bd);
                    if (@as != null && !ak.Contains(@as))
                        ak.Add(@as);
                }

                foreach (FilterItem au in aj)
                {
                    if (au.Values.Count > 0)
                        au.CleanValues = au.Values.Select(v => TextNormalizer.ToCleanString(v)).ToList();
                }

                ab.Add(new Filter
                {
                    SourceFile = ac,
                    Name = ae,
                    Entities = ah,
                    IfcClasses = ak,
                    Applicability = ai,
                    Requirements = aj
                });
            }

            return ab;
        }

        public static Dictionary<string, List<Filter>> GroupByKey(IEnumerable<Filter> aa)
        {
            var ab = new Dictionary<string, List<Filter>>(StringComparer.Ordinal);
            foreach (var ad in aa)
            {
                var ae = ad.IfcClasses;
                if (ae == null || ae.Count == 0)
                {
                    ae = new List<string>();
                    // Derive classes from the applicability entities.
                    foreach (var aj in ad.Entities)
                    {
                        var ag = TextNormalizer.NormalizeDomain(aj);
                        if (ag != null && !ae.Contains(ag))
                            ae.Add(ag);
                    }
                }

                foreach (var ah in ae)
                {
                    List<Filter> ai;
                    if (!ab.TryGetValue(ah, out ai))
                    {
                        ai = new List<Filter>();
                        ab[ah] = ai;
                    }
                    ai.Add(ad);
                }
            }
            return ab;
        }

        private static List<string> ReadEntityNames(XElement aa)
        {
            List<string> ab = new List<string>();
            XElement ac = aa?.Element(awn + StringTable.StringEntry473());
            if (ac == null)
                return ab;

            foreach (XElement ak in ac.Descendants(awn + StringTable.StringEntry1113()))
            {
                string af = (ak.Value ?? StringTable.StringEntry9()).Trim();
                if (af.Length > 0)
                    ab.Add(af.ToUpperInvariant());
            }

            XElement ad = ac.Descendants(awo + StringTable.StringEntry1114()).FirstOrDefault();
            if (ad != null)
            {
                foreach (XElement aj in ad.Elements(awo + StringTable.StringEntry1115()))
                {
                    string ag = (string)aj.Attribute(StringTable.StringEntry1116());
                    if (!string.IsNullOrWhiteSpace(ag))
                        ab.Add(ag.Trim().ToUpperInvariant());
                }
            }

            return ab.Distinct().ToList();
        }

        private static FilterItem ReadFacet(XElement aa)
        {
            if (aa == null)
                return null;

            string ab = ReadValue(aa, awn + StringTable.StringEntry1117());
            string ac = ReadValue(aa, awn + StringTable.StringEntry1118());
            if (string.IsNullOrEmpty(ac))
                return null;

            return new FilterItem
            {
                PropertySet = ab,
                Name = ac,
                DataType = ((string)aa.Attribute(StringTable.StringEntry1119()) ?? StringTable.StringEntry9()).ToUpperInvariant(),
                Cardinality = ((string)aa.Attribute(StringTable.StringEntry1120()) ?? StringTable.StringEntry9()).ToLowerInvariant(),
                Values = ReadValues(aa)
            };
        }

        private static string ReadValue(XElement aa, XName ab)
        {
            XElement ac = aa.Element(ab);
            if (ac == null)
                return null;

            XElement ad = ac.Element(awn + StringTable.StringEntry1113());
            if (ad != null)
            {
                string af = (ad.Value ?? StringTable.StringEntry9()).Trim();
                if (af.Length > 0)
                    return af;
            }

            string ae = string.Concat(ac.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
            return ae.Length > 0 ? ae : null;
        }

        private static List<string> ReadValues(XElement aa)
        {
            List<string> ab = new List<string>();
            XElement ac = aa.Element(awn + StringTable.StringEntry1116());
            if (ac == null)
                return ab;

            XElement ad = ac.Element(awn + StringTable.StringEntry1113());
            if (ad != null)
            {
                string af = (ad.Value ?? StringTable.StringEntry9()).Trim();
                if (af.Length > 0)
                {
                    ab.Add(af);
                    return ab;
                }
            }

            XElement ae = ac.Element(awo + StringTable.StringEntry1114());
            if (ae != null)
            {
                foreach (XElement aj in ae.Elements(awo + StringTable.StringEntry1115()))
                {
                    string ah = (string)aj.Attribute(StringTable.StringEntry1116());
                    if (!string.IsNullOrWhiteSpace(ah))
                        ab.Add(ah.Trim());
                }
            }

            return ab;
        }

        private static readonly XNamespace awn = StringTable.StringEntry1121();
        private static readonly XNamespace awo = StringTable.StringEntry1122();
    }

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
            if (ApartmentBuckets.CategoryMaps.KnownNames.Contains(abl)) return null;
            if (!abl.StartsWith(StringTable.StringEntry1125(), StringComparison.Ordinal)) abl = StringTable.StringEntry1125() + abl;

            // Remove trailing type suffixes, keeping more than three characters of the name.
            foreach (var bam in ApartmentBuckets.CategoryMaps.PrimaryLabels)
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

    /// <summary>
    /// Licence state and its display text.
    /// </summary>
    internal sealed class LicenseInfo
    {
        public JobStage Status
        {
            get { return aws; }
            set { aws = value; }
        }

        public DateTime? ExpiresOn
        {
            get { return awt; }
            set { awt = value; }
        }

        public string ProductKey
        {
            get => awu;
            set => awu = value;
        }

        public string Owner
        {
            get => awv;
            set => awv = value;
        }

        public bool IsLicensed
        {
            get { return this.Status == JobStage.Draft || this.Status == JobStage.Queued; }
        }

        public int DaysRemaining
        {
            get
            {
                if (!this.ExpiresOn.HasValue)
                    return 0;
                return Math.Max(0, (int)Math.Ceiling((this.ExpiresOn.Value - DateTime.UtcNow).TotalDays));
            }
        }

        /// <summary>True when the licence has an end date, so the guard checks the cache or the server.</summary>
        public bool C() => this.ExpiresOn.HasValue;

        /// <summary>The base licence allows the action.</summary>
        public bool D() => this.IsLicensed;

        public string E() => this.GetStatusText();

        public string GetStatusText()
        {
            switch (this.Status)
            {
                case JobStage.Draft:
                    return this.DaysRemaining <= 3650 ? string.Format(StringTable.StringEntry1127(), (object)this.DaysRemaining) : StringTable.StringEntry1128();
                case JobStage.Queued:
                    return string.Format(StringTable.StringEntry1129(), (object)this.DaysRemaining);
                case JobStage.Running:
                    return StringTable.StringEntry1130();
                case JobStage.Suspended:
                    return StringTable.StringEntry1131();
                case JobStage.Resumed:
                    return StringTable.StringEntry1132();
                case JobStage.Finished:
                    return StringTable.StringEntry1133();
                default:
                    return StringTable.StringEntry1134();
            }
        }

        private JobStage aws;

        private DateTime? awt;

        private string awu;

        private string awv;
    }
}
