/*
 * A mutable record of one room's match outcome, with public fields. Candidates starts as an empty
 * list, so callers can add alternatives without a null check.
 */
namespace ApartmentValidation;
using System.Collections.Generic;
using IdsIfcValidator.RoomClassifier;
internal sealed class MatchResult
{
    public MatchResult()
    {
        this.Candidates = [];
    }
    public IdsIfcValidator.RoomClassifier.MsskEntry Entry;
    public double Score;
    public IdsIfcValidator.RoomClassifier.MatchSource Source;
    public List<IdsIfcValidator.RoomClassifier.MatchCandidate> Candidates;
    public bool HasMatch;
}
