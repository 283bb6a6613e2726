/*
 * Turns Revit schedule bodies into workbook sheets and writes them to one file. ExportSchedules
 * reads each schedule through Extract and records per-schedule problems instead of stopping. It
 * saves only when at least one sheet was produced, and ExportResult carries the counts, the
 * problems and a single error. Extract copies body cell text row by row, marks row 0 as the header
 * and drops later blank rows.
 */
using System.Collections.Generic;
using System.Linq;
using ApartmentBuckets;
using Autodesk.Revit.DB;
using Localization;

namespace ApartmentValidation
{
    /// <summary>
    /// Exports Revit schedule bodies as workbook sheets, one sheet per schedule, with the first body row
    /// marked as the header.
    /// </summary>
    internal static class ScheduleExporter
    {
        internal sealed class ExportResult
        {
            /// <summary>
            /// Set only after the workbook is saved, so it stays 0 when nothing was written.
            /// </summary>
            public int TableCount;
            /// <summary>
            /// Sum of the row counts that Extract returns for each exported schedule.
            /// </summary>
            public int RowCount;
            public string Error = Messages.Empty();
            public List<string> Problems = new List<string>();
        }

        /// <summary>Exports the given schedules into one workbook file.</summary>
        public static ExportResult ExportSchedules(Document document, IEnumerable<ViewSchedule> schedules, string snapshotPath)
        {
            ExportResult info = new ExportResult();
            List<Sheet> sheets = new List<Sheet>();

            foreach (ViewSchedule viewSchedule in schedules ?? Enumerable.Empty<ViewSchedule>())
            {
                // Null entries are skipped without a Problems entry.
                if (viewSchedule == null) continue;
                try
                {
                    Sheet sheet = Extract(viewSchedule, out int rows);
                    if (sheet == null)
                    {
                        info.Problems.Add(Name(viewSchedule) + Messages.SngEmptyCells);
                        continue;
                    }
                    sheets.Add(sheet);
                    info.RowCount += rows;
                }
                catch (System.Exception ex)
                {
                    // A schedule that throws is logged and listed in Problems, and the remaining
                    // schedules still export.
                    Logger.AppendException(Messages.SngReadFailedPrefix + Name(viewSchedule) + Messages.SngReadFailedSuffix, ex);
                    info.Problems.Add(Name(viewSchedule) + Messages.SngColon + ex.Message);
                }
            }

            if (sheets.Count == 0)
            {
                // With no sheets, no file is written and Error holds the reason.
                info.Error = Messages.SngNoSchedules;
                return info;
            }

            try
            {
                Sheet.SaveWorkbook(snapshotPath, sheets);
                info.TableCount = sheets.Count;
                Logger.AppendLine(string.Format(Messages.SngWrittenFmt, snapshotPath, info.TableCount, info.RowCount));
            }
            catch (System.Exception ex)
            {
                Logger.AppendException(Messages.SngWriteFailed, ex);
                info.Error = Messages.SngWriteFailedPrefix + ex.Message;
            }

            return info;
        }

        /// <summary>Reads one schedule body into the sheet format; null when the schedule holds no data rows.</summary>
        private static Sheet Extract(ViewSchedule viewSchedule, out int rows)
        {
            rows = 0;
            TableSectionData body = viewSchedule.GetTableData().GetSectionData(SectionType.Body);
            if (body == null) return null;

            int rowCount = body.NumberOfRows;
            int colCount = body.NumberOfColumns;
            if (rowCount <= 0 || colCount <= 0) return null;

            Sheet sheet = new Sheet();
            sheet.Name = SheetName(viewSchedule);
            sheet.FrozenRows = 1;

            List<double> columnWidths = new List<double>();
            // Every column gets the same width of 24.0; SetColumnWidths adds no row, so the
            // frozen first row is the schedule's own first row.
            for (int c = 0; c < colCount; c++) columnWidths.Add(24.0);
            sheet.SetColumnWidths(columnWidths);

            for (int r = 0; r < rowCount; r++)
            {
                List<Cell> row = new List<Cell>();
                bool rowEmpty = true;
                for (int c = 0; c < colCount; c++)
                {
                    string text = Messages.Empty();
                    // A cell whose text cannot be read stays empty instead of failing the whole
                    // schedule.
                    try { text = viewSchedule.GetCellText(SectionType.Body, r, c) ?? Messages.Empty(); } catch { }
                    if (text.Length > 0) rowEmpty = false;
                    row.Add(Cell.Create(text, r == 0 ? CellStyle.Header : CellStyle.Text, 0));
                }

                // Row 0 is kept even when blank; later blank rows are dropped and not counted. A
                // header followed by rows A, blank, B gives rows = 2.
                if (rowEmpty && r > 0) continue;
                sheet.AddRow(row);
                if (r > 0) rows++;
            }

            // Null when the sheet's RowCount is at most 1.
            return sheet.RowCount <= 1 ? null : sheet;
        }

        private static string SheetName(ViewSchedule viewSchedule)
        {
            string name = Name(viewSchedule);
            string prefix = Messages.SngSheetPrefix;
            // Removes Messages.SngSheetPrefix only when the name starts with it, compared
            // case-sensitively; other names pass through unchanged.
            if (!name.StartsWith(prefix, System.StringComparison.Ordinal)) return name;
            return name.Substring(prefix.Length);
        }

        private static string Name(ViewSchedule viewSchedule)
        {
            // A throwing or null Name getter gives Messages.Empty, so building messages never
            // fails on the name.
            try { return viewSchedule.Name ?? Messages.Empty(); }
            catch { return Messages.Empty(); }
        }
    }
}
