/*
 * Wraps one classification code and its room name in an entry that builds normalized search forms
 * at construction and carries a changeable enabled flag. Code, Name and both search strings are
 * fixed once the entry is built, and only the flag changes, through SetEnabled. Display, which
 * ToString also returns, is what list controls show.
 */
using System;
using ApartmentValidation;
using Messages = Localization.Messages;

namespace IdsIfcValidator.RoomClassifier
{
    /// <summary>
    /// Compliance-check entry. Each MSSK 5.0 code carries the human-readable
    /// name plus normalized search forms of it (for lookups in the picker
    /// and quick-fix dropdown).
    /// </summary>
    public sealed class MsskEntry
    {
        /// <summary>
        /// Normalized name, built once at construction.
        /// </summary>
        private readonly string _searchName;

        /// <summary>
        /// Token-normalized form of the search name, built once at construction.
        /// </summary>
        private readonly string _searchKey;

        /// <summary>
        /// Whether this entry is enabled; true by default.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// The constructor is internal, so only this assembly can create entries.
        /// </summary>
        internal MsskEntry(string code, string name)
        {
            Code = code;
            Name = name;
            _searchName = RoomNameNormalizer.Normalize(name);
            // This line must run after the one above it, because GetSearchName reads _searchName,
            // which is still null until it is assigned. The token form is derived from the name,
            // not from Code.
            _searchKey = RoomNameNormalizer.NormalizeTokens(GetSearchName());
        }

        public string Code { get; }
        public string Name { get; }

        internal string GetSearchName() => _searchName;

        internal string GetSearchKey() => _searchKey;

        internal bool IsEnabled() => _enabled;

        internal void SetEnabled(bool value) => _enabled = value;

        /// <summary>
        /// The ordinal comparison makes the prefix test case-sensitive and independent of the
        /// current culture. Code must not be null here.
        /// </summary>
        internal bool HasMsskPrefix() => Code.StartsWith(Messages.aBq(), StringComparison.Ordinal);

        /// <summary>
        /// Display is rebuilt on every read rather than cached. A null Code or Name is joined as
        /// empty text.
        /// </summary>
        public string Display => Code + Messages.en() + Name;
        public override string ToString() => Display;
    }
}
