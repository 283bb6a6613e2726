/*
 * Settings for one export option: its order, label, aliases and an on flag.
 */
namespace App.Dialogs
{
    internal sealed class ExportOptions
    {
        public int Order { get; set; }

        public string Label { get; set; } = Localization.Messages.e();

        public string[] Aliases { get; set; }

        public bool Enabled { get; set; }
    }
}
