/*
 * Holds one room's boundary loop, further loops, area in square feet, and a name.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
namespace App.Dialogs
{
    internal sealed class LoopArea
    {
        public CurveLoop Boundary;
		public readonly List<CurveLoop> Loops = new List<CurveLoop>();
        public double AreaSqFt;
        public string Name = Localization.Messages.e();
    }
}
