/*
 * Wraps one ScheduleEntry as a row for WPF binding. The constructor computes every display string
 * once from the entry's configuration, element count, missing parameters and view-schedule state.
 * After construction only IsChecked can change, and it raises PropertyChanged when it does.
 */
#nullable disable
#pragma warning disable 1591
using Autodesk.Revit.DB;
using ApartmentValidation;
using System.Globalization;
using System.Linq;
using System;
using System.ComponentModel;
using Messages = Localization.Messages;

namespace IdsIfcValidator.RalveviaSchedules;

/// <summary>
/// One schedule row, as a WPF-friendly view model of a <see cref="ScheduleEntry"/>.
/// </summary>
public sealed class RalveviaScheduleRow : INotifyPropertyChanged
{
    private bool _isChecked;
    private readonly ScheduleEntry _schedule;

    internal RalveviaScheduleRow(ScheduleEntry entry)
    {
        _schedule = entry;
        Name = entry.Name;
        Category = CategoryName(entry.Config.Category);
        IfcClass = entry.Config.Label.Replace(Messages.aFu(), Messages.agd());
        ElementsText = entry.ElementCount.ToString(CultureInfo.CurrentCulture);
        MissingText = entry.MissingParameters.Count == 0
            ? Messages.agE()
            : string.Join(Messages.eG(), entry.MissingParameters.Select(f => f.ResolvedCode));
        // Status is checked in order of precedence: an existing view schedule wins, then zero
        // elements, then the remaining case.
        Status = entry.HasViewSchedule ? Messages.agf() : entry.ElementCount == 0 ? Messages.agF() : Messages.age();
        Note = entry.Config.Alias ?? Messages.e();

        // A row starts checked only when no view schedule exists yet, at least one element is
        // present, and the configuration is not IncludeAll. For example, Ramps with 5 elements
        // starts unchecked, while Walls with 5 elements and no schedule starts checked.
        _isChecked = !entry.HasViewSchedule && entry.ElementCount > 0 && !entry.Config.IncludeAll;
    }

    /// <summary>The schedule this row represents.</summary>
    internal ScheduleEntry GetSource() => _schedule;

    public bool IsChecked
    {
        get => _isChecked;
        // The event fires only on an actual change, so setting the same value again notifies no
        // bindings.
        set { if (_isChecked != value) { _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Messages.x())); } }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Name { get; }
    public string Category { get; }
    public string IfcClass { get; }
    public string ElementsText { get; }
    public string MissingText { get; }
    public string Status { get; }
    public string Note { get; }

    private static string CategoryName(BuiltInCategory cat)
    {
        var name = cat.ToString();
        // When the name starts with Messages.agG(), exactly four characters are cut from its
        // front. A name that does not start with it is returned unchanged.
        return name.StartsWith(Messages.agG(), StringComparison.Ordinal) ? name.Substring(4) : name;
    }
}
