using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using App.Text;

namespace BelvaRa.Core
{
    /// <summary>One BCF topic and the elements its viewpoints select.</summary>
    public sealed class BcfTopic
    {
        public string Guid = StringTable.StringEntry9();
        public string Title = StringTable.StringEntry9();
        public string Status = StringTable.StringEntry9();
        /// <summary>AuthoringToolId values (Revit element ids or unique ids).</summary>
        public readonly HashSet<string> ToolIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> IfcGuids = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Number of components the topic names.</summary>
        public int Count { get { return Math.Max(ToolIds.Count, IfcGuids.Count); } }
    }

    /// <summary>What one BCF file holds; Error is set when it could not be read.</summary>
    public sealed class BcfSelection
    {
        public string Path = StringTable.StringEntry9();
        public string Error = "";
        public readonly List<BcfTopic> Topics = new List<BcfTopic>();
    }

    /// <summary>Reads BCF (zip: a folder per topic with markup.bcf and *.bcfv viewpoints) and matches elements to it.</summary>
    public static class BcfImporter
    {
        public static BcfSelection Read(string path)
        {
            var sel = new BcfSelection { Path = path };
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    foreach (ZipArchiveEntry markup in zip.Entries.Where(e => e.Name.Equals("markup.bcf", StringComparison.OrdinalIgnoreCase)))
                    {
                        string folder = markup.FullName.Substring(0, markup.FullName.Length - markup.Name.Length);
                        XElement root = Load(markup);
                        XElement topic = root.Descendants().FirstOrDefault(x => x.Name.LocalName == "Topic");
                        var t = new BcfTopic
                        {
                            Guid = topic != null ? (string)topic.Attribute("Guid") ?? folder.TrimEnd('/') : folder.TrimEnd('/'),
                            Title = topic != null ? Child(topic, "Title") : StringTable.StringEntry9(),
                            Status = topic != null ? (string)topic.Attribute("TopicStatus") ?? StringTable.StringEntry9() : StringTable.StringEntry9()
                        };
                        foreach (ZipArchiveEntry vp in zip.Entries.Where(e => e.FullName.StartsWith(folder, StringComparison.Ordinal)
                                                                        && e.Name.EndsWith(".bcfv", StringComparison.OrdinalIgnoreCase)))
                            foreach (XElement c in Load(vp).Descendants().Where(x => x.Name.LocalName == "Component"))
                            {
                                string ifc = (string)c.Attribute("IfcGuid");
                                string tool = Child(c, "AuthoringToolId");
                                if (string.IsNullOrEmpty(tool)) tool = (string)c.Attribute("AuthoringToolId");
                                if (!string.IsNullOrEmpty(ifc)) t.IfcGuids.Add(ifc.Trim());
                                if (!string.IsNullOrEmpty(tool)) t.ToolIds.Add(tool.Trim());
                            }
                        sel.Topics.Add(t);
                    }
                }
            }
            catch (Exception ex)
            {
                sel.Error = ex.Message;
            }
            return sel;
        }

        static XElement Load(ZipArchiveEntry e)
        {
            using (Stream s = e.Open()) return XDocument.Load(s).Root;
        }

        static string Child(XElement x, string name)
        {
            XElement c = x.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return c != null ? c.Value.Trim() : StringTable.StringEntry9();
        }

        /// <summary>True when any topic names the element by its id, its unique id or its IFC GUID.</summary>
        public static bool Matches(List<BcfTopic> topics, long id, string uniqueId)
        {
            string idText = id.ToString();
            string ifc = IfcGuid(uniqueId);
            foreach (BcfTopic t in topics)
            {
                if (t.ToolIds.Contains(idText)) return true;
                if (!string.IsNullOrEmpty(uniqueId) && (t.ToolIds.Contains(uniqueId) || t.IfcGuids.Contains(uniqueId))) return true;
                if (ifc != null && t.IfcGuids.Contains(ifc)) return true;
            }
            return false;
        }

        const string Base64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>
        /// The IFC GUID Revit exports for a unique id ("episode GUID-element id in hex"): the last eight
        /// hex digits of the GUID XOR the element id, then the GUID's 128 bits in IFC's 22-character base 64.
        /// Null when the unique id has another form.
        /// </summary>
        internal static string IfcGuid(string uniqueId)
        {
            if (string.IsNullOrEmpty(uniqueId) || uniqueId.Length != 45 || uniqueId[36] != '-') return null;
            uint element;
            if (!uint.TryParse(uniqueId.Substring(37), System.Globalization.NumberStyles.HexNumber, null, out element)) return null;
            string hex = uniqueId.Substring(0, 36).Replace("-", "");
            uint last;
            if (hex.Length != 32 || !uint.TryParse(hex.Substring(24), System.Globalization.NumberStyles.HexNumber, null, out last)) return null;
            hex = hex.Substring(0, 24) + (last ^ element).ToString("x8");
            var bytes = new byte[16];
            for (int i = 0; i < 16; i++)
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i])) return null;
            // 2 + 20 characters: the first byte gives 2, each following group of 3 bytes gives 4.
            var sb = new StringBuilder(22);
            Append(sb, bytes[0], 2);
            for (int i = 1; i < 16; i += 3)
                Append(sb, ((uint)bytes[i] << 16) | ((uint)bytes[i + 1] << 8) | bytes[i + 2], 4);
            return sb.ToString();
        }

        static void Append(StringBuilder sb, uint value, int digits)
        {
            var c = new char[digits];
            for (int i = digits - 1; i >= 0; i--) { c[i] = Base64[(int)(value % 64)]; value /= 64; }
            sb.Append(c);
        }
    }
}
