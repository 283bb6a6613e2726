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
}
