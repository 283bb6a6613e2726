/*
 * Builds a fixed table, once and at first use of the class, that maps each group name string to an
 * array of MappingEntry records. It also offers a lazy walk over every record in that table with
 * repeated keys dropped. The static constructor fills a local dictionary with fourteen groups and
 * only then publishes it through Groups, so EnumerateUniqueItems and every other reader see the
 * full table. Every string in the table comes from a Localization.Messages call made during that
 * one construction, so the values stay fixed for the life of the process. No call order is
 * required, because the runtime runs the static constructor before the first member access.
 */
using System.Collections.Generic;

namespace ApartmentValidation
{
    /// <summary>
    /// Static and without state apart from Groups, so every caller reads the same table, and there
    /// is no way to build a second catalog or rebuild this one.
    /// </summary>
    internal static class ItemCatalog
    {
        /// <summary>
        /// Maps a group name to the entries listed for it, with array position matching the order
        /// written in the static constructor. The same key can appear in many groups. readonly
        /// fixes only the field reference, which the static constructor sets exactly once.
        /// </summary>
        public static readonly Dictionary<string, MappingEntry[]> Groups;
        /// <summary>
        /// Yields each MappingEntry whose Key has not been met earlier in the same walk. It goes
        /// group by group and, inside a group, in array order, so the first occurrence of a key
        /// wins and later ones are skipped even if their other fields differ. As an iterator it
        /// does no work until enumerated, and each enumeration starts over with an empty key set,
        /// so two walks never affect each other.
        /// </summary>
        public static IEnumerable<MappingEntry> EnumerateUniqueItems()
        {
            // Keys are compared with the default string equality, which is ordinal and
            // case-sensitive, so two keys that differ only in letter case are both yielded. A null
            // Key is accepted and, like any other value, is yielded only once.
            HashSet<string> seenKeys = new HashSet<string>();
            // The outer order is whatever Dictionary.Values yields, and the library does not
            // promise insertion order, so the order of the result and which copy of a repeated key
            // comes first both rest on that enumeration. In the shown data every repeated key
            // carries the same Name, Level, Category and Label in all its groups, so the choice
            // of copy does not change the values yielded.
            foreach (MappingEntry[] group in Groups.Values)
            foreach (MappingEntry entry in group)
            {
                // HashSet.Add returns false for a key already recorded, and it records a new key
                // in the same step, so no separate Contains check is needed. Worked example,
                // taking groups in the order they were added and assuming the Key calls return
                // distinct strings: the first group gives 3 new keys and the second adds 5, making
                // 8. The third group has 13 entries, skips the KR, jT and jU keys and adds 10, for
                // 18 in total.
                if (!seenKeys.Add(entry.Key))
                    continue;
                // Each entry is handed out only when the caller asks for the next one, so a caller
                // that stops early never visits the remaining groups.
                yield return entry;
            }
        }
        /// <summary>
        /// The runtime runs this once, before the first access to Groups or EnumerateUniqueItems,
        /// and blocks other threads until it finishes. If any Localization.Messages call here
        /// throws, the failure surfaces as a TypeInitializationException, and every later use of
        /// the class throws again. Each group spells out its entries in full rather than sharing
        /// them, so changing one group's copy of a repeated key leaves the other copies as they
        /// were.
        /// </summary>
        static ItemCatalog()
        {
            // Built in a local and assigned to Groups only at the end, so the field never refers
            // to a partly filled table. Groups are stored with the indexer rather than Add, so if
            // two group-name calls returned the same string, the later array would replace the
            // earlier one instead of throwing.
            Dictionary<string, MappingEntry[]> groups = new Dictionary<string, MappingEntry[]>();
            // Three entries, and the only group without the KR, jT and jU keys that every other
            // group carries. Its jH entry uses the same Category call as the Standard entries
            // elsewhere but has Level set to None. In every entry here, Name and Key come from
            // the same call.
            groups[Localization.Messages.aFW()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.aFw(), Key = Localization.Messages.aFw(), Level = ValidationLevel.None, Category = Localization.Messages.aFX(), Label = Localization.Messages.aFx() },
                new MappingEntry { Name = Localization.Messages.aFY(), Key = Localization.Messages.aFY(), Level = ValidationLevel.None, Category = Localization.Messages.aFX(), Label = Localization.Messages.aFy() },
                new MappingEntry { Name = Localization.Messages.jH(), Key = Localization.Messages.jH(), Level = ValidationLevel.None, Category = Localization.Messages.aFZ(), Label = Localization.Messages.aFz() },
            };
            // Five entries: the afa, KR and afC keys under the afB category, then jT and jU under
            // afD. Most later groups open with the first part of this pattern and all of them
            // close with jT and jU.
            groups[Localization.Messages.afA()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Thirteen entries, the largest group, and the first with entries whose Name and Key
            // come from different calls (GU and afG). In all shown entries this split happens only
            // in entries with Level Basic and Category aFv, so matching on Name and matching on
            // Key can give different results for those entries. The group ends with three Standard
            // entries under aFZ.
            groups[Localization.Messages.afe()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.acu(), Key = Localization.Messages.acu(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afF() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.acV(), Key = Localization.Messages.acV(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.aff() },
                new MappingEntry { Name = Localization.Messages.GU(), Key = Localization.Messages.afG(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.KJ() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
                new MappingEntry { Name = Localization.Messages.QI(), Key = Localization.Messages.QI(), Level = ValidationLevel.None, Category = Localization.Messages.afg(), Label = Localization.Messages.Qk() },
                new MappingEntry { Name = Localization.Messages.Qi(), Key = Localization.Messages.Qi(), Level = ValidationLevel.None, Category = Localization.Messages.afg(), Label = Localization.Messages.QL() },
                new MappingEntry { Name = Localization.Messages.QJ(), Key = Localization.Messages.QJ(), Level = ValidationLevel.None, Category = Localization.Messages.afg(), Label = Localization.Messages.Ql() },
                new MappingEntry { Name = Localization.Messages.afH(), Key = Localization.Messages.afH(), Level = ValidationLevel.None, Category = Localization.Messages.afg(), Label = Localization.Messages.afh() },
                new MappingEntry { Name = Localization.Messages.Qj(), Key = Localization.Messages.Qj(), Level = ValidationLevel.Standard, Category = Localization.Messages.aFZ(), Label = Localization.Messages.QM() },
                new MappingEntry { Name = Localization.Messages.QK(), Key = Localization.Messages.QK(), Level = ValidationLevel.Standard, Category = Localization.Messages.aFZ(), Label = Localization.Messages.afI() },
                new MappingEntry { Name = Localization.Messages.afi(), Key = Localization.Messages.afi(), Level = ValidationLevel.Standard, Category = Localization.Messages.aFZ(), Label = Localization.Messages.afJ() },
            };
            // Ten entries that share their first seven, in order, with the previous group and then
            // differ. The Qi, QJ, afH and afi entries are left out, and the group ends with Qj, QK
            // and a new afK entry, all Standard. Only afK adds a new key to the unique walk,
            // bringing the running count to 19.
            groups[Localization.Messages.afj()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.acu(), Key = Localization.Messages.acu(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afF() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.acV(), Key = Localization.Messages.acV(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.aff() },
                new MappingEntry { Name = Localization.Messages.GU(), Key = Localization.Messages.afG(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.KJ() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
                new MappingEntry { Name = Localization.Messages.QI(), Key = Localization.Messages.QI(), Level = ValidationLevel.None, Category = Localization.Messages.afg(), Label = Localization.Messages.Qk() },
                new MappingEntry { Name = Localization.Messages.Qj(), Key = Localization.Messages.Qj(), Level = ValidationLevel.Standard, Category = Localization.Messages.aFZ(), Label = Localization.Messages.QM() },
                new MappingEntry { Name = Localization.Messages.QK(), Key = Localization.Messages.QK(), Level = ValidationLevel.Standard, Category = Localization.Messages.aFZ(), Label = Localization.Messages.afI() },
                new MappingEntry { Name = Localization.Messages.afK(), Key = Localization.Messages.afK(), Level = ValidationLevel.Standard, Category = Localization.Messages.aFZ(), Label = Localization.Messages.pC() },
            };
            // Eight entries: the afA list extended with afL and afM under afB and a Basic entry
            // keyed afn but named afN. Under insertion order, afL, afM and afn are new keys,
            // bringing the running count to 22.
            groups[Localization.Messages.afk()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.afL(), Key = Localization.Messages.afL(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afl() },
                new MappingEntry { Name = Localization.Messages.afM(), Key = Localization.Messages.afM(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afm() },
                new MappingEntry { Name = Localization.Messages.afN(), Key = Localization.Messages.afn(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afO() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Eight entries with three Basic entries under aFv, each taking its Name from a
            // different call than its Key (afP/afp, afq/afR, afS/afs). The afs key appears in no
            // other group, so this is the only source of that entry, and the group lifts the
            // running count to 25.
            groups[Localization.Messages.afo()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.afP(), Key = Localization.Messages.afp(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afQ() },
                new MappingEntry { Name = Localization.Messages.afq(), Key = Localization.Messages.afR(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afr() },
                new MappingEntry { Name = Localization.Messages.afS(), Key = Localization.Messages.afs(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afT() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // The same five entries, in the same order, as the afA group, so it adds no new key to
            // EnumerateUniqueItems. It is still a separate array object, so a change to one list
            // does not carry over to the other.
            groups[Localization.Messages.aft()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Six entries. The Basic entry keyed afV and named afu appears nowhere else, so under
            // insertion order it is the 26th and last new key EnumerateUniqueItems yields.
            groups[Localization.Messages.afU()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.afu(), Key = Localization.Messages.afV(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afv() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Six entries: the afk group without its afL and afM entries. Every key here has
            // already been seen, so the group adds nothing to the unique walk.
            groups[Localization.Messages.afW()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.afN(), Key = Localization.Messages.afn(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afO() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Nine entries that combine the afL and afM entries of afk with the afp and afR Basic
            // entries of afo. afL is listed second here, before KR, so positions differ from group
            // to group, and an index into one group's array does not point to the same key in
            // another.
            groups[Localization.Messages.afw()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.afL(), Key = Localization.Messages.afL(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afl() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.afM(), Key = Localization.Messages.afM(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afm() },
                new MappingEntry { Name = Localization.Messages.afP(), Key = Localization.Messages.afp(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afQ() },
                new MappingEntry { Name = Localization.Messages.afq(), Key = Localization.Messages.afR(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afr() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Identical, entry for entry and in the same order, to the afw group. The two arrays
            // are separate objects, so an edit to one is not reflected in the other.
            groups[Localization.Messages.afX()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.afL(), Key = Localization.Messages.afL(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afl() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.afM(), Key = Localization.Messages.afM(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afm() },
                new MappingEntry { Name = Localization.Messages.afP(), Key = Localization.Messages.afp(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afQ() },
                new MappingEntry { Name = Localization.Messages.afq(), Key = Localization.Messages.afR(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afr() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Seven entries: like afW, but with afM inserted after KR and ahead of afC, and still
            // without afL.
            groups[Localization.Messages.afx()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afM(), Key = Localization.Messages.afM(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afm() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.afN(), Key = Localization.Messages.afn(), Level = ValidationLevel.Basic, Category = Localization.Messages.aFv(), Label = Localization.Messages.afO() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Six entries with no afC key and no Basic entry: afa, afL, KR and afM under afB, then
            // jT and jU under afD.
            groups[Localization.Messages.afY()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.afL(), Key = Localization.Messages.afL(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afl() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afM(), Key = Localization.Messages.afM(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afm() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() },
            };
            // Seven entries: the afY list with afC added after afM. It is the last group inserted,
            // and every one of its keys has been seen earlier. Across the catalog, 102 entries in
            // 14 groups collapse to 26 distinct keys, a count that holds in any group order as
            // long as the Key calls return distinct strings.
            groups[Localization.Messages.afy()] = new MappingEntry[]
            {
                new MappingEntry { Name = Localization.Messages.afa(), Key = Localization.Messages.afa(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afb() },
                new MappingEntry { Name = Localization.Messages.afL(), Key = Localization.Messages.afL(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afl() },
                new MappingEntry { Name = Localization.Messages.KR(), Key = Localization.Messages.KR(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.pk() },
                new MappingEntry { Name = Localization.Messages.afM(), Key = Localization.Messages.afM(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afm() },
                new MappingEntry { Name = Localization.Messages.afC(), Key = Localization.Messages.afC(), Level = ValidationLevel.None, Category = Localization.Messages.afB(), Label = Localization.Messages.afc() },
                new MappingEntry { Name = Localization.Messages.jT(), Key = Localization.Messages.jT(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afd() },
                new MappingEntry { Name = Localization.Messages.jU(), Key = Localization.Messages.jU(), Level = ValidationLevel.None, Category = Localization.Messages.afD(), Label = Localization.Messages.afE() }
            };
            // Publishing the finished table is the last step, so Groups is assigned exactly once.
            // readonly stops any later reassignment of the field, but not changes to the
            // dictionary or its arrays.
            Groups = groups;
        }
    }
}
