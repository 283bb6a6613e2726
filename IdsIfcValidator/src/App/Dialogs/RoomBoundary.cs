/*
 * Holds one zone outline and its curve loops, with an area stored in Revit square feet that is
 * converted to square metres when read.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Dialogs;

/// <summary>Contour d’une zone avec ses boucles et sa surface brute en pieds carrés internes Revit.</summary>
internal sealed class RoomBoundary
{
    /// <summary>
    /// For example, 107.64 ft² divided by this gives about 10 m².
    /// </summary>
    private const double SquareFeetPerSquareMeter = 10.763910416709722;

    public CurveLoop Boundary;
    public double rawArea;

    /// <summary>Surface en m².</summary>
    public double AreaSquareMeters => rawArea / SquareFeetPerSquareMeter;

    public readonly List<CurveLoop> Loops = new();
}
