/*
 * Reads the first worksheet of a spreadsheet package into rows of cell texts, the reverse of
 * ApartmentBuckets.Sheet: the zip archive is opened with System.IO.Compression and its parts are
 * parsed with System.Xml.Linq, so no other assembly is needed at run time. The first sheet is
 * found through the workbook and its relationships; shared strings are resolved by index and
 * inline strings are read in place. Row and cell positions come from their references, so
 * skipped rows and cells become empty entries and row i of the result is sheet line i + 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace IfcParamFiller.Core
{
    internal static class XlsxReader
    {
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        private static readonly XNamespace DocumentRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// The file is opened with FileShare.ReadWrite, so a workbook still open in Excel can be
        /// read. A package without a worksheet part throws InvalidDataException.
        /// </summary>
        public static List<string[]> ReadRows(string path)
        {
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (ZipArchive zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read))
                {
                    List<string> sharedStrings = new List<string>();
                    XDocument sharedPart = XlsxReader.LoadPart(zipArchive, "xl/sharedStrings.xml");
                    if (sharedPart != null)
                    {
                        // A rich-text entry holds several runs, and its text is all runs joined.
                        foreach (XElement item in sharedPart.Root.Elements(XlsxReader.Main + "si"))
                        {
                            sharedStrings.Add(string.Concat(item.Descendants(XlsxReader.Main + "t").Select(t => t.Value)));
                        }
                    }
                    XDocument sheetPart = XlsxReader.LoadPart(zipArchive, XlsxReader.FindFirstSheet(zipArchive));
                    if (sheetPart == null)
                    {
                        throw new InvalidDataException(path);
                    }
                    List<string[]> rows = new List<string[]>();
                    foreach (XElement row in sheetPart.Descendants(XlsxReader.Main + "row"))
                    {
                        // Rows the file leaves out are added empty, so line numbers stay right.
                        int number = XlsxReader.ParseInt((string)row.Attribute("r")) ?? rows.Count + 1;
                        while (rows.Count < number - 1)
                        {
                            rows.Add(new string[0]);
                        }
                        List<string> cells = new List<string>();
                        foreach (XElement cell in row.Elements(XlsxReader.Main + "c"))
                        {
                            int column = XlsxReader.ColumnIndex((string)cell.Attribute("r")) ?? cells.Count;
                            while (cells.Count < column)
                            {
                                cells.Add(string.Empty);
                            }
                            cells.Add(XlsxReader.CellText(cell, sharedStrings));
                        }
                        rows.Add(cells.ToArray());
                    }
                    return rows;
                }
            }
        }

        /// <summary>
        /// The first sheet element of the workbook names a relationship whose target is the
        /// worksheet part, relative to the xl folder or absolute from the package root. Without a
        /// workbook part the writer's fixed name for sheet 1 is used.
        /// </summary>
        private static string FindFirstSheet(ZipArchive zipArchive)
        {
            XDocument workbook = XlsxReader.LoadPart(zipArchive, "xl/workbook.xml");
            XDocument relationships = XlsxReader.LoadPart(zipArchive, "xl/_rels/workbook.xml.rels");
            XElement sheet = workbook?.Descendants(XlsxReader.Main + "sheet").FirstOrDefault();
            string id = (string)sheet?.Attribute(XlsxReader.DocumentRelationships + "id");
            string target = (string)relationships?.Descendants(XlsxReader.PackageRelationships + "Relationship")
                .FirstOrDefault(r => (string)r.Attribute("Id") == id)?.Attribute("Target");
            if (string.IsNullOrEmpty(target))
            {
                return "xl/worksheets/sheet1.xml";
            }
            return target.StartsWith("/", StringComparison.Ordinal) ? target.Substring(1) : "xl/" + target;
        }

        private static XDocument LoadPart(ZipArchive zipArchive, string name)
        {
            ZipArchiveEntry entry = zipArchive.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                return null;
            }
            using (Stream stream = entry.Open())
            {
                return XDocument.Load(stream);
            }
        }

        /// <summary>
        /// Shared strings are read by index, inline strings from their text runs, and every other
        /// type (numbers, booleans, formula results) as the stored value text.
        /// </summary>
        private static string CellText(XElement cell, List<string> sharedStrings)
        {
            string type = (string)cell.Attribute("t");
            string value = (string)cell.Element(XlsxReader.Main + "v") ?? string.Empty;
            if (type == "s")
            {
                int? index = XlsxReader.ParseInt(value);
                return (index != null && index.Value >= 0 && index.Value < sharedStrings.Count) ? sharedStrings[index.Value] : string.Empty;
            }
            if (type == "inlineStr")
            {
                return string.Concat(cell.Descendants(XlsxReader.Main + "t").Select(t => t.Value));
            }
            return value;
        }

        /// <summary>
        /// The letters of a reference such as "AB12" give the 0-based column, here 27, the reverse
        /// of Sheet.ColumnName; a reference without letters gives null.
        /// </summary>
        private static int? ColumnIndex(string reference)
        {
            int column = 0;
            foreach (char c in reference ?? string.Empty)
            {
                char upper = char.ToUpperInvariant(c);
                if (upper < 'A' || upper > 'Z')
                {
                    break;
                }
                column = column * 26 + (upper - 'A' + 1);
            }
            return (column > 0) ? column - 1 : (int?)null;
        }

        private static int? ParseInt(string text)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : (int?)null;
        }
    }
}
