/*
 * Gathers placed rooms and MEP spaces from a selection, a view or the whole model into RoomRecord
 * objects. It reads the code and group parameters named by a ParameterConfig and sorts each group
 * text into a RoomScope. WriteParameters later takes element keys paired with classifier entries
 * and writes code and name values in one transaction, counting each outcome in a WriteResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ApartmentBuckets;
using Autodesk.Revit.DB;
using IdsIfcValidator.RoomClassifier;

namespace ApartmentValidation;

/// <summary>
/// Сбор помещений и пространств модели и запись кодов классификатора в их параметры.
/// </summary>
internal static class RoomCollector
{
	private static readonly BuiltInCategory[] RoomCategories = { BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MEPSpaces };

	public static List<RoomRecord> Collect(Document doc, View view, ICollection<ElementId> selectedIds, CollectMode mode, ParameterConfig config)
	{
		IEnumerable<Element> elements;
		if (mode == CollectMode.Selection)
		{
			// A null selection counts as empty, and ids that no longer resolve or belong to other
			// categories are dropped.
			elements = (selectedIds ?? new List<ElementId>())
				.Select(id => doc.GetElement(id))
				.Where(e => e != null && IsRoomCategory(e));
		}
		else if (mode == CollectMode.Default && view != null)
		{
			// Default mode with a view limits collection to elements visible in that view;
			// Document mode, or Default without a view, scans the whole model.
			elements = RoomCategories.SelectMany(c => new FilteredElementCollector(doc, view.Id)
				.OfCategory(c).WhereElementIsNotElementType().ToElements());
		}
		else
		{
			elements = RoomCategories.SelectMany(c => new FilteredElementCollector(doc)
				.OfCategory(c).WhereElementIsNotElementType().ToElements());
		}

		var records = new List<RoomRecord>();
		var seen = new HashSet<long>();
		foreach (Element element in elements)
		{
			// Rooms and spaces with no location are unplaced and are skipped.
			if (!(element is SpatialElement spatial) || spatial.Location == null)
				continue;

			long key = ElementIdConverter.ToLong(element.Id);
			// The key set stops an element from being recorded twice, for example when a selection
			// lists the same id more than once.
			if (!seen.Add(key))
				continue;

			Parameter codeParam = element.LookupParameter(config.CodeLabel);
			records.Add(new RoomRecord
			{
				ElementKey = key,
				RoomName = (element.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? Localization.Messages.e()).Trim(),
				Scope = ClassifyScope(ReadText(element.LookupParameter(config.GroupLabel))),
				ZoneCode = ReadText(codeParam),
				HasZoneParameter = codeParam != null
			});
		}
		return records;
	}

	/// <summary>
	/// The trimmed, lower-cased text is matched against two unknown markers first, then the common
	/// marker, then the apartment marker, so text containing both of the last two is Common.
	/// </summary>
	internal static RoomScope ClassifyScope(string text)
	{
		string value = (text ?? Localization.Messages.e()).Trim().ToLowerInvariant();
		if (value.Length == 0 || value == Localization.Messages.gj() || value == Localization.Messages.E())
			return RoomScope.Unknown;
		if (value.Contains(Localization.Messages.acW()))
			return RoomScope.Common;
		if (value.Contains(Localization.Messages.acw()))
			return RoomScope.Apartment;

		// Text that matches no marker counts as an apartment number when it has a digit and at
		// most two letters, so "kv12" is Apartment while "hall" or "kvx12" falls to Common.
		string letters = new string(value.Where(char.IsLetter).ToArray());
		if (value.Any(char.IsDigit) && letters.Length <= 2)
			return RoomScope.Apartment;
		return RoomScope.Common;
	}

	private static bool IsBuiltInRoomParameter(Parameter parameter)
	{
		if (!(parameter?.Definition is InternalDefinition definition))
			return false;
		BuiltInParameter builtIn = definition.BuiltInParameter;
		return builtIn == BuiltInParameter.ROOM_NAME || builtIn == BuiltInParameter.ROOM_NUMBER;
	}

	/// <summary>
	/// All items are written inside one transaction that commits at the end, and ids that no longer
	/// resolve are skipped without changing any counter.
	/// </summary>
	public static WriteResult WriteParameters(Document doc, IEnumerable<(long, MsskEntry)> items, ParameterConfig config)
	{
		var result = new WriteResult();
		using (var transaction = new Transaction(doc, Localization.Messages.acX()))
		{
			transaction.Start();
			foreach ((long id, MsskEntry entry) in items)
			{
				Element element = doc.GetElement(ElementIdConverter.ToElementId(id));
				if (element == null)
					continue;

				Parameter codeParam = element.LookupParameter(config.CodeLabel);
				if (codeParam == null)
				{
					result.MissingCount++;
				}
				else if (codeParam.IsReadOnly || codeParam.StorageType != StorageType.String || IsBuiltInRoomParameter(codeParam))
				{
					result.SkippedCount++;
				}
				else
				{
					Parameter nameParam = element.LookupParameter(config.NameLabel);
					// A name label that resolves to the built-in room name or number is not
					// written, and the flag records this; the code is still compared and written.
					if (IsBuiltInRoomParameter(nameParam))
					{
						result.BuiltInNameSkipped = true;
						nameParam = null;
					}

					// With no usable name parameter, only the code decides whether the element
					// counts as unchanged.
					if (codeParam.AsString() == entry.Code && (nameParam == null || nameParam.AsString() == entry.Name))
					{
						result.UnchangedCount++;
					}
					else
					{
						codeParam.Set(entry.Code);
						if (nameParam != null && !nameParam.IsReadOnly && nameParam.StorageType == StorageType.String)
							nameParam.Set(entry.Name);
						result.UpdatedCount++;
					}
				}
			}
			transaction.Commit();
		}
		return result;
	}

	private static bool IsRoomCategory(Element element)
	{
		BuiltInCategory? category = ElementIdConverter.GetCategory(element);
		return category.HasValue && RoomCategories.Contains(category.Value);
	}

	private static string ReadText(Parameter parameter)
	{
		if (parameter == null || !parameter.HasValue)
			return Localization.Messages.e();
		string text = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
		return text ?? Localization.Messages.e();
	}

	public sealed class WriteResult
	{
		public int UpdatedCount;
		public int UnchangedCount;
		public int MissingCount;
		public int SkippedCount;
		public bool BuiltInNameSkipped;
		public List<string> Messages = new List<string>();
	}

	public enum CollectMode
	{
		Default,
		Document,
		Selection
	}
}
