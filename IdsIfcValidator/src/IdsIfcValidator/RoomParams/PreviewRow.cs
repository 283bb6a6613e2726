/*
 * Turns a list of element records into one read-only preview row, and the constructor does all the
 * work once. It takes the record count, picks the first non-empty problem text, then
 * walks the first record's entries. For each entry it compares the current and proposed values,
 * fills that field's cell value and tooltip, and counts how many differ. The properties only
 * expose those stored results, and GetFieldLabel maps a field to its localized column label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Dialogs;

namespace IdsIfcValidator.RoomParams;

/// <summary>
/// One preview table row: a type name, how many rooms use it, the code (if any),
/// the first problem text, and the proposed values per field.
/// </summary>
public sealed class PreviewRow
{
    /// <summary>
    /// Holds the same list instance the caller passed in, and GetRecords hands that instance back
    /// out; the count and problem text are still fixed when the row is built.
    /// </summary>
    private readonly List<ElementRecord> _records;
    private readonly string _typeName;
    private readonly string _code;
    private readonly string _countText;
    private readonly string _problem;
    private readonly bool _hasChanges;

    // Bound values shown in the cells.
    private string _nameValue = string.Empty;
    private string _areaValue = string.Empty;
    private string _zoneValue = string.Empty;
    private string _groupValue = string.Empty;
    private string _groupNumberValue = string.Empty;
    private string _basementValue = string.Empty;
    private string _groundValue = string.Empty;

    // Bound tooltips: "before → after" per parameter.
    private string _nameTip = string.Empty;
    private string _areaTip = string.Empty;
    private string _zoneTip = string.Empty;
    private string _groupTip = string.Empty;
    private string _groupNumberTip = string.Empty;
    private string _basementTip = string.Empty;
    private string _groundTip = string.Empty;

    /// <summary>
    /// records must hold at least one record, because records[0] is read and an empty list
    /// throws. typeName must be non-null, since its Length is read. Only the first record's entries
    /// fill the cells; the other records add only to the count and the problem search.
    /// </summary>
    internal PreviewRow(string typeName, string code, List<ElementRecord> records)
    {
        _records = records;
        _typeName = typeName.Length > 0 ? typeName : Localization.Messages.RoomParams_NoType;
        _code = code;
        _countText = records.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // When no record has a non-empty Problem, FirstOrDefault gives null and the ?? turns it into
        // an empty string, so IsFail is false.
        _problem = records.FirstOrDefault(static record => record.Problem.Length > 0)?.Problem ?? string.Empty;

        int changedFields = 0;
        foreach (KeyValuePair<FieldId, (string Current, string Proposed)> field
                 in records[0].Entries)
        {
            // The comparison is ordinal, so a case-only difference such as "Office" against
            // "office" counts as a change.
            bool differs = !string.Equals(field.Value.Current, field.Value.Proposed, StringComparison.Ordinal);
            if (differs)
            {
                changedFields++;
            }

            // The table shows only changed values, while the tooltips keep the
            // before → after comparison.
            string value = differs ? field.Value.Proposed : string.Empty;
            // An empty current value gets a dash instead of an arrow. For example, "" and "12"
            // gives "— 12", while "10" and "12" gives "10 → 12". An unchanged field still gets a
            // tooltip such as "10 → 10".
            string tip = field.Value.Current.Length == 0
                ? $"\x2014 {field.Value.Proposed}"
                : $"{field.Value.Current} \x2192 {field.Value.Proposed}";

            // Fields missing from the entries keep their empty value and tooltip, and keys outside
            // these seven cases are skipped without error.
            switch (field.Key)
            {
                case FieldId.Name:
                    _nameValue = value;
                    _nameTip = tip;
                    break;
                case FieldId.Area:
                    _areaValue = value;
                    _areaTip = tip;
                    break;
                case FieldId.Zone:
                    _zoneValue = value;
                    _zoneTip = tip;
                    break;
                case FieldId.Group:
                    _groupValue = value;
                    _groupTip = tip;
                    break;
                case FieldId.GroupNumber:
                    _groupNumberValue = value;
                    _groupNumberTip = tip;
                    break;
                case FieldId.Basement:
                    _basementValue = value;
                    _basementTip = tip;
                    break;
                case FieldId.Ground:
                    _groundValue = value;
                    _groundTip = tip;
                    break;
            }
        }

        // True when at least one field of the first record differs.
        _hasChanges = changedFields > 0;
    }

    internal List<ElementRecord> GetRecords() => _records;

    public string Name => _typeName;
    public string Code => _code;
    public string CountText => _countText;
    public string Problem => _problem;
    public bool HasChanges => _hasChanges;
    /// <summary>
    /// Depends only on whether a problem text was found, so a row can fail with HasChanges false,
    /// or have changes without failing.
    /// </summary>
    public bool IsFail => Problem.Length > 0;

    public string NameValue { get => _nameValue; private set => _nameValue = value; }
    public string AreaValue { get => _areaValue; private set => _areaValue = value; }
    public string ZoneValue { get => _zoneValue; private set => _zoneValue = value; }
    public string GroupValue { get => _groupValue; private set => _groupValue = value; }
    public string GroupNumberValue { get => _groupNumberValue; private set => _groupNumberValue = value; }
    public string BasementValue { get => _basementValue; private set => _basementValue = value; }
    public string GroundValue { get => _groundValue; private set => _groundValue = value; }

    public string NameTip { get => _nameTip; private set => _nameTip = value; }
    public string AreaTip { get => _areaTip; private set => _areaTip = value; }
    public string ZoneTip { get => _zoneTip; private set => _zoneTip = value; }
    public string GroupTip { get => _groupTip; private set => _groupTip = value; }
    public string GroupNumberTip { get => _groupNumberTip; private set => _groupNumberTip = value; }
    public string BasementTip { get => _basementTip; private set => _basementTip = value; }
    public string GroundTip { get => _groundTip; private set => _groundTip = value; }

    /// <summary>
    /// Any FieldId without a case here falls back to its enum member name, so a label is always
    /// returned.
    /// </summary>
    internal static string GetFieldLabel(FieldId field) => field switch
    {
        FieldId.Name => Localization.Messages.RoomParams_ParamName,
        FieldId.Area => Localization.Messages.RoomParams_ParamArea,
        FieldId.Zone => Localization.Messages.RoomParams_ParamZone,
        FieldId.Group => Localization.Messages.RoomParams_ParamGroup,
        FieldId.GroupNumber => Localization.Messages.RoomParams_ParamGroupNumber,
        FieldId.Basement => Localization.Messages.RoomParams_ParamBasement,
        FieldId.Ground => Localization.Messages.RoomParams_ParamGround,
        _ => field.ToString(),
    };
}
