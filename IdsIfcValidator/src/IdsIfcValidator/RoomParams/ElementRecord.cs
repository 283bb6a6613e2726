/*
 * One room's entry for the room-parameter preview: the problem text (empty when none) and, per
 * field, the current value and the proposed one.
 */
using System.Collections.Generic;

namespace IdsIfcValidator.RoomParams;

/// <summary>
/// The fields of the room-parameter preview, one per column of PreviewRow.
/// </summary>
internal enum FieldId
{
    Name,
    Area,
    Zone,
    Group,
    GroupNumber,
    Basement,
    Ground
}

internal sealed class ElementRecord
{
    public string Problem { get; set; } = string.Empty;

    public Dictionary<FieldId, (string Current, string Proposed)> Entries { get; } = new Dictionary<FieldId, (string Current, string Proposed)>();
}
