/*
 * Builds one JSON object as text. Begin writes the opening brace, each Add appends a key and value
 * with a comma before every pair but the first, and ToString appends the closing text. Keys and
 * string values pass through Quote, while raw values are inserted as given.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Localization;

namespace ApartmentValidation
{
    /// <summary>
    /// Minimal JSON object writer. Only the value kinds the diagnostics routes use are supported:
    /// string, number, bool, raw JSON and string-array.
    /// </summary>
    internal sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// True until the first pair is written; Separate uses it to put commas only between pairs.
        /// </summary>
        private bool _first = true;

        public static JsonWriter Begin()
        {
            JsonWriter w = new JsonWriter();
            w._sb.Append('{');
            return w;
        }

        public JsonWriter Add(string key, string value)
        {
            Separate();
            // A null value is written as Messages.JsonNull, not as an empty string.
            _sb.Append(Quote(key)).Append(':').Append(value == null ? Messages.JsonNull : Quote(value));
            return this;
        }

        public JsonWriter Add(string key, double value)
        {
            Separate();
            // Invariant culture keeps '.' as the decimal separator whatever the user's culture, so
            // 2.5 never becomes 2,5.
            _sb.Append(Quote(key)).Append(':').Append(value.ToString(Messages.NumberFormat(), CultureInfo.InvariantCulture));
            return this;
        }

        public JsonWriter Add(string key, long value)
        {
            Separate();
            _sb.Append(Quote(key)).Append(':').Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public JsonWriter Add(string key, bool value)
        {
            Separate();
            _sb.Append(Quote(key)).Append(':').Append(value ? Messages.JsonTrue : Messages.JsonFalse);
            return this;
        }

        public JsonWriter AddRaw(string key, string rawJson)
        {
            Separate();
            // rawJson is inserted unchanged, so the caller must pass valid JSON; null or empty
            // becomes Messages.JsonNull.
            _sb.Append(Quote(key)).Append(':').Append(string.IsNullOrEmpty(rawJson) ? Messages.JsonNull : rawJson);
            return this;
        }

        public JsonWriter AddArray(string key, IEnumerable<string> values)
        {
            List<string> items = new List<string>();
            // Each element is quoted, and a null sequence gives an empty array.
            foreach (string v in values ?? new string[0]) items.Add(Quote(v));
            return this.AddRaw(key, Messages.JsonArrayStart + string.Join(Messages.JsonComma, items.ToArray()) + Messages.JsonArrayEnd);
        }

        public override string ToString()
        {
            // The builder itself stays open, so ToString can be called more than once and gives
            // the same text each time.
            return _sb.ToString() + Messages.JsonObjectEnd;
        }

        /// <summary>
        /// Unlike AddArray, items are joined as they are, so each must already be a JSON value,
        /// such as another writer's output.
        /// </summary>
        public static string ToJsonArray(IEnumerable<string> items)
        {
            List<string> parts = new List<string>();
            foreach (string i in items ?? new string[0]) parts.Add(i);
            return Messages.JsonArrayStart + string.Join(Messages.JsonComma, parts.ToArray()) + Messages.JsonArrayEnd;
        }

        public static string FormatNumber(double value)
        {
            return value.ToString(Messages.NumberFormat(), CultureInfo.InvariantCulture);
        }

        public static string Quote(string s)
        {
            StringBuilder sb = new StringBuilder(Messages.JsonQuote);
            // A null input is quoted as Messages.Empty, not written as JSON null.
            string src = s ?? Messages.Empty();
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                switch (c)
                {
                    case '"': sb.Append(Messages.EscapedQuote()); break;
                    case '\\': sb.Append(Messages.EscapedBackslash); break;
                    case '\n': sb.Append(Messages.EscapedNewline); break;
                    case '\r': sb.Append(Messages.EscapedReturn); break;
                    case '\t': sb.Append(Messages.EscapedTab); break;
                    default:
                        // Any other control character below 32 is written as
                        // Messages.EscapedUnicodePrefix followed by its code in
                        // Messages.HexFormat.
                        if (c < 32) sb.Append(Messages.EscapedUnicodePrefix).Append(((int)c).ToString(Messages.HexFormat));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        private void Separate()
        {
            if (!_first) _sb.Append(',');
            _first = false;
        }
    }
}
