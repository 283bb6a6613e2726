/*
 * Normalises free text and class names so that values from models, mappings and rule files can be
 * compared by plain string equality. ToTrimmedText collapses whitespace, and ToCanonicalKey builds
 * on it. ToRuleKey produces the class key used by MatchesAnyKey, BuildKeyMap and FindMapped. The
 * remaining helpers shorten and join message text.
 */
using ApartmentBuckets;
using Localization;
using System.Globalization;
using System.Text;

namespace ApartmentValidation;

// Нормализация текста и ключей сравнения имён классов.
internal static class TextNormalizer {

    // Текст без лишних пробельных символов: пробелы, табуляции и переводы строк схлопываются в один разделитель.
    public static string ToTrimmedText(object value) {
        if (value == null) {
            return Messages.Empty();
        }

        // Formats with the invariant culture, then splits on space, tab, CR, LF, form feed and
        // vertical tab. For example, "  a \t b\n" becomes a and b joined by Messages.Space().
        var s = Convert.ToString(value, CultureInfo.InvariantCulture);

        if (string.IsNullOrEmpty(s)) {
            return Messages.Empty();
        }

        var tokens = s.Split([' ', '\t', '\r', '\n', '\f', '\v'], StringSplitOptions.RemoveEmptyEntries);

        return string.Join(Messages.Space(), tokens);
    }

    // Канонический вид: нормализованный текст в верхнем регистре; пустой результат — null.
    public static string ToCanonicalKey(object value) {
        if (value == null) {
            return null;
        }

        var canonical = ToTrimmedText(value).ToUpperInvariant().Replace(Messages.CanonicalFrom(), Messages.CanonicalTo());

        // Returns null both for null input and for text that is empty after normalising.
        return !string.IsNullOrEmpty(canonical) ? canonical : null;
    }

    // Ключ сравнения имён классов: часть до первой точки, верхний регистр, без разделителей, с префиксом и без известных суффиксов.
    public static string ToRuleKey(object value) {
        if (value == null) {
            return null;
        }

        var s = Convert.ToString(value, CultureInfo.InvariantCulture);

        if (s == null) {
            return null;
        }

        // Example: " Room.01 " is trimmed and cut at the first dot to Room, then uppercased to
        // ROOM before spaces and the two strip strings are removed. A dot at position 0 does not
        // cut the text.
        s = s.Trim();

        if (s.Length == 0) {
            return null;
        }

        var dot = s.IndexOf('.');

        if (dot > 0) {
            s = s.Substring(0, dot).Trim();
        }

        if (s.Length == 0) {
            return null;
        }

        var key = s.ToUpperInvariant().Replace(Messages.Space(), Messages.Empty()).Replace(Messages.KeyStripFirst(), Messages.Empty())
            .Replace(Messages.KeyStripSecond(), Messages.Empty());

        // GenericClassNames is checked before the prefix is added, so it is compared against
        // unprefixed keys; a match yields null.
        if (CategoryMaps.GenericClassNames.Contains(key)) {
            return null;
        }

        if (!key.StartsWith(Messages.RuleKeyPrefix(), StringComparison.Ordinal)) {
            key = Messages.RuleKeyPrefix() + key;
        }

        foreach (var suffix in CategoryMaps.ClassSuffixes) {
            // A suffix is removed only if more than three characters would remain; for example, a
            // four-character suffix is stripped only from keys of at least 8 characters. Each
            // entry is tried in turn on the already shortened key.
            if (key.EndsWith(suffix, StringComparison.Ordinal) && key.Length > suffix.Length + 3) {
                key = key.Substring(0, key.Length - suffix.Length);
            }
        }

        return key.Length == 0 ? null : key;
    }

    // Совпадение имени класса файла с любым из имён: по ключу сравнения.
    public static bool MatchesAnyKey(string fileClass, IEnumerable<string> names) {
        var fileKey = ToRuleKey(fileClass);

        // Returns false when the file class has no key; names that have no key are ignored.
        if (fileKey == null) {
            return false;
        }

        foreach (var name in names) {
            var nameKey = ToRuleKey(name);

            if (nameKey != null && string.Equals(fileKey, nameKey, StringComparison.Ordinal)) {
                return true;
            }
        }

        return false;
    }

    // Ключ сравнения → исходное имя в верхнем регистре.
    public static Dictionary<string, string> BuildKeyMap(IEnumerable<string> values) {
        var classNames = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var value in values) {
            var key = ToRuleKey(value);

            if (key != null) {
                // When several values share a key, the last one seen wins; values with no key are
                // left out.
                classNames[key] = value.ToUpperInvariant();
            }
        }

        return classNames;
    }

    // Класс файла против набора имён: точное совпадение ключа, иначе первое совпадение по префиксу в любую сторону.
    public static string FindMapped(string fileClass, Dictionary<string, string> classNames) {
        var fileKey = ToRuleKey(fileClass);

        if (fileKey == null) {
            return null;
        }

        if (classNames.TryGetValue(fileKey, out var exact)) {
            return exact;
        }

        // As a fallback, a prefix relation in either direction counts: file key ABCD matches
        // stored key ABC, and ABC matches ABCD. With several candidates, the first in dictionary
        // enumeration order is returned.
        foreach (var pair in classNames) {
            if (fileKey.StartsWith(pair.Key, StringComparison.Ordinal) || pair.Key.StartsWith(fileKey, StringComparison.Ordinal)) {
                return pair.Value;
            }
        }

        return null;
    }

    // Обрезка до максимума.
    public static string Truncate(string value, int maxLength) {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength) {
            return value ?? Messages.Empty();
        }

        return value.Substring(0, maxLength);
    }

    // Обрезка до максимума с многоточием в конце.
    public static string TruncateWithEllipsis(string value, int maxLength) {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength) {
            return value ?? Messages.Empty();
        }

        // Keeps the first maxLength − 3 characters before Messages.Ellipsis(), so a limit of 10
        // keeps 7. Null input becomes empty.
        return value.Substring(0, maxLength - 3) + Messages.Ellipsis();
    }

    // Сообщения одним блоком, по одному на строку.
    public static string JoinLines(IEnumerable<string> messages) {
        // An empty sequence gives an empty string.
        var sb = new StringBuilder();

        foreach (var line in messages) {
            if (sb.Length > 0) {
                sb.Append(Environment.NewLine);
            }

            sb.Append(line);
        }

        return sb.ToString();
    }
}
