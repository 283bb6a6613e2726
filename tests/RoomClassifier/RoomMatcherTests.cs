/*
 * Checks how RoomMatcher.ResolveRoom picks an entry: an exact catalog name, a rule from the scope
 * table, a close name found by fuzzy matching, or no entry at all. It also checks that
 * RoomScopeTable.Load stacks built-in rules, loaded rules and a user file, with each later layer
 * overriding the earlier ones. Prepare supplies the parseable code list, and each instance uses
 * its own temporary directory.
 */
using System;
using System.IO;
using System.Linq;
using ApartmentValidation;
using IdsIfcValidator.RoomClassifier;
using Xunit;

namespace IdsIfcValidator.Tests.RoomClassifier
{
    public class RoomMatcherTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ids-rules-" + Guid.NewGuid().ToString("N"));

        public RoomMatcherTests() => ClassifierInput.Prepare();

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private RoomMatcher Matcher(out RoomScopeTable table) => RoomGroups.CreateMatcher(Path.Combine(_dir, "rules.txt"), out table);

        [Fact]
        public void ExactNameIsCatalogMatch_RuleIsDictionary_CloseNameIsFuzzy()
        {
            RoomMatcher matcher = Matcher(out _);

            // An exact name gives score 1.0 even though the case differs from the catalog's
            // "кухня".
            MatchResult exact = matcher.ResolveRoom("Кухня", RoomScope.Unknown);
            Assert.Equal("aBq.1", exact.Entry.Code);
            Assert.Equal(MatchSource.Catalog, exact.Source);
            Assert.Equal(1.0, exact.Score);

            // "кладовка" is not a catalog name (the catalog has "кладовая"), so only the rule
            // Prepare wrote can reach PE.3.
            MatchResult rule = matcher.ResolveRoom("кладовка", RoomScope.Unknown);
            Assert.Equal("PE.3", rule.Entry.Code);
            Assert.Equal(MatchSource.Dictionary, rule.Source);

            MatchResult fuzzy = matcher.ResolveRoom("Кухня-столовая", RoomScope.Apartment);
            Assert.Equal("aBq.1", fuzzy.Entry.Code);
            Assert.Equal(MatchSource.Fuzzy, fuzzy.Source);
            // The fuzzy score must be at least MinimumFuzzyScore and stay below an exact match.
            Assert.InRange(fuzzy.Score, RoomMatcher.MinimumFuzzyScore, 0.999);

            // An unmatched name yields a result whose Entry is null rather than an exception.
            Assert.Null(matcher.ResolveRoom("Серверная", RoomScope.Unknown).Entry);
        }

        [Fact]
        public void ScopeTableLayersBaseThenLoadedThenUserFile()
        {
            Directory.CreateDirectory(_dir);
            string path = Path.Combine(_dir, "user.txt");
            string[] baseRules = { "dwхоллdw|pE.1|" };
            // The loaded "pE.2" overrides the base rule and comes back as "PE.2". "XX.9" names no
            // code, so it is dropped and the loaded count is 1.
            string[] loaded = { "dwхоллdw|pE.2|", "dwхоллdw|XX.9|" };

            RoomScopeTable table = RoomScopeTable.Load(path, baseRules, loaded);
            Assert.Equal("PE.2", table.FindRule("dwхоллdw", RoomScope.Unknown).Code);
            Assert.Equal(1, table.GetLoadedCount());

            // The user line gives the plain name "холл" with a tab separator, yet FindRule by the
            // key form finds it, so Load turns it into that key. The line without a tab is
            // skipped, leaving one user rule.
            File.WriteAllLines(path, new[] { "холл\tPE.3", "no separator" });
            table = RoomScopeTable.Load(path, baseRules, loaded);
            Assert.Equal("PE.3", table.FindRule("dwхоллdw", RoomScope.Unknown).Code);
            Assert.Equal(1, table.CountUserRules());
        }
    }
}
