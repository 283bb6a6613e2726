/*
 * Finds Revit link instances and collects the elements of linked models that a host view would
 * show. CollectLinkSources groups instances by linked document into LinkSource entries that hold
 * instance ids as longs. FindLinkedDocument and GetLinkedElements turn those ids back into
 * instances through ElementIdConverter. GetLinkedElements picks one of three scopes: the whole
 * linked model when there is no view, the linked view when the link is shown by linked view, or
 * otherwise the whole model filtered by host-view category visibility and by the section or crop
 * box mapped through the link transform. Revit API errors are logged or swallowed and give empty
 * or default results.
 */
namespace ApartmentBuckets
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using IdsIfcValidator.Core;
    using ApartmentValidation;
    using Localization;

    internal static class RevitLinkHelper
    {
        #region Revit link discovery

        /// <summary>Revit links visible in the given view (null = whole document), grouped by source path.</summary>
        public static List<LinkSource> CollectLinkSources(Document document, View view)
        {
            List<LinkSource> sources = new List<LinkSource>();
            if (document == null)
            {
                return sources;
            }

            List<RevitLinkInstance> instances;
            try
            {
                // With a view, the view-scoped collector returns only link instances visible in
                // that view. Without one, every link instance in the document is taken.
                instances = ((view != null) ? new FilteredElementCollector(document, view.Id) : new FilteredElementCollector(document)).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            }
            catch (Exception ex)
            {
                Logger.AppendException(Messages.aiS(), ex);
                return sources;
            }

            Dictionary<string, LinkSource> byKey = new Dictionary<string, LinkSource>(StringComparer.OrdinalIgnoreCase);
            foreach (RevitLinkInstance instance in instances)
            {
                Document linkDocument = null;
                // An unloaded link, or a GetLinkDocument call that throws, leaves linkDocument
                // null; the link is then still listed, but as unavailable.
                try { linkDocument = instance.GetLinkDocument(); } catch { }

                string linkName = GetLinkName(instance);
                // Loaded links are keyed by document path, or by title when the document has no
                // path. Unloaded links are keyed by a Messages prefix plus the link name. Keys
                // compare case-insensitively, so several placements of the same file share one
                // LinkSource.
                string key = (linkDocument != null) ? GetDocumentKey(linkDocument) : Messages.ais() + linkName;

                LinkSource source;
                if (!byKey.TryGetValue(key, out source))
                {
                    // The first instance seen for a key creates the entry. Unloaded links start
                    // unavailable, with a status message, and not included.
                    source = new LinkSource
                    {
                        Key = key,
                        Name = (linkDocument != null) ? linkDocument.Title : linkName,
                        Available = (linkDocument != null),
                        Status = (linkDocument != null) ? Messages.e() : Messages.aiT(),
                        Include = (linkDocument != null)
                    };
                    byKey[key] = source;
                    sources.Add(source);
                }
                // Every instance id is kept, so later lookups can fall back to another placement
                // when the first one no longer resolves.
                source.InstanceIds.Add(ElementIdConverter.ToLong(instance.Id));
            }

            // The list keeps discovery order until here and is then sorted by display name using
            // the current culture.
            return sources.OrderBy(x => x.Name, StringComparer.CurrentCulture).ToList();
        }

        /// <returns>First loaded document of the link's instances, or null.</returns>
        public static Document FindLinkedDocument(Document document, LinkSource source)
        {
            // Ids that no longer resolve to a link instance are skipped, as are instances whose
            // document throws or is not loaded. If none of them yields a document, the result is
            // null.
            foreach (long id in source.InstanceIds)
            {
                RevitLinkInstance instance = document.GetElement(ElementIdConverter.ToElementId(id)) as RevitLinkInstance;
                if (instance == null)
                {
                    continue;
                }
                try
                {
                    Document linkDocument = instance.GetLinkDocument();
                    if (linkDocument != null)
                    {
                        return linkDocument;
                    }
                }
                catch { }
            }
            return null;
        }
        #endregion

        #region Linked model elements

        /// <summary>Elements of a linked model: those of the linked view when the link is shown by linked view, otherwise the whole model filtered by the host view.</summary>
        public static List<Element> GetLinkedElements(Document document, View view, LinkSource source, Document linkDocument, out string scope)
        {
            // scope is always assigned, so the early returns still leave the caller with a value.
            scope = Messages.e();
            List<Element> elements = new List<Element>();
            if (linkDocument == null)
            {
                return elements;
            }

            // Only the first id that still resolves supplies the link overrides and the transform;
            // the other placements of the same source are not used here.
            RevitLinkInstance instance = source.InstanceIds.Select(id => document.GetElement(ElementIdConverter.ToElementId(id)) as RevitLinkInstance).FirstOrDefault(i => i != null);
            if (instance == null)
            {
                return elements;
            }

            if (view == null)
            {
                try
                {
                    scope = Messages.ait();
                    // With no view, the result is every non-type, view-independent element that
                    // has a category, with no visibility filtering.
                    return new FilteredElementCollector(linkDocument).WhereElementIsNotElementType().WhereElementIsViewIndependent().ToElements().Where(e => e.Category != null).ToList();
                }
                catch (Exception ex)
                {
                    Logger.AppendException(Messages.aiU(), ex);
                    return elements;
                }
            }

            View linkedView = FindLinkedView(view, instance, linkDocument);
            if (linkedView != null)
            {
                try
                {
                    // The collector scoped to the linked view already applies that view's own
                    // visibility, so no host filtering follows. A failure here is logged and falls
                    // through to the host-view path below.
                    elements = new FilteredElementCollector(linkDocument, linkedView.Id).WhereElementIsNotElementType().ToElements().Where(e => e.Category != null).ToList();
                    scope = Messages.aiu() + linkedView.Name + Messages.BN();
                    return elements;
                }
                catch (Exception ex)
                {
                    Logger.AppendException(Messages.aiV(), ex);
                }
            }

            List<Element> candidates;
            try
            {
                candidates = new FilteredElementCollector(linkDocument).WhereElementIsNotElementType().WhereElementIsViewIndependent().ToElements().Where(e => e.Category != null).ToList();
            }
            catch (Exception ex)
            {
                Logger.AppendException(Messages.aiU(), ex);
                return elements;
            }

            // The cache is keyed by category id and shared across the loop, so each category's
            // visibility is looked up once per call.
            Dictionary<long, bool> hiddenCategories = new Dictionary<long, bool>();
            SectionBoxFilter boxFilter = SectionBoxFilter.Create(view, instance);
            foreach (Element element in candidates)
            {
                if (IsHiddenByHostView(view, element, hiddenCategories))
                {
                    continue;
                }
                // A null filter means neither a section box nor a crop box is active, so every
                // element not hidden by category is kept.
                if (boxFilter == null || boxFilter.IsWithinBox(element))
                {
                    elements.Add(element);
                }
            }
            // The scope text records whether box filtering was applied in addition to category
            // visibility.
            scope = (boxFilter != null) ? Messages.aiW() : Messages.aiv();
            return elements;
        }

        /// <summary>The linked model's view chosen in the host view's link display settings ("By linked view").</summary>
        private static View FindLinkedView(View view, RevitLinkInstance instance, Document linkDocument)
        {
            try
            {
                // A null result, a display mode other than ByLinkView, or an invalid linked view
                // id all give null, so the caller uses host-view filtering instead.
                RevitLinkGraphicsSettings settings = view.GetLinkOverrides(instance.Id);
                if (settings == null)
                {
                    return null;
                }
                if (settings.LinkVisibilityType != LinkVisibility.ByLinkView)
                {
                    return null;
                }
                ElementId viewId = settings.LinkedViewId;
                if (viewId == null || viewId == ElementId.InvalidElementId)
                {
                    return null;
                }
                // The view id belongs to the linked document, so it is resolved there and not in
                // the host.
                return linkDocument.GetElement(viewId) as View;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Revit's "By Host View" rule: element's category hidden in the host view.</summary>
        private static bool IsHiddenByHostView(View view, Element element, Dictionary<long, bool> cache)
        {
            try
            {
                Category category = element.Category;
                if (category == null)
                {
                    // Elements without a category count as hidden.
                    return true;
                }
                long categoryId = ElementIdConverter.ToLong(category.Id);
                bool hidden;
                if (cache.TryGetValue(categoryId, out hidden))
                {
                    return hidden;
                }
                // A hidden category counts only where that category allows visibility control in
                // the view. The answer is cached whether it is true or false.
                hidden = category.get_AllowsVisibilityControl(view) && view.GetCategoryHidden(category.Id);
                cache[categoryId] = hidden;
                return hidden;
            }
            catch
            {
                // On any error the element is treated as visible.
                return false;
            }
        }

        private static string GetDocumentKey(Document document)
        {
            string path = Messages.e();
            // Reading PathName may throw. When the path ends up with no characters, the key
            // becomes a Messages prefix plus the document title, so unsaved documents still get a
            // key.
            try { path = document.PathName ?? Messages.e(); } catch { }
            return (path.Length > 0) ? path : (Messages.aiw() + document.Title);
        }

        private static string GetLinkName(RevitLinkInstance instance)
        {
            try
            {
                // Prefers the link type's name, then the instance name, then a fixed Messages
                // text. The Messages text is also used when any lookup throws.
                RevitLinkType linkType = instance.Document.GetElement(instance.GetTypeId()) as RevitLinkType;
                if (linkType != null && !string.IsNullOrEmpty(linkType.Name))
                {
                    return linkType.Name;
                }
                return instance.Name ?? Messages.aiX();
            }
            catch
            {
                return Messages.aiX();
            }
        }

        /// <summary>
        /// Axis-aligned box in host model coordinates, together with the link's total transform. An
        /// element is tested by mapping its bounding box from link space into host space and
        /// checking whether the two boxes overlap.
        /// </summary>
        private sealed class SectionBoxFilter
        {
            private readonly XYZ min;
            private readonly XYZ max;
            private readonly Transform linkTransform;

            private SectionBoxFilter(XYZ min, XYZ max, Transform linkTransform)
            {
                this.min = min;
                this.max = max;
                this.linkTransform = linkTransform;
            }

            public static SectionBoxFilter Create(View view, RevitLinkInstance instance)
            {
                try
                {
                    // The total transform maps coordinates in the linked model to host
                    // coordinates.
                    Transform transform = instance.GetTotalTransform();
                    View3D view3D = view as View3D;
                    // A 3D view's active section box takes priority over the crop box. Each box
                    // carries its own transform, so its corners are first mapped into model
                    // coordinates.
                    if (view3D != null && view3D.IsSectionBoxActive)
                    {
                        BoundingBoxXYZ sectionBox = view3D.GetSectionBox();
                        Tuple<XYZ, XYZ> sectionBounds = TransformBounds(sectionBox.Transform, sectionBox.Min, sectionBox.Max);
                        return new SectionBoxFilter(sectionBounds.Item1, sectionBounds.Item2, transform);
                    }
                    if (view.CropBoxActive)
                    {
                        BoundingBoxXYZ cropBox = view.CropBox;
                        Tuple<XYZ, XYZ> cropBounds = TransformBounds(cropBox.Transform, cropBox.Min, cropBox.Max);
                        return new SectionBoxFilter(cropBounds.Item1, cropBounds.Item2, transform);
                    }
                }
                catch (Exception ex)
                {
                    Logger.AppendException(Messages.aSJ(), ex);
                }
                // Returns null when neither box is active or reading them failed, and the caller
                // then skips box filtering.
                return null;
            }

            public bool IsWithinBox(Element element)
            {
                try
                {
                    // get_BoundingBox(null) asks for the model box rather than one for a
                    // particular view. Elements without a box, and any error, are kept.
                    BoundingBoxXYZ box = element.get_BoundingBox(null);
                    if (box == null)
                    {
                        return true;
                    }
                    // The element box's transform is combined with the link transform so the
                    // corners land in host coordinates. Two axis-aligned boxes overlap when, on
                    // every axis, the element's minimum is at most the box's maximum and its
                    // maximum is at least the box's minimum. For example, element X 5..8 against
                    // box X 0..6 passes, while 7..8 fails.
                    Tuple<XYZ, XYZ> bounds = TransformBounds(linkTransform.Multiply(box.Transform), box.Min, box.Max);
                    return bounds.Item1.X <= this.max.X && bounds.Item2.X >= min.X
                        && bounds.Item1.Y <= this.max.Y && bounds.Item2.Y >= min.Y
                        && bounds.Item1.Z <= this.max.Z && bounds.Item2.Z >= min.Z;
                }
                catch
                {
                    return true;
                }
            }

            private static Tuple<XYZ, XYZ> TransformBounds(Transform transform, XYZ low, XYZ high)
            {
                // All eight corners are transformed because a rotation can move any corner to an
                // extreme; the result is the axis-aligned box around them. For example, a 90°
                // rotation about Z turns X 0..2, Y 0..1 into X -1..0, Y 0..2.
                XYZ[] corners =
                {
                    new XYZ(low.X, low.Y, low.Z), new XYZ(high.X, low.Y, low.Z), new XYZ(low.X, high.Y, low.Z), new XYZ(high.X, high.Y, low.Z),
                    new XYZ(low.X, low.Y, high.Z), new XYZ(high.X, low.Y, high.Z), new XYZ(low.X, high.Y, high.Z), new XYZ(high.X, high.Y, high.Z)
                };
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (XYZ corner in corners)
                {
                    XYZ point = transform.OfPoint(corner);
                    minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
                    minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
                    minZ = Math.Min(minZ, point.Z); maxZ = Math.Max(maxZ, point.Z);
                }
                return Tuple.Create(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
            }
        }
        #endregion
    }
}
