/*
 * Sorts elements of the supported categories into numbered groups, either by chaining grid cells
 * their plan bounding boxes touch or by a key taken from workset, model group, or the smallest
 * containing footprint from spatial elements or masses. Both builders fill a GroupingResult, sort
 * its groups, give each a 1-based index and label text, and log a summary. Group extents are
 * stored in metres, while grid cells, footprints and element centres stay in the model's internal
 * feet. Elements with no usable key, no bounds or too many cells are collected in the skipped list
 * instead of a group. LabelBuilder separately holds the counts of a parameter write
 * and builds their summary text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ApartmentBuckets;

namespace ApartmentValidation
{
    /// <summary>
    /// Gruppiert Revit-Elemente zu Clustern.
    ///
    /// Grid-basiertes Connected-Components-Clustering der Bounding Boxes:
    /// 1. Bounding Boxes der Zielelemente rastern.
    /// 2. Rasterzellen direkt oder kettenartig über benachbarte Zellen verbinden.
    /// 3. Cluster nach Elementanzahl sortiert durchnummerieren.
    /// </summary>
    internal static class ElementGrouper
    {
        private const double FeetPerMeter = 3.280839895;

        /// <summary>
        /// Result shared by both grouping builders; on an early exit only Message and, where set,
        /// TotalCount carry information.
        /// </summary>
        public sealed class GroupingResult
        {
            /// <summary>
            /// Number of elements collected before any filtering, so skipped elements are included.
            /// </summary>
            public int TotalCount;

            /// <summary>
            /// Only the spatial builder counts here; it covers just elements without a bounding
            /// box, not elements that cover too many cells.
            /// </summary>
            public int NoBoundsCount;

            public List<RoomBounds> Groups = new List<RoomBounds>();

            /// <summary>
            /// Every element left out of all groups, whatever the reason, so it can be larger than
            /// NoBoundsCount.
            /// </summary>
            public List<ElementId> SkippedIds = new List<ElementId>();

            /// <summary>
            /// Replaced by a specific message only when a builder returns early.
            /// </summary>
            public string Message = Localization.Messages.e();
        }

        /// <summary>
        /// Sammelt alle Elemente der gruppierbaren Kategorien, optional auf eine Ansicht beschränkt.
        /// </summary>
        public static List<Element> CollectCategoryElements(Document document, View view = null)
        {
            List<Element> elements = new List<Element>();
            // Each category is queried with its own collector so a category that throws is logged
            // and skipped while the rest are still gathered.
            foreach (BuiltInCategory category in GroupableCategories)
            {
                try
                {
                    // With a view, the collector returns only elements visible in that view;
                    // without one it covers the whole document.
                    FilteredElementCollector collector = view != null
                        ? new FilteredElementCollector(document, view.Id)
                        : new FilteredElementCollector(document);
                    elements.AddRange(collector.OfCategory(category).WhereElementIsNotElementType().ToElements());
                }
                catch (Exception ex)
                {
                    Logger.AppendLine(Localization.Messages.aDA() + category.ToString() + Localization.Messages.dc() + ex.Message);
                }
            }
            return elements;
        }

        /// <summary>
        /// Grid clustering: each element marks the square cells its plan bounding box covers, and
        /// cells are joined when an element spans them or when they touch, diagonals included.
        /// Example with 5 m cells: element A in cells 0 and 1 and element B in cell 2 end up in one
        /// group because cells 1 and 2 touch, so a gap smaller than one cell never separates
        /// groups.
        /// </summary>
        public static GroupingResult BuildSpatialGroups(Document document, double cellSizeMeters, View view = null)
        {
            List<Element> elements = CollectCategoryElements(document, view);
            GroupingResult result = new GroupingResult
            {
                TotalCount = elements.Count
            };
            // No elements means no groups and no log entry; TotalCount is still zero.
            if (elements.Count == 0)
            {
                return result;
            }
            // Sizes below 1 m are raised to 1 m, then converted to feet because bounding boxes
            // come in feet. Example: 5 m gives about 16.404 ft, so a box from X 10 ft to 40 ft
            // covers cells 0 to 2.
            double cellSize = Math.Max(1d, cellSizeMeters) * FeetPerMeter;
            Dictionary<ElementId, List<long>> cellsByElement = new Dictionary<ElementId, List<long>>();
            DisjointSet cells = new DisjointSet();
            foreach (Element element in elements)
            {
                BoundingBoxXYZ box = GetBoundingBox(element);
                if (box == null)
                {
                    result.NoBoundsCount++;
                    result.SkippedIds.Add(element.Id);
                    continue;
                }
                // Floor keeps negative coordinates in the right cell: X -3 ft with 16.4 ft cells
                // lands in cell -1, not 0.
                int minCellX = (int)Math.Floor(box.Min.X / cellSize);
                int maxCellX = (int)Math.Floor(box.Max.X / cellSize);
                int minCellY = (int)Math.Floor(box.Min.Y / cellSize);
                int maxCellY = (int)Math.Floor(box.Max.Y / cellSize);
                // Elements covering more than 4096 cells are skipped rather than grouped. Example:
                // with 1 m cells a 70 m by 70 m slab spans about 71 by 71 cells, which is 5041 and
                // is skipped; the product is taken in long so large spans cannot overflow.
                if ((long)(maxCellX - minCellX + 1) * (maxCellY - minCellY + 1) > 4096L)
                {
                    result.SkippedIds.Add(element.Id);
                    continue;
                }
                List<long> keys = new List<long>();
                for (int cellX = minCellX; cellX <= maxCellX; cellX++)
                {
                    for (int cellY = minCellY; cellY <= maxCellY; cellY++)
                    {
                        keys.Add(CellKey(cellX, cellY));
                    }
                }
                // Only elements that reach this line take part in grouping, so every entry has at
                // least one cell.
                cellsByElement[element.Id] = keys;
                // All cells of one element are tied to its first cell, so a long wall links
                // everything along it.
                for (int k = 1; k < keys.Count; k++)
                {
                    cells.Union(keys[0], keys[k]);
                }
            }

            // Every cell used by any element; neighbour links are only made between occupied
            // cells.
            HashSet<long> occupied = new HashSet<long>(cellsByElement.Values.SelectMany(list => list));
            foreach (long cell in occupied)
            {
                var (cellX, cellY) = CellCoordinates(cell);
                // Checks all eight surrounding cells, so cells touching only at a corner also
                // join.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (dx == 0 && dy == 0)
                        {
                            continue;
                        }
                        long neighbour = CellKey(cellX + dx, cellY + dy);
                        if (occupied.Contains(neighbour))
                        {
                            cells.Union(cell, neighbour);
                        }
                    }
                }
            }

            Dictionary<long, RoomBounds> groupsByRoot = new Dictionary<long, RoomBounds>();
            foreach (KeyValuePair<ElementId, List<long>> entry in cellsByElement)
            {
                // The element joins the group of its first cell's root; Find registers an isolated
                // cell as its own root, so a lone single-cell element still gets its own group.
                long root = cells.Find(entry.Value[0]);
                if (!groupsByRoot.TryGetValue(root, out RoomBounds group))
                {
                    // Extents start inverted so the first Min and Max calls take the element's own
                    // values.
                    group = new RoomBounds
                    {
                        MinX = double.MaxValue,
                        MinY = double.MaxValue,
                        MaxX = double.MinValue,
                        MaxY = double.MinValue
                    };
                    groupsByRoot[root] = group;
                }

                group.ElementIds.Add(entry.Key);
                // The box is read again because only cell keys were kept; it was non-null earlier,
                // since boxless elements never reach the map.
                BoundingBoxXYZ box = GetBoundingBox(document.GetElement(entry.Key));
                if (box != null)
                {
                    // Extents are converted from feet to metres for storage on the group.
                    group.MinX = Math.Min(group.MinX, box.Min.X / FeetPerMeter);
                    group.MinY = Math.Min(group.MinY, box.Min.Y / FeetPerMeter);
                    group.MaxX = Math.Max(group.MaxX, box.Max.X / FeetPerMeter);
                    group.MaxY = Math.Max(group.MaxY, box.Max.Y / FeetPerMeter);
                }
            }

            // Largest groups come first and get the lowest numbers.
            result.Groups = groupsByRoot.Values.OrderByDescending(group => group.ElementIds.Count).ToList();
            for (int index = 0; index < result.Groups.Count; index++)
            {
                result.Groups[index].Index = index + 1;
                result.Groups[index].NameText = Localization.Messages.aDa() + (index + 1).ToString();
            }

            // The logged cell size is the requested value, even when it was raised to the 1 m
            // minimum.
            Logger.AppendLine(string.Format(Localization.Messages.aDB(), result.TotalCount, result.Groups.Count, result.NoBoundsCount, cellSizeMeters));
            return result;
        }

        /// <summary>
        /// True only when the element's category can be resolved and is one of the categories this
        /// grouping collects.
        /// </summary>
        public static bool IsGroupableElement(Element element)
        {
            BuiltInCategory? category = ElementIdConverter.GetCategory(element);
            return category.HasValue && GroupableCategories.Contains(category.Value);
        }

        /// <summary>
        /// Serves both as the collection list and as the membership test, so adding a category here
        /// affects both; rooms and areas are grouped like any other element.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> GroupableCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StairsRuns,
            BuiltInCategory.OST_StairsLandings,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_StairsRailing,
            BuiltInCategory.OST_RailingSystem,
            BuiltInCategory.OST_RoofSoffit,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_CurtainWallMullions,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Rooms,
            BuiltInCategory.OST_Areas,
        };

        /// <summary>
        /// Gruppiert die Elemente nach Bearbeitungsbereich, Modellgruppe oder
        /// nach der Grundfläche, in der der Mittelpunkt ihrer Bounding Box liegt.
        /// </summary>
        public static GroupingResult BuildGroupsByMode(Document document, OpenIfcDocumentType mode, View view = null)
        {
            // Depending on mode, elements go into groups by workset, model group or containing
            // footprint; others are skipped. Footprints are loaded before elements are collected,
            // so a missing source ends the call with only a message set.
            GroupingResult result = new GroupingResult();

            List<Footprint> footprints = null;
            if (mode == OpenIfcDocumentType.ScopeBox ||
                mode == OpenIfcDocumentType.Mass)
            {
                // Scope-box mode uses the plan bounding boxes of the scope boxes; mass mode
                // uses triangulated mass geometry.
                footprints = mode == OpenIfcDocumentType.ScopeBox ? LoadBoundingBoxFootprints(document) : LoadMassFootprints(document);
                if (footprints.Count == 0)
                {
                    result.Message = mode == OpenIfcDocumentType.ScopeBox
                        ? Localization.Messages.aDC()
                        : Localization.Messages.aDb();
                    return result;
                }
                // Smallest first, so an element inside nested footprints goes to the innermost
                // one, the first match found by ResolveGroupKey. Area is the bounding rectangle,
                // not the triangle area.
                footprints = footprints.OrderBy(footprint => footprint.Area()).ToList();
            }

            // Worksets only exist in workshared documents, so without them there is nothing to
            // group by.
            if (mode == OpenIfcDocumentType.Workset && !document.IsWorkshared)
            {
                result.Message = Localization.Messages.aDc();
                return result;
            }

            List<Element> elements = CollectCategoryElements(document, view);
            result.TotalCount = elements.Count;
            // Ordinal keys, so keys differing only in case or culture stay separate groups.
            Dictionary<string, RoomBounds> groupsByKey = new Dictionary<string, RoomBounds>(StringComparer.Ordinal);

            foreach (Element element in elements)
            {
                // A null key means the element fits no group under this mode.
                var (key, label) = ResolveGroupKey(document, element, mode, footprints);
                if (key == null)
                {
                    result.SkippedIds.Add(element.Id);
                    continue;
                }

                if (!groupsByKey.TryGetValue(key, out RoomBounds group))
                {
                    // The first element seen decides the group's label and its sort code, taken as
                    // the last number in that label.
                    group = new RoomBounds
                    {
                        MinX = double.MaxValue,
                        MinY = double.MaxValue,
                        MaxX = double.MinValue,
                        MaxY = double.MinValue,
                        GroupText = label,
                        CodeText = ExtractTrailingNumber(label)
                    };
                    groupsByKey[key] = group;
                }
                group.ElementIds.Add(element.Id);

                // Elements without bounds still join the group but leave its extents unchanged; a
                // group with only such elements keeps MinX at double.MaxValue.
                BoundingBoxXYZ box = GetBoundingBox(element);
                if (box != null)
                {
                    group.MinX = Math.Min(group.MinX, box.Min.X / FeetPerMeter);
                    group.MinY = Math.Min(group.MinY, box.Min.Y / FeetPerMeter);
                    group.MaxX = Math.Max(group.MaxX, box.Max.X / FeetPerMeter);
                    group.MaxY = Math.Max(group.MaxY, box.Max.Y / FeetPerMeter);
                }
            }

            // Sorts by the number in the label, then by western edge rounded to 0.1 m, then by
            // name. Example: labels ending in 2 and 10 sort as 2, 10, and labels without a number
            // go last.
            result.Groups = groupsByKey.Values
                .OrderBy(group => ParseSortNumber(group.CodeText))
                .ThenBy(group => Math.Round(group.MinX, 1))
                .ThenBy(group => group.GroupText, StringComparer.CurrentCulture)
                .ToList();

            // Names shared by more than one group under culture-aware comparison, for example
            // several instances of the same model group type.
            var duplicateNames = new HashSet<string>(
                result.Groups
                    .GroupBy(group => group.GroupText, StringComparer.CurrentCulture)
                    .Where(grouping => grouping.Count() > 1)
                    .Select(grouping => grouping.Key),
                StringComparer.CurrentCulture);

            for (int index = 0; index < result.Groups.Count; index++)
            {
                RoomBounds group = result.Groups[index];
                group.Index = index + 1;
                string number = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Duplicate names get the position number appended and use it as their code, so
                // each group can be told apart. Example: two groups with the same name at
                // positions 4 and 5 get 4 and 5 added.
                if (duplicateNames.Contains(group.GroupText))
                {
                    string separator = Localization.Messages.BQ();
                    group.GroupText = group.GroupText + separator + number + Localization.Messages.BR();
                    group.CodeText = number;
                }
                else if (group.CodeText.Length == 0)
                {
                    // A group without a code takes its position number instead.
                    group.CodeText = number;
                }
            }

            Logger.AppendLine(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Localization.Messages.aDD(),
                result.TotalCount, result.Groups.Count, mode, result.SkippedIds.Count));
            return result;
        }

        // --- Grundflächen für die Zuordnung ---

        private sealed class Footprint
        {
            /// <summary>
            /// Defines which group an element joins; equal keys from different footprints merge
            /// into one group.
            /// </summary>
            public string Key = Localization.Messages.e();

            public string Label = Localization.Messages.e();

            public double MinX = double.MaxValue;

            public double MinY = double.MaxValue;

            public double MaxX = double.MinValue;

            public double MaxY = double.MinValue;

            /// <summary>
            /// Plan triangles, six values each as X and Y of three corners, in feet.
            /// </summary>
            public List<double[]> Triangles = new List<double[]>();

            /// <summary>
            /// Bounding-rectangle area, used only to order footprints from small to large.
            /// </summary>
            public double Area()
            {
                return (this.MaxX - MinX) * (this.MaxY - this.MinY);
            }

            /// <summary>
            /// A quick rectangle test comes first; the triangles are checked only when it passes.
            /// </summary>
            public bool Contains(double x, double y)
            {
                if (x < MinX || x > this.MaxX || y < this.MinY || y > this.MaxY)
                {
                    return false;
                }
                // Footprints built from bounding boxes have no triangles, so the rectangle alone
                // decides.
                if (Triangles.Count == 0)
                {
                    return true;
                }
                foreach (double[] triangle in Triangles)
                {
                    if (IsInsideTriangle(x, y, triangle))
                    {
                        return true;
                    }
                }
                return false;
            }

            public void ExtendBounds(double x, double y)
            {
                MinX = Math.Min(MinX, x);
                this.MinY = Math.Min(this.MinY, y);
                this.MaxX = Math.Max(this.MaxX, x);
                this.MaxY = Math.Max(this.MaxY, y);
            }

            private const double Epsilon = 1e-09;

            /// <summary>
            /// The point is inside when its cross products against all three edges do not take both
            /// signs, so either winding order works. Values within 1e-9 count as zero, so points on
            /// an edge or corner are inside.
            /// </summary>
            private static bool IsInsideTriangle(double x, double y, double[] triangle)
            {
                double first = Cross(triangle[0], triangle[1], triangle[2], triangle[3], x, y);
                double second = Cross(triangle[2], triangle[3], triangle[4], triangle[5], x, y);
                double third = Cross(triangle[4], triangle[5], triangle[0], triangle[1], x, y);
                bool hasNegative = first < -Epsilon || second < -Epsilon || third < -Epsilon;
                bool hasPositive = first > Epsilon || second > Epsilon || third > Epsilon;
                return !(hasNegative && hasPositive);
            }

            /// <summary>
            /// Twice the signed area of a, b and p: positive when p lies left of the line from a to
            /// b.
            /// </summary>
            private static double Cross(double ax, double ay, double bx, double by, double px, double py)
            {
                return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
            }
        }

        /// <summary>
        /// Each element of one fixed category becomes a rectangular footprint from its bounding
        /// box, keyed and labelled by its name. Elements without a box are left out; an exception
        /// stops the scan, logs it, and returns the footprints found so far.
        /// </summary>
        private static List<Footprint> LoadBoundingBoxFootprints(Document document)
        {
            List<Footprint> footprints = new List<Footprint>();
            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(document)
                    .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                    .WhereElementIsNotElementType();
                foreach (Element element in collector)
                {
                    BoundingBoxXYZ box = GetBoundingBox(element);
                    if (box == null)
                    {
                        continue;
                    }
                    // The key is the name, so same-named elements act as one group while each
                    // keeps its own rectangle.
                    footprints.Add(new Footprint
                    {
                        Key = element.Name ?? Localization.Messages.e(),
                        Label = element.Name ?? Localization.Messages.e(),
                        MinX = box.Min.X,
                        MinY = box.Min.Y,
                        MaxX = box.Max.X,
                        MaxY = box.Max.Y
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine(Localization.Messages.aDd() + ex.Message);
            }
            return footprints;
        }

        /// <summary>
        /// Each mass becomes a footprint from the plan projection of its triangulated faces. Masses
        /// yielding no triangles are dropped, so the result can be empty even when masses exist.
        /// </summary>
        private static List<Footprint> LoadMassFootprints(Document document)
        {
            List<Footprint> footprints = new List<Footprint>();
            // References are not needed, because only vertex positions are read.
            Options options = new Options
            {
                DetailLevel = ViewDetailLevel.Medium,
                ComputeReferences = false
            };
            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(document)
                    .OfCategory(BuiltInCategory.OST_Mass)
                    .WhereElementIsNotElementType();
                foreach (Element element in collector)
                {
                    // The key is the element id, so masses with equal labels still form separate
                    // groups; equal labels are then numbered by the builder.
                    Footprint footprint = new Footprint
                    {
                        Key = ElementIdConverter.ToLong(element.Id).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Label = GetFootprintLabel(element)
                    };
                    // A geometry failure on one mass is logged and only that mass is lost; the
                    // loop continues with the next.
                    try
                    {
                        GeometryElement geometry = element.get_Geometry(options);
                        CollectTriangles(geometry, footprint);
                    }
                    catch (Exception ex)
                    {
                        Logger.AppendLine(Localization.Messages.aDE() + footprint.Label + Localization.Messages.aDe() + ex.Message);
                    }
                    if (footprint.Triangles.Count > 0)
                    {
                        footprints.Add(footprint);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine(Localization.Messages.aDF() + ex.Message);
            }
            return footprints;
        }

        // Name aus dem Mark-Parameter; leer → Elementname als Fallback.
        private static string GetFootprintLabel(Element element)
        {
            try
            {
                // Values made only of spaces count as empty after Trim, so the element name is
                // used.
                string mark = (element
                    .get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()
                    ?? Localization.Messages.e()).Trim();
                return mark.Length > 0 ? mark : (element.Name ?? Localization.Messages.e()).Trim();
            }
            catch
            {
                return (element?.Name ?? Localization.Messages.e()).Trim();
            }
        }

        /// <summary>
        /// Walks solids, meshes and nested instances and adds each triangle's plan projection to
        /// the footprint.
        /// </summary>
        private static void CollectTriangles(GeometryElement geometry, Footprint footprint)
        {
            if (geometry == null)
            {
                return;
            }
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is Solid solid)
                {
                    foreach (Face face in solid.Faces)
                    {
                        // Zero asks for the coarsest triangulation, enough for a plan outline.
                        AddMeshTriangles(face.Triangulate(0d), footprint);
                    }
                    continue;
                }

                if (geometryObject is Mesh mesh)
                {
                    AddMeshTriangles(mesh, footprint);
                    continue;
                }

                // Instanz – rekursiv in die Instanzgeometrie gehen
                if (geometryObject is GeometryInstance instance)
                {
                    // Instance geometry comes back already placed in model coordinates, matching
                    // the bounding boxes it is compared with.
                    CollectTriangles(instance.GetInstanceGeometry(), footprint);
                }
            }
        }

        /// <summary>
        /// Keeps only triangles with a noticeable plan area and grows the footprint's extents by
        /// their corners.
        /// </summary>
        private static void AddMeshTriangles(Mesh mesh, Footprint footprint)
        {
            if (mesh == null)
            {
                return;
            }
            for (int index = 0; index < mesh.NumTriangles; index++)
            {
                MeshTriangle triangle = mesh.get_Triangle(index);
                XYZ first = triangle.get_Vertex(0);
                XYZ second = triangle.get_Vertex(1);
                XYZ third = triangle.get_Vertex(2);

                // Twice the signed plan area of the triangle, ignoring Z.
                double doubleArea = (second.X - first.X) * (third.Y - first.Y) - (second.Y - first.Y) * (third.X - first.X);
                // Vertical faces project to nearly zero area and are dropped, so only faces with
                // plan extent shape the footprint.
                if (Math.Abs(doubleArea) < 1e-06)
                {
                    continue;
                }

                footprint.Triangles.Add(new double[] { first.X, first.Y, second.X, second.Y, third.X, third.Y });
                footprint.ExtendBounds(first.X, first.Y);
                footprint.ExtendBounds(second.X, second.Y);
                footprint.ExtendBounds(third.X, third.Y);
            }
        }

        // --- Gruppierungsschlüssel bestimmen ---

        private static (string, string) ResolveGroupKey(
            Document document, Element element, OpenIfcDocumentType mode, List<Footprint> footprints)
        {
            // Returns a grouping key and a display label, or nulls when the element joins no
            // group. Any exception is logged and also yields nulls.
            try
            {
                // Holds the element's plan centre so its method can be passed straight to
                // FirstOrDefault.
                PointLocator locator = new PointLocator();
                switch (mode)
                {
                    case OpenIfcDocumentType.Workset:
                        Workset workset = document.GetWorksetTable().GetWorkset(element.WorksetId);
                        // Only user worksets form groups; elements in system worksets are skipped.
                        if (workset == null || workset.Kind != WorksetKind.UserWorkset)
                        {
                            return (null, null);
                        }
                        return (workset.Name, workset.Name);

                    case OpenIfcDocumentType.Group:
                        ElementId groupId = element.GroupId;
                        if (groupId == null || groupId == ElementId.InvalidElementId)
                        {
                            return (null, null);
                        }
                        Element groupElement = document.GetElement(groupId);
                        if (groupElement == null)
                        {
                            return (null, null);
                        }
                        // Keyed by group id so instances with the same name stay separate groups.
                        return (ElementIdConverter.ToLong(groupId).ToString(
                            System.Globalization.CultureInfo.InvariantCulture),
                                groupElement.Name ?? Localization.Messages.Ku());

                    case OpenIfcDocumentType.ScopeBox:
                    case OpenIfcDocumentType.Mass:
                        BoundingBoxXYZ box = GetBoundingBox(element);
                        if (box == null)
                        {
                            return (null, null);
                        }
                        // Only the centre of the plan box counts, so an element crossing
                        // footprints goes where its middle lies.
                        locator.X = (box.Min.X + box.Max.X) / 2.0;
                        locator.Y = (box.Min.Y + box.Max.Y) / 2.0;
                        // Footprints are sorted small to large, so the first match is the smallest
                        // containing footprint.
                        Footprint match = footprints.FirstOrDefault(locator.MatchesFootprint);
                        return match == null ? (null, null) : (match.Key, match.Label);

                    default:
                        return (null, null);
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine(Localization.Messages.aDf() + ex.Message);
                return (null, null);
            }
        }

        private sealed class PointLocator
        {
            public double X;

            public double Y;

            internal bool MatchesFootprint(Footprint footprint)
            {
                return footprint.Contains(X, this.Y);
            }
        }

        /// <summary>
        /// Extrahiert die letzte Ziffernsequenz (ohne führende Nullen) aus einem Namen,
        /// z. B. "TH-EG-05-01-Stahlstützen/17-21" → "21".
        /// Rein numerische Namen ohne führende Nullen ("15") bleiben unverändert.
        /// </summary>
        private static string ExtractTrailingNumber(string name)
        {
            // Finds the last run of digits by searching back for a digit, then extending left
            // while characters are digits.
            string text = name ?? Localization.Messages.e();
            int lastDigit = -1;
            for (int index = text.Length - 1; index >= 0; index--)
            {
                if (char.IsDigit(text[index]))
                {
                    lastDigit = index;
                    break;
                }
            }
            if (lastDigit < 0)
            {
                return Localization.Messages.e();
            }
            int firstDigit = lastDigit;
            while (firstDigit > 0 && char.IsDigit(text[firstDigit - 1]))
            {
                firstDigit--;
            }
            // Leading zeros are removed, so "007" becomes "7"; a run of zeros only gives the
            // fallback value instead of an empty code.
            string digits = text.Substring(firstDigit, lastDigit - firstDigit + 1).TrimStart('0');
            return digits.Length > 0 ? digits : Localization.Messages.BD();
        }

        // Werte, die keine ganze Zahl ergeben, sortieren ans Ende.
        private static int ParseSortNumber(string text)
        {
            return int.TryParse(text, out int number) ? number : int.MaxValue;
        }

        private static BoundingBoxXYZ GetBoundingBox(Element element)
        {
            try
            {
                // A null view gives the model bounding box; a null element or a failing call
                // yields null.
                return element?.get_BoundingBox(null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Packs X into the high 32 bits and Y into the low 32 bits; the uint cast stops a negative
        /// Y from filling the high bits with sign bits. Example: X -1, Y 2 gives high half all ones
        /// and low half 2.
        /// </summary>
        private static long CellKey(int cellX, int cellY)
        {
            return ((long)cellX << 32) ^ (uint)cellY;
        }

        /// <summary>
        /// Reverses CellKey: the arithmetic shift returns signed X and the int cast keeps the low
        /// 32 bits as Y.
        /// </summary>
        private static (int, int) CellCoordinates(long key)
        {
            return ((int)(key >> 32), (int)key);
        }

        /// <summary>Union-Find über Grid-Zell-Indizes (long).</summary>
        private sealed class DisjointSet
        {
            /// <summary>
            /// Each entry maps to its parent; a root maps to itself.
            /// </summary>
            private readonly Dictionary<long, long> parents = new Dictionary<long, long>();

            /// <summary>
            /// Returns the root of an item's set, adding an unseen item as its own root.
            /// </summary>
            public long Find(long item)
            {
                if (!parents.TryGetValue(item, out long parent))
                {
                    parents[item] = item;
                    return item;
                }
                // Path halving: each step points the item at its grandparent. Example: a→b→c, with
                // c a root; Find(a) sets a to c and returns c.
                while (parent != item)
                {
                    long next = parents.TryGetValue(parent, out long grandParent) ? grandParent : parent;
                    parents[item] = next;
                    item = next;
                    parent = parents.TryGetValue(item, out long current) ? current : item;
                }
                return item;
            }

            /// <summary>
            /// Joins two sets by putting the first root under the second; items already in one set
            /// are left unchanged.
            /// </summary>
            public void Union(long first, long second)
            {
                long firstRoot = Find(first);
                long secondRoot = Find(second);
                if (firstRoot != secondRoot)
                {
                    parents[firstRoot] = secondRoot;
                }
            }
        }
    }

    /// <summary>
    /// Zählt geschriebene Elemente sowie fehlende und schreibgeschützte Parameter und baut daraus
    /// die Zusammenfassung.
    /// </summary>
    internal sealed class LabelBuilder
    {
        public int Updated;

        public int SkippedNoParameter;

        public int SkippedReadOnly;

        public string Override;

        /// <summary>
        /// A non-empty Override replaces the whole summary; otherwise the updated count always
        /// appears, while the two skipped counts are added only when positive. Example: Updated 3,
        /// SkippedNoParameter 0, SkippedReadOnly 2 gives the updated text followed by the read-only
        /// part with 2.
        /// </summary>
        public string BuildLabel(string parameterName, string sectionParameterName)
        {
            if (!string.IsNullOrEmpty(Override))
            {
                return Override;
            }
            string summary = Localization.Messages.aDG() + Updated.ToString();
            if (SkippedNoParameter > 0)
            {
                // The parameter name only appears together with a positive missing count.
                summary = summary + Localization.Messages.aDg() + parameterName + Localization.Messages.EK() + SkippedNoParameter.ToString() + Localization.Messages.aDH();
            }
            if (SkippedReadOnly > 0)
            {
                summary = summary + Localization.Messages.aDh() + SkippedReadOnly.ToString();
            }
            return summary;
        }
    }

    /// <summary>
    /// Grouping modes of BuildGroupsByMode, in the order of the window's mode combo (index 0 to 3).
    /// </summary>
    internal enum OpenIfcDocumentType
    {
        Workset,
        Group,
        ScopeBox,
        Mass
    }
}
