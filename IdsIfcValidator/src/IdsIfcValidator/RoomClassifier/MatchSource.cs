/*
 * Where a proposed code came from: a name rule, the code catalogue, the fuzzy search or the user.
 */
namespace IdsIfcValidator.RoomClassifier;

/// <summary>Источник рекомендации кода.</summary>
public enum MatchSource
{
    None = 0,
    Dictionary,
    Catalog,
    Fuzzy,
    Manual
}
