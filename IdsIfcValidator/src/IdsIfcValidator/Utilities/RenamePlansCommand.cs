/*
 * Renames the selected, non-template plan views after their level's IfcName text value, or the
 * level name when that is blank, all in one transaction. Execute filters the selection and hands
 * the plans to RenamePlans, which sorts each plan into renamed, unchanged or failed in a
 * RenameSummary. SetUniqueName adds numbered suffixes when Revit rejects a name. The tally is then
 * logged and shown through ShowSummary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ApartmentBuckets;
using ApartmentValidation;

namespace IdsIfcValidator.Utilities
{
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public sealed class RenamePlansCommand : IExternalCommand
	{
		private const string ParameterName = "IfcName";

		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			try
			{
				// The licence check runs before the document is touched; a refusal cancels the
				// command.
				if (!LicenseGuard.EnsureLicensed("Transformer?")) return Result.Cancelled;

				var uiDoc = commandData?.Application?.ActiveUIDocument;
				var doc = uiDoc?.Document;
				if (doc == null)
				{
					TaskDialog.Show("Transformer?", "Open a project document first.");
					return Result.Cancelled;
				}

				var ids = uiDoc.Selection.GetElementIds();
				var plans = new List<ViewPlan>();
				var skipped = 0;

				// Selected elements that are not views are ignored and not counted, while non-plan
				// views and templates raise skipped.
				foreach (var id in ids)
					if (doc.GetElement(id) is View view)
					{
						if (view is ViewPlan plan && !plan.IsTemplate)
							plans.Add(plan);
						else
							skipped++;
					}

				if (plans.Count == 0)
				{
					// The message ending depends only on whether any view was skipped.
					TaskDialog.Show("Transformer?", "Select one or more plan views.\n\nSkipped " + (skipped > 0 ? "views/templates." : "objects."));
					return Result.Cancelled;
				}

				var res = RenamePlans(doc, plans);
				Logger.AppendLine(string.Format("Renamed {0} plans: {1} renomées, {2} erreurs.", plans.Count, res.Renamed, res.Failures.Count));
				ShowSummary(res, plans.Count);
				return Result.Succeeded;
			}
			catch (Exception ex)
			{
				Logger.AppendException("Transformer?", ex);
				message = ex.Message;
				return Result.Failed;
			}
		}

		private static RenameSummary RenamePlans(Document doc, List<ViewPlan> plans)
		{
			var res = new RenameSummary();
			// A single transaction is committed once at the end, so per-view failures are recorded
			// and skipped rather than undoing the successful renames.
			using (var t = new Transaction(doc, "Rename selected Plans..."))
			{
				t.Start();
				foreach (var view in plans)
				{
					var level = ResolveLevel(doc, view);
					if (level == null)
					{
						res.Failures.Add(view.Name + ": niveau introuvable");
						continue;
					}

					var newName = GetLevelIfcName(level);
					if (string.IsNullOrWhiteSpace(newName))
					{
						res.Failures.Add(view.Name + ": valeur IfcName vide");
						continue;
					}

					// The exact match is tested before renaming, so a view that already has the
					// target name counts as unchanged and never gets a suffix.
					if (view.Name == newName)
					{
						res.Unchanged++;
						continue;
					}

					var finalName = SetUniqueName(view, newName);
					if (finalName == null)
					{
						res.Failures.Add(view.Name + ": renommage impossible -> " + newName + ".");
						continue;
					}

					res.Renamed++;
					// A suffixed result such as "L1 (2)" differs from newName, so it is listed as
					// a collision while still counting as renamed.
					if (finalName != newName)
						res.Collisions.Add(finalName);
				}
				t.Commit();
			}
			return res;
		}

		private static Level ResolveLevel(Document doc, ViewPlan plan)
		{
			try
			{
				// GenLevel is tried first, and its exceptions are swallowed so the LevelId
				// fallback still runs.
				if (plan.GenLevel != null) return plan.GenLevel;
			}
			catch
			{
			}
			try
			{
				var levelId = plan.LevelId;
				// Only ids converting to a positive value are looked up, and the element is
				// returned only if it is a Level.
				if (levelId != null && ElementIdConverter.ToLong(levelId) > 0)
					return doc.GetElement(levelId) as Level;
			}
			catch
			{
			}

			return null;
		}

		private static string GetLevelIfcName(Level level)
		{
			try
			{
				var p = level.LookupParameter(ParameterName);
				// Only a non-blank string value is used. Otherwise the trimmed level name is
				// returned, which is empty when the name is null, and the caller then records a
				// failure.
				if (p != null && p.StorageType == StorageType.String && p.HasValue)
				{
					var v = p.AsString();
					if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
				}
			}
			catch
			{
			}
			return (level.Name ?? "").Trim();
		}

		private static string SetUniqueName(ViewPlan view, string baseName)
		{
			// Tries the base name, then " (2)" through " (25)"; e.g. with "L1" and "L1 (2)" taken
			// it returns "L1 (3)". A Revit ArgumentException moves on to the next candidate, any
			// other exception gives null, and so do 25 rejections.
			for (var i = 1; i <= 25; i++)
			{
				var name = i == 1 ? baseName : baseName + " (" + i + ")";
				try
				{
					view.Name = name;
					return name;
				}
				catch (Exception ex)
				{
					if (ex is Autodesk.Revit.Exceptions.ArgumentException)
						continue;
					Logger.AppendLine("[Transformer?] The name " + view.Name + " could not be change with " + name + ": " + ex.Message);
					return null;
				}
			}
			return null;
		}

		private static void ShowSummary(RenameSummary res, int count)
		{
			var details = new List<string>
			{
				"Plans sélectionnés : " + count,
				"Renommées : " + res.Renamed
			};
			if (res.Unchanged > 0) details.Add("Inchangées : " + res.Unchanged);
			if (res.Collisions.Count > 0)
			{
				details.Add("");
				details.Add("Noms suffixés :");
				details.AddRange(res.Collisions.Take(10).Select(n => " - " + n));
				// At most ten entries are listed; e.g. 13 collisions show ten lines and then " -
				// ... et 3".
				if (res.Collisions.Count > 10) details.Add(" - ... et " + (res.Collisions.Count - 10));
			}
			if (res.Failures.Count > 0)
			{
				details.Add("");
				details.Add("Non renommées :");
				details.AddRange(res.Failures.Take(10).Select(n => " - " + n));
				if (res.Failures.Count > 10) details.Add(" - ... et " + (res.Failures.Count - 10));
			}

			var td = new TaskDialog("Transformer?")
			{
				MainInstruction = res.Renamed > 0 ? "Plans renommés : " + res.Renamed : "Aucun plan renommé",
				MainContent = string.Join(Environment.NewLine, details)
			};
			td.Show();
		}

		/// <summary>
		/// Filled by RenamePlans: every plan lands in exactly one of Renamed, Unchanged or
		/// Failures, and Collisions holds a subset of the renamed names.
		/// </summary>
		private sealed class RenameSummary
		{
			public int Renamed;
			public int Unchanged;
			public readonly List<string> Failures = new List<string>();
			public readonly List<string> Collisions = new List<string>();
		}
	}
}
