/*
 * Builds a lazily created index of functional-purpose codes parsed from RoomCodeList. It also
 * turns free-text room names into normalized word keys and keeps a table of name-to-code rules,
 * each tagged with a scope. RoomScopeTable.Load layers its sources in a fixed order: built-in
 * DefaultRules, then base, loaded and rejected rule lines through AddRules, then tab-separated
 * user lines from a file. Later entries replace earlier ones for the same key. Lookups through
 * FindRule only match keys built the same way as AddRule builds them, that is Normalize followed
 * by NormalizeTokens. Save adds one user rule and rewrites the file from all non-built-in rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Localization;
using MsskEntry = IdsIfcValidator.RoomClassifier.MsskEntry;
using RoomScope = IdsIfcValidator.RoomClassifier.RoomScope;

namespace ApartmentValidation
{
    /// <summary>
    /// Built once through GetInstance and then reused. It keeps the code list in source order, a
    /// dictionary by code, the entries outside the excluded prefixes, and the leaf entries among
    /// those.
    /// </summary>
    internal sealed class RoomCodeIndex
    {
        /// <summary>
        /// A code equal to one of these prefixes, or starting with one followed by Messages.dw(),
        /// is left out of the eligible list.
        /// </summary>
        private static readonly string[] ExcludedPrefixes =
        {
            Messages.aBr(), Messages.aBS(), Messages.aBs(), Messages.aBT(), Messages.aBt(), Messages.aBU(),
            Messages.aBu(), Messages.aBV(), Messages.aBv(), Messages.aBW(), Messages.aBw(),
        };

        /// <summary>
        /// Keyed by each entry's Code exactly as parsed, with ordinal comparison. When a code
        /// appears twice, the later entry wins because the constructor assigns through the indexer
        /// instead of calling Add.
        /// </summary>
        private readonly Dictionary<string, MsskEntry> entriesByCode;
        private readonly List<MsskEntry> entries;
        /// <summary>
        /// Eligible entries whose IsEnabled flag is set, which means eligible codes that no other
        /// code extends.
        /// </summary>
        private readonly List<MsskEntry> flaggedEntries;
        private readonly List<MsskEntry> eligibleEntries;
        private readonly string sourceName;

        private RoomCodeIndex(IEnumerable<MsskEntry> source, string name)
        {
            // Materializing here makes the lazy Select in GetInstance run only once, although the
            // constructor enumerates the list several times.
            entries = source.ToList();
            sourceName = name;
            entriesByCode = new Dictionary<string, MsskEntry>(StringComparer.Ordinal);
            foreach (MsskEntry entry in this.GetAll())
            {
                entriesByCode[entry.Code] = entry;
            }
            // Запись без дочерних кодов в справочнике помечается как доступная
            foreach (MsskEntry candidate in this.GetAll())
            {
                // An entry is enabled only when no longer code starts with its code plus
                // Messages.dw(). For example, with codes A and A followed by the separator and 1,
                // A is disabled and the child is enabled. Each candidate scans the whole list.
                candidate.SetEnabled(!this.GetAll().Any(other => other.Code.Length > candidate.Code.Length &&
                        other.Code.StartsWith(candidate.Code + Messages.dw(), StringComparison.Ordinal)));
            }
            // Записи, код которых не относится к исключённым префиксам
            eligibleEntries = this.GetAll().Where(entry => !ExcludedPrefixes.Any(
                    prefix => entry.Code == prefix || entry.Code.StartsWith(prefix + Messages.dw(), StringComparison.Ordinal)))
                .ToList();
            // Must run after the SetEnabled loop above, because it reads the flags that loop sets.
            flaggedEntries = this.GetEligible().Where(entry => entry.IsEnabled()).ToList();
        }

        /// <summary>
        /// This getter and the two below return the live lists, not copies, so a caller that
        /// changes them changes the index.
        /// </summary>
        public List<MsskEntry> GetAll()
        {
            return entries;
        }

        public List<MsskEntry> GetFlagged()
        {
            return flaggedEntries;
        }

        public List<MsskEntry> GetEligible()
        {
            return eligibleEntries;
        }

        public string GetSourceName()
        {
            return sourceName;
        }

        public MsskEntry FindEntry(string code)
        {
            // Blank input returns null before any normalization or dictionary access.
            if (String.IsNullOrWhiteSpace(code)) return null;

            MsskEntry found;
            // Only the argument is normalized, and the dictionary holds codes as parsed. A match
            // therefore needs the stored code to already be in the NormalizeCode form.
            return entriesByCode.TryGetValue(NormalizeCode(code), out found) ? found : null;
        }

        /// <summary>Схлопывание пробелов кода и перевод в верхний регистр.</summary>
        public static string NormalizeCode(string code)
        {
            // Null becomes Messages.e(). Runs of spaces, no-break spaces and tabs collapse because
            // empty pieces are dropped, and the pieces are then joined with Messages.dw() and
            // upper-cased invariantly. For example, "  a1 \t b " splits into "a1" and "b", which
            // become A1, separator, B.
            string[] parts = (code ?? Messages.e()).Trim()
                .Split(new char[] { ' ', '\u00A0', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(Messages.dw(), parts).ToUpperInvariant();
        }

        /// <summary>
        /// Set by the first GetInstance call and returned by every later call.
        /// </summary>
        private static RoomCodeIndex instance;

        public static RoomCodeIndex GetInstance()
        {
            if (instance != null) return instance;

            // Each line splits at its first '|': the text before it is the code and everything
            // after it is the name, so the name may itself contain '|'.
            var parsed = RoomCodeList.Codes
                .Select(line =>
                {
                    int separator = line.IndexOf('|');
                    return new MsskEntry(line.Substring(0, separator), line.Substring(separator + 1));
                });

            // The assignment expression both caches the new index and returns it.
            return instance = new RoomCodeIndex(parsed, Messages.aBR());
        }
    }

    /// <summary>
    /// Turns a room name into a key in fixed steps: lower-casing, replacing ё with е, swapping
    /// Latin lookalike letters, applying the boundary patterns, optionally stripping punctuation,
    /// splitting into phrases with spelling and marker handling, and dropping short tokens.
    /// </summary>
    internal static class RoomNameNormalizer
    {
        /// <summary>
        /// Applied in array order to the padded text, so a later pattern sees the output of the
        /// earlier ones.
        /// </summary>
        private static readonly (Regex pattern, string replacement)[] BoundaryReplacements =
        {
            (new Regex(Messages.aba(), RegexOptions.Compiled), Messages.abB()),
            (new Regex(Messages.abb(), RegexOptions.Compiled), Messages.abC()),
            (new Regex(Messages.abc(), RegexOptions.Compiled), Messages.abD()),
            (new Regex(Messages.abd(), RegexOptions.Compiled), Messages.abE()),
            (new Regex(Messages.abe(), RegexOptions.Compiled), Messages.abF()),
            (new Regex(Messages.abf(), RegexOptions.Compiled), Messages.abG()),
        };

        // Замены написания отдельных фраз.
        private static readonly Dictionary<string, string> SpellingReplacements = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Messages.abg()] = Messages.abH(),
            [Messages.abh()] = Messages.abH(),
            [Messages.abI()] = Messages.abi(),
            [Messages.abJ()] = Messages.abi(),
            [Messages.abj()] = Messages.abi(),
            [Messages.abK()] = Messages.abk(),
            [Messages.abL()] = Messages.abl(),
            [Messages.abM()] = Messages.abm(),
            [Messages.abN()] = Messages.abn(),
            [Messages.abO()] = Messages.abo(),
            [Messages.abP()] = Messages.abp(),
            [Messages.abQ()] = Messages.abp(),
            [Messages.abq()] = Messages.abp(),
            [Messages.abR()] = Messages.abr(),
            [Messages.abS()] = Messages.abs(),
            [Messages.abT()] = Messages.abt(),
            [Messages.abU()] = Messages.abt(),
            [Messages.abu()] = Messages.abV(),
            [Messages.abv()] = Messages.abW(),
            [Messages.abw()] = Messages.abX(),
            [Messages.abx()] = Messages.abY(),
        };

        // Латинские буквы-двойники в токенах меняются на кириллические.
        private static readonly Dictionary<char, char> LatinLookalikes = new Dictionary<char, char>
        {
            ['a'] = 'а', ['c'] = 'с', ['e'] = 'е', ['o'] = 'о', ['p'] = 'р',
            ['x'] = 'х', ['y'] = 'у', ['k'] = 'к', ['m'] = 'м', ['h'] = 'н', ['t'] = 'т', ['b'] = 'в',
        };

        /// <summary>
        /// WordPattern picks the words ReplaceLookalikes visits, and ConvertWordPattern decides
        /// which of those are converted in full.
        /// </summary>
        private static readonly Regex WordPattern = new Regex(Messages.aby(), RegexOptions.Compiled);
        private static readonly Regex ConvertWordPattern = new Regex(Messages.abZ(), RegexOptions.Compiled);
        private static readonly Regex StripPattern = new Regex(Messages.abz(), RegexOptions.Compiled);
        /// <summary>
        /// Used by Tokenize and NormalizeWithFallback. It is internal, so other classes in the
        /// assembly can read the same set.
        /// </summary>
        internal static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.Ordinal)
        {
            Messages.abt(), Messages.aCA(), Messages.aCa(), Messages.aCB(), Messages.aCb(), Messages.aCC(), Messages.aCc(),
            Messages.aCD(), Messages.aCd(), Messages.aCE(), Messages.aBZ(), Messages.Qz(), Messages.aCe(), Messages.ac(), Messages.EW(),
        };
        private static readonly Regex PhraseSplitPattern = new Regex(Messages.aCF(), RegexOptions.Compiled);
        private static readonly Regex MarkerPattern = new Regex(Messages.aCf(), RegexOptions.Compiled);

        /// <summary>
        /// A word is converted when it matches ConvertWordPattern, or when it has at most two
        /// characters that all have lookalikes. Characters without a mapping are kept. For example,
        /// "xb" has two mapped letters and becomes Cyrillic х and в. The map holds only lower-case
        /// letters, so this must run after ToLowerInvariant.
        /// </summary>
        private static string ReplaceLookalikes(string text)
        {
            return WordPattern.Replace(text, match =>
            {
                string word = match.Value;
                bool convertible = ConvertWordPattern.IsMatch(word);
                bool shortLookalike = word.Length <= 2 && word.All(LatinLookalikes.ContainsKey);
                if (!convertible && !shortLookalike) return word;
                char[] chars = word.ToCharArray();
                for (int index = 0; index < chars.Length; index++)
                {
                    char replacement;
                    if (LatinLookalikes.TryGetValue(chars[index], out replacement)) chars[index] = replacement;
                }
                return new string(chars);
            });
        }

        /// <summary>Нормализованный текстовый ключ именования.</summary>
        public static string Normalize(string text)
        {
            return NormalizeCore(text, false);
        }

        /// <summary>
        /// Нормализованный ключ без пунктуации.
        /// Если в нём не остаётся значимых слов — переход к ключу именования.
        /// </summary>
        public static string NormalizeWithFallback(string text)
        {
            // If the punctuation-free key has no word outside StopWords, including when it is
            // empty, the result falls back to the key with punctuation kept.
            string stripped = NormalizeCore(text, true);
            string[] words = Tokenize(stripped);
            if (!words.Any(word => !StopWords.Contains(word)))
            {
                return Normalize(text);
            }
            return stripped;
        }

        private static string NormalizeCore(string text, bool stripPunctuation)
        {
            // Blank input returns Messages.e() without running any pattern.
            if (String.IsNullOrWhiteSpace(text)) return Messages.e();
            // Padding with Messages.dw() on both sides gives the boundary patterns a delimiter at
            // the start and end of the text.
            string padded = Messages.dw() + ReplaceLookalikes(text.ToLowerInvariant().Replace('ё', 'е')) + Messages.dw();
            foreach ((Regex pattern, string replacement) in BoundaryReplacements)
            {
                padded = pattern.Replace(padded, replacement);
            }
            if (stripPunctuation)
            {
                // Stripped matches are replaced by the separator instead of being removed, so the
                // words on either side do not merge.
                padded = StripPattern.Replace(padded, Messages.dw());
            }
            var tokens = new List<string>();
            // A phrase that matches MarkerPattern is dropped and sets this flag. If the very next
            // phrase is aBX or aBx, it is dropped too; otherwise aBX and aBx map to aBy and aBY.
            // Any non-marker phrase clears the flag again.
            bool afterMarker = false;
            foreach (string phrase in PhraseSplitPattern.Split(padded))
            {
                if (phrase.Length == 0) continue;
                if (MarkerPattern.IsMatch(phrase))
                {
                    afterMarker = true;
                    continue;
                }
                string replaced;
                if (phrase == Messages.aBX() || phrase == Messages.aBx())
                {
                    replaced = afterMarker ? Messages.e() : (phrase == Messages.aBX() ? Messages.aBy() : Messages.aBY());
                }
                else
                {
                    string spelling;
                    // A spelling replacement applies only when the whole phrase equals a
                    // dictionary key.
                    replaced = SpellingReplacements.TryGetValue(phrase, out spelling) ? spelling : phrase;
                }
                afterMarker = false;
                // A replacement can hold several words, so it is split on spaces and empty pieces
                // are skipped.
                foreach (string token in replaced.Split(' '))
                {
                    if (token.Length > 0) tokens.Add(token);
                }
            }
            // One-character tokens are dropped unless the list has exactly one token. The count is
            // taken before filtering. So "к" alone is kept, "к м" becomes empty, and "а b кухня"
            // becomes "кухня".
            tokens = tokens.Where(token => token.Length > 1 || tokens.Count == 1).ToList();
            return string.Join(Messages.dw(), tokens);
        }

        /// <summary>Слова текста без стоп-слов; если значимых слов нет — все слова.</summary>
        public static string[] Tokenize(string text)
        {
            // Splits on plain spaces only, because keys produced by Normalize are already joined.
            string[] words = (text ?? Messages.e()).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] meaningful = words.Where(word => !StopWords.Contains(word)).ToArray();
            // If every word is a stop word, all words are kept so the key is not lost. Empty input
            // yields an empty array.
            return meaningful.Length == 0 ? words : meaningful;
        }

        /// <summary>Текстовый ключ из значимых слов.</summary>
        public static string NormalizeTokens(string text)
        {
            return string.Join(Messages.dw(), Tokenize(text));
        }

        /// <summary>
        /// Trims and lower-cases the text, then accepts two spellings for each scope. Anything
        /// else, including null, gives Unknown.
        /// </summary>
        public static RoomScope ParseScope(string text)
        {
            string value = (text ?? Messages.e()).Trim().ToLowerInvariant();
            if (value == Messages.aBZ() || value == Messages.Qz()) return RoomScope.Apartment;
            if (value == Messages.aBz() || value == Messages.abA()) return RoomScope.Common;
            return RoomScope.Unknown;
        }

        /// <summary>
        /// Writes the first spelling ParseScope accepts for each scope, so saved scopes parse back
        /// the same. Unknown is written as Messages.e().
        /// </summary>
        public static string ScopeToText(RoomScope scope)
        {
            switch (scope)
            {
                case RoomScope.Common: return Messages.aBz();
                case RoomScope.Apartment: return Messages.aBZ();
                default: return Messages.e();
            }
        }
    }

    /// <summary>
    /// Key is a normalized name and Code a normalized code. Wildcard rules only affect replacement
    /// in AddRules and are ignored by FindRule and HasConflictingScopes.
    /// </summary>
    internal sealed class RoomRule
    {
        public string Key;
        public string Code;
        public RoomScope Scope;
        public bool IsBuiltIn;
        public bool IsWildcard;
    }

    internal sealed class RoomScopeTable
    {
        private readonly string filePath;
        /// <summary>
        /// Set only when Load receives loaded or rejected lines; otherwise these stay zero.
        /// </summary>
        private int loadedCount;
        private int rejectedCount;

        /// <summary>
        /// Each string is name, code and scope separated by '|', so every entry needs at least
        /// three fields.
        /// </summary>
        private static readonly string[] DefaultRules =
        {
            Messages.aCI(), Messages.aCi(),
            Messages.aCJ(), Messages.aCj(),
            Messages.aCK(), Messages.aCk(),
            Messages.aCL(), Messages.aCl(),
            Messages.aCM(), Messages.aCm(),
            Messages.aCN(), Messages.aCn(),
            Messages.aCO(), Messages.aCo(),
            Messages.aCP(), Messages.aCp(),
            Messages.Yj(), Messages.aCQ(), Messages.aCq(),
            Messages.aCR(), Messages.aCr(),
            Messages.aCS(), Messages.aCs(),
            Messages.aCT(), Messages.aCt(),
            Messages.aCU(), Messages.aCu(),
            Messages.aCV(), Messages.aAR(),
            Messages.aCv(), Messages.aCW(),
            Messages.aCw(), Messages.aCX(),
            Messages.aCx(), Messages.aCY(),
            Messages.aCy(), Messages.aCZ(),
            Messages.aCz(), Messages.aAr(),
            Messages.acA(), Messages.aca(),
            Messages.acB(), Messages.acb(),
            Messages.acC(), Messages.acc(),
            Messages.acD(), Messages.acd(),
            Messages.acE(), Messages.ace(),
            Messages.acF(), Messages.acf(),
            Messages.acG(), Messages.acg(),
            Messages.acH(), Messages.ach(),
            Messages.acI(), Messages.aci(),
            Messages.acJ(), Messages.acj(),
            Messages.acK(), Messages.ack(),
            Messages.acL(), Messages.acl(),
            Messages.acM(), Messages.yF(),
            Messages.aBj(), Messages.za(),
            Messages.xy(), Messages.aBL(),
            Messages.acm(), Messages.aAv(),
            Messages.Zb(), Messages.acN(),
            Messages.Zz(), Messages.acn(),
            Messages.aap(), Messages.acO(),
            Messages.aco(), Messages.acP(),
            Messages.acp(), Messages.acQ(),
            Messages.acq(), Messages.acR(),
            Messages.acr(), Messages.aAZ(),
        };

        public string GetFilePath()
        {
            return filePath;
        }

        /// <summary>
        /// Counts rules read from the user file or added by Save, because AddRules marks every rule
        /// it adds as built-in.
        /// </summary>
        public int CountUserRules()
        {
            return rules.Count(rule => !rule.IsBuiltIn);
        }

        /// <summary>
        /// A read-only view over the live list, so it reflects later Save calls.
        /// </summary>
        public IReadOnlyList<RoomRule> GetRules()
        {
            return rules;
        }

        public int GetLoadedCount()
        {
            return loadedCount;
        }

        private void SetLoadedCount(int value)
        {
            loadedCount = value;
        }

        public int GetRejectedCount()
        {
            return rejectedCount;
        }

        private void SetRejectedCount(int value)
        {
            rejectedCount = value;
        }

        /// <summary>
        /// Order matters: FindRule scans from the end, so the most recently added matching rule
        /// wins.
        /// </summary>
        private readonly List<RoomRule> rules = new List<RoomRule>();

        private RoomScopeTable(string path)
        {
            filePath = path;
        }

        public static RoomScopeTable Load(string path, IEnumerable<string> baseRules = null, IEnumerable<string> loadedRules = null, IEnumerable<string> rejectedRules = null)
        {
            var table = new RoomScopeTable(path);

            foreach (string line in DefaultRules)
            {
                string[] parts = line.Split('|');
                // Built-in rules go through AddRule, so their names become normalized keys the
                // same way user names do.
                table.AddRule(parts[0], parts[1], RoomNameNormalizer.ParseScope(parts[2]), true);
            }

            // When baseRules is null, RoomNameList.Names is used.
            table.AddRules(baseRules ?? RoomNameList.Names);
            if (loadedRules != null) table.SetLoadedCount(table.AddRules(loadedRules));
            if (rejectedRules != null) table.SetRejectedCount(table.AddRules(rejectedRules));

            // Пользовательские записи из файла; ошибка чтения только записывается в журнал.
            try
            {
                // A missing path or file simply adds no user rules.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        // Empty lines and lines starting with Messages.aCG() are skipped. Fields
                        // are tab-separated, lines with fewer than two fields are ignored, and a
                        // missing third field gives Unknown scope.
                        if (line.Length == 0 || line.StartsWith(Messages.aCG(), StringComparison.Ordinal)) continue;
                        string[] fields = line.Split('\t');
                        if (fields.Length < 2) continue;
                        table.AddRule(fields[0], fields[1], fields.Length > 2 ? RoomNameNormalizer.ParseScope(fields[2]) : RoomScope.Unknown, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read error is only logged. Rules added before the failure stay in the table,
                // and the table is still returned.
                Logger.AppendLine(Messages.aCg() + path + Messages.aCH() + ex.Message);
            }

            return table;
        }

        /// <summary>
        /// Reads lines of key, code, scope and an optional wildcard flag separated by '|'. The key
        /// is used as given, unlike in AddRule. A line is accepted only with three or more fields,
        /// a non-empty key, and a raw code starting with Messages.pE(). Returns the number of rules
        /// added.
        /// </summary>
        private int AddRules(IEnumerable<string> lines)
        {
            // The replacement search below stops at this boundary, so lines in the same batch
            // never replace each other; the counter is decremented on each removal to keep the
            // boundary correct.
            int existing = rules.Count;
            int added = 0;
            foreach (string[] parts in lines.Select(line => (line ?? Messages.e()).Split('|')))
            {
                if (parts.Length < 3 || parts[0].Length == 0 || !parts[1].StartsWith(Messages.pE(), StringComparison.Ordinal)) continue;
                var rule = new RoomRule
                {
                    Key = parts[0],
                    Code = RoomCodeIndex.NormalizeCode(parts[1]),
                    Scope = RoomNameNormalizer.ParseScope(parts[2]),
                    IsBuiltIn = true,
                    IsWildcard = parts.Length > 3 && parts[3] == Messages.cj(),
                };
                // Новая запись заменяет прежние записи того же ключа без области,
                // а запись не по шаблону — и прежние записи той же области.
                RoomScope effectiveScope = rule.Scope != RoomScope.Unknown ? rule.Scope
                    : (rule.Code.StartsWith(Messages.aBq(), StringComparison.Ordinal) ? RoomScope.Common : RoomScope.Apartment);
                for (int index = existing - 1; index >= 0; index--)
                {
                    RoomRule previous = rules[index];
                    if (previous.Key != rule.Key) continue;
                    // An earlier Unknown-scope rule for the key is always removed. One whose scope
                    // equals the effective scope is removed only by a non-wildcard rule. For
                    // example, an Unknown rule whose code lacks the Messages.aBq() prefix counts
                    // as Apartment and removes an earlier Apartment rule.
                    if (previous.Scope == RoomScope.Unknown || (!rule.IsWildcard && previous.Scope == effectiveScope))
                    {
                        rules.RemoveAt(index);
                        existing--;
                    }
                }
                rules.Add(rule);
                added++;
            }
            return added;
        }

        /// <summary>
        /// The name becomes a key through Normalize and then NormalizeTokens, and the code is
        /// normalized. If either is empty, nothing changes. The new rule is never a wildcard.
        /// </summary>
        private void AddRule(string name, string code, RoomScope scope, bool builtIn)
        {
            string key = RoomNameNormalizer.NormalizeTokens(RoomNameNormalizer.Normalize(name));
            code = RoomCodeIndex.NormalizeCode(code);
            if (key.Length == 0 || code.Length == 0) return;
            // Повторное именование для той же области или записи по шаблону заменяет прежнюю
            rules.RemoveAll(rule => rule.Key == key && (rule.Scope == scope || (rule.IsWildcard && !builtIn)));
            rules.Add(new RoomRule
            {
                Key = key,
                Code = code,
                Scope = scope,
                IsBuiltIn = builtIn,
            });
        }

        /// <summary>
        /// Scans newest first and skips wildcards. A rule with the requested known scope returns at
        /// once. Otherwise the newest Unknown-scope rule is preferred. A known scope with no match
        /// and no unscoped rule gives null, even when the other scope has a rule.
        /// </summary>
        public RoomRule FindRule(string key, RoomScope scope)
        {
            RoomRule unscoped = null;
            RoomRule scoped = null;
            for (int index = rules.Count - 1; index >= 0; index--)
            {
                RoomRule rule = rules[index];
                if (rule.Key != key || rule.IsWildcard) continue;
                if (rule.Scope == scope && scope != RoomScope.Unknown) return rule;
                if (rule.Scope == RoomScope.Unknown) unscoped = unscoped ?? rule; else scoped = scoped ?? rule;
            }
            if (unscoped != null) return unscoped;
            // Без заданной области запись годится, только если все записи ключа дают один код
            if (scope == RoomScope.Unknown && scoped != null &&
                rules.Where(rule => rule.Key == key && !rule.IsWildcard)
                   .Select(rule => rule.Code).Distinct().Count() == 1)
            {
                return scoped;
            }
            return null;
        }

        public bool HasConflictingScopes(string key)
        {
            // Takes the earliest rule's code for each known scope and reports a conflict when
            // those codes differ. Unknown-scope rules are ignored.
            return rules.Where(rule => rule.Key == key && !rule.IsWildcard && rule.Scope != RoomScope.Unknown)
                .GroupBy(rule => rule.Scope)
                .Select(group => group.First().Code)
                .Distinct()
                .Count() > 1;
        }

        // Сохраняет подтверждённую пользователем запись и переписывает файл пользовательских записей
        public void Save(string name, string code, RoomScope scope)
        {
            // Without a file path nothing is stored, not even in memory.
            if (String.IsNullOrEmpty(GetFilePath())) return;
            if (RoomNameNormalizer.Normalize(name).Length == 0) return;

            // Updates the in-memory table first, so the file written below includes the new rule.
            AddRule(name, code, scope, false);

            string directory = Path.GetDirectoryName(GetFilePath());
            if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);

            // Two header lines come first, then one line per user rule: key, code and scope text
            // joined by Messages.Nz(). Load reads these lines back by splitting on tab.
            var lines = new List<string> { Messages.RF(), Messages.aCh() };
            // Sorted by key with ordinal comparison, so the file order does not follow the order
            // in which rules were added.
            lines.AddRange(rules
                .Where(rule => !rule.IsBuiltIn)
                .OrderBy(rule => rule.Key, StringComparer.Ordinal)
                .Select(rule => rule.Key + Messages.Nz() + rule.Code + Messages.Nz() + RoomNameNormalizer.ScopeToText(rule.Scope)));

            // Overwrites the whole file each time, as UTF-8 without a byte-order mark.
            File.WriteAllLines(GetFilePath(), lines, new UTF8Encoding(false));
        }
    }
}
