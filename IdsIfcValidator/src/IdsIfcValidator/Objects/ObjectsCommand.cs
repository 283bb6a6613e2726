/*
 * Opens at most one modeless window of proposed objects, built from RevitDispatcher.Create(),
 * after a license check, and brings the open window forward instead of opening another. A static
 * field holds that window, and both its Closed handler and CloseWindow clear the field, so the
 * next run creates a fresh window. ObjectRow wraps each proposal for binding, with an editable
 * name, section and check state and fixed text columns.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Interop;
using ApartmentValidation;
using ApartmentBuckets;
using App.Dialogs;
using Localization;

namespace IdsIfcValidator.Objects;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class ObjectsCommand : IExternalCommand
{
    private static ValidationWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            if (!LicenseGuard.EnsureLicensed(Messages.ObjectsLicenseFeature()))
            {
                return Result.Cancelled;
            }

            // A window that is still loaded is restored if minimized and activated, so no second
            // copy is made.
            if (_window is { IsLoaded: true })
            {
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                {
                    _window.WindowState = System.Windows.WindowState.Normal;
                }

                _window.Activate();
                return Result.Succeeded;
            }

            Logger.AppendLine(Messages.OpenObjects());
            _window = new ValidationWindow(App.Ui.RevitDispatcher.Create());
            _window.Closed += (_, _) => _window = null;

            // With the Revit main window as owner, this window stays above it, and Show leaves
            // Revit usable.
            var helper = new WindowInteropHelper(_window);
            helper.Owner = commandData.Application.MainWindowHandle;
            _window.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.AppendException(Messages.OpenObjectsFailed(), ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    internal static void CloseWindow()
    {
        try
        {
            // Errors while closing are ignored, and the field is cleared either way.
            _window?.Close();
        }
        catch
        {
        }

        _window = null;
    }
}

public sealed class ObjectRow : INotifyPropertyChanged
{
    /// <summary>
    /// Rows start checked.
    /// </summary>
    private bool _isChecked = true;
    private string _name;
    private string _section = string.Empty;
    private readonly RoomBounds _proposal;
    private readonly string _sourceText = string.Empty;
    private readonly string _elementsText;
    private readonly string _sizeText;
    private PropertyChangedEventHandler? _propertyChanged;

    internal ObjectRow(RoomBounds proposal)
    {
        _proposal = proposal;
        _name = proposal.NameText;
        _section = proposal.CodeText;
        _sourceText = proposal.GroupText;
        _elementsText = proposal.ElementIds.Count.ToString(CultureInfo.CurrentCulture);
        // The format 0.## keeps up to two decimals and drops trailing zeros, so width 3.456 and
        // depth 2 give 3.46 and 2, joined by the separator and suffix. These texts are set once
        // here and do not follow later changes.
        _sizeText = proposal.Width.ToString("0.##", CultureInfo.CurrentCulture) + Messages.ProfileRowSizeSeparator() + proposal.Depth.ToString("0.##", CultureInfo.CurrentCulture) + Messages.ProfileRowSizeSuffix();
    }

    internal RoomBounds GetSource() => _proposal;

    public bool IsChecked { get => _isChecked; set { _isChecked = value; Changed(nameof(IsChecked)); } }
    /// <summary>
    /// The setters trim the value and turn null into empty, so bound edits never store surrounding
    /// spaces; Section does the same.
    /// </summary>
    public string Name { get => _name; set { _name = (value ?? string.Empty).Trim(); Changed(nameof(Name)); } }
    public string Section { get => _section; set { _section = (value ?? string.Empty).Trim(); Changed(nameof(Section)); } }
    public string ElementsText => _elementsText;
    public string SizeText => _sizeText;
    public string SourceText => _sourceText;

    public event PropertyChangedEventHandler? PropertyChanged { add => _propertyChanged += value; remove => _propertyChanged -= value; }
    private void Changed(string name) => _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
