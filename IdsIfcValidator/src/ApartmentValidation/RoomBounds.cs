/*
 * The plan extent of a room along the axes, with its element ids and text values. Width spans X
 * and Depth spans Y, so MinX 2 and MaxX 5 give a width of 3.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace ApartmentValidation;

internal sealed class RoomBounds
{
	public int Index;
	public List<ElementId> ElementIds = new List<ElementId>();
	public double MinX, MinY, MaxX, MaxY;
	public double Width => MaxX - MinX;

	public double Depth => MaxY - MinY;
	public string NameText = Localization.Messages.e(), CodeText = Localization.Messages.e(), GroupText = Localization.Messages.e();
}
