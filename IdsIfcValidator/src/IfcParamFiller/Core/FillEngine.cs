/*
 * Fills model parameters from a spreadsheet. The first sheet row is the header: its first cell
 * names the key parameter and every further non-blank cell names a parameter to fill. Each later
 * row is matched by its key to every element whose key parameter (on the instance, else on its
 * type) shows the same text, trimmed and ignoring case; its values are then written in one
 * transaction. Blank cells are left out, values already equal are not rewritten, and missing or
 * read-only parameters and failed writes are counted per column. Rows matching nothing become
 * unmatched rows. Everything lands in one MatchReport, which Export writes as three CSV files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApartmentBuckets;
using ApartmentValidation;
using App.Dialogs;
using Autodesk.Revit.DB;
using Messages = Localization.Messages;

namespace IfcParamFiller.Core
{
    internal static class FillEngine
    {
        /// <summary>
        /// A sheet without a header row returns the report with Completed false and nothing
        /// written; reading errors propagate to the caller.
        /// </summary>
        public static MatchReport Run(Document document, string sourcePath)
        {
            MatchReport report = new MatchReport { SourcePath = sourcePath };
            List<string[]> rows = XlsxReader.ReadRows(sourcePath);
            string keyName = rows.Count > 0 ? FillEngine.CellAt(rows[0], 0) : string.Empty;
            if (keyName.Length == 0)
            {
                return report;
            }
            // Column index -> stat; blank header cells are columns to leave alone.
            Dictionary<int, ParamStat> columns = new Dictionary<int, ParamStat>();
            for (int i = 1; i < rows[0].Length; i++)
            {
                string name = FillEngine.CellAt(rows[0], i);
                if (name.Length > 0)
                {
                    columns[i] = new ParamStat { Name = name };
                    report.ParameterStats.Add(columns[i]);
                }
            }
            Dictionary<string, List<Element>> index = FillEngine.IndexByKey(document, keyName);
            report.ElementCount = index.Values.Sum(list => list.Count);
            using (Transaction transaction = new Transaction(document, Messages.Filler_TransactionName()))
            {
                transaction.Start();
                for (int i = 1; i < rows.Count; i++)
                {
                    string key = FillEngine.CellAt(rows[i], 0);
                    if (key.Length == 0)
                    {
                        continue;
                    }
                    if (!index.TryGetValue(key, out List<Element> elements))
                    {
                        report.UnmatchedRows.Add(new UnmatchedRow { LineNumber = i + 1, Key = key, Values = string.Join(", ", rows[i].Skip(1)) });
                        continue;
                    }
                    report.MatchedCount++;
                    foreach (Element element in elements)
                    {
                        report.MatchedElements.Add(FillEngine.FillElement(document, element, key, rows[i], columns, report));
                    }
                }
                transaction.Commit();
            }
            report.UnmatchedCount = report.UnmatchedRows.Count;
            report.Completed = true;
            Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Messages.Filler_LogFormat(), sourcePath, report.MatchedCount, report.UnmatchedCount, report.FilledCount, report.ErrorCount));
            return report;
        }

        /// <summary>
        /// Writes the matched elements to path and the parameter stats and unmatched rows to its
        /// siblings, and returns the three paths written.
        /// </summary>
        public static List<string> Export(MatchReport report, string path)
        {
            List<string> written = new List<string>
            {
                CsvExport.ExportElementRows(path, report.MatchedElements),
                CsvExport.ExportParameterStats(CsvExport.GetSiblingPath(path, "_params"), report.ParameterStats),
                CsvExport.ExportUnmatchedRows(CsvExport.GetSiblingPath(path, "_unmatched"), report.UnmatchedRows)
            };
            report.OutputPath = path;
            return written;
        }

        /// <summary>
        /// Only elements (not types) with a non-blank key are indexed; one key may stand for
        /// several elements, for example a type parameter shared by all its instances.
        /// </summary>
        private static Dictionary<string, List<Element>> IndexByKey(Document document, string keyName)
        {
            Dictionary<string, List<Element>> index = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType())
            {
                Parameter parameter = FillEngine.Find(document, element, keyName, out bool onType);
                string key = (parameter == null) ? string.Empty : FillEngine.ReadText(parameter).Trim();
                if (key.Length == 0)
                {
                    continue;
                }
                if (!index.TryGetValue(key, out List<Element> list))
                {
                    index[key] = list = new List<Element>();
                }
                list.Add(element);
            }
            return index;
        }

        private static ElementRow FillElement(Document document, Element element, string key, string[] cells, Dictionary<int, ParamStat> columns, MatchReport report)
        {
            Element type = document.GetElement(element.GetTypeId());
            ElementRow row = new ElementRow
            {
                ElementId = ElementIdConverter.ToLong(element.Id),
                Category = element.Category?.Name ?? string.Empty,
                TypeName = type?.Name ?? string.Empty,
                Key = key
            };
            List<string> details = new List<string>();
            int errors = 0;
            foreach (KeyValuePair<int, ParamStat> column in columns)
            {
                ParamStat stat = column.Value;
                string value = FillEngine.CellAt(cells, column.Key);
                if (value.Length == 0)
                {
                    stat.Skipped++;
                    report.SkippedCount++;
                    continue;
                }
                Parameter parameter = FillEngine.Find(document, element, stat.Name, out bool onType);
                if (parameter == null)
                {
                    stat.Missing++;
                    report.SkippedCount++;
                    details.Add(stat.Name + ": " + Messages.Filler_Missing());
                    continue;
                }
                string scope = onType ? Messages.Filler_ScopeType() : Messages.Filler_ScopeInstance();
                stat.Scope = (stat.Scope.Length == 0 || stat.Scope == scope) ? scope : Messages.Filler_ScopeMixed();
                if (parameter.IsReadOnly)
                {
                    stat.ReadOnly++;
                    report.SkippedCount++;
                    details.Add(stat.Name + ": " + Messages.Filler_ReadOnly());
                    continue;
                }
                string current = FillEngine.ReadText(parameter);
                if (FillEngine.IsSame(parameter, current, value))
                {
                    stat.Unchanged++;
                    continue;
                }
                string error;
                try
                {
                    error = FillEngine.Write(parameter, value) ? null : Messages.Filler_WriteRejected();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                if (error != null)
                {
                    stat.Errors++;
                    errors++;
                    if (stat.Note.Length == 0)
                    {
                        stat.Note = error;
                    }
                    details.Add(stat.Name + ": " + error);
                    continue;
                }
                stat.Written++;
                row.Written++;
                details.Add(stat.Name + ": " + (current.Length == 0 ? "\x2014 " + value : current + " \x2192 " + value));
            }
            report.FilledCount += row.Written;
            report.ErrorCount += errors;
            row.Status = errors > 0 ? Messages.Filler_StatusFailed() : (row.Written > 0 ? Messages.Filler_StatusWritten() : Messages.Filler_StatusUnchanged());
            row.Details = string.Join("; ", details);
            return row;
        }

        /// <summary>
        /// The instance parameter wins; the type's parameter of the same name is the fallback.
        /// </summary>
        private static Parameter Find(Document document, Element element, string name, out bool onType)
        {
            Parameter parameter = element.LookupParameter(name);
            onType = false;
            if (parameter == null)
            {
                parameter = document.GetElement(element.GetTypeId())?.LookupParameter(name);
                onType = parameter != null;
            }
            return parameter;
        }

        private static string ReadText(Parameter parameter)
        {
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString() ?? string.Empty;
                case StorageType.Integer:
                    return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                default:
                    return parameter.AsValueString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Text compares exactly, integers by value, and numbers by value within 1e-9 of the
        /// shown value, so "12,5" equals a parameter showing "12.50 m²".
        /// </summary>
        private static bool IsSame(Parameter parameter, string current, string value)
        {
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return string.Equals(current, value, StringComparison.Ordinal);
                case StorageType.Integer:
                    return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) && number == parameter.AsInteger();
                case StorageType.Double:
                    return FillEngine.TryParseNumber(current, out double shown) && FillEngine.TryParseNumber(value, out double wanted) && Math.Abs(shown - wanted) < 1e-9;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Numbers go through SetValueString, so they are read in the document's display units;
        /// an integer cell that does not parse, or any other storage type, is refused.
        /// </summary>
        private static bool Write(Parameter parameter, string value)
        {
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.Set(value);
                case StorageType.Integer:
                    return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) && parameter.Set(number);
                case StorageType.Double:
                    return parameter.SetValueString(value);
                default:
                    return false;
            }
        }

        private static bool TryParseNumber(string text, out double value)
        {
            // Only the leading number counts, so a shown "12.50 m²" reads as 12.5.
            string number = new string((text ?? string.Empty).Trim().TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-').ToArray());
            return double.TryParse(number.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string CellAt(string[] cells, int column)
        {
            return (column < cells.Length) ? (cells[column] ?? string.Empty).Trim() : string.Empty;
        }
    }
}
