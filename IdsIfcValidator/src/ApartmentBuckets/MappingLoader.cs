/*
 * Reads a mapping file: a text table whose first line names the columns, then one row per entry.
 * Cells are separated by tabs, or by ';' in a line without tabs; blank lines and lines starting
 * with '#' are skipped. Column 1 is the section (an IFC class or rule key), column 2 the key, and
 * every further column a value named by its header.
 */
using System.Text;

namespace ApartmentBuckets;

internal sealed class ValueMap
{
    /// <summary>Every cell, by MakeKey(section, column name, key).</summary>
    public IDictionary<string, string> Flat { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The first value column, by section then key.</summary>
    public Dictionary<string, Dictionary<string, string>> Nested { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static string MakeKey(string section, string column, string key)
    {
        return section + "|" + column + "|" + key;
    }
}

internal static class MappingLoader
{
    /// <summary>Read errors are thrown to the caller.</summary>
    public static ValueMap Load(string path)
    {
        var map = new ValueMap();
        string[] header = null;
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            string[] cells = line.Split(line.IndexOf('\t') >= 0 ? '\t' : ';').Select(c => c.Trim()).ToArray();
            if (header == null)
            {
                header = cells;
                continue;
            }
            if (cells.Length < 3 || cells[0].Length == 0 || cells[1].Length == 0)
            {
                continue;
            }
            if (!map.Nested.TryGetValue(cells[0], out Dictionary<string, string> section))
            {
                section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                map.Nested[cells[0]] = section;
            }
            section[cells[1]] = cells[2];
            for (int i = 2; i < cells.Length && i < header.Length; i++)
            {
                map.Flat[ValueMap.MakeKey(cells[0], header[i], cells[1])] = cells[i];
            }
        }
        return map;
    }

    /// <summary>
    /// The value of key in the section; from the named column, or the first value column when
    /// column is null. Null when the map, section or key is absent.
    /// </summary>
    public static string Lookup(string key, ValueMap map, string section, string column)
    {
        if (map == null || key == null || section == null)
        {
            return null;
        }
        if (column != null)
        {
            return map.Flat.TryGetValue(ValueMap.MakeKey(section, column, key), out string cell) ? cell : null;
        }
        return map.Nested.TryGetValue(section, out Dictionary<string, string> values) && values.TryGetValue(key, out string value) ? value : null;
    }
}
