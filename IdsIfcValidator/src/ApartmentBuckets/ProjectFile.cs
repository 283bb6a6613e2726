/*
 * Loads an XML project file and keeps two views of it: a parsed XDocument for lookups and the raw
 * text for edits. SetValue finds an element through the document, rewrites only the matching span
 * of the raw text with a regular expression, and then updates the element too. The two views stay
 * in step, and Save writes the text, not the document, so untouched formatting is kept byte for
 * byte. Backup copies the file currently on disk and should run before Save.
 */
namespace ApartmentBuckets;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

internal sealed class ProjectFile
{
    public const string ExpectedRootName = "ArchitecturalUrbanPlanningSolution";

    /// <summary>
    /// Used only for reads (GetValue, HasElement, names). Its formatting is never written back.
    /// </summary>
    private readonly XDocument document;

    private readonly bool hasBom;

    /// <summary>
    /// The bytes Save writes. Only SetValue changes it.
    /// </summary>
    private string text;

    public string FilePath { get; private set; }

    private ProjectFile(XDocument document, string text, bool hasBom, string filePath)
    {
        this.document = document;
        this.text = text;
        this.hasBom = hasBom;
        FilePath = filePath;
    }

    public static ProjectFile Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Checks for the three leading bytes that Save later puts back when hasBom is set, and
        // skips them before decoding.
        var hasBom = bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191;
        var content = new UTF8Encoding(false).GetString(bytes, (hasBom ? 3 : 0), bytes.Length - (hasBom ? 3 : 0));
        // PreserveWhitespace keeps element values as written, so GetValue sees the same text that
        // the raw string contains.
        return new ProjectFile(XDocument.Parse(content, LoadOptions.PreserveWhitespace), content, hasBom, path);
    }

    public string RootElementName
    {
        get
        {
            if (document.Root == null)
            {
                return Localization.Messages.e();
            }

            return document.Root.Name.LocalName;
        }
    }

    public string GetValue(string name)
    {
        var element = FindElement(name);
        if (element != null)
        {
            // The value is trimmed, while SetValue stores it untrimmed. A missing element gives
            // null rather than the Messages.e() text.
            return (element.Value ?? Localization.Messages.e()).Trim();
        }

        return null;
    }

    public bool HasElement(string name)
    {
        return FindElement(name) != null;
    }

    /// <summary>
    /// Returns false without changing anything when the element is absent from the document or when
    /// neither regular expression matches the raw text. The name is regex-escaped, so dots or other
    /// special characters in it match literally.
    /// </summary>
    public bool SetValue(string name, string value)
    {
        var element = FindElement(name);
        if (element == null)
        {
            return false;
        }

        var escaped = Escape(value ?? Localization.Messages.e());
        var pattern = Regex.Escape(name);
        // The first form captures the element's content as group 2. Only that span of the text is
        // replaced, so the surrounding whitespace and attributes are kept.
        var match = new Regex(Localization.Messages.aoU() + pattern + Localization.Messages.aou() + pattern + Localization.Messages.aoV()).Match(text);
        if (match.Success)
        {
            text = text.Substring(0, match.Groups[2].Index) + escaped + text.Substring(match.Groups[2].Index + match.Groups[2].Length);
            // The document gets the unescaped value, while the text gets the escaped one. Both
            // must be updated, or a later GetValue would disagree with what Save writes.
            element.Value = value ?? Localization.Messages.e();
            return true;
        }

        // The fallback form is tried only when the first does not match.
        match = new Regex(Localization.Messages.CN() + pattern + Localization.Messages.aov()).Match(text);
        if (!match.Success)
        {
            return false;
        }

        // The matched span is rebuilt around the escaped value with the name written twice,
        // keeping captured group 1 between the name and Messages.bY().
        text = text.Substring(0, match.Index)
            + Localization.Messages.CN()
            + name
            + match.Groups[1].Value
            + Localization.Messages.bY()
            + escaped
            + Localization.Messages.aoW()
            + name
            + Localization.Messages.bY()
            + text.Substring(match.Index + match.Length);
        element.Value = value ?? Localization.Messages.e();
        return true;
    }

    /// <summary>
    /// Returns null when there is no path or no file. An existing copy at the generated path is
    /// overwritten.
    /// </summary>
    public string Backup()
    {
        if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
        {
            return null;
        }

        // The name is the file path plus a timestamp in local time, formatted with invariant
        // culture so the name does not depend on the user's locale.
        var backupPath = FilePath + Localization.Messages.Bi() + DateTime.Now.ToString(Localization.Messages.dP(), CultureInfo.InvariantCulture) + Localization.Messages.aow();
        File.Copy(FilePath, backupPath, true);
        return backupPath;
    }

    /// <summary>
    /// FilePath switches to the new path, so a later Backup copies the saved file.
    /// </summary>
    public void Save(string path)
    {
        var bytes = new UTF8Encoding(false).GetBytes(text);
        if (hasBom)
        {
            // Restores the same three-byte prefix that Load stripped, so the saved file starts the
            // way the loaded one did.
            var byteOrderMark = new byte[]
            {
                239,
                187,
                191
            };
            var prefixed = new byte[byteOrderMark.Length + bytes.Length];
            Buffer.BlockCopy(byteOrderMark, 0, prefixed, 0, byteOrderMark.Length);
            Buffer.BlockCopy(bytes, 0, prefixed, byteOrderMark.Length, bytes.Length);
            bytes = prefixed;
        }

        File.WriteAllBytes(path, bytes);
        FilePath = path;
    }

    /// <summary>
    /// Only direct children of the root are listed, in document order with duplicates removed.
    /// FindElement, by contrast, searches all depths.
    /// </summary>
    public List<string> GetElementNames()
    {
        if (this.document.Root == null)
        {
            return new List<string>();
        }

        return (from e in this.document.Root.Elements()
                select e.Name.LocalName).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Takes the first element in document order whose local name matches exactly, ignoring its
    /// namespace.
    /// </summary>
    private XElement FindElement(string name)
    {
        if (document.Root == null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        return document.Root.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.Ordinal));
    }

    private static string Escape(string value)
    {
        return value.Replace(Localization.Messages.CM(), Localization.Messages.Cm()).Replace(Localization.Messages.CN(), Localization.Messages.Cn()).Replace(Localization.Messages.bY(), Localization.Messages.CO());
    }
}
