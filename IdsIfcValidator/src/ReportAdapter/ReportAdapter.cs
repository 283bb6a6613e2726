/*
 * An external command keeps at most one report window open. The static field holds the window from
 * creation until its Closed handler or CloseWindow clears it, and a repeat call restores and
 * activates the open window instead of building a new one. IssueRow and GroupRow wrap parsed
 * issues and groups as read-only table rows whose columns are computed from the wrapped objects on
 * each read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Text;
using App.Ui;

namespace ReportAdapter
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class AdapterCommand : IExternalCommand
    {
        /// <summary>
        /// The single open window, shared by every Execute call and by CloseWindow; null when no
        /// window is open.
        /// </summary>
        private static ReportWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // A failed licence check ends the command as Cancelled before any window is
                // created.
                if (!LicenseGuard.EnsureLicensed(StringTable.StringEntry3()))
                    return Result.Cancelled;

                // A live, loaded window is brought back from minimized and focused, so repeated
                // clicks never stack windows.
                if (_window != null && _window.IsLoaded)
                {
                    if (_window.WindowState == WindowState.Minimized)
                        _window.WindowState = WindowState.Normal;
                    _window.Activate();
                    return Result.Succeeded;
                }

                ApartmentValidation.Logger.AppendLine(StringTable.StringEntry4());
                _window = new ReportWindow(ViewModelFactory.Create());
                // Clearing the field when the window closes lets the next Execute build a fresh
                // window.
                _window.Closed += (s, a) => _window = null;

                // Revit's main window is a native handle, so ownership goes through
                // WindowInteropHelper; Show is modeless, so Execute returns while the window stays
                // open.
                var helper = new System.Windows.Interop.WindowInteropHelper(_window);
                helper.Owner = commandData.Application.MainWindowHandle;

                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ApartmentValidation.Logger.AppendException(StringTable.StringEntry5(), ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        internal static void CloseWindow()
        {
            // Errors from Close are swallowed and the field is cleared regardless, so a failed
            // close still leaves no stale reference.
            try { _window?.Close(); }
            catch { }
            _window = null;
        }
    }

    /// <summary>One row in the issue table.</summary>
    public sealed class IssueRow
    {
        public IssueRow(Issue issue, int number)
        {
            Issue  = issue;
            Number = number;
        }

        public Issue Issue  { get; }
        public int   Number { get; }

        public string NameA => Issue.A.RawName;
        public string NameB => Issue.B.RawName;
        /// <summary>
        /// Elements without a Revit id show the table's placeholder string instead of an empty
        /// cell.
        /// </summary>
        public string IdA   => Issue.A.HasRevitId ? Issue.A.RevitId : StringTable.StringEntry8();
        public string IdB   => Issue.B.HasRevitId ? Issue.B.RevitId : StringTable.StringEntry8();
        public string ModelA => Issue.A.Model;
        public string ModelB => Issue.B.Model;
    }

    /// <summary>One clash group as a table row.</summary>
    public sealed class GroupRow
    {
        public GroupRow(IssueGroup group)
        {
            Group     = group;
            IsChecked = true;
        }

        public IssueGroup Group { get; }
        public bool IsChecked { get; set; }

        public string Name  => Group.Name;
        public string KindText => Group.Kind == IssueKind.Clash ? StringTable.StringEntry7() : StringTable.StringEntry6();
        public int Count => Group.Issues.Count;
        /// <summary>
        /// Counts issues where at least one side lacks an id; with three issues, one of which has
        /// no id on B, this gives 1.
        /// </summary>
        public int NoId => Group.Issues.Count(i => !i.BothHaveRevitId);
    }
}
