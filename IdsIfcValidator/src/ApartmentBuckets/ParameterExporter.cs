/*
 * Builds a fixed list of report rows, fills each row's number from the input fields whose Code
 * matches, and writes the rows to a spreadsheet. FillNumericValues indexes the fields by Code,
 * scales each matched value and leaves every other row null. WriteReport and GetMissingNames both
 * treat that null as "missing". Each call gets fresh rows from CreateRows, so no state is shared
 * between calls.
 */
namespace ApartmentBuckets;

using System;
using System.Collections.Generic;
using System.Linq;
using ApartmentValidation;

internal static class ParameterExporter
{
    /// <summary>
    /// Returns a new list on every call, so callers can write values into the rows without
    /// affecting later calls. The first row and the last two set no Code, so they keep the field
    /// default and are filled only if some field code equals it. Kind and Scale keep their defaults
    /// of 2 and 1.0 where they are not set.
    /// </summary>
    private static List<ParameterRow> CreateRows()
    {
        var rows = new List<ParameterRow>();
        rows.Add(new ParameterRow { Name = Localization.Messages.afr(), Label = Localization.Messages.aBx(), Kind = 2 });
        // Scale 1e-4 turns a matched value of 25000 into 2.5, and Kind 4 selects the CellStyle.FourDecimals format
        // in WriteReport.
        rows.Add(new ParameterRow { Name = Localization.Messages.aOg(), Label = Localization.Messages.aoh(), Code = Localization.Messages.amS(), Scale = 1e-4, Kind = 4 });
        rows.Add(new ParameterRow { Name = Localization.Messages.anO(), Label = Localization.Messages.aoI(), Code = Localization.Messages.anO() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoi(), Label = Localization.Messages.aoI(), Code = Localization.Messages.anJ() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoJ(), Label = Localization.Messages.aoI(), Code = Localization.Messages.jW() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoj(), Label = Localization.Messages.aoI(), Code = Localization.Messages.jX() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoK(), Label = Localization.Messages.aoI(), Code = Localization.Messages.jY() });
        rows.Add(new ParameterRow { Name = Localization.Messages.anq(), Label = Localization.Messages.aoI(), Code = Localization.Messages.anQ() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aok(), Label = Localization.Messages.aoI(), Code = Localization.Messages.jZ() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoL(), Label = Localization.Messages.aoI(), Code = Localization.Messages.jz() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aNl(), Label = Localization.Messages.aoI(), Code = Localization.Messages.KB() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aol(), Label = Localization.Messages.aoI(), Code = Localization.Messages.Kb() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoM(), Label = Localization.Messages.aoI(), Code = Localization.Messages.KA() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aom(), Label = Localization.Messages.aoI(), Code = Localization.Messages.anZ() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aOB(), Label = Localization.Messages.aoN(), Code = Localization.Messages.aDa(), Kind = 0 });
        rows.Add(new ParameterRow { Name = Localization.Messages.aon(), Label = Localization.Messages.aoN(), Code = Localization.Messages.aoO(), Kind = 0 });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoo(), Label = Localization.Messages.aoN(), Code = Localization.Messages.aoP(), Kind = 0 });
        rows.Add(new ParameterRow { Name = Localization.Messages.aop(), Label = Localization.Messages.aoN(), Code = Localization.Messages.aoQ(), Kind = 0 });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoq(), Label = Localization.Messages.aoI(), Code = Localization.Messages.Kc() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aOJ(), Label = Localization.Messages.aoI(), Code = Localization.Messages.aNP() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aOk(), Label = Localization.Messages.aoI(), Code = Localization.Messages.aNQ() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aOM(), Label = Localization.Messages.aoI(), Code = Localization.Messages.aNR() });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoR(), Label = Localization.Messages.aor(), Kind = 0 });
        rows.Add(new ParameterRow { Name = Localization.Messages.aoS(), Label = Localization.Messages.aor(), Kind = 0 });
        return rows;
    }

    /// <summary>
    /// A null sequence and null entries are treated as absent. Fields with an empty Code are
    /// skipped because they could never match a row that needs a Code.
    /// </summary>
    public static List<ParameterRow> FillNumericValues(IEnumerable<IdsIfcValidator.Core.TepFieldRow> fields)
    {
        var numericByCode = new Dictionary<string, double?>(StringComparer.Ordinal);
        foreach (var field in fields ?? Enumerable.Empty<IdsIfcValidator.Core.TepFieldRow>())
        {
            if (field != null && !string.IsNullOrEmpty(field.Code))
            {
                // Later fields with the same Code overwrite earlier ones. This includes a null
                // Numeric, which then hides an earlier non-null value.
                numericByCode[field.Code] = field.Numeric;
            }
        }

        var rows = CreateRows();
        foreach (var row in rows)
        {
            double? numeric;
            // A row stays null when its Code has no entry or its entry is null. Null means missing
            // to every caller below.
            if (!string.IsNullOrEmpty(row.Code) && numericByCode.TryGetValue(row.Code, out numeric) && numeric.HasValue)
            {
                // The stored value is the input times Scale; the default Scale of 1.0 leaves it
                // unchanged.
                row.NumericValue = numeric * row.Scale;
            }
        }

        return rows;
    }

    public static void WriteReport(string path, IEnumerable<IdsIfcValidator.Core.TepFieldRow> fields)
    {
        var rows = FillNumericValues(fields);
        var sheet = new Sheet();
        sheet.Name = Localization.Messages.Ir();
        sheet.SetColumnWidths(new double[] { 46, 14, 7 });
        foreach (var row in rows)
        {
            // Kind 0 uses CellStyle.Text, Kind 4 uses CellStyle.FourDecimals, and every other Kind, including the default 2,
            // uses CellStyle.TwoDecimals.
            var format = row.Kind == 0 ? CellStyle.Text : row.Kind == 4 ? CellStyle.FourDecimals : CellStyle.TwoDecimals;
            // Each row becomes three cells: name, value and label. A missing value is written as
            // Messages.e() text with N.A rather than as a number.
            sheet.AddRow(new Cell[]
            {
                Cell.Create(row.Name, CellStyle.Text),
                row.NumericValue == null ? Cell.Create(Localization.Messages.e(), CellStyle.Text) : Cell.Create(row.NumericValue, format),
                Cell.Create(row.Label, CellStyle.Text)
            });
        }

        sheet.Save(path);
        // Logs the total row count, the filled row count and the path. For example, with 24 rows
        // of which 20 matched, the arguments are 24, 20 and the path. Invariant culture keeps the
        // number formatting independent of the user's locale.
        Logger.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, Localization.Messages.aos(), rows.Count, rows.Count(item => item.NumericValue.HasValue), path));
    }

    /// <summary>
    /// Names come out in row order, one for each row left null by FillNumericValues. A null input
    /// gives an empty list.
    /// </summary>
    public static List<string> GetMissingNames(IEnumerable<ParameterRow> rows)
    {
        return (from row in rows ?? Enumerable.Empty<ParameterRow>()
                where row.NumericValue == null
                select row.Name).ToList();
    }
    /// <summary>
    /// One report line. NumericValue is the only field that FillNumericValues changes after
    /// creation.
    /// </summary>
    internal sealed class ParameterRow
    {
        public string Name = Localization.Messages.e();
        public string Label = Localization.Messages.e();
        public string Code = Localization.Messages.e();
        /// <summary>
        /// Null until a matching field with a value is found, already multiplied by Scale.
        /// </summary>
        public double? NumericValue;
        public double Scale = 1.0;
        public int Kind = 2;
    }
}
