using System;
using System.Globalization;
using Autodesk.Revit.DB;
using App.Text;

namespace BelvaRa.Core
{
    /// <summary>Unit conversion for the window and the reports; Revit works in feet.</summary>
    public static class Units
    {
        const double MmPerFoot = 304.8;
        const double SqMPerSqFt = 0.09290304;

        public static double FromMm(double mm) { return mm / MmPerFoot; }

        public static double ToMm(double feet) { return feet * MmPerFoot; }

        /// <summary>Square feet as square metres, rounded to the given decimals.</summary>
        public static string SqM(double sqFt, int decimals)
        {
            return Math.Round(sqFt * SqMPerSqFt, decimals).ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>A model point as X; Y in metres (empty when there is none).</summary>
        public static string Point(XYZ p)
        {
            if (p == null) return StringTable.StringEntry9();
            return Math.Round(ToMm(p.X) / 1000, 3).ToString(CultureInfo.InvariantCulture) + StringTable.StringEntry445()
                 + Math.Round(ToMm(p.Y) / 1000, 3).ToString(CultureInfo.InvariantCulture);
        }
    }
}
