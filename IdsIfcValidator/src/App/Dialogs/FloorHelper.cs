/*
 * Collects floors from a view or from ids, reads each floor's sketch into closed curve loops, and
 * groups those loops by containment into outer outlines with their holes. GetFloorInfos turns that
 * grouping into one ZoneGroup per floor for listing. RecreateFloors runs one transaction and, per
 * floor, calls SplitFloor, which builds one new floor per outline through CreateFloorFromBoundary
 * and can delete the source. Loop reading uses the sketch profile first and falls back to chaining
 * the sketch's model curves only when the profile yields nothing. Errors are caught per floor and
 * per outline, logged, and tallied in a ZoneCounts, so one bad floor does not stop the batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApartmentValidation;
using Autodesk.Revit.DB;

namespace App.Dialogs
{
    /// <summary>
    /// Stateless: every method works only on its arguments and the document. RecreateFloors opens
    /// its own transaction, so it must be called where Revit allows a transaction to start and none
    /// is already open.
    /// </summary>
    internal static class FloorHelper
    {
        /// <summary>Square feet per square meter.</summary>
        public const double SquareMetersToSquareFeet = 10.763910416709722;

        /// <summary>
        /// Returns an empty list for null arguments. If the collector throws, the message is logged
        /// and the list is returned as it stood at that point.
        /// </summary>
        public static List<Floor> GetFloorsInView(Document doc, View view)
        {
            List<Floor> list = new List<Floor>();
            if (doc == null || view == null)
                return list;

            try
            {
                // Passing the view id limits the collector to elements visible in that view.
                // WhereElementIsNotElementType drops floor types, so only placed floors remain.
                FilteredElementCollector collector = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType();
                // OfType<Floor> keeps only elements whose class is Floor, so other elements in the
                // floor category are left out.
                list.AddRange(collector.OfType<Floor>());
            }
            catch (Exception ex)
            {
                Logger.AppendLine(Localization.Messages.of() + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// Resolves ids in input order. Ids that are missing or not floors are dropped silently, so
        /// the result can be shorter than the input, and a duplicated id gives a duplicated entry.
        /// </summary>
        public static System.Collections.Generic.List<Floor> GetFloorsByIds(Document doc, ICollection<ElementId> floorIds)
        {
            System.Collections.Generic.List<Floor> list = new System.Collections.Generic.List<Floor>();
            if (doc == null || floorIds == null)
                return list;

            foreach (ElementId floorId in floorIds)
            {
                Floor floor = doc.GetElement(floorId) as Floor;
                if (floor != null)
                    list.Add(floor);
            }
            return list;
        }

        /// <summary>
        /// Every input floor gets an entry. A floor whose analysis throws still appears, carrying
        /// only the floor, its id and the error text in Error.
        /// </summary>
        public static System.Collections.Generic.List<ZoneGroup> GetFloorInfos(Document doc, System.Collections.Generic.IEnumerable<Floor> floors)
        {
            System.Collections.Generic.List<ZoneGroup> list = new System.Collections.Generic.List<ZoneGroup>();
            if (doc == null || floors == null)
                return list;

            foreach (Floor floor in floors)
            {
                try
                {
                    list.Add(BuildFloorInfo(doc, floor));
                }
                catch (System.Exception ex)
                {
                    list.Add(new ZoneGroup
                    {
                        Floor = floor,
                        FloorId = ToLong(floor != null ? floor.Id : ElementId.InvalidElementId),
                        Error = Localization.Messages.oG() + ex.Message
                    });
                }
            }
            // Floors with the most outer outlines come first, and ties are broken by ascending id.
            // For example, floors 12 (2 outlines), 7 (1) and 5 (2) come out as 5, 12, 7.
            return list.OrderByDescending(info => info.Boundaries.Count).ThenBy(info => info.FloorId).ToList();
        }

        /// <summary>
        /// LoopCount receives the raw loop count, holes included, while Boundaries receives one entry
        /// per outer outline. For example, two islands plus one hole give LoopCount 3 and 2 boundaries.
        /// </summary>
        private static ZoneGroup BuildFloorInfo(Document doc, Floor floor)
        {
            ZoneGroup info = new ZoneGroup
            {
                Floor = floor,
                FloorId = ToLong(floor.Id),
                TypeName = GetTypeName(doc, floor),
                LevelName = GetLevelName(doc, floor)
            };
            string err;
            System.Collections.Generic.List<CurveLoop> loops = GetBoundaryLoops(doc, floor, out err);
            info.LoopSource = err;
            info.LoopCount = loops.Count;
            // With no loops there is nothing to group, so the reason reported by GetBoundaryLoops
            // is also shown as Error.
            if (loops.Count == 0)
            {
                info.Error = err;
                return info;
            }

            info.Boundaries.AddRange(GroupLoops(loops));
            return info;
        }

        /// <summary>
        /// Processes the ids in order inside one transaction, so all created floors and deletions
        /// are committed together, and a failing floor never rolls back the others. Attempted counts
        /// every id attempted. For example, three ids where one is missing, one splits and one has
        /// a single outline end as Attempted 3, Failed 1, Split 1, Skipped 1.
        /// </summary>
        public static ZoneCounts RecreateFloors(Document doc, IList<long> floorIds, bool deleteSource, Action<string> log)
        {
            ZoneCounts counts = new ZoneCounts();
            if (doc == null || floorIds == null || floorIds.Count == 0)
                return counts;

            // A null log is replaced by a no-op, so callees can call it unconditionally.
            log = log ?? (message => { });
            using (Transaction transaction = new Transaction(doc, Localization.Messages.og()))
            {
                transaction.Start();
                foreach (long floorId in floorIds)
                {
                    counts.Attempted++;
                    Floor floor = doc.GetElement(ToElementId(floorId)) as Floor;
                    // Covers ids that no longer resolve to a live floor, such as a repeated id
                    // whose floor an earlier iteration deleted with deleteSource.
                    if (floor == null || !floor.IsValidObject)
                    {
                        counts.Failed++;
                        log(Localization.Messages.oH() + floorId + Localization.Messages.oh());
                        continue;
                    }

                    try
                    {
                        SplitFloor(doc, floor, deleteSource, counts, log);
                    }
                    catch (Exception ex)
                    {
                        counts.Failed++;
                        log(Localization.Messages.oH() + floorId + Localization.Messages.oI() + ex.Message);
                        Logger.AppendException(Localization.Messages.oi() + floorId, ex);
                    }
                }
                // Regenerate runs once, after all floors are handled. If it fails, the failure is
                // only logged and the commit still happens.
                try
                {
                    doc.Regenerate();
                }
                catch (Exception ex)
                {
                    Logger.AppendLine(Localization.Messages.oJ() + ex.Message);
                }
                transaction.Commit();
            }
            return counts;
        }

        /// <summary>
        /// Re-reads the loops from the current sketch instead of reusing earlier GetFloorInfos
        /// results. No loops counts as Failed and one outline as Skipped. At least one created
        /// floor adds 1 to Split, adds the number of new floors to Created, and appends their ids
        /// to CreatedIds.
        /// </summary>
        private static void SplitFloor(Document doc, Floor sourceFloor, bool deleteSource, ZoneCounts counts, Action<string> log)
        {
            long sourceId = ToLong(sourceFloor.Id);
            string err;
            System.Collections.Generic.List<CurveLoop> loops = GetBoundaryLoops(doc, sourceFloor, out err);
            if (loops.Count == 0)
            {
                counts.Failed++;
                log(Localization.Messages.oH() + sourceId + Localization.Messages.EK() + err);
                return;
            }

            System.Collections.Generic.List<RoomBoundary> components = GroupLoops(loops);
            // A floor with a single outer outline, with or without holes, needs no split.
            if (components.Count <= 1)
            {
                counts.Skipped++;
                log(Localization.Messages.oH() + sourceId + Localization.Messages.oj());
                return;
            }

            System.Collections.Generic.List<Floor> created = new System.Collections.Generic.List<Floor>();
            // Each outline is created on its own. A failure is logged with its 1-based index and
            // the loop continues, so partial results are possible.
            for (int i = 0; i < components.Count; i++)
            {
                try
                {
                    Floor createdFloor = CreateFloorFromBoundary(doc, sourceFloor, components[i]);
                    created.Add(createdFloor);
                }
                catch (System.Exception ex)
                {
                    log(Localization.Messages.oH() + sourceId + Localization.Messages.oK() + (i + 1) + Localization.Messages.dc() + ex.Message);
                }
            }

            if (created.Count == 0)
            {
                counts.Failed++;
                log(Localization.Messages.oH() + sourceId + Localization.Messages.ok());
                return;
            }

            bool deleted = false;
            // The source is deleted only when every outline produced a floor, so none of its area
            // is lost. For example, 3 outlines with 2 created keeps the source and logs a notice.
            // Deleted is incremented only on a successful deletion.
            if (deleteSource && created.Count == components.Count)
            {
                try
                {
                    doc.Delete(sourceFloor.Id);
                    deleted = true;
                    counts.Deleted++;
                }
                catch (System.Exception ex)
                {
                    log(Localization.Messages.oH() + sourceId + Localization.Messages.oL() + ex.Message);
                }
            }
            else if (deleteSource)
            {
                log(Localization.Messages.oH() + sourceId + Localization.Messages.ol());
            }

            // Split counts the source floor once and Created counts the new floors; a floor split
            // into 3 adds 1 and 3.
            counts.Split++;
            counts.Created += created.Count;
            counts.CreatedIds.AddRange(created.Select(f => ToLong(f.Id)));
            // The summary format receives the source id, the outline count, the new ids joined
            // with a localized separator in invariant digits, and a marker for whether the source
            // was deleted.
            log(string.Format(
                CultureInfo.CurrentCulture,
                Localization.Messages.oM(),
                sourceId,
                components.Count,
                string.Join(Localization.Messages.eG(), created.Select(f => ToLong(f.Id).ToString(CultureInfo.InvariantCulture))),
                deleted ? Localization.Messages.om() : Localization.Messages.e()));
        }

        /// <summary>
        /// The new floor keeps the source's type and level. If no level resolves, this throws, and
        /// SplitFloor logs the exception as a failed outline.
        /// </summary>
        private static Floor CreateFloorFromBoundary(Document doc, Floor sourceFloor, RoomBoundary component)
        {
            ElementId typeId = sourceFloor.GetTypeId();
            ElementId targetLevelId = GetLevelId(sourceFloor);
            if (targetLevelId == ElementId.InvalidElementId)
                throw new InvalidOperationException(Localization.Messages.oN());

            IList<CurveLoop> loops = BuildOrientedLoops(component);
            try
            {
                // The check only logs a warning, so creation proceeds even with loops that fail
                // it, and an exception from the validator is ignored.
                if (!BoundaryValidation.IsValidHorizontalBoundary(loops))
                    Logger.AppendLine(Localization.Messages.on());
            }
            catch (System.Exception)
            {
            }

            Floor result = null;
            // For floors flagged as structural, the overload with the structural flag is tried
            // first, with a null slope arrow and zero slope. If it throws, or the floor is not
            // structural, the plain overload below is used.
            if (IsStructural(sourceFloor))
            {
                try
                {
                    result = Floor.Create(doc, loops, typeId, targetLevelId, true, null, 0);
                }
                catch (System.Exception ex)
                {
                    Logger.AppendLine(Localization.Messages.oO() + ex.Message);
                }
            }

            // An exception from this plain overload propagates to SplitFloor.
            if (result == null)
                result = Floor.Create(doc, loops, typeId, targetLevelId);

            // Copying runs after creation, so the source's instance values overwrite the defaults
            // of the new floor.
            CopyParameters(sourceFloor, result);
            return result;
        }

        /// <summary>
        /// Returns the boundary loops for the given component: the outer loop counter-clockwise,
        /// the holes clockwise.
        /// </summary>
        private static IList<CurveLoop> BuildOrientedLoops(RoomBoundary component)
        {
            // Working on a clone leaves the component's own loop untouched. If IsCounterclockwise
            // or the reversal throws, the loop keeps its drawn direction.
            CurveLoop outer = CloneLoop(component.Boundary);
            try
            {
                if (!outer.IsCounterclockwise(XYZ.BasisZ))
                    outer = ReverseLoop(outer);
            }
            catch (System.Exception)
            {
            }

            List<CurveLoop> loops = new List<CurveLoop> { outer };
            foreach (CurveLoop hole in component.Loops)
            {
                CurveLoop normalized = CloneLoop(hole);
                try
                {
                    // Holes are turned clockwise, opposite to the outer loop, so their orientation
                    // marks them as openings.
                    if (normalized.IsCounterclockwise(XYZ.BasisZ))
                        normalized = ReverseLoop(normalized);
                }
                catch (System.Exception)
                {
                }
                loops.Add(normalized);
            }
            return loops;
        }

        /// <summary>
        /// Copies each writable parameter that has a value to the parameter with the same
        /// Definition on the target. Each parameter is tried separately, so a rejected value does
        /// not stop the rest.
        /// </summary>
        private static void CopyParameters(Element sourceElement, Element targetElement)
        {
            // Parameters with these built-in ids are never copied, even when writable.
            HashSet<long> skipParameterIds = new HashSet<long>
            {
                -1002050L,
                (long)BuiltInParameter.LEVEL_PARAM,
                -1001380L,
                (long)BuiltInParameter.HOST_AREA_COMPUTED,
                -1001953L,
                -1012806L
            };

            foreach (Parameter sourceParameter in sourceElement.Parameters)
            {
                try
                {
                    if (sourceParameter.IsReadOnly || !sourceParameter.HasValue)
                        continue;

                    if (skipParameterIds.Contains(ToLong(sourceParameter.Id)))
                        continue;

                    Parameter targetParameter = targetElement.get_Parameter(sourceParameter.Definition);
                    if (targetParameter == null || targetParameter.IsReadOnly)
                        continue;

                    // Values are copied in their stored form, so doubles stay in internal units on
                    // both sides. StorageType.None is skipped.
                    switch (sourceParameter.StorageType)
                    {
                        case StorageType.Double:
                            targetParameter.Set(sourceParameter.AsDouble());
                            break;
                        case StorageType.Integer:
                            targetParameter.Set(sourceParameter.AsInteger());
                            break;
                        case StorageType.String:
                            targetParameter.Set(sourceParameter.AsString());
                            break;
                        case StorageType.ElementId:
                            targetParameter.Set(sourceParameter.AsElementId());
                            break;
                        default:
                            break;
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns true only when this built-in parameter exists, has a value, stores an integer
        /// and equals 1. Any exception counts as false.
        /// </summary>
        private static bool IsStructural(Element floor)
        {
            try
            {
                Parameter parameter = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                return parameter != null && parameter.HasValue && parameter.StorageType == StorageType.Integer && parameter.AsInteger() == 1;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Always returns a list, possibly empty, and sets err on every path, including success;
        /// BuildFloorInfo stores that status as LoopSource.
        /// </summary>
        private static System.Collections.Generic.List<CurveLoop> GetBoundaryLoops(Document doc, Floor floor, out string err)
        {
            System.Collections.Generic.List<CurveLoop> loops = new System.Collections.Generic.List<CurveLoop>();
            Sketch sketch = GetSketch(doc, floor, out err);
            if (sketch == null)
                return loops;

            try
            {
                CurveArrArray profile = sketch.Profile;
                if (profile != null)
                {
                    foreach (CurveArray loop in profile)
                    {
                        // Each profile CurveArray becomes a CurveLoop of cloned curves. If Append
                        // rejects a curve, reading of the whole profile stops, but loops already
                        // read are kept and returned.
                        CurveLoop converted = new CurveLoop();
                        foreach (Curve curve in loop)
                            converted.Append(curve.Clone());

                        // Empty arrays are dropped.
                        if (GetCurves(converted).Count >= 1)
                            loops.Add(converted);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.AppendLine(Localization.Messages.oo() + ex.Message);
            }

            if (loops.Count > 0)
            {
                err = Localization.Messages.oP();
                return loops;
            }

            // Fallback: assemble the loops from the sketch's model curves.
            List<Curve> curves = new List<Curve>();
            foreach (ElementId elementId in GetSketchElementIds(floor, sketch))
            {
                ModelCurve modelCurve = doc.GetElement(elementId) as ModelCurve;
                if (modelCurve == null)
                    continue;

                try
                {
                    if (modelCurve.GeometryCurve != null)
                        curves.Add(modelCurve.GeometryCurve);
                }
                catch (System.Exception)
                {
                }
            }

            if (curves.Count == 0)
            {
                err = Localization.Messages.op();
                return loops;
            }

            double chain;
            // Curves are joined when endpoints lie within twice the application's short-curve
            // tolerance. If that tolerance cannot be read, 0.005 internal length units is used.
            try { chain = doc.Application.ShortCurveTolerance * 2.0; }
            catch (System.Exception) { chain = 0.005; }

            loops = ChainCurves(curves, chain, out int unconnected);
            if (loops.Count == 0)
            {
                err = Localization.Messages.oQ();
                return loops;
            }

            // Loops were found but some curves stayed unconnected, and the message includes their
            // count.
            err = (unconnected > 0)
                ? Localization.Messages.oR() + unconnected + Localization.Messages.BR()
                : Localization.Messages.oq();
            return loops;
        }

        /// <summary>
        /// Clears err, then sets it only when the floor has no sketch id or the id does not resolve
        /// to a Sketch.
        /// </summary>
        private static Sketch GetSketch(Document doc, Floor floor, out string err)
        {
            err = null;

            ElementId sketchId = floor.SketchId;
            if (sketchId == null || sketchId == ElementId.InvalidElementId)
            {
                err = Localization.Messages.@or();
                return null;
            }

            Sketch sketch = doc.GetElement(sketchId) as Sketch;
            if (sketch == null)
                err = Localization.Messages.oS();
            return sketch;
        }

        /// <summary>
        /// Returns every element of the sketch; the caller keeps only model curves.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ElementId> GetSketchElementIds(Floor floor, Sketch sketch)
        {
            return sketch.GetAllElements();
        }

        /// <summary>
        /// Assembles curves into closed boundary loops by always taking the unused curve whose endpoint
        /// is nearest to the current tip. A loop is kept only when it closes within the tolerance;
        /// <paramref name="unconnected"/> counts the curves that could not be turned into loops.
        /// </summary>
        internal static System.Collections.Generic.List<CurveLoop> ChainCurves(System.Collections.Generic.List<Curve> curves, double chainTolerance, out int unconnected)
        {
            unconnected = 0;
            System.Collections.Generic.List<CurveLoop> loops = new System.Collections.Generic.List<CurveLoop>();

            // Drop degenerate curves.
            System.Collections.Generic.List<Curve> pool = new System.Collections.Generic.List<Curve>();
            foreach (Curve c in curves)
            {
                if (c == null) continue;
                // Curves shorter than 1% of the tolerance are discarded; with the 0.005 fallback,
                // that means anything under 0.00005. If Length throws, the curve is kept.
                try { if (c.Length < chainTolerance * 0.01) continue; }
                catch (System.Exception) { }
                pool.Add(c);
            }

            // Each outer pass starts a new loop with the first unused curve in input order.
            while (pool.Count > 0)
            {
                System.Collections.Generic.List<Curve> loop = new System.Collections.Generic.List<Curve>();
                loop.Add(pool[0]);
                pool.RemoveAt(0);

                XYZ tip = loop[loop.Count - 1].GetEndPoint(1);

                while (pool.Count > 0)
                {
                    int bestIndex = -1;
                    double best = double.MaxValue;
                    bool bestForward = true;

                    // The linear scan on every step makes chaining quadratic in the curve count.
                    // The strict comparison keeps the earliest candidate on ties. bestForward is
                    // true when the candidate's start is at least as near as its end.
                    for (int i = 0; i < pool.Count; i++)
                    {
                        double ds = tip.DistanceTo(pool[i].GetEndPoint(0));
                        double de = tip.DistanceTo(pool[i].GetEndPoint(1));
                        double d = Math.Min(ds, de);
                        if (d >= best) continue;
                        best = d;
                        bestIndex = i;
                        bestForward = ds <= de;
                    }

                    // Growth stops when no endpoint is within tolerance; the chain may still
                    // qualify as closed below.
                    if (bestIndex < 0 || best > chainTolerance)
                        break;

                    Curve next = pool[bestIndex];
                    pool.RemoveAt(bestIndex);
                    // A curve matched by its end is reversed so it runs away from the tip. If
                    // reversal throws, the curve is added unreversed.
                    if (!bestForward)
                    {
                        try { next = next.CreateReversed(); }
                        catch (System.Exception) { }
                    }
                    loop.Add(next);
                    tip = loop[loop.Count - 1].GetEndPoint(1);
                }

                // Closure test: the start of the first curve must lie within tolerance of the
                // final tip. Otherwise every curve in the chain counts as unconnected; an open U
                // of three lines adds 3.
                if (loop[0].GetEndPoint(0).DistanceTo(tip) > chainTolerance)
                {
                    unconnected += loop.Count;
                    continue;
                }

                // CurveLoop.Append rejects a curve that does not continue from the previous one. A
                // gap the chaining tolerance accepted but Revit does not therefore puts the whole
                // chain into the unconnected count.
                CurveLoop closed = new CurveLoop();
                bool appended = true;
                foreach (Curve curve in loop)
                {
                    try
                    {
                        closed.Append(curve);
                    }
                    catch (System.Exception)
                    {
                        appended = false;
                        break;
                    }
                }

                if (appended)
                    loops.Add(closed);
                else
                    unconnected += loop.Count;
            }

            return loops;
        }

        /// <summary>
        /// Groups boundary loops into components by containment: loops at even nesting depth are outer
        /// boundaries, loops at odd depth are holes of their direct parent.
        /// </summary>
        internal static List<RoomBoundary> GroupLoops(List<CurveLoop> loops)
        {
            List<ProfileLoopNode> candidates = new List<ProfileLoopNode>();
            foreach (CurveLoop loop in loops)
            {
                // Each loop becomes a polygon of tessellated points, whose absolute shoelace area
                // and interior point drive the containment test.
                List<XYZ> sample = SamplePoints(GetCurves(loop));
                candidates.Add(new ProfileLoopNode
                {
                    Loop = loop,
                    Points = sample,
                    Area = Math.Abs(SignedArea(sample)),
                    InteriorPoint = GetInteriorPoint(sample)
                });
            }

            // A loop's parent is the smallest strictly larger loop containing its interior point.
            // For example, with outer A (area 100), hole B (20) inside A, and island C (5) inside
            // B, B's parent is A, C's parent is B, and A has none. Loops of equal area never nest.
            for (int i = 0; i < candidates.Count; i++)
            {
                int parent = -1;
                double parentArea = double.MaxValue;
                for (int j = 0; j < candidates.Count; j++)
                {
                    if (i == j || candidates[j].Area <= candidates[i].Area)
                    {
                        continue;
                    }
                    if (IsPointInPolygon(candidates[i].InteriorPoint, candidates[j].Points) && candidates[j].Area < parentArea)
                    {
                        parent = j;
                        parentArea = candidates[j].Area;
                    }
                }
                candidates[i].ParentIndex = parent;
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                int depth = 0;
                // Depth counts ancestors: A 0, B 1, C 2. The bound caps the walk at Count+1 steps.
                for (int parent = candidates[i].ParentIndex; parent >= 0 && depth <= candidates.Count; parent = candidates[parent].ParentIndex)
                {
                    depth++;
                }
                candidates[i].Depth = depth;
            }

            List<RoomBoundary> components = new List<RoomBoundary>();
            System.Collections.Generic.Dictionary<int, int> componentByOuter = new System.Collections.Generic.Dictionary<int, int>();
            for (int i = 0; i < candidates.Count; i++)
            {
                // Even depth marks an outer outline, so A and C each start a component, and
                // rawArea starts at the outline's own area. The map lets holes find their
                // component.
                if (candidates[i].Depth % 2 == 0)
                {
                    componentByOuter[i] = components.Count;
                    components.Add(new RoomBoundary
                    {
                        Boundary = candidates[i].Loop,
                        rawArea = candidates[i].Area
                    });
                }
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                // An odd-depth loop joins the component of its direct parent and its area is
                // subtracted; in the example, A ends with hole B and rawArea 100-20=80.
                if (candidates[i].Depth % 2 == 0 || candidates[i].ParentIndex < 0 || !componentByOuter.TryGetValue(candidates[i].ParentIndex, out int componentIndex))
                {
                    continue;
                }
                components[componentIndex].Loops.Add(candidates[i].Loop);
                components[componentIndex].rawArea -= candidates[i].Area;
            }

            return components;
        }

        internal static List<Curve> GetCurves(CurveLoop loop)
        {
            List<Curve> curves = new List<Curve>();
            foreach (Curve curve in loop)
            {
                curves.Add(curve);
            }
            return curves;
        }

        /// <summary>
        /// Drops the last tessellated point of each curve, because it coincides with the next
        /// curve's first point, giving a closed polygon without repeated vertices. A curve that
        /// cannot be tessellated contributes only its start point.
        /// </summary>
        internal static List<XYZ> SamplePoints(List<Curve> curves)
        {
            List<XYZ> points = new List<XYZ>();
            foreach (Curve curve in curves)
            {
                IList<XYZ> tessellated = null;
                try
                {
                    tessellated = curve.Tessellate();
                }
                catch (System.Exception)
                {
                }

                if (tessellated != null && tessellated.Count >= 2)
                {
                    for (int i = 0; i < tessellated.Count - 1; i++)
                    {
                        points.Add(tessellated[i]);
                    }
                    continue;
                }

                try
                {
                    points.Add(curve.GetEndPoint(0));
                }
                catch (System.Exception)
                {
                }
            }
            return points;
        }

        /// <summary>
        /// Shoelace formula on X and Y only, positive for counter-clockwise order. For example,
        /// (0,0),(2,0),(2,1),(0,1) sums to 4 and gives an area of 2. Fewer than 3 points give 0.
        /// </summary>
        private static double SignedArea(List<XYZ> points)
        {
            if (points.Count < 3)
            {
                return 0;
            }

            double sum = 0;
            for (int i = 0; i < points.Count; i++)
            {
                int next = (i + 1) % points.Count;
                sum += points[i].X * points[next].Y - points[next].X * points[i].Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Even-odd ray cast toward +X in the XY plane: each edge straddling the point's Y whose
        /// crossing lies right of the point toggles the result. Points lying exactly on an edge may
        /// land either way.
        /// </summary>
        private static bool IsPointInPolygon(XYZ point, List<XYZ> polygon)
        {
            if (polygon.Count < 3)
            {
                return false;
            }

            bool inside = false;
            double x = point.X;
            double y = point.Y;
            for (int i = 0; i < polygon.Count; i++)
            {
                int next = (i + 1) % polygon.Count;
                double xi = polygon[i].X;
                double yi = polygon[i].Y;
                double xj = polygon[next].X;
                double yj = polygon[next].Y;
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi + 1e-15) + xi)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Uses the vertex average when there are fewer than 3 samples or when the average lies
        /// inside the polygon. Otherwise, as for L or ring shapes, it scans horizontal lines
        /// between successive distinct vertex Ys and returns the midpoint between the two leftmost
        /// edge crossings. Z comes from the first sample.
        /// </summary>
        private static XYZ GetInteriorPoint(List<XYZ> samples)
        {
            if (samples.Count == 0)
            {
                return XYZ.Zero;
            }

            double z = samples[0].Z;
            XYZ point = new XYZ(samples.Average(p => p.X), samples.Average(p => p.Y), z);
            if (samples.Count < 3 || IsPointInPolygon(point, samples))
            {
                return point;
            }

            // For an L shape with vertex Ys 0, 1 and 3, the first scan line is y=0.5. The two
            // leftmost crossings bound the first inside span along that line.
            List<double> ys = samples.Select(p => p.Y).Distinct().OrderBy(y => y).ToList();
            for (int i = 0; i < ys.Count - 1; i++)
            {
                double midY = (ys[i] + ys[i + 1]) * 0.5;
                List<double> xs = new List<double>();
                for (int j = 0; j < samples.Count; j++)
                {
                    int next = (j + 1) % samples.Count;
                    double yj = samples[j].Y;
                    double yk = samples[next].Y;
                    if ((yj > midY) == (yk > midY))
                    {
                        continue;
                    }
                    double xj = samples[j].X;
                    double xk = samples[next].X;
                    xs.Add(xj + (xk - xj) * (midY - yj) / (yk - yj));
                }

                if (xs.Count >= 2)
                {
                    xs.Sort();
                    return new XYZ((xs[0] + xs[1]) * 0.5, midY, z);
                }
            }

            // Reached only when no scan line had two crossings; the outside average is returned as
            // is.
            return point;
        }

        /// <summary>
        /// Copies a loop curve by curve; if a curve cannot be cloned the original reference is kept.
        /// </summary>
        private static CurveLoop CloneLoop(CurveLoop loop)
        {
            CurveLoop copy = new CurveLoop();
            foreach (Curve curve in GetCurves(loop))
            {
                try
                {
                    copy.Append(curve.Clone());
                }
                catch (System.Exception)
                {
                    copy.Append(curve);
                }
            }
            return copy;
        }

        /// <summary>Reverses the curve order and flips each curve's start/end.</summary>
        private static CurveLoop ReverseLoop(CurveLoop loop)
        {
            List<Curve> curves = GetCurves(loop);
            curves.Reverse();

            CurveLoop reversed = new CurveLoop();
            foreach (Curve curve in curves)
            {
                try
                {
                    reversed.Append(curve.CreateReversed());
                }
                catch (System.Exception)
                {
                    // A curve that cannot be reversed is appended as it is. Any exception from
                    // Append reaches BuildOrientedLoops, which then keeps the loop as drawn.
                    reversed.Append(curve);
                }
            }
            return reversed;
        }

        /// <summary>
        /// Prefers the element's LevelId and falls back to a built-in level parameter. Returns
        /// InvalidElementId when neither yields a level, or when the parameter itself holds that
        /// value.
        /// </summary>
        private static ElementId GetLevelId(Element source)
        {
            try
            {
                ElementId elementId = source.LevelId;
                if (elementId != null && elementId != ElementId.InvalidElementId)
                    return elementId;
            }
            catch (System.Exception)
            {
            }

            try
            {
                Parameter parameter = source.get_Parameter(BuiltInParameter.LEVEL_PARAM);
                if (parameter != null && parameter.HasValue)
                    return parameter.AsElementId();
            }
            catch (System.Exception)
            {
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns the placeholder from Messages.E when no level id resolves or the id points to no
        /// element.
        /// </summary>
        private static string GetLevelName(Document doc, Element source)
        {
            ElementId levelId = GetLevelId(source);
            if (levelId == ElementId.InvalidElementId)
                return Localization.Messages.E();

            Element level = doc.GetElement(levelId);
            if (level == null)
                return Localization.Messages.E();
            return level.Name;
        }

        /// <summary>
        /// Any failure, including a missing type, yields the same placeholder from Messages.E.
        /// </summary>
        private static string GetTypeName(Document doc, Element source)
        {
            try
            {
                Element type = doc.GetElement(source.GetTypeId());
                return type != null ? type.Name : Localization.Messages.E();
            }
            catch (System.Exception)
            {
                return Localization.Messages.E();
            }
        }

        /// <summary>
        /// Ids stored in ZoneGroup and ZoneCounts go through this pair, so RecreateFloors can turn
        /// them back into ElementId with ToElementId.
        /// </summary>
        private static long ToLong(ElementId id)
        {
            return ApartmentBuckets.ElementIdConverter.ToLong(id);
        }

        private static ElementId ToElementId(long value)
        {
            return ApartmentBuckets.ElementIdConverter.ToElementId(value);
        }

        /// <summary>Scratch record for grouping boundary loops by containment parent.</summary>
        private sealed class ProfileLoopNode
        {
            public CurveLoop Loop;
            public System.Collections.Generic.List<XYZ> Points;
            public double Area;
            /// <summary>
            /// Holds the result of GetInteriorPoint, a point inside the loop.
            /// </summary>
            public XYZ InteriorPoint;
            /// <summary>
            /// Number of containing ancestors: even means outer outline, odd means hole.
            /// </summary>
            public int Depth;
            /// <summary>
            /// -1 means no larger loop contains this one.
            /// </summary>
            public int ParentIndex = -1;
        }
    }
}
