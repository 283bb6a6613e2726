/*
 * Holds a room's label and two text fields, both preset from localized messages.
 */
using Autodesk.Revit.DB;
namespace App.Dialogs
{
    internal sealed class RoomLabels
    {
        public string Label;
        public string PrimaryText = Localization.Messages.e();
        public string SecondaryText = Localization.Messages.e();
    }
}
