using System;
using System.Collections.Generic;
using App.Text;

namespace App.Ui
{
    internal static class TextNormalizer
    {
        public static string ToCleanString(object value)
        {
            if (value == null)
                return StringTable.StringEntry9();

            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(text))
                return StringTable.StringEntry9();

            string[] tokens = text.Split(new[] { ' ', '\t', '\r', '\n', '\f', '\v' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(StringTable.StringEntry417(), tokens);
        }

        public static string ToKey(object value)
        {
            if (value == null)
                return null;

            string canonical = ToCleanString(value).ToUpperInvariant().Replace(StringTable.StringEntry1123(), StringTable.StringEntry1124());
            return !string.IsNullOrEmpty(canonical) ? canonical : null;
        }

        public static string ToRuleKey(object value)
        {
            if (value == null) return null;

            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (text == null) return null;
            text = text.Trim();
            if (text.Length == 0) return null;

            // Strip an enumeration suffix such as ".BEAM" or ".WALL" from the class value.
            int dot = text.IndexOf('.');
            if (dot > 0) text = text.Substring(0, dot).Trim();
            if (text.Length == 0) return null;

            var key = text.ToUpperInvariant().Replace(StringTable.StringEntry417(), StringTable.StringEntry9()).Replace(StringTable.StringEntry676(), StringTable.StringEntry9()).Replace(StringTable.StringEntry74(), StringTable.StringEntry9());
            if (ApartmentBuckets.CategoryMaps.GenericClassNames.Contains(key)) return null;
            if (!key.StartsWith(StringTable.StringEntry1125(), StringComparison.Ordinal)) key = StringTable.StringEntry1125() + key;

            // Remove trailing type suffixes, keeping more than three characters of the name.
            foreach (var suffix in ApartmentBuckets.CategoryMaps.ClassSuffixes)
            {
                if (key.EndsWith(suffix, StringComparison.Ordinal) && key.Length > suffix.Length + 3)
                    key = key.Substring(0, key.Length - suffix.Length);
            }
            return key.Length > 0 ? key : null;
        }

        public static bool ContainsEquivalent(string fileClass, IEnumerable<string> names)
        {
            string fileKey = ToRuleKey(fileClass);
            if (fileKey == null)
                return false;

            foreach (string name in names)
            {
                string key = ToRuleKey(name);
                if (key != null && string.Equals(fileKey, key, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        public static Dictionary<string, string> BuildIndex(IEnumerable<string> values)
        {
            Dictionary<string, string> classNames = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string value in values)
            {
                string key = ToRuleKey(value);
                if (key != null)
                    classNames[key] = value.ToUpperInvariant();
            }

            return classNames;
        }

        public static string FindValue(string fileClass, Dictionary<string, string> classNames)
        {
            string fileKey = ToRuleKey(fileClass);
            if (fileKey == null)
                return null;

            if (classNames.TryGetValue(fileKey, out string exact))
                return exact;

            foreach (KeyValuePair<string, string> pair in classNames)
            {
                if (fileKey.StartsWith(pair.Key, StringComparison.Ordinal) || pair.Key.StartsWith(fileKey, StringComparison.Ordinal))
                    return pair.Value;
            }

            return null;
        }

        public static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value ?? StringTable.StringEntry9();

            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Truncates to the given length, ending with an ellipsis marker.
        /// </summary>
        public static string TruncateWithEllipsis(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value ?? StringTable.StringEntry9();
            return value.Substring(0, maxLength - 3) + StringTable.StringEntry1126();
        }

        public static string JoinLines(IEnumerable<string> messages)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var line in messages)
            {
                if (builder.Length > 0) builder.Append(Environment.NewLine);
                builder.Append(line);
            }

            return builder.ToString();
        }
    }
}
