/*
 * Holds one row of the classifier table: a group of rooms with a shared name and scope, their
 * current code, and the proposed MsskEntry with its score, source and status. The constructor
 * fixes the room ids, the combined current code and whether every room has the zone parameter.
 * ApplyMatch or UpdateMatch then replaces the proposal and recomputes the status and the check
 * mark in one pass. The display properties are computed from this state when read, so each update
 * raises PropertyChanged for a fixed list of names to refresh the bound view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ApartmentValidation;
using Localization;

namespace IdsIfcValidator.RoomClassifier;

/// <summary>
///     Строка таблицы классификатора: группа помещений с общим именем и областью
///     и предлагаемая для неё позиция мсск.
/// </summary>
public sealed class RoomGroupRow : INotifyPropertyChanged
{
    private bool mIsChecked;
    private readonly List<long> mIds;
    private readonly RoomScope mScope;
    private MsskEntry? mProposed;
    private MatchSource mSource;
    /// <summary>
    /// Fixed at construction, so a group lacking the parameter stays unwritable whatever match it
    /// gets.
    /// </summary>
    private readonly bool mAllHaveZoneParameter;
    private bool mExactMatch;
    private readonly string mName;
    private readonly string mCurrentCode;
    private bool mWarning;
    /// <summary>
    /// Starts empty so the candidate count in UpdateMatch works before any ApplyMatch.
    /// </summary>
    private List<MatchCandidate> mCandidates = new List<MatchCandidate>();
    public event PropertyChangedEventHandler? PropertyChanged;

    internal RoomGroupRow(string name, RoomScope scope, List<RoomRecord> rooms)
    {
        mName = name;
        mScope = scope;
        mIds = rooms.Select(room => room.ElementKey).ToList();
        // Codes are normalized before Distinct, so codes that normalize to the same value count as
        // one.
        List<string> codes = rooms.Select(room => RoomCodeIndex.NormalizeCode(room.ZoneCode)).Distinct().ToList();
        // One distinct code becomes the group's code. Two or more, for example A and B, give the
        // mixed-codes text, and so does an empty room list.
        mCurrentCode = codes.Count == 1 ? codes[0] : Messages.MixedCodes();
        // All returns true for an empty list, so a group with no rooms counts as having it.
        mAllHaveZoneParameter = rooms.All(room => room.HasZoneParameter);
    }

    /// <summary>Идентификаторы помещений в строке.</summary>
    internal List<long> GetRoomIds() => mIds;

    /// <summary>Область помещений.</summary>
    internal RoomScope GetScope() => mScope;

    /// <summary>Предлагаемая позиция мсск.</summary>
    internal MsskEntry? GetMsskEntry()
    {
        return mProposed;
    }

    /// <summary>Предлагаемая позиция мсск.</summary>
    private void SetMsskEntry(MsskEntry? entry)
    {
        mProposed = entry;
    }

    /// <summary>Источник текущей рекомендации.</summary>
    internal MatchSource GetMatchSource()
    {
        return mSource;
    }

    /// <summary>Источник текущей рекомендации.</summary>
    private void SetMatchSource(MatchSource source)
    {
        mSource = source;
    }

    /// <summary>Кандидаты сопоставления.</summary>
    internal List<MatchCandidate> GetCandidates()
    {
        return mCandidates;
    }

    /// <summary>Кандидаты сопоставления.</summary>
    private void SetCandidates(List<MatchCandidate> candidates)
    {
        mCandidates = candidates;
    }

    /// <summary>У всех помещений группы есть параметр для записи кода.</summary>
    internal bool AllHaveZoneParameter()
    {
        return mAllHaveZoneParameter;
    }

    /// <summary>Текущий код группы совпадает с предлагаемым.</summary>
    internal bool IsExactMatch()
    {
        return mExactMatch;
    }

    /// <summary>Текущий код группы совпадает с предлагаемым.</summary>
    private void SetExactMatch(bool exact)
    {
        mExactMatch = exact;
    }

    /// <summary>Пометка выбора для записи.</summary>
    public bool IsChecked
    {
        get { return mIsChecked; }
        set
        {
            // Setting the same value raises no notification.
            if (mIsChecked == value) return;
            mIsChecked = value;
            Notify(Messages.CheckedPropertyName());
        }
    }

    /// <summary>Код можно записать: позиция выбрана и у помещений есть параметр.</summary>
    public bool CanWrite => GetMsskEntry() != null && AllHaveZoneParameter();

    /// <summary>Имя помещений группы.</summary>
    public string Name => mName;

    /// <summary>Имя для отображения.</summary>
    public string DisplayName => Name.Length <= 0 ? Messages.UnnamedRoom() : Name;

    /// <summary>Текст области помещений.</summary>
    public string ScopeText => GetScope() switch
    {
        RoomScope.Apartment => Messages.ScopeApartment(),
        RoomScope.Common => Messages.ScopeCommon(),
        _ => Messages.ScopeOther()
    };

    /// <summary>Число помещений в группе.</summary>
    public int Count => GetRoomIds().Count;

    /// <summary>Текущий код помещений.</summary>
    public string CurrentCode => mCurrentCode;

    /// <summary>Код предлагаемой позиции мсск.</summary>
    public string Code => GetMsskEntry()?.Code ?? Messages.NoValue();

    /// <summary>Наименование предлагаемой позиции мсск.</summary>
    public string MsskName => GetMsskEntry()?.Name ?? Messages.NoValue();

    /// <summary>Оценка сопоставления.</summary>
    public double Score { get; private set; }

    /// <summary>Оценка сопоставления в процентах.</summary>
    public string ScoreText => GetMsskEntry() == null
        ? Messages.NoValue()
        : (Math.Round(Score * 100.0).ToString(CultureInfo.CurrentCulture) + Messages.PercentSuffix());

    /// <summary>Текст столбца «источник».</summary>
    public string SourceText => GetMatchSource() switch
    {
        MatchSource.Dictionary => Messages.SourceDictionary(),
        MatchSource.Catalog => Messages.SourceCatalog(),
        MatchSource.Fuzzy => Messages.SourceFuzzy(),
        MatchSource.Manual => Messages.SourceManual(),
        _ => Messages.NoValue()
    };

    /// <summary>Статус строки: кандидат, записано, расхождение, ошибка, ручной выбор.</summary>
    public string Status { get; private set; } = Messages.NoValue();

    /// <summary>Записать код нельзя.</summary>
    public bool IsFail
    {
        // The exact inverse of CanWrite.
        get { return GetMsskEntry() == null || !AllHaveZoneParameter(); }
    }

    /// <summary>Код помещения — гипотеза, требующая проверки.</summary>
    public bool IsWarn => !IsFail && (GetMatchSource() == MatchSource.Fuzzy || HasWarning());

    /// <summary>Есть предупреждение по сопоставлению.</summary>
    internal bool HasWarning() => mWarning;

    /// <summary>Есть предупреждение по сопоставлению.</summary>
    private void SetWarning(bool warning)
    {
        mWarning = warning;
    }

    /// <summary>Применяет результат сопоставления.</summary>
    internal void ApplyMatch(MatchResult result, bool overwrite)
    {
        // Candidates are stored before UpdateMatch, because its no-entry status depends on how
        // many there are.
        SetCandidates(result.Candidates);
        // The warning flag comes from result.HasMatch here, and UpdateMatch clears it again for a
        // manual source or a missing entry.
        SetWarning(result.HasMatch);
        UpdateMatch(result.Entry, result.Source, result.Score, overwrite);
    }

    /// <summary>Обновляет предлагаемую позицию, статус и пометку выбора.</summary>
    internal void UpdateMatch(MsskEntry? entry, MatchSource source, double score, bool overwrite)
    {
        // After this, a manual choice or an empty proposal never carries a warning.
        if (source == MatchSource.Manual || entry == null)
            SetWarning(false);
        SetMsskEntry(entry);
        // With no entry the source is forced to None and the score to zero, so the source and
        // score columns show no value.
        SetMatchSource(entry == null ? MatchSource.None : source);
        Score = entry == null ? 0.0 : score;
        // sameCode compares the group's combined code text with the entry's code. hasCode is true
        // for any non-empty current code.
        bool hasCode = CurrentCode.Length > 0, sameCode = entry != null && CurrentCode == entry.Code;
        SetExactMatch(sameCode);
        // The branches are checked in order and the first that matches wins, so a missing
        // parameter outranks every other status.
        if (!AllHaveZoneParameter())
        {
            Status = Messages.StatusMissingParameter();
        }
        else if (entry == null)
        {
            Status = GetCandidates().Count > 0 ? Messages.StatusChooseCandidate() : Messages.StatusNoMatch();
        }
        else if (sameCode)
        {
            Status = Messages.StatusAlreadyWritten();
        }
        else if (hasCode && !overwrite && source != MatchSource.Manual)
        {
            // An existing different code is reported, not replaced, unless overwrite is set or the
            // choice is manual.
            Status = Messages.StatusCodeMismatch();
        }
        else if (source == MatchSource.Manual)
        {
            Status = Messages.StatusManual();
        }
        else if (HasWarning())
        {
            Status = Messages.StatusWarning();
        }
        else if (score >= RoomMatcher.StrongSimilarity)
        {
            // StrongSimilarity, 0.9, is the threshold for an automatic match. A score of 0.874 falls
            // to the low-score branch and is shown as 87 percent.
            Status = source == MatchSource.Fuzzy ? Messages.StatusFuzzyMatch() : Messages.StatusMatched();
        }
        else
        {
            Status = Messages.StatusLowScore();
        }

        // A row is pre-checked only if it can be written and its code would change. For example,
        // an unwarned catalog match at 0.95 on a group with no current code is checked, but the
        // same match on a group already holding a different code is left unchecked unless
        // overwrite is set.
        IsChecked = CanWrite && !sameCode
                             && (source == MatchSource.Manual
                                 || (!HasWarning() && score >= RoomMatcher.StrongSimilarity && (!hasCode || overwrite)));
        string[] propertyNames = new string[9]
        {
            Messages.RowProperty1(),
            Messages.RowProperty2(),
            Messages.RowProperty3(),
            Messages.RowProperty4(),
            Messages.RowProperty5(),
            Messages.RowProperty6(),
            Messages.RowProperty7(),
            Messages.RowProperty8(),
            Messages.RowProperty9()
        };
        // Notifications go out only after all fields are set, so bindings read a consistent row.
        foreach (string name in propertyNames) Notify(name);
    }

    private void Notify(string name)
    {
        // Property names come from Messages, so they must equal the bound property names for the
        // view to refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
