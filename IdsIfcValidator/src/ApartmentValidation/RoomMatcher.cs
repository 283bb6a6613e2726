/*
 * Scores typed room names against catalogue entries and phrase rules: exact lookup comes first,
 * then an IDF-weighted trigram index blended with word-level edit similarity. The constructor
 * loads every eligible catalogue entry and every rule whose code resolves. BuildIndex then fills
 * the postings, IDF table and per-entry norms that FindOverlaps and GetCandidates read.
 * ResolveRoom goes through ResolveCore, which caches one result per scope and key pair and accepts
 * the best fuzzy candidate at 0.62 or above. AddAlias extends the index later and clears the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

#nullable disable
namespace ApartmentValidation;

internal sealed class RoomMatcher
{
	/// <summary>
	/// One searchable text for a catalogue entry; several vectors can point at the same entry, one
	/// from its search name and others from rules or aliases.
	/// </summary>
	private sealed class EntryVector
	{
		public IdsIfcValidator.RoomClassifier.MsskEntry Entry;

		public string Text;

		public string[] Words;

		public HashSet<string> Trigrams;

		public IdsIfcValidator.RoomClassifier.RoomScope Scope;

		/// <summary>
		/// Multiplies the final fuzzy score, so 0.96 makes a disabled entry lose to an enabled one
		/// with equal similarity.
		/// </summary>
		public double Weight = 1.0;

		/// <summary>
		/// Euclidean length of this text's trigram vector, where each trigram counts with its IDF
		/// value; it is the denominator of the cosine in GetCandidates.
		/// </summary>
		public double Norm = 1.0;
	}

	/// <summary>
	/// The 0.89 caps applied to close or ambiguous matches stay just under this value.
	/// </summary>
	public const double StrongSimilarity = 0.9;

	public const double MinimumFuzzyScore = 0.62;

	/// <summary>
	/// Weights TokenSimilarity, and one minus it weights the trigram cosine.
	/// </summary>
	internal static double TokenSimilarityWeight = 0.55;

	private readonly RoomCodeIndex codeIndex;

	private readonly RoomScopeTable scopeTable;

	private readonly List<EntryVector> entries = new List<EntryVector>();

	private readonly Dictionary<string, MatchResult> cache = new Dictionary<string, MatchResult>(StringComparer.Ordinal);

	/// <summary>
	/// Maps each trigram to positions in entries, so entries must only ever be appended, never
	/// reordered or removed.
	/// </summary>
	private readonly Dictionary<string, List<int>> postings = new Dictionary<string, List<int>>(StringComparer.Ordinal);

	private readonly Dictionary<string, double> idf = new Dictionary<string, double>(StringComparer.Ordinal);

	/// <summary>
	/// Used for trigrams absent from the index; ln 2 equals the IDF of a trigram present in every
	/// entry.
	/// </summary>
	private double defaultIdf = Math.Log(2.0);

	public RoomCodeIndex GetCatalog()
	{
		return codeIndex;
	}

	public RoomMatcher(RoomCodeIndex catalog, RoomScopeTable rules)
	{
		this.codeIndex = catalog;
		this.scopeTable = rules;
		// Entries with the MSSK prefix count as apartment rooms; disabled entries stay searchable
		// at weight 0.96.
		foreach (IdsIfcValidator.RoomClassifier.MsskEntry item in catalog.GetEligible())
		{
			AddEntry(item, item.GetSearchName(), item.HasMsskPrefix() ? IdsIfcValidator.RoomClassifier.RoomScope.Apartment : IdsIfcValidator.RoomClassifier.RoomScope.Common, item.IsEnabled() ? 1.0 : 0.96);
		}
		foreach (RoomRule rule in rules.GetRules())
		{
			IdsIfcValidator.RoomClassifier.MsskEntry msskEntry = catalog.FindEntry(rule.Code);
			// An explicit rule scope wins; with Unknown the scope follows the target entry's
			// prefix, and rules whose code resolves to no entry are skipped below.
			IdsIfcValidator.RoomClassifier.RoomScope roomScope = ((rule.Scope != IdsIfcValidator.RoomClassifier.RoomScope.Unknown) ? rule.Scope : ((msskEntry?.HasMsskPrefix() ?? false) ? IdsIfcValidator.RoomClassifier.RoomScope.Apartment : IdsIfcValidator.RoomClassifier.RoomScope.Common));
			if (msskEntry != null)
			{
				AddEntry(msskEntry, rule.Key, roomScope, 1.0);
			}
		}
		// Must run after every entry is added, because each IDF value depends on the total entry
		// count.
		BuildIndex();
	}

	private void BuildIndex()
	{
		for (int i = 0; i < entries.Count; i++)
		{
			foreach (string gram in entries[i].Trigrams)
			{
				if (!postings.TryGetValue(gram, out var list))
				{
					list = (postings[gram] = new List<int>());
				}
				list.Add(i);
			}
		}
		int count = Math.Max(1, entries.Count);
		foreach (KeyValuePair<string, List<int>> posting in postings)
		{
			// IDF is ln(1 + N/df); with 100 entries and a trigram found in 4 of them this is ln
			// 26, about 3.26, so rare trigrams dominate.
			idf[posting.Key] = Math.Log(1.0 + (double)count / posting.Value.Count);
		}
		foreach (EntryVector entry in entries)
		{
			double sum = 0.0;
			foreach (string gram in entry.Trigrams)
			{
				double weight = IdfOf(gram);
				sum += weight * weight;
			}
			entry.Norm = Math.Sqrt(Math.Max(sum, 1E-09));
		}
	}

	private double IdfOf(string gram)
	{
		if (!idf.TryGetValue(gram, out var value))
		{
			return defaultIdf;
		}
		return value;
	}

	public void AddAlias(string alias, string code, IdsIfcValidator.RoomClassifier.RoomScope scope)
	{
		IdsIfcValidator.RoomClassifier.MsskEntry msskEntry = codeIndex.FindEntry(code);
		if (msskEntry == null)
		{
			return;
		}
		// Blank or unnormalizable aliases are ignored, as are aliases whose code has no catalogue
		// entry.
		string text = RoomNameNormalizer.Normalize(alias);
		if (text.Length == 0)
		{
			return;
		}
		// The index is taken before AddEntry so it points at the entry about to be appended.
		int index = entries.Count;
		AddEntry(msskEntry, text, (scope != IdsIfcValidator.RoomClassifier.RoomScope.Unknown) ? scope : (msskEntry.HasMsskPrefix() ? IdsIfcValidator.RoomClassifier.RoomScope.Apartment : IdsIfcValidator.RoomClassifier.RoomScope.Common), 1.0);
		// Only the new entry's postings and norm are updated; existing IDF values are kept, and
		// trigrams new to the index use defaultIdf.
		foreach (string gram in entries[index].Trigrams)
		{
			if (!postings.TryGetValue(gram, out var list))
			{
				list = (postings[gram] = new List<int>());
			}
			list.Add(index);
		}
		double sum = 0.0;
		foreach (string gram in entries[index].Trigrams)
		{
			double weight = IdfOf(gram);
			sum += weight * weight;
		}
		entries[index].Norm = Math.Sqrt(Math.Max(sum, 1E-09));
		// Cached results may now be stale because the new alias can outrank earlier matches.
		cache.Clear();
	}

	private void AddEntry(IdsIfcValidator.RoomClassifier.MsskEntry entry, string text, IdsIfcValidator.RoomClassifier.RoomScope scope, double weight)
	{
		this.entries.Add(new EntryVector
		{
			Entry = entry,
			Text = text,
			Words = RoomNameNormalizer.Tokenize(text),
			Trigrams = BuildTrigrams(text),
			Scope = scope,
			Weight = weight
		});
	}

	public MatchResult ResolveRoom(string name, IdsIfcValidator.RoomClassifier.RoomScope scope)
	{
		MatchResult result = this.ResolveCore(name, scope);
		// With no scope given, a found entry that is flagged ambiguous is marked as a match but
		// capped below StrongSimilarity. ResolveCore returns the cached instance, so this change
		// is also seen by later calls with the same key.
		if (scope == IdsIfcValidator.RoomClassifier.RoomScope.Unknown && result.Entry != null && !result.HasMatch && IsAmbiguous(name, result))
		{
			result.HasMatch = true;
			result.Score = Math.Min(result.Score, 0.89);
		}
		return result;
	}

	private bool IsAmbiguous(string name, MatchResult result)
	{
		string normalizedKey = RoomNameNormalizer.NormalizeTokens(RoomNameNormalizer.Normalize(name));
		string fallbackKey = RoomNameNormalizer.NormalizeTokens(RoomNameNormalizer.NormalizeWithFallback(name));
		// Both the primary and fallback token keys are checked against the scope table.
		if (this.scopeTable.HasConflictingScopes(normalizedKey) || this.scopeTable.HasConflictingScopes(fallbackKey))
		{
			return true;
		}
		List<IdsIfcValidator.RoomClassifier.MatchCandidate> topTwo = result.Candidates.Take(2).ToList();
		if (topTwo.Count == 2)
		{
			// Ambiguous when the top two candidates sit on opposite sides of the apartment prefix
			// and are within 0.04 of each other, for example 0.80 and 0.77.
			return topTwo[0].Entry.HasMsskPrefix() != topTwo[1].Entry.HasMsskPrefix() && topTwo[0].Score - topTwo[1].Score < 0.04;
		}
		return false;
	}

	private MatchResult ResolveCore(string name, IdsIfcValidator.RoomClassifier.RoomScope scope)
	{
		string normalized = RoomNameNormalizer.Normalize(name);
		string fallback = RoomNameNormalizer.NormalizeWithFallback(name);
		string normalizedKey = RoomNameNormalizer.NormalizeTokens(normalized);
		string fallbackKey = RoomNameNormalizer.NormalizeTokens(fallback);
		// The key holds the scope and both token forms, so the same name resolved under a
		// different scope is computed separately.
		string key = RoomNameNormalizer.ScopeToText(scope) + Localization.Messages.Cy() + normalizedKey + Localization.Messages.Cy() + fallbackKey;
		if (this.cache.TryGetValue(key, out var cached))
		{
			return cached;
		}
		// The result is stored before it is filled, so this same object is returned on every later
		// hit.
		MatchResult result = (this.cache[key] = new MatchResult());
		if (normalized.Length == 0)
		{
			return result;
		}
		result.Candidates = GetCandidates(normalized, scope, 8);
		if (fallbackKey != normalizedKey)
		{
			// Merges both candidate lists, keeping each code's higher score, then re-sorts by
			// score and code and keeps the top 8.
			result.Candidates = GetCandidates(fallback, scope, 8).Concat(result.Candidates).GroupBy((IdsIfcValidator.RoomClassifier.MatchCandidate candidate) => candidate.Entry.Code)
				.Select((IGrouping<string, IdsIfcValidator.RoomClassifier.MatchCandidate> grouping) => grouping.OrderByDescending((IdsIfcValidator.RoomClassifier.MatchCandidate candidate) => candidate.Score).First())
				.OrderByDescending((IdsIfcValidator.RoomClassifier.MatchCandidate candidate) => candidate.Score)
				.ThenBy((IdsIfcValidator.RoomClassifier.MatchCandidate candidate) => candidate.Entry.Code, StringComparer.Ordinal)
				.Take(8)
				.ToList();
		}
		// An exact match on the primary form scores 1.0 and on the fallback form 0.95, ahead of
		// any fuzzy result.
		if (TryExactMatch(result, normalizedKey, normalized, scope, 1.0))
		{
			return result;
		}
		if (fallbackKey != normalizedKey && TryExactMatch(result, fallbackKey, fallback, scope, 0.95))
		{
			return result;
		}
		IdsIfcValidator.RoomClassifier.MatchCandidate best = result.Candidates.FirstOrDefault();
		if (best != null && best.Score >= MinimumFuzzyScore)
		{
			result.Entry = best.Entry;
			result.Score = best.Score;
			result.Source = IdsIfcValidator.RoomClassifier.MatchSource.Fuzzy;
			IdsIfcValidator.RoomClassifier.MatchCandidate runnerUp = result.Candidates.Skip(1).FirstOrDefault();
			// A runner-up within 0.04 makes the pick uncertain: with 0.93 against 0.91 the score
			// is cut to 0.89.
			if (runnerUp is not null && runnerUp.Entry.Code != best.Entry.Code && best.Score - runnerUp.Score < 0.04)
			{
				result.Score = Math.Min(result.Score, 0.89);
			}
		}
		return result;
	}

	private bool TryExactMatch(MatchResult result, string key, string text, IdsIfcValidator.RoomClassifier.RoomScope scope, double score)
	{
		// Tries the full search name first and only then the token key; enabled entries are
		// preferred whenever at least one matches.
		List<IdsIfcValidator.RoomClassifier.MsskEntry> matches = codeIndex.GetEligible().Where((IdsIfcValidator.RoomClassifier.MsskEntry entry) => entry.GetSearchName() == text).ToList();
		if (matches.Count == 0)
		{
			matches = codeIndex.GetEligible().Where((IdsIfcValidator.RoomClassifier.MsskEntry entry) => entry.GetSearchKey() == key).ToList();
		}
		if (matches.Any((IdsIfcValidator.RoomClassifier.MsskEntry x) => x.IsEnabled()))
		{
			matches = matches.Where((IdsIfcValidator.RoomClassifier.MsskEntry x) => x.IsEnabled()).ToList();
		}
		List<IdsIfcValidator.RoomClassifier.MsskEntry> inScope = matches.Where((IdsIfcValidator.RoomClassifier.MsskEntry entry) => MatchesScope(entry, scope)).ToList();
		if (inScope.Count == 0)
		{
			// If no candidate fits the requested scope, out-of-scope entries are still considered.
			inScope = matches;
		}
		// More than one remaining entry counts as no catalogue match.
		IdsIfcValidator.RoomClassifier.MsskEntry catalogEntry = ((inScope.Count == 1) ? inScope[0] : null);
		RoomRule rule = scopeTable.FindRule(key, scope);
		IdsIfcValidator.RoomClassifier.MsskEntry ruleEntry = ((rule != null) ? codeIndex.FindEntry(rule.Code) : null);
		// A phrase rule overrides the catalogue lookup; the source stays Catalog only when both
		// point at the same code.
		if (ruleEntry != null)
		{
			result.Entry = ruleEntry;
			result.Score = score;
			result.Source = ((catalogEntry != null && catalogEntry.Code == ruleEntry.Code) ? IdsIfcValidator.RoomClassifier.MatchSource.Catalog : IdsIfcValidator.RoomClassifier.MatchSource.Dictionary);
			return true;
		}
		if (catalogEntry == null)
		{
			return false;
		}
		result.Entry = catalogEntry;
		result.Score = score;
		result.Source = IdsIfcValidator.RoomClassifier.MatchSource.Catalog;
		return true;
	}

	public List<IdsIfcValidator.RoomClassifier.MatchCandidate> GetCandidates(string text, IdsIfcValidator.RoomClassifier.RoomScope scope, int limit = 8)
	{
		string[] tokens = RoomNameNormalizer.Tokenize(text);
		HashSet<string> qGrams = BuildTrigrams(text);
		Dictionary<string, IdsIfcValidator.RoomClassifier.MatchCandidate> bestByCode = new Dictionary<string, IdsIfcValidator.RoomClassifier.MatchCandidate>(StringComparer.Ordinal);
		double qMagnitude = Magnitude(qGrams);
		foreach (ValueTuple<EntryVector, double> item in FindOverlaps(qGrams))
		{
			EntryVector vector = item.Item1;
			double dot = item.Item2;
			double cosine = Math.Min(1.0, dot / (qMagnitude * vector.Norm));
			// Example: token similarity 0.8 and cosine 0.6 give 0.55·0.8 + 0.45·0.6 = 0.71, which
			// becomes 0.6816 at weight 0.96.
			double score = (TokenSimilarityWeight * TokenSimilarity(tokens, vector.Words) + (1.0 - TokenSimilarityWeight) * cosine) * vector.Weight;
			if (scope != IdsIfcValidator.RoomClassifier.RoomScope.Unknown && vector.Scope != IdsIfcValidator.RoomClassifier.RoomScope.Unknown && vector.Scope != scope)
			{
				// An entry from the other scope is penalised rather than excluded, so 0.6816
				// becomes about 0.545.
				score *= 0.8;
			}
			// Keeps one candidate per code; on a tie the first vector seen stays.
			if (!bestByCode.TryGetValue(vector.Entry.Code, out var existing) || !(existing.Score >= score))
			{
				bestByCode[vector.Entry.Code] = new IdsIfcValidator.RoomClassifier.MatchCandidate(vector.Entry, score, vector.Text);
			}
		}
		return bestByCode.Values.OrderByDescending((IdsIfcValidator.RoomClassifier.MatchCandidate candidate) => candidate.Score).ThenBy((IdsIfcValidator.RoomClassifier.MatchCandidate candidate) => candidate.Entry.Code, StringComparer.Ordinal).Take(limit)
			.ToList();
	}

	private IEnumerable<ValueTuple<EntryVector, double>> FindOverlaps(HashSet<string> grams)
	{
		Dictionary<int, double> dots = new Dictionary<int, double>();
		Dictionary<int, int> hits = new Dictionary<int, int>();
		foreach (string gram in grams)
		{
			if (postings.TryGetValue(gram, out var list))
			{
				double weight = IdfOf(gram);
				foreach (int index in list)
				{
					dots.TryGetValue(index, out var dot);
					// Since both vectors hold each shared trigram at its IDF value, the dot
					// product is the sum of squared IDFs of the shared trigrams.
					dots[index] = dot + weight * weight;
					hits.TryGetValue(index, out var hitCount);
					hits[index] = hitCount + 1;
				}
			}
		}
		// Queries with 8 or more trigrams need at least two shared trigrams, so one common letter
		// group cannot pull in an entry.
		int minimumHits = ((grams.Count < 8) ? 1 : 2);
		foreach (KeyValuePair<int, double> pair in dots)
		{
			if (hits[pair.Key] >= minimumHits)
			{
				yield return new ValueTuple<EntryVector, double>(entries[pair.Key], pair.Value);
			}
		}
	}

	private double Magnitude(HashSet<string> grams)
	{
		double sum = 0.0;
		foreach (string gram in grams)
		{
			double weight = IdfOf(gram);
			sum += weight * weight;
		}
		return Math.Sqrt(Math.Max(sum, 1E-09));
	}

	public List<IdsIfcValidator.RoomClassifier.MsskEntry> Search(string query, int limit = 60)
	{
		// An empty query lists flagged entries instead of searching.
		string text = (query ?? Localization.Messages.e()).Trim();
		if (text.Length == 0)
		{
			return this.codeIndex.GetFlagged().Take(limit).ToList();
		}
		string code = RoomCodeIndex.NormalizeCode(text);
		// Code-like input is matched by code prefix; otherwise every normalized query word must
		// occur as a substring of the search name.
		if (code.StartsWith(Localization.Messages.pE(), StringComparison.Ordinal) || Regex.IsMatch(text, Localization.Messages.act()))
		{
			string prefix = (code.StartsWith(Localization.Messages.pE(), StringComparison.Ordinal) ? code : (Localization.Messages.acU() + code));
			return this.codeIndex.GetAll().Where((IdsIfcValidator.RoomClassifier.MsskEntry entry) => entry.Code.StartsWith(prefix, StringComparison.Ordinal)).Take(limit)
				.ToList();
		}
		string[] qTokens = RoomNameNormalizer.Normalize(text).Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		return this.codeIndex.GetAll().Where((IdsIfcValidator.RoomClassifier.MsskEntry entry) => qTokens.All((string token) => entry.GetSearchName().IndexOf(token, StringComparison.Ordinal) >= 0)).Take(limit)
			.ToList();
	}

	private static bool MatchesScope(IdsIfcValidator.RoomClassifier.MsskEntry entry, IdsIfcValidator.RoomClassifier.RoomScope scope)
	{
		// Unknown scope accepts every entry; otherwise the MSSK prefix must agree with Apartment.
		return scope == IdsIfcValidator.RoomClassifier.RoomScope.Unknown || entry.HasMsskPrefix() == (scope == IdsIfcValidator.RoomClassifier.RoomScope.Apartment);
	}

	private static double TokenSimilarity(string[] queryWords, string[] entryWords)
	{
		if (queryWords.Length == 0 || entryWords.Length == 0)
		{
			return 0.0;
		}
		// Coverage averages, over the entry's words, the best similarity to any query word. For
		// query "bed room" against "bedroom" it is 0.8, since bed scores 0.8 and room about 0.571.
		double coverage = entryWords.Sum((string t) => queryWords.Max((string s) => NameSimilarity(s, t))) / entryWords.Length;
		double weightSum = 0.0;
		double weightedScore = 0.0;
		for (int i = 0; i < queryWords.Length; i++)
		{
			// The first query word counts twice: (2·0.8 + 0.571)/3 gives a precision of about
			// 0.724.
			double weight = ((i == 0) ? 2.0 : 1.0);
			weightSum += weight;
			weightedScore += weight * entryWords.Max((string t) => NameSimilarity(queryWords[i], t));
		}
		double precision = weightedScore / weightSum;
		double bonus = ((NameSimilarity(queryWords[0], entryWords[0]) >= 0.9) ? 0.05 : 0.0);
		// For that example the result is 0.55·0.8 + 0.45·0.724, about 0.766; no bonus applies
		// because the first words score only 0.8.
		return Math.Min(1.0, 0.55 * coverage + 0.45 * precision + bonus);
	}

	internal static double NameSimilarity(string first, string second)
	{
		if (first == second)
		{
			return 1.0;
		}
		int prefix = 0;
		int shorter = Math.Min(first.Length, second.Length);
		while (prefix < shorter && first[prefix] == second[prefix])
		{
			prefix++;
		}
		// A shared prefix of at least 4 that covers all but 2 characters of the shorter word
		// scores 0.9, as with "kitch" and "kitchen".
		if (prefix >= 4 && prefix >= shorter - 2)
		{
			return 0.9;
		}
		// A 3-letter word that is a prefix of the other scores 0.8, for example "hal" and "hall".
		if (prefix >= 3 && prefix == shorter)
		{
			return 0.8;
		}
		int distance = Levenshtein(first, second);
		double similarity = 1.0 - (double)distance / Math.Max(first.Length, second.Length);
		// Otherwise the score is normalized edit distance: "store" against "stove" is 1 - 1/5 =
		// 0.8. Results below 0.5 become 0.
		if (!(similarity < 0.5))
		{
			return similarity;
		}
		return 0.0;
	}

	private static int Levenshtein(string first, string second)
	{
		// Keeps only two rows of the edit-distance table and swaps them each pass, so after the
		// loop the final row is in previous.
		int[] previous = new int[second.Length + 1];
		int[] current = new int[second.Length + 1];
		for (int i = 0; i <= second.Length; i++)
		{
			previous[i] = i;
		}
		for (int j = 1; j <= first.Length; j++)
		{
			current[0] = j;
			for (int k = 1; k <= second.Length; k++)
			{
				int cost = ((first[j - 1] == second[k - 1]) ? 0 : 1);
				current[k] = Math.Min(Math.Min(current[k - 1] + 1, previous[k] + 1), previous[k - 1] + cost);
			}
			int[] swap = previous;
			previous = current;
			current = swap;
		}
		return previous[second.Length];
	}

	private static HashSet<string> BuildTrigrams(string text)
	{
		HashSet<string> trigrams = new HashSet<string>(StringComparer.Ordinal);
		// The text is padded before the 3-character windows are taken, so word starts and ends
		// form their own trigrams; repeats collapse in the set.
		string padded = Localization.Messages.en() + text + Localization.Messages.dw();
		for (int i = 0; i + 3 <= padded.Length; i++)
		{
			trigrams.Add(padded.Substring(i, 3));
		}
		return trigrams;
	}
}
