/*
 * Writes three kinds of report rows to delimited text files. Each public overload fixes a header
 * and maps its row type to an array of cell values through Project, then hands both to WriteCsv.
 * WriteCsv creates the target folder and overwrites the file using UTF-8 with a BOM. It writes the
 * header, then each row as it is enumerated, formatting every cell with FormatCell. A blank path
 * writes nothing and returns null; otherwise the path is returned.
 */
using Localization;
using System.Globalization;
using System.IO;
using System.Text;

namespace ApartmentValidation;

// Выгрузка таблиц TEP в CSV.
internal static class TableExporter {
    // UTF-8 с маркой порядка байтов (BOM) — Excel правильно видит кириллицу.
    private static readonly Encoding Utf8WithBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    // Таблица полей: код, наименование, тег, значения, разница, количество, правило, статус.
    public static string ExportBreakdownRows(string path, IEnumerable<IdsIfcValidator.Core.TepFieldRow> rows) {
        // Cells are matched to header columns only by position, so the column array and the
        // projected array must keep the same order and length.
        return WriteCsv(path,
        [Messages.ColCode(), Messages.ColName(), Messages.ColXmlTag(), Messages.ColXmlValue(), Messages.ColValue(), Messages.ColDelta(), Messages.ColCount(), Messages.ColRule(), Messages.ColStatus()],
            Project(rows, err => new object[] { err.Code, err.Name, err.XmlTag, err.XmlValue, err.Value, err.Delta, err.CountText, err.Rule, err.Status }));
    }

    // Таблица помещений.
    public static string ExportBreakdownRows(string path, IEnumerable<IdsIfcValidator.Core.TepSpaceRow> rows) {
        return WriteCsv(path, [Messages.ColElementId(), Messages.ColSource(), Messages.ColKind(), Messages.ColIfcClass(), Messages.ColCategory(), Messages.ColName(), Messages.RusName(), Messages.FnoName(), Messages.ColObject(), Messages.ColSubobject(), Messages.ColFloor(), Messages.ColBasement(), Messages.ColResRoom(), Messages.ColGroupType(), Messages.ColGroupNumber(), Messages.ColMsskName(), Messages.ColMsskCode(), Messages.ColArea(), Messages.ColHits(), Messages.ColNote()], Project(rows, err => new object[] { err.ElementId, err.Source, err.Kind, err.IfcClass, err.Category, err.Name, err.RusName, err.Fno, err.Object, err.Subobject, err.Floor, err.Basement, err.ResRoom, err.GroupType, err.GroupNumber, err.MsskName, err.MsskCode, err.AreaText, err.Hits, err.Note }));
    }

    // Таблица разбивки: площади и количество по объектам и этажам.
    public static string ExportBreakdownRows(string path, IEnumerable<IdsIfcValidator.Core.TepBreakdownRow> rows) {
        return WriteCsv(path, [Messages.ColSource(), Messages.ColObject(), Messages.ColSubobject(), Messages.ColFloor(), Messages.ColSpp11(), Messages.ColSpp12(), Messages.ColSpp2(), Messages.ColSn(), Messages.ColSp(), Messages.ColS1(), Messages.ColS2(), Messages.ColS3(), Messages.ColS4(), Messages.ColS5(), Messages.ColL1(), Messages.ColApartments(), Messages.ColCount()], Project(rows, err => new object[] { err.Source, err.Object, err.Subobject, err.Floor, err.Spp11, err.Spp12, err.Spp2, err.Sn, err.Sp, err.S1, err.S2, err.S3, err.S4, err.S5, err.L1, err.Apartments, err.Elements }));
    }

    // Построчная проекция строк таблицы; отсутствующий источник — пустая таблица.
    private static IEnumerable<object[]> Project<T>(IEnumerable<T> source, Func<T, object[]> projector) {
        if (source == null) {
            yield break;
        }

        foreach (var item in source) {
            yield return projector(item);
        }
    }

    // Общая сборка CSV: строки пишутся в поток без материализации всего набора.
    private static string WriteCsv(string path, string[] columns, IEnumerable<object[]> groups) {
        // Returns null without touching the disk, which lets a caller tell that nothing was
        // exported.
        if (string.IsNullOrWhiteSpace(path)) {
            return null;
        }

        var dir = Path.GetDirectoryName(path);

        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
            Directory.CreateDirectory(dir);
        }

        // With append set to false, any existing file at the path is replaced.
        using (var stream = new StreamWriter(path, append: false, Utf8WithBom)) {
            stream.WriteLine(string.Join(Messages.CsvSeparator(), columns));

            foreach (var group in groups) {
                var fields = new string[group.Length];

                for (var i = 0; i < group.Length; i++) {
                    fields[i] = FormatCell(group[i]);
                }

                stream.WriteLine(string.Join(Messages.CsvSeparator(), fields));
            }
        }

        return path;
    }

    /// <summary>
    /// Converts one cell to text. Null becomes empty, and other values are formatted with the
    /// current culture, so numbers use the machine's decimal separator.
    /// </summary>
    private static string FormatCell(object value) {
        if (value == null) {
            return Messages.Empty();
        }

        var s = Convert.ToString(value, CultureInfo.CurrentCulture) ?? Messages.Empty();

        // Перенос строки в ячейке CSV ломает построчный разбор Excel — схлопываем в пробел.
        s = s.Replace(Messages.LineBreakFirst(), Messages.Space()).Replace(Messages.LineBreakSecond(), Messages.Space()).Replace(Messages.LineBreakThird(), Messages.Space());

        // A cell containing a double quote or a semicolon is wrapped in Messages.Quote(), and its
        // inner quotes are replaced by Messages.EscapedQuote(). For example, a;b is written inside
        // quotes and stays one cell.
        if (s.IndexOf('"') >= 0 || s.IndexOf(';') >= 0) {
            s = Messages.Quote() + s.Replace(Messages.Quote(), Messages.EscapedQuote()) + Messages.Quote();
        }

        return s;
    }
}
