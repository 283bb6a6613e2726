/*
 * The element collection part of ParameterFiller: runs a collector made by the caller's factory
 * and keeps the element instances of that scope, leaving element types out.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApartmentValidation
{
    internal static partial class ParameterFiller
    {
        /// <summary>
        /// A new collector is made for each call, so a collector used once is never reused.
        /// </summary>
        private static List<Element> CollectElements(Func<FilteredElementCollector> createCollector)
        {
            return createCollector().WhereElementIsNotElementType().ToElements().Where(element => element != null).ToList();
        }
    }
}
