/*
 * Carries takeoff options, defaulting to include openings and hidden elements, round values, and
 * use tolerance 0.5.
 */
using Autodesk.Revit.DB;
namespace App.Dialogs
{
    internal sealed class TakeoffSettings
    {
        public bool IncludeOpenings = true;
        public bool IncludeHidden = true;
        public string Units = Localization.Messages.jU();
        public double Tolerance = 0.5;
        public bool RoundValues = true;
    }
}
