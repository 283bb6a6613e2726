/*
 * Builds one report section from space rows and writes it to a spreadsheet. Rows are grouped by
 * normalized object and subobject, and each group becomes a column, followed by a final total
 * column. Each indicator row holds one value per group plus a total computed over all rows. Groups
 * whose raw labels differ in spelling are reported in Lines. Build must run first, because
 * WriteWorksheet only reads the Columns and Rows it fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Dialogs;
using IdsIfcValidator.Core;

namespace ApartmentBuckets;

/// <summary>
/// Раздел отчёта ТЭП: столбцы по объектам и подобъектам, строки показателей.
/// </summary>
internal sealed class SectionReportBuilder
{
    /// <summary>
    /// Group columns in display order, with the total column last; the Values of each row line up
    /// with the group columns by index.
    /// </summary>
    private readonly List<TepSectionColumn> columns = new();
    private readonly List<TepSectionRow> rows = new();
    /// <summary>
    /// One message per group that has more than one spelling of its object and subobject label.
    /// </summary>
    private readonly List<string> lines = new();

    public List<TepSectionColumn> Columns => this.columns;

    public List<TepSectionRow> Rows => this.rows;

    public List<string> Lines => this.lines;

    public static SectionReportBuilder Build(IEnumerable<TepSpaceRow> spaceRows)
    {
        SectionReportBuilder report = new SectionReportBuilder();
        // A null input is treated as empty, which gives only the total column, and every indicator
        // is null.
        var allRows = (spaceRows ?? Enumerable.Empty<TepSpaceRow>()).ToList();

        // Grouping uses the normalized names, but each column shows the most frequent raw spelling
        // in its group, so columns sort by what the reader sees.
        var rowGroups = allRows.GroupBy(row => new CompositeKey<string, string>(TextNormalizer.Normalize(row.Object), TextNormalizer.Normalize(row.Subobject)))
            .Select(g => new RowGroup
            {
                ObjectName = DisplayName(TextNormalizer.MostFrequent(g.Select(row => row.Object))),
                SubobjectName = DisplayName(TextNormalizer.MostFrequent(g.Select(row => row.Subobject))),
                RowsInGroup = g.ToList()
            })
            .OrderBy(g => g.ObjectName, StringComparer.CurrentCulture)
            .ThenBy(g => g.SubobjectName, StringComparer.CurrentCulture)
            .ToList();

        // This regroups with the same key as above, so each pass over spelling variants covers
        // exactly one column's rows.
        foreach (IGrouping<CompositeKey<string, string>, TepSpaceRow> group in allRows.GroupBy(row => new CompositeKey<string, string>(TextNormalizer.Normalize(row.Object), TextNormalizer.Normalize(row.Subobject))))
        {
            // The labels keep the raw text, so two spellings that normalize alike still differ
            // here.
            List<string> labels = group.Select(row => (row.Object + Localization.Messages.BI() + row.Subobject).Trim()).ToList();
            string mostFrequent = TextNormalizer.MostFrequent(labels);
            List<string> others = TextNormalizer.DistinctExcept(labels, mostFrequent);
            if (others.Count > 0)
            {
                // Each message names the dominant label and lists every other variant found in the
                // same group.
                report.Lines.Add(Localization.Messages.io() + mostFrequent + Localization.Messages.aOW() + string.Join(Localization.Messages.eG(), others.Select(other => Localization.Messages.io() + other + Localization.Messages.BN())));
            }
        }

        foreach (RowGroup rowGroup in rowGroups)
        {
            report.Columns.Add(new TepSectionColumn { Object = rowGroup.ObjectName, Subobject = rowGroup.SubobjectName });
        }

        // The total column has no subobject; WriteWorksheet reads Total for it instead of indexing
        // Values.
        report.Columns.Add(new TepSectionColumn { Object = Localization.Messages.aOw(), IsTotal = true });

        // группы данных в порядке столбцов-объектов
        List<List<TepSpaceRow>> groupedRows = rowGroups.Select(g => g.RowsInGroup).ToList();

        // Добавляет строку раздела: показатель по каждой группе (столбцу) и итог по всем строкам.
        void AddSectionRow(string name, Func<List<TepSpaceRow>, double?> valueOf, int indent = 0, bool isBold = false, int decimals = 2)
        {
            // Decimals only selects the number style later; values are stored unrounded.
            TepSectionRow sectionRow = new TepSectionRow { Name = name, Indent = indent, IsBold = isBold, Decimals = decimals };
            foreach (List<TepSpaceRow> groupRows in groupedRows)
            {
                sectionRow.Values.Add(valueOf(groupRows));
            }
            // The total is recomputed from all rows rather than summed from the columns. For
            // counts this matters: an apartment key whose rooms fall into two columns counts once
            // in each column but once in the total.
            sectionRow.Total = valueOf(allRows);
            report.Rows.Add(sectionRow);
        }

        // ---------------- Строки раздела ----------------

        AddSectionRow(Localization.Messages.aOX(), rows => Divide(SumArea(rows, Localization.Messages.amS()), 10000.0), decimals: 4);

        // Sum keeps null only when all three parts are null, so a column with no matching rooms
        // stays blank instead of showing 0.
        AddSectionRow(Localization.Messages.aOx(), rows => Sum(SumArea(rows, Localization.Messages.jW()), SumArea(rows, Localization.Messages.jX()), SumArea(rows, Localization.Messages.jY())), isBold: true);

        AddSectionRow(Localization.Messages.aOY(), rows => Sum(SumArea(rows, Localization.Messages.jW()), SumArea(rows, Localization.Messages.jX()), null), indent: 1);

        AddSectionRow(Localization.Messages.aOy(), rows => SumArea(rows, Localization.Messages.jW()), indent: 2);

        AddSectionRow(Localization.Messages.aOZ(), rows => SumArea(rows, Localization.Messages.jX()), indent: 2);

        AddSectionRow(Localization.Messages.aOz(), rows => SumArea(rows, Localization.Messages.jY()), indent: 1);

        AddSectionRow(Localization.Messages.aoA(), rows => Sum(SumArea(rows, Localization.Messages.jZ()), SumArea(rows, Localization.Messages.jz()), null), isBold: true);

        AddSectionRow(Localization.Messages.aoa(), rows => SumArea(rows, Localization.Messages.jZ()), indent: 1);

        AddSectionRow(Localization.Messages.aoB(), rows => SumArea(rows, Localization.Messages.jz()), indent: 1);

        AddSectionRow(Localization.Messages.aob(), rows => SumArea(rows, Localization.Messages.KB()));

        AddSectionRow(Localization.Messages.aoC(), rows => SumArea(rows, Localization.Messages.Kb()));

        AddSectionRow(Localization.Messages.aoc(), rows => SumArea(rows, Localization.Messages.KC()));

        AddSectionRow(Localization.Messages.aoD(), rows => SumArea(rows, Localization.Messages.KA()), isBold: true);

        AddSectionRow(Localization.Messages.aod(), rows => SumArea(rows, Localization.Messages.Ka()), indent: 1);

        // The third argument is null, so only two codes take part in this sum.
        AddSectionRow(Localization.Messages.aoE(), rows => Sum(SumArea(rows, Localization.Messages.KA()), SumArea(rows, Localization.Messages.Ka()), null), indent: 1);

        // Each call recounts the apartments from the rows passed in, so columns and the total are
        // counted independently.
        AddSectionRow(Localization.Messages.aoe(), rows => CountApartments(rows).Total, isBold: true, decimals: 0);

        // Buckets 1 to 5 get a numeric label; bucket 6 gets its own label and also takes
        // apartments with more rooms.
        for (int roomCount = 1; roomCount <= 6; roomCount++)
        {
            int bucket = roomCount; // локальная копия для замыкания
            // The value stays null when no group had any counted room, because CountsByBucket is
            // only filled in that case.
            AddSectionRow(bucket < 6 ? bucket.ToString(CultureInfo.InvariantCulture) + Localization.Messages.aof() : Localization.Messages.aoF(), rows => CountApartments(rows).CountsByBucket[bucket], indent: 1, decimals: 0);
        }

        AddSectionRow(Localization.Messages.aoG(), rows => SumArea(rows, Localization.Messages.Kc()));

        AddSectionRow(Localization.Messages.aog(), rows => SumArea(rows, Localization.Messages.aNP()));

        AddSectionRow(Localization.Messages.aoH(), rows => SumArea(rows, Localization.Messages.aNQ()));

        return report;
    }

    /// <summary>
    /// This returns null when no row carries the code and otherwise the plain sum of Area. For
    /// example, rows of 20.5 and 30 with the code give 50.5.
    /// </summary>
    private static double? SumArea(IEnumerable<TepSpaceRow> spaceRows, string code)
    {
        double? total = null;
        foreach (TepSpaceRow row in spaceRows)
        {
            if (TepBreakdownBuilder.ContainsCode(row.Hits, code))
            {
                // A row whose Hits contain several codes adds its area to each of those codes'
                // sums.
                total = (total ?? 0) + row.Area;
            }
        }
        return total;
    }

    /// <summary>
    /// For example, (null, 12, null) gives 12, while (null, null, null) gives null.
    /// </summary>
    private static double? Sum(double? first, double? second, double? third)
        => first == null && second == null && third == null ? null : (first ?? 0) + (second ?? 0) + (third ?? 0);

    /// <summary>
    /// A null value passes through. With a divisor of 10000, an area of 25000 gives 2.5, shown with
    /// four decimals.
    /// </summary>
    private static double? Divide(double? value, double divisor)
        => value == null ? null : value.Value / divisor;

    /// <summary>
    /// Количество квартир по группам и распределение по числу комнат (1–5 и 6 и более).
    ///</summary>
    private static CountSummary CountApartments(IEnumerable<TepSpaceRow> spaceRows)
    {
        // The key is the source plus the group number, and the value is the number of counted
        // rooms. Ordinal comparison means case variants are separate apartments.
        Dictionary<string, int> roomsByGroup = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (TepSpaceRow row in spaceRows)
        {
            // Only rows of the matching kind, with a positive area and a group number, take part.
            if (row.Kind != Localization.Messages.ame() || row.Area <= 0 || string.IsNullOrEmpty(row.GroupNumber))
            {
                continue;
            }
            string groupType = (row.GroupType ?? Localization.Messages.e()).ToLowerInvariant();
            // The lowercased group type must contain the first marker and must not contain the
            // second; a null type becomes an empty string and fails the check.
            if (groupType.IndexOf(Localization.Messages.acw(), StringComparison.Ordinal) < 0 || groupType.IndexOf(Localization.Messages.acW(), StringComparison.Ordinal) >= 0)
            {
                continue;
            }
            string key = row.Source + Localization.Messages.Cy() + row.GroupNumber; // разные источники не объединяются
            if (!roomsByGroup.ContainsKey(key))
            {
                // The group is registered even when this row adds no room, so groups with no
                // counted rooms still feed the fallback total.
                roomsByGroup[key] = 0;
            }
            // Only rows whose trimmed MsskCode is listed in LivingRoomCodes raise the room count.
            if (ReportFields.LivingRoomCodes.Contains((row.MsskCode ?? Localization.Messages.e()).Trim(), StringComparer.Ordinal))
            {
                roomsByGroup[key]++;
            }
        }

        CountSummary summary = new CountSummary();
        if (roomsByGroup.Count == 0)
        {
            return summary;
        }

        int withRooms = roomsByGroup.Values.Count(count => count > 0);
        // If no group has a counted room, the total falls back to the number of groups and the
        // buckets stay null. For example, counts {2, 0, 7} give a total of 2, with bucket 2 = 1
        // and bucket 6 = 1.
        summary.Total = withRooms > 0 ? withRooms : roomsByGroup.Count;
        if (withRooms > 0)
        {
            for (int roomCount = 1; roomCount <= 6; roomCount++)
            {
                int bucket = roomCount;
                // Counts of 6 or more are clamped into bucket 6.
                int apartments = roomsByGroup.Values.Count(count => count > 0 && (count >= 6 ? 6 : count) == bucket);
                summary.CountsByBucket[bucket] = apartments;
            }
        }
        return summary;
    }

    /// <summary>
    /// Blank or null names are replaced by a fixed placeholder, so empty and whitespace-only groups
    /// display alike.
    /// </summary>
    private static string DisplayName(string? name) => string.IsNullOrWhiteSpace(name) ? Localization.Messages.amC() : name.Trim();

    private sealed class RowGroup
    {
        public string ObjectName = Localization.Messages.e();
        public string SubobjectName = Localization.Messages.e();
        public List<TepSpaceRow> RowsInGroup = new();
    }

    private sealed class CountSummary
    {
        public double? Total;
        /// <summary>
        /// Seven slots let the bucket number itself serve as the index; slot 0 is never written.
        /// </summary>
        public double?[] CountsByBucket = new double?[7];
    }

    public void WriteWorksheet(string path, string title)
    {
        Sheet sheet = new Sheet();
        sheet.Name = Localization.Messages.Ir();
        // Three frozen rows keep the title and both header rows visible, and one frozen column
        // keeps the indicator names visible.
        sheet.FrozenRows = 3;
        sheet.FrozenColumns = 1;

        // The first width is for the indicator names; each report column, including the total,
        // gets 14.
        List<double> widths = new() { 68d }; // строки раздела
        for (int index = 0; index < this.Columns.Count; index++)
        {
            widths.Add(14d); // столбцы: объект + каждая подгруппа
        }
        sheet.SetColumnWidths(widths);

        List<Cell> titleRow = new() { Cell.Create(title, CellStyle.Title, 0) };
        sheet.AddRow(titleRow);

        List<Cell> objectRow = new() { Cell.Create(Localization.Messages.jM(), CellStyle.Header, 0) };
        List<Cell> subobjectRow = new() { Cell.Create(Localization.Messages.e(), CellStyle.Header, 0) };
        foreach (TepSectionColumn column in this.Columns)
        {
            objectRow.Add(Cell.Create(column.Object, CellStyle.Header, 0));
            subobjectRow.Add(Cell.Create(column.IsTotal ? Localization.Messages.e() : column.Subobject, CellStyle.Header, 0));
        }
        sheet.AddRow(objectRow);
        sheet.AddRow(subobjectRow);

        // The label header cell spans the object and subobject header rows.
        sheet.AddMerge(2, 1, 3, 1);

        // The title spans the name column plus every report column, which are sheet columns 1 to
        // Count+1.
        sheet.AddMerge(1, 1, 1, this.Columns.Count + 1);
        int start = 0;
        // Runs of group columns with the same object name get one merged object header. The loop
        // goes one past the end so the last run is closed. Report column i sits in sheet column
        // i+2.
        for (int index = 1; index <= this.Columns.Count; index++)
        {
            // The total column never joins a run, even if its object text matches a group's.
            if (index < this.Columns.Count && !this.Columns[index].IsTotal && !this.Columns[start].IsTotal && string.Equals(this.Columns[index].Object, this.Columns[start].Object, StringComparison.Ordinal))
            {
                continue;
            }
            if (index - start > 1)
            {
                // For example, columns A/x, A/y, B/z, Total: when index is 2, the run A covers
                // indices 0 to 1 and merges sheet columns 2 to 3 in row 2.
                sheet.AddMerge(2, start + 2, 2, index + 1);
            }
            else if (this.Columns[start].IsTotal)
            {
                // The total column has an empty subobject cell, so its object header spans both
                // header rows.
                sheet.AddMerge(2, start + 2, 3, start + 2);
            }
            start = index;
        }

        foreach (TepSectionRow sectionRow in this.Rows)
        {
            List<Cell> cells = new() { Cell.Create(sectionRow.Name, sectionRow.IsBold ? CellStyle.BoldText : CellStyle.Text, sectionRow.Indent) };
            for (int index = 0; index < this.Columns.Count; index++)
            {
                bool isTotal = this.Columns[index].IsTotal;
                // The total column is always last, so every other index is valid in Values.
                double? value = isTotal ? sectionRow.Total : sectionRow.Values[index];
                cells.Add(Cell.Create(value, NumberStyle(sectionRow.Decimals, sectionRow.IsBold || isTotal)));
            }
            sheet.AddRow(cells);
        }

        sheet.Save(path);
    }

    /// <summary>
    /// Zero or fewer decimals, four or more, and anything in between each map to their own pair of
    /// styles; the bold form is used for bold rows and for the total column.
    /// </summary>
    private static CellStyle NumberStyle(int decimals, bool isBold)
    {
        if (decimals <= 0)
        {
            return isBold ? CellStyle.BoldInteger : CellStyle.Integer;
        }
        if (decimals >= 4)
        {
            return isBold ? CellStyle.BoldFourDecimals : CellStyle.FourDecimals;
        }
        return isBold ? CellStyle.BoldTwoDecimals : CellStyle.TwoDecimals;
    }
}
