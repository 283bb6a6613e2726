using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Text;

namespace ReportAdapter
{
    /// <summary>Builds the view model the report window starts with.</summary>
    public static class ViewModelFactory
    {
        public static ReportViewModel Create()
        {
            return new ReportViewModel(new ConvertOptions());
        }
    }

    /// <summary>
    /// State of the report window: the opened report's groups (checked ones are converted), the
    /// selected group's issues, the options and the output folder. Log lines go to <see cref="Logged"/>.
    /// </summary>
    public sealed class ReportViewModel
    {
        private string openedPath;

        public ReportViewModel(ConvertOptions options)
        {
            Options = options;
        }

        public ConvertOptions Options { get; }
        public string InputPath { get; set; }
        public string OutputFolder { get; set; }
        public ObservableCollection<GroupRow> Groups { get; } = new ObservableCollection<GroupRow>();
        public ObservableCollection<IssueRow> Issues { get; } = new ObservableCollection<IssueRow>();
        public event Action<string> Logged;

        /// <summary>Reads the report at <see cref="InputPath"/>; the output defaults to its folder and name.</summary>
        public void Open()
        {
            List<IssueGroup> groups;
            using (var source = ReportSource.Open(InputPath))
                groups = ReportParser.Parse(source.Html);
            openedPath = InputPath;
            Groups.Clear();
            Issues.Clear();
            foreach (var g in groups) Groups.Add(new GroupRow(g));
            string full = Path.GetFullPath(InputPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(OutputFolder)) OutputFolder = Path.GetDirectoryName(full);
            Options.CombinedFileName = Path.GetFileNameWithoutExtension(full);
            Log(string.Format(CultureInfo.CurrentCulture, StringTable.ReportOpened(), InputPath, groups.Count, groups.Sum(g => g.Issues.Count)));
        }

        public void ShowIssues(GroupRow row)
        {
            Issues.Clear();
            if (row == null) return;
            for (int i = 0; i < row.Group.Issues.Count; i++) Issues.Add(new IssueRow(row.Group.Issues[i], i + 1));
        }

        public void CheckAll(bool value)
        {
            foreach (var row in Groups) row.IsChecked = value;
        }

        /// <summary>Writes the checked groups to <see cref="OutputFolder"/> and logs the counts.</summary>
        public ConvertResult Convert()
        {
            ConvertResult result;
            using (var source = ReportSource.Open(openedPath))
                result = new NavisworksXmlWriter(Options, source, Log)
                    .Write(Groups.Where(r => r.IsChecked).Select(r => r.Group), OutputFolder);
            Log(string.Format(CultureInfo.CurrentCulture, StringTable.ReportConverted(), result.TestsWritten, result.IssuesWritten,
                result.IssuesSkippedNoId, result.ElementsWithoutId, result.ImagesCopied, result.ImagesMissing));
            return result;
        }

        private void Log(string line)
        {
            Logged?.Invoke(line);
        }
    }
}
