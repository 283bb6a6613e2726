/*
 * Thin static wrappers: ToLongId and ToElementId pass element identifiers to and from 64-bit
 * numbers through ElementIdConverter, InvalidId exposes the model's invalid identifier, and
 * DescribeKey returns the string from Messages.gx unchanged.
 */
using global::System;
using global::ApartmentBuckets;

namespace App.Dialogs;

internal static class ElementIdMap
{
	public static long ToLongId(global::Autodesk.Revit.DB.ElementId elementId)
	{
		return global::ApartmentBuckets.ElementIdConverter.ToLong(elementId);
	}

	public static global::Autodesk.Revit.DB.ElementId ToElementId(long value)
	{
		return global::ApartmentBuckets.ElementIdConverter.ToElementId(value);
	}

	/// <summary>
	/// Hands back the shared invalid sentinel instead of converting a number.
	/// </summary>
	public static global::Autodesk.Revit.DB.ElementId InvalidId()
	{
		return global::Autodesk.Revit.DB.ElementId.InvalidElementId;
	}

	public static string DescribeKey()
	{
		return global::Localization.Messages.gx();
	}
}
