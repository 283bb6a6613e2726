/*
 * Holds one immutable match suggestion: a catalogue entry, its score and the text it matched
 * through. Display formats these, and ToString returns the same text.
 */
namespace IdsIfcValidator.RoomClassifier;
public sealed class MatchCandidate
{
    internal MatchCandidate(MsskEntry entry, double score, string via)
    {
        this.entry = entry;
        this.score = score;
        this.via = via;
    }
    private readonly MsskEntry entry;
    private readonly double score;
    private readonly string via;
    public MsskEntry Entry
    {
        get
        {
            return this.entry;
        }
    }
    public double Score
    {
        get
        {
            return this.score;
        }
    }
    public string Via
    {
        get
        {
            return this.via;
        }
    }
    public string Display
    {
        get
        {
            // The score is shown as a whole percentage in the current culture, so 0.834 becomes
            // 83. The matched text is appended only when it is non-empty and not ordinally equal
            // to the entry's search name.
            return this.Entry.Code + Localization.Messages.en() + this.Entry.Name + Localization.Messages.acS() + System.Math.Round(this.Score * 100.0).ToString(System.Globalization.CultureInfo.CurrentCulture) + Localization.Messages.qA() + ((string.IsNullOrEmpty(this.Via) || string.Equals(this.Via, this.Entry.GetSearchName(), System.StringComparison.Ordinal)) ? Localization.Messages.e() : (Localization.Messages.acs() + this.Via + Localization.Messages.acT()));
        }
    }
    public override string ToString()
    {
        return this.Display;
    }
}
