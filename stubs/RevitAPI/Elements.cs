// Stand-in for the Revit API (not Revit): ids, elements, categories and the in-memory document that holds them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }
        public int IntegerValue => (int)Value;

        public bool Equals(ElementId other) => !ReferenceEquals(other, null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>A location of an element: a point or a curve.</summary>
    public abstract class Location
    {
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
    }

    public class Element
    {
        private string _name = string.Empty;

        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public Document Document { get; set; }
        public virtual string Name { get => _name; set => _name = value ?? string.Empty; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        /// <summary>The id of the element's type (what GetTypeId returns).</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public string UniqueId { get; set; }
        public bool Pinned { get; set; }
        public Location Location { get; set; }
        public ParameterSet Parameters { get; } = new ParameterSet();
        /// <summary>The box get_BoundingBox returns (null when the element has none).</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        /// <summary>The geometry get_Geometry returns (null when the element has none).</summary>
        public GeometryElement Geometry { get; set; }
        internal bool Deleted { get; set; }

        public bool IsValidObject => !Deleted;

        /// <summary>The category an element of this class gets when it is added without one.</summary>
        protected internal virtual BuiltInCategory DefaultCategory => BuiltInCategory.INVALID;

        public ElementId GetTypeId() => TypeId;

        public Parameter LookupParameter(string name)
            => Parameters.FirstOrDefault(p => string.Equals(p.Definition?.Name, name, StringComparison.Ordinal));

        public Parameter get_Parameter(BuiltInParameter parameterId)
            => Parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

        /// <summary>This element's parameter of the same definition (same built-in id, else same name).</summary>
        public Parameter get_Parameter(Definition definition)
            => definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID ? get_Parameter(d.BuiltInParameter) : LookupParameter(definition?.Name);

        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public bool IsHidden(View view) => view != null && view.HiddenElementIds.Contains(Id);

        public GeometryElement get_Geometry(Options options) => Geometry;

        /// <summary>The element this one belongs to (a sketch's floor, a boundary line's sketch).</summary>
        public ElementId OwnerId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Adds a parameter named <paramref name="name"/> holding <paramref name="value"/> (string, double, int, bool or ElementId).</summary>
        public Parameter AddParameter(string name, object value) => AddParameter(new Parameter(this, new InternalDefinition(name), value));

        /// <summary>Adds a built-in parameter holding <paramref name="value"/>.</summary>
        public Parameter AddParameter(BuiltInParameter builtIn, object value)
            => AddParameter(new Parameter(this, new InternalDefinition(builtIn.ToString(), builtIn), value));

        public Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            Parameters.Add(parameter);
            return parameter;
        }

        public override string ToString() => GetType().Name + " " + Id + " " + Name;
    }

    public class ElementType : Element
    {
    }

    public class ParameterSet : List<Parameter>
    {
        public int Size => Count;
        public bool IsEmpty => Count == 0;
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public bool Contains(Element element) => _items.Contains(element);
        public bool Erase(Element element) => _items.Remove(element);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Category
    {
        internal Category(BuiltInCategory builtIn, string name)
        {
            BuiltInCategory = builtIn;
            Id = new ElementId((long)builtIn);
            Name = name;
        }

        public ElementId Id { get; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        public bool AllowsBoundParameters { get; set; } = true;
        public bool get_AllowsVisibilityControl(View view) => true;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document?.Settings.Categories.get_Item(categoryId);
        public static Category GetCategory(Document document, ElementId categoryId)
            => document?.Settings.Categories.get_Item((BuiltInCategory)(int)categoryId.Value);

        public override string ToString() => Name;
    }

    /// <summary>The document's categories; one object per built-in category, made when first asked for.</summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> _items = new Dictionary<BuiltInCategory, Category>();

        public int Size => _items.Count;

        public Category get_Item(BuiltInCategory builtIn)
        {
            if (builtIn == BuiltInCategory.INVALID || !Enum.IsDefined(typeof(BuiltInCategory), builtIn)) return null;
            if (!_items.TryGetValue(builtIn, out Category category))
            {
                string name = builtIn.ToString();
                category = new Category(builtIn, name.StartsWith("OST_", StringComparison.Ordinal) ? name.Substring(4) : name);
                _items[builtIn] = category;
            }
            return category;
        }

        public Category get_Item(string name) => this.FirstOrDefault(c => c.Name == name);

        public IEnumerator<Category> GetEnumerator()
        {
            foreach (BuiltInCategory builtIn in Enum.GetValues(typeof(BuiltInCategory)))
            {
                Category category = get_Item(builtIn);
                if (category != null) yield return category;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class ProjectInfo : Element
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_ProjectInformation;
    }

    /// <summary>The in-memory model: a list of elements with ids. Build one with <see cref="Add{T}"/>.</summary>
    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private long _nextId = 1;

        public Document()
        {
            Create = new Creation.Document(this);
            Application = new ApplicationServices.Application();
            ParameterBindings = new BindingMap(this);
            ProjectInformation = Add(new ProjectInfo());
        }

        public string Title { get; set; } = "Project";
        public string PathName { get; set; } = string.Empty;
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public View ActiveView { get; set; }
        public Settings Settings { get; } = new Settings();
        public ProjectInfo ProjectInformation { get; }
        public BindingMap ParameterBindings { get; }
        public Creation.Document Create { get; }
        public ApplicationServices.Application Application { get; set; }
        public WorksetTable WorksetTable { get; } = new WorksetTable();
        /// <summary>Set while a transaction is open.</summary>
        public bool IsModifiable => OpenTransaction != null;
        internal Transaction OpenTransaction { get; set; }

        /// <summary>Every element of the document, in the order added.</summary>
        public IReadOnlyList<Element> Elements => _elements;

        /// <summary>Adds an element: gives it the next id (unless it has one), sets its Document and default category.</summary>
        public T Add<T>(T element) where T : Element
        {
            if (element.Id == null || element.Id == ElementId.InvalidElementId) element.Id = new ElementId(_nextId++);
            else if (element.Id.Value >= _nextId) _nextId = element.Id.Value + 1;
            element.Document = this;
            element.Deleted = false;
            if (element.Category == null && element.DefaultCategory != BuiltInCategory.INVALID)
                element.Category = Settings.Categories.get_Item(element.DefaultCategory);
            if (string.IsNullOrEmpty(element.UniqueId)) element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.Value.ToString("x8", CultureInfo.InvariantCulture);
            foreach (Parameter parameter in element.Parameters) parameter.Element = element;
            _elements.Add(element);
            ParameterBindings.AddBoundParameters(element);
            return element;
        }

        /// <summary>Adds a category-bearing element of category <paramref name="category"/>.</summary>
        public T Add<T>(T element, BuiltInCategory category) where T : Element
        {
            element.Category = Settings.Categories.get_Item(category);
            return Add(element);
        }

        public Element GetElement(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId) return null;
            for (int i = 0; i < _elements.Count; i++) if (_elements[i].Id == id) return _elements[i];
            return null;
        }

        public Element GetElement(string uniqueId) => _elements.FirstOrDefault(e => e.UniqueId == uniqueId);

        /// <summary>Removes the element and the elements it owns; returns every id removed.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var removed = new List<ElementId>();
            Element element = GetElement(elementId);
            if (element == null) throw new Exceptions.ArgumentException("The element does not exist in the document.");
            RemoveWithDependents(element, removed);
            return removed;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var removed = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
            {
                Element element = GetElement(id);
                if (element != null) RemoveWithDependents(element, removed);
            }
            return removed;
        }

        private void RemoveWithDependents(Element element, List<ElementId> removed)
        {
            if (!_elements.Remove(element)) return;
            element.Deleted = true;
            removed.Add(element.Id);
            foreach (Element owned in _elements.Where(e => e.OwnerId == element.Id).ToList()) RemoveWithDependents(owned, removed);
        }

        public void Regenerate() { }

        public WorksetTable GetWorksetTable() => WorksetTable;

        public override string ToString() => Title;

        internal List<Element> SnapshotElements() => new List<Element>(_elements);

        internal void RestoreElements(List<Element> elements)
        {
            foreach (Element e in _elements) if (!elements.Contains(e)) e.Deleted = true;
            _elements.Clear();
            _elements.AddRange(elements);
            foreach (Element e in _elements) e.Deleted = false;
        }
    }

    public class Level : Element
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Levels;
        /// <summary>Elevation in feet.</summary>
        public double Elevation { get; set; }
    }

    /// <summary>A placed family instance (a door, a window...); Host is the element it sits in.</summary>
    public class FamilyInstance : Element
    {
        public Element Host { get; set; }
    }

    public class Wall : Element
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Walls;
    }

    public class WallType : ElementType
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Walls;
        public WallKind Kind { get; set; } = WallKind.Basic;
        public WallFunction Function { get; set; } = WallFunction.Interior;
        public double Width { get; set; }
    }

    public class Floor : Element
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Floors;

        /// <summary>The sketch holding the floor's boundary.</summary>
        public ElementId SketchId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Makes a floor on <paramref name="levelId"/> from the loops; its sketch holds the loops' curves.</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (document == null) throw new Exceptions.ArgumentNullException("document");
            if (profile == null || profile.Count == 0) throw new Exceptions.ArgumentException("The profile is empty.");
            foreach (CurveLoop loop in profile)
                if (loop == null || loop.IsOpen()) throw new Exceptions.ArgumentException("The profile loops must be closed.");
            var floor = document.Add(new Floor { TypeId = floorTypeId, LevelId = levelId });
            var sketch = document.Add(new Sketch { OwnerId = floor.Id });
            foreach (CurveLoop loop in profile)
            {
                var array = new CurveArray();
                foreach (Curve curve in loop)
                {
                    array.Append(curve.Clone());
                    document.Add(new ModelCurve { GeometryCurve = curve.Clone(), OwnerId = sketch.Id, LevelId = levelId }, BuiltInCategory.OST_SketchLines);
                }
                sketch.Profile.Append(array);
            }
            floor.SketchId = sketch.Id;
            floor.AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, CurveLoop.AreaOf(profile)).IsReadOnly = true;
            return floor;
        }

        /// <summary>As the plain overload; the structural flag goes into FLOOR_PARAM_IS_STRUCTURAL (slope is not modelled).</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Curve slopeArrow, double slope)
        {
            Floor floor = Create(document, profile, floorTypeId, levelId);
            floor.AddParameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, isStructural ? 1 : 0);
            return floor;
        }
    }

    public class Sketch : Element
    {
        public CurveArrArray Profile { get; set; } = new CurveArrArray();
        public SketchPlane SketchPlane { get; set; }

        /// <summary>The elements the sketch owns (its lines).</summary>
        public IList<ElementId> GetAllElements()
            => Document == null ? new List<ElementId>() : Document.Elements.Where(e => e.OwnerId == Id).Select(e => e.Id).ToList();
    }

    public class SketchPlane : Element
    {
        public Plane Plane { get; set; }
        public Plane GetPlane() => Plane;

        public static SketchPlane Create(Document document, Plane plane)
            => document.Add(new SketchPlane { Plane = plane });
    }

    public class ModelCurve : Element
    {
        public Curve GeometryCurve { get; set; }
        public SketchPlane SketchPlane { get; set; }
    }

    public class RevitLinkType : ElementType
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_RvtLinks;
        public bool Loaded { get; set; } = true;
        public static bool IsLoaded(Document document, ElementId typeId) => (document?.GetElement(typeId) as RevitLinkType)?.Loaded ?? false;
    }

    public class RevitLinkInstance : Element
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_RvtLinks;
        /// <summary>The linked model (null when the link is not loaded).</summary>
        public Document LinkDocument { get; set; }
        /// <summary>Placement of the link in the host model.</summary>
        public Transform Transform { get; set; } = Transform.Identity;
        public Document GetLinkDocument() => LinkDocument;
        public Transform GetTotalTransform() => Transform;
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId other) => !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(WorksetId a, WorksetId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }

    public class Workset
    {
        public Workset(WorksetId id, string name, WorksetKind kind = WorksetKind.UserWorkset) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; set; }
        public WorksetKind Kind { get; set; }
        public bool IsOpen { get; set; } = true;
    }

    public class WorksetTable
    {
        public List<Workset> Worksets { get; } = new List<Workset>();
        public Workset GetWorkset(WorksetId id) => Worksets.FirstOrDefault(w => w.Id == id);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The document's element-making helpers (Document.Create).</summary>
    public class Document
    {
        private readonly DB.Document _document;
        internal Document(DB.Document document) { _document = document; }

        public DB.Area NewArea(ViewPlan areaView, UV point)
        {
            var area = _document.Add(new DB.Area
            {
                LevelId = areaView.GenLevel?.Id ?? areaView.LevelId,
                AreaSchemeId = areaView.AreaScheme?.Id ?? ElementId.InvalidElementId,
                Location = new LocationPoint(new XYZ(point.U, point.V, areaView.GenLevel?.Elevation ?? 0)),
            });
            return area;
        }

        public ModelCurve NewAreaBoundaryLine(SketchPlane sketchPlane, Curve geometryCurve, ViewPlan areaView)
            => _document.Add(new ModelCurve
            {
                GeometryCurve = geometryCurve,
                SketchPlane = sketchPlane,
                OwnerViewId = areaView.Id,
                LevelId = areaView.GenLevel?.Id ?? areaView.LevelId,
            }, BuiltInCategory.OST_AreaSchemeLines);
    }

    /// <summary>The application's object-making helpers (Application.Create).</summary>
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}
