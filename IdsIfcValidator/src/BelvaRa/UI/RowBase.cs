/*
 * View-model rows for WPF lists of area and line diagnostics: each row wraps one diagnostic object
 * and exposes its fields as display strings. The shared base supplies a checkbox state with change
 * notification. Area rows also derive a sort rank, a status colour and detail lines from the
 * diagnostic's status and findings.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using App.Text;
using BelvaRa.Core;

namespace BelvaRa.UI
{
    // ---- row view-models ----------------------------------------------------
    public abstract class RowBase : INotifyPropertyChanged
    {
        private bool _isChecked;
        /// <summary>
        /// Notifies only when the value actually changes, so re-setting the same value raises
        /// nothing.
        /// </summary>
        public bool IsChecked { get { return _isChecked; } set { if (_isChecked != value) { _isChecked = value; Raise("IsChecked"); } } }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to a local first, so an unsubscribe between the null check and the
        /// call cannot null it.
        /// </summary>
        protected void Raise(string p) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }

    public sealed class AreaRow : RowBase
    {
        public AreaDiag Diag { get; private set; }
        public AreaRow(AreaDiag d) { Diag = d; }
        public string IdText { get { return Diag.IdValue.ToString(); } }
        public string Scheme { get { return Diag.SchemeName; } }
        public string Level { get { return Diag.LevelName; } }
        public string Number { get { return Diag.Number; } }
        public string Name { get { return Diag.Name; } }
        public string AreaText { get { return Units.SqM(Diag.AreaSqFt, 2); } }
        public string Status { get { return Diag.StatusText; } }
        public string Summary { get { return Diag.Summary; } }
        /// <summary>
        /// Broken maps to 0 and Warning to 1; every other status maps to 2. An ascending sort
        /// therefore lists broken areas first.
        /// </summary>
        public int Rank { get { return Diag.Status == AreaStatus.Broken ? 0 : (Diag.Status == AreaStatus.Warning ? 1 : 2); } }
        public System.Windows.Media.Brush StatusBrush
        {
            get
            {
                // Creates a new brush on every read: a red tone for Broken, amber for Warning,
                // green for any other status.
                switch (Diag.Status)
                {
                    case AreaStatus.Broken: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x2A, 0x2A));
                    case AreaStatus.Warning: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB5, 0x76, 0x00));
                    default: return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x7A, 0x36));
                }
            }
        }
        public IEnumerable<string> Details
        {
            get
            {
                // With no findings, the list holds one fixed confirmation line instead of being
                // empty.
                if (Diag.Findings.Count == 0) return new string[] { "Room, Solid, geometry complete." };
                return Diag.Findings.Select(delegate(Finding f) { return "  • " + f.KindTitle + " — " + f.Message; });
            }
        }
        /// <summary>
        /// Raises change notifications for six property names taken from StringTable. Call this
        /// after the wrapped diagnostic changes, so bound views re-read those properties.
        /// </summary>
        public void Refresh() { Raise(StringTable.StringEntry337()); Raise(StringTable.StringEntry1882()); Raise(StringTable.StringEntry911()); Raise(StringTable.StringEntry1883()); Raise(StringTable.StringEntry341()); Raise(StringTable.StringEntry1884()); }
    }

    public sealed class LineRow : RowBase
    {
        public LineDiag Diag { get; private set; }
        public LineRow(LineDiag d) { Diag = d; }
        public string IdText { get { return Diag.IdValue.ToString(); } }
        public string Scheme { get { return Diag.SchemeName; } }
        public string Level { get { return Diag.LevelName; } }
        public string Kind { get { return Diag.KindTitle; } }
        public string Message { get { return Diag.Message; } }
        public string Where { get { return Units.Point(Diag.Location); } }
    }
}
