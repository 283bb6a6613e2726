/*
 * Fields of one catalogue entry; HasTag is true only when Category equals Messages.TaggedCategory
 * by ordinal, case-sensitive comparison.
 */
using Localization;

namespace ApartmentValidation
{
    /// <summary>
    /// One catalogue entry: its name, lookup key, validation level, category and label.
    /// </summary>
    internal sealed class MappingEntry
    {
        public string Name;
        public string Key;
        public ValidationLevel Level;
        public string Category;
        public string Label;

        public bool HasTag => this.Category == Messages.TaggedCategory;
    }
}
