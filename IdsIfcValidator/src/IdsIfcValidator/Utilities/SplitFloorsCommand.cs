/*
 * Opens a single modeless window for splitting floors, built from RevitDispatcher.Create(), and
 * brings the existing window forward instead of opening a second one. A static reference tracks
 * the window and is cleared when it closes, so the next run builds a fresh one. SplitFloorRow
 * turns each ZoneGroup into display values for one row of that window.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Dialogs;
using ApartmentBuckets;
using ApartmentValidation;

namespace IdsIfcValidator.Utilities
{
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public sealed class SplitFloorsCommand : IExternalCommand
	{
		/// <summary>
		/// This is the only window reference; both the Closed handler and CloseWindow reset it to
		/// null.
		/// </summary>
		private static SplitFloorWindow Window;

		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				if (!LicenseGuard.EnsureLicensed("Transformer?")) return Result.Cancelled;

				// A window that exists but is not loaded is replaced rather than reused.
				if (Window != null && Window.IsLoaded)
				{
					if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
					Window.Activate();
					return Result.Succeeded;
				}

				Logger.AppendLine("Open the Transformer? window.");
				Window = new SplitFloorWindow(App.Ui.RevitDispatcher.Create());
				Window.Closed += delegate
				{
					Window = null;
				};
				// Setting the owner through the interop handle keeps the WPF window tied to the
				// Revit main window.
				new WindowInteropHelper(Window).Owner = commandData.Application.MainWindowHandle;
				// Show rather than ShowDialog lets the command return while the window stays open.
				Window.Show();
				return Result.Succeeded;
			}
			catch (Exception ex)
			{
				Logger.AppendException("[Transformer?] Unable to open the Transformer? window.", ex);
				message = ex.Message;
				return Result.Failed;
			}
		}

		/// <summary>
		/// Exceptions from Close are swallowed, and the reference is cleared either way.
		/// </summary>
		internal static void CloseWindow()
		{
			try
			{
				Window?.Close();
			}
			catch
			{
			}
			Window = null;
		}
	}

	public sealed class SplitFloorRow : INotifyPropertyChanged
	{
		private bool _isChecked;
		internal SplitFloorRow(ZoneGroup candidate)
		{
			Id = candidate.FloorId;
			// The initial tick and CanSplit both come from the group's CanSplit, so only rows that
			// can be split start checked.
			_isChecked = candidate.CanSplit;
			CanSplit = candidate.CanSplit;
			TypeName = candidate.TypeName;
			LevelName = candidate.LevelName;
			Loops = candidate.LoopCount;
			// When Error is set, regions and area show "-" and IsFail is true. Otherwise area
			// is formatted N2 in the current culture, e.g. 12.5 becomes "12.50" under en-US.
			RegionsText = candidate.Error != null ? "-" : candidate.Boundaries.Count.ToString(CultureInfo.CurrentCulture);
			AreaText = candidate.Error != null ? "-" : candidate.TotalArea.ToString("N2", CultureInfo.CurrentCulture);
			Status = candidate.StatusText();
			Source = candidate.LoopSource;
			IsFail = candidate.Error != null;
		}

		public long Id { get; }

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				// The event fires only on a real change, which avoids redundant binding updates.
				if (_isChecked == value) return;
				_isChecked = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public bool CanSplit { get; }
		public string IdText => Id.ToString(CultureInfo.InvariantCulture);
		public string TypeName { get; }
		public string LevelName { get; }
		public int Loops { get; }
		public string RegionsText { get; }
		public string AreaText { get; }
		public string Status { get; }
		public string Source { get; }
		public bool IsFail { get; }
	}
}
