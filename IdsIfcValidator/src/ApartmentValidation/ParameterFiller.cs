/*
 * Writes each element's computed area into a named parameter, with a dry-run preview.
 * UpdateParameter collects elements for the chosen scope, keeps those with a positive area from
 * SpaceTabulator, and sorts each into missing, read-only, already matching or pending by the
 * parameter's storage type. The first ten pending changes become preview lines, and only when
 * ApplyChanges is set and something is pending are all values written inside one transaction, with
 * per-element failures counted instead of aborting it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ApartmentBuckets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Messages = Localization.Messages;

namespace ApartmentValidation
{
    internal static partial class ParameterFiller
    {
        /// <summary>
        /// ActiveView is also the fallback for any value other than the two remaining members.
        /// </summary>
        internal enum UpdateScope
        {
            ActiveView = 0,
            EntireProject = 1,
            Selection = 2
        }

        internal sealed class UpdateRequest
        {
            public UpdateScope Scope;
            /// <summary>
            /// False gives a preview only: counts and PreviewLines are filled but nothing is
            /// written.
            /// </summary>
            public bool ApplyChanges;
            public string ParameterName = Messages.DefaultParameterName();
        }

        /// <summary>
        /// ElementsChecked counts only elements with positive area, and each of those lands in
        /// exactly one of SkippedNoParameter, SkippedReadOnly, AlreadyMatched or PendingCount;
        /// Updated and Failed split the pending ones once applied.
        /// </summary>
        internal sealed class UpdateResult
        {
            public int ElementsChecked;
            public int PendingCount;
            public int AlreadyMatched;
            public int SkippedNoParameter;
            public int SkippedReadOnly;
            public int Updated;
            public int Failed;
            public bool Applied;
            public string ErrorMessage = Messages.Empty();
            public string ScopeLabel = Messages.Empty();
            public List<string> PreviewLines = new List<string>();
        }

        private sealed class ElementUpdate
        {
            public Element Element = null!;
            public Parameter Parameter = null!;
            public double Value;
            /// <summary>
            /// Value divided by 0.09290304, the square metres in a square foot; IsAlreadySet
            /// converts stored area values with SquareFeetToSquareMeters before comparing with
            /// Value, so area writes go back on the stored scale. Value 10 gives about 107.64.
            /// </summary>
            public double MetricValue;
            public string DisplayValue = Messages.Empty();
        }

        /// <summary>
        /// Returns early with ErrorMessage set when there is no active document, the trimmed name
        /// is blank or collection throws; all counts then stay zero.
        /// </summary>
        public static UpdateResult UpdateParameter(UIApplication app, UpdateRequest request)
        {
            var result = new UpdateResult();
            var uiDoc = app?.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc == null)
            {
                result.ErrorMessage = Messages.NoActiveDocument();
                return result;
            }

            var paramName = (request.ParameterName ?? Messages.Empty()).Trim();
            if (paramName.Length == 0)
            {
                result.ErrorMessage = Messages.ParameterNameMissing();
                return result;
            }

            List<Element> elements;
            try
            {
                elements = CollectTargets(uiDoc!, doc, request.Scope, out var scopeLabel);
                result.ScopeLabel = scopeLabel;
            }
            catch (Exception e)
            {
                result.ErrorMessage = Messages.ElementCollectionFailed() + e.Message;
                return result;
            }

            var pending = new List<ElementUpdate>();
            foreach (var element in elements)
            {
                var area = SpaceTabulator.GetSpaceArea(element);
                if (!area.HasValue || area.Value <= 0d) continue;

                result.ElementsChecked++;
                Parameter? parameter = null;
                // A lookup that throws is treated like a missing parameter.
                try { parameter = element.LookupParameter(paramName); } catch { }

                if (parameter == null)
                {
                    result.SkippedNoParameter++;
                }
                else if (parameter.IsReadOnly)
                {
                    result.SkippedReadOnly++;
                }
                else
                {
                    var update = new ElementUpdate
                    {
                        Element = element,
                        Parameter = parameter,
                        Value = area.Value,
                        MetricValue = area.Value / 0.09290304,
                        DisplayValue = FormatCurrent(parameter)
                    };
                    // Values already matching within the storage type's tolerance are not
                    // rewritten, so a repeated run changes nothing.
                    if (IsAlreadySet(parameter, update)) result.AlreadyMatched++;
                    else pending.Add(update);
                }
            }

            result.PendingCount = pending.Count;
            // The preview is capped at ten lines while PendingCount reports the full total; blank
            // current values show a placeholder.
            foreach (var update in pending.Take(10))
            {
                result.PreviewLines.Add(string.Format(CultureInfo.CurrentCulture, Messages.PreviewLineFormat(),
                    ElementIdConverter.ToLong(update.Element.Id), GetName(update.Element),
                    update.DisplayValue.Length > 0 ? update.DisplayValue : Messages.EmptyValuePlaceholder(), update.Value));
            }

            // Preview-only requests and runs with nothing to change return here without opening a
            // transaction, leaving Applied false.
            if (!request.ApplyChanges || pending.Count == 0) return result;

            // One transaction covers all updates: a failing Set or an exception only increments
            // Failed, and Commit still keeps the successful writes.
            using (var tx = new Transaction(doc, Messages.FillTransactionName()))
            {
                tx.Start();
                foreach (var update in pending)
                {
                    try
                    {
                        if (Apply(update)) result.Updated++;
                        else result.Failed++;
                    }
                    catch { result.Failed++; }
                }
                tx.Commit();
            }

            result.Applied = true;
            Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Messages.FillLogFormat(),
                paramName, result.ScopeLabel, result.ElementsChecked, result.Updated, result.Failed));
            return result;
        }

        /// <summary>
        /// Whole project and active view go through CollectElements with a collector factory,
        /// selection resolves ids directly and drops those that no longer resolve; with no active
        /// view the label says so and the list is empty.
        /// </summary>
        private static List<Element> CollectTargets(UIDocument uiDoc, Document doc, UpdateScope scope, out string scopeLabel)
        {
            if (scope == UpdateScope.EntireProject)
            {
                scopeLabel = Messages.ProjectScopeLabel();
                return CollectElements(() => new FilteredElementCollector(doc));
            }
            if (scope == UpdateScope.Selection)
            {
                scopeLabel = Messages.SelectionScopeLabel();
                return uiDoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
            }

            var view = doc.ActiveView;
            scopeLabel = view != null ? Messages.ActiveViewScopePrefix() + view.Name + Messages.ActiveViewScopeSuffix() : Messages.NoActiveViewLabel();
            if (view != null)
                return CollectElements(() => new FilteredElementCollector(doc, view.Id));
            return new List<Element>();
        }

        /// <summary>
        /// Near-zero doubles show as blank, and area doubles are converted with
        /// SquareFeetToSquareMeters before formatting in the user's culture.
        /// </summary>
        private static string FormatCurrent(Parameter p)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double:
                    {
                        var raw = p.AsDouble();
                        if (Math.Abs(raw) < 1e-12) return Messages.Empty();
                        return (SpaceTabulator.IsAreaParameter(p) ? SpaceTabulator.SquareFeetToSquareMeters(raw) : raw)
                            .ToString(Messages.NumberFormat(), CultureInfo.CurrentCulture);
                    }
                    case StorageType.Integer:
                        return p.AsInteger().ToString(CultureInfo.CurrentCulture);
                    case StorageType.String:
                        return p.AsString() ?? Messages.Empty();
                    default:
                        return p.AsValueString() ?? Messages.Empty();
                }
            }
            catch { return Messages.Empty(); }
        }

        /// <summary>
        /// Doubles match within 0.005 after the same area conversion, so stored 12.004 against 12.0
        /// matches; integers compare with the rounded value and strings by exact ordinal match with
        /// the text Apply would write. Other storage types never match, stay pending and then count
        /// as Failed in Apply.
        /// </summary>
        private static bool IsAlreadySet(Parameter p, ElementUpdate update)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double:
                    {
                        var raw = p.AsDouble();
                        return Math.Abs((SpaceTabulator.IsAreaParameter(p) ? SpaceTabulator.SquareFeetToSquareMeters(raw) : raw) - update.Value) < 0.005;
                    }
                    case StorageType.Integer:
                        return p.AsInteger() == (int)Math.Round(update.Value, MidpointRounding.AwayFromZero);
                    case StorageType.String:
                        return string.Equals(p.AsString() ?? Messages.Empty(), FormatInvariant(update.Value), StringComparison.Ordinal);
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Integers round half away from zero, so 12.5 becomes 13; strings get invariant-culture
        /// text so the written value does not depend on the user's decimal separator.
        /// </summary>
        private static bool Apply(ElementUpdate update)
        {
            var p = update.Parameter;
            switch (p.StorageType)
            {
                case StorageType.Double:
                    return p.Set(SpaceTabulator.IsAreaParameter(p) ? update.MetricValue : update.Value);
                case StorageType.Integer:
                    return p.Set((int)Math.Round(update.Value, MidpointRounding.AwayFromZero));
                case StorageType.String:
                    return p.Set(FormatInvariant(update.Value));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same number format as the preview but in invariant culture, giving the exact text
        /// IsAlreadySet compares against.
        /// </summary>
        private static string FormatInvariant(double value)
        {
            return value.ToString(Messages.NumberFormat(), CultureInfo.InvariantCulture);
        }

        private static string GetName(Element el)
        {
            try { return el.Name ?? Messages.Empty(); }
            catch { return Messages.Empty(); }
        }
    }
}
