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
    public static string ExportFieldRows(string path, IEnumerable<IdsIfcValidator.Core.TepFieldRow> rows) {
        // Cells are matched to header columns only by position, so the column array and the
        // projected array must keep the same order and length.
        return WriteCsv(path,
        [Messages.ColCode(), Messages.ColName(), Messages.ColXmlTag(), Messages.ColXmlValue(), Messages.ColValue(), Messages.ColDelta(), Messages.ColCount(), Messages.ColRule(), Messages.ColStatus()],
            Project(rows, row => new object[] { row.Code, row.Name, row.XmlTag, row.XmlValue, row.Value, row.Delta, row.CountText, row.Rule, row.Status }));
    }

    // Таблица помещений.
    public static string ExportSpaceRows(string path, IEnumerable<IdsIfcValidator.Core.TepSpaceRow> rows) {
        return WriteCsv(path, [Messages.ColElementId(), Messages.ColSource(), Messages.ColKind(), Messages.ColIfcClass(), Messages.ColCategory(), Messages.ColName(), Messages.RusName(), Messages.FnoName(), Messages.ColObject(), Messages.ColSubobject(), Messages.ColFloor(), Messages.ColBasement(), Messages.ColResRoom(), Messages.ColGroupType(), Messages.ColGroupNumber(), Messages.ColMsskName(), Messages.ColMsskCode(), Messages.ColArea(), Messages.ColHits(), Messages.ColNote()], Project(rows, row => new object[] { row.ElementId, row.Source, row.Kind, row.IfcClass, row.Category, row.Name, row.RusName, row.Fno, row.Object, row.Subobject, row.Floor, row.Basement, row.ResRoom, row.GroupType, row.GroupNumber, row.MsskName, row.MsskCode, row.AreaText, row.Hits, row.Note }));
    }

    // Таблица разбивки: площади и количество по объектам и этажам.
    public static string ExportBreakdownRows(string path, IEnumerable<IdsIfcValidator.Core.TepBreakdownRow> rows) {
        return WriteCsv(path, [Messages.ColSource(), Messages.ColObject(), Messages.ColSubobject(), Messages.ColFloor(), Messages.ColSpp11(), Messages.ColSpp12(), Messages.ColSpp2(), Messages.ColSn(), Messages.ColSp(), Messages.ColS1(), Messages.ColS2(), Messages.ColS3(), Messages.ColS4(), Messages.ColS5(), Messages.ColL1(), Messages.ColApartments(), Messages.ColCount()], Project(rows, row => new object[] { row.Source, row.Object, row.Subobject, row.Floor, row.Spp11, row.Spp12, row.Spp2, row.Sn, row.Sp, row.S1, row.S2, row.S3, row.S4, row.S5, row.L1, row.Apartments, row.Elements }));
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
    private static string WriteCsv(string path, string[] columns, IEnumerable<object[]> rows) {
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

            foreach (var row in rows) {
                var fields = new string[row.Length];

                for (var i = 0; i < row.Length; i++) {
                    fields[i] = FormatCell(row[i]);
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
