// Stand-in for the Revit API (not Revit): parameters, definitions, shared parameter files, bindings and unit ids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Parameter
    {
        private object _value;

        /// <summary>A parameter of <paramref name="element"/> holding <paramref name="value"/>; the storage type follows the value
        /// (string, double, int/long/bool as integer, ElementId). A null value gives an empty string parameter.</summary>
        public Parameter(Element element, Definition definition, object value)
        {
            Element = element;
            Definition = definition;
            switch (value)
            {
                case null: StorageType = StorageType.String; break;
                case string s: StorageType = StorageType.String; _value = s; HasValue = true; break;
                case double d: StorageType = StorageType.Double; _value = d; HasValue = true; break;
                case float f: StorageType = StorageType.Double; _value = (double)f; HasValue = true; break;
                case bool b: StorageType = StorageType.Integer; _value = b ? 1 : 0; HasValue = true; break;
                case int i: StorageType = StorageType.Integer; _value = i; HasValue = true; break;
                case long l: StorageType = StorageType.Integer; _value = (int)l; HasValue = true; break;
                case ElementId id: StorageType = StorageType.ElementId; _value = id; HasValue = true; break;
                default: throw new System.ArgumentException("Unsupported parameter value type " + value.GetType().Name);
            }
            if (definition != null && definition.DataType == null) definition.DataType = DefaultSpec(StorageType);
        }

        /// <summary>An empty parameter of the given storage type.</summary>
        public Parameter(Element element, Definition definition, StorageType storageType)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            if (definition != null && definition.DataType == null) definition.DataType = DefaultSpec(storageType);
        }

        public Definition Definition { get; set; }
        public Element Element { get; set; }
        public StorageType StorageType { get; set; }
        public bool HasValue { get; set; }
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// Project parameters added through BindingMap.Insert get an InternalDefinition whose Id
        /// stays invalid, so this gives InvalidElementId for them, while in Revit such a parameter
        /// carries the id of its ParameterElement.
        /// </summary>
        public ElementId Id => (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        public bool IsShared => (Definition as ExternalDefinition)?.GUID != null || (Definition as InternalDefinition)?.SharedGuid != null;

        public Guid GUID
        {
            get
            {
                if (Definition is ExternalDefinition external) return external.GUID;
                if (Definition is InternalDefinition internalDefinition && internalDefinition.SharedGuid.HasValue) return internalDefinition.SharedGuid.Value;
                throw new Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
            }
        }

        internal object RawValue { get => _value; set => _value = value; }

        public string AsString() => StorageType == StorageType.String && HasValue ? (string)_value : null;
        public double AsDouble() => StorageType == StorageType.Double && HasValue ? (double)_value : 0d;
        public int AsInteger() => StorageType == StorageType.Integer && HasValue ? (int)_value : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId && HasValue ? (ElementId)_value : ElementId.InvalidElementId;

        /// <summary>The value as displayed: areas in m², lengths in mm, other numbers as they are, element ids as the element's name.</summary>
        public string AsValueString()
        {
            // The display units are fixed here: square metres and cubic metres with two decimals,
            // and whole millimetres. Revit formats by the document's unit settings instead.
            if (!HasValue) return null;
            switch (StorageType)
            {
                case StorageType.String: return (string)_value;
                case StorageType.Integer:
                    return Definition?.GetDataType() == SpecTypeId.Boolean.YesNo ? ((int)_value != 0 ? "Yes" : "No") : ((int)_value).ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    ElementId id = (ElementId)_value;
                    return Element?.Document?.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? null : id.ToString());
                case StorageType.Double:
                    ForgeTypeId spec = Definition?.GetDataType();
                    double value = (double)_value;
                    if (spec == SpecTypeId.Area) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.SquareMeters).ToString("0.00", CultureInfo.InvariantCulture) + " m²";
                    if (spec == SpecTypeId.Length) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters).ToString("0", CultureInfo.InvariantCulture);
                    if (spec == SpecTypeId.Volume) return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.CubicMeters).ToString("0.00", CultureInfo.InvariantCulture) + " m³";
                    return value.ToString("0.###", CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        /// <summary>
        /// None of the setters checks for an open transaction, whereas Revit throws
        /// ModificationOutsideTransactionException outside one. A wrong storage type or a read-only
        /// parameter just gives false here.
        /// </summary>
        public bool Set(string value) => SetRaw(StorageType.String, value);
        public bool Set(double value) => SetRaw(StorageType.Double, value);
        public bool Set(int value) => SetRaw(StorageType.Integer, value);
        public bool Set(ElementId value) => SetRaw(StorageType.ElementId, value);

        /// <summary>Reads a displayed number back (leading number, in the display units of AsValueString).</summary>
        public bool SetValueString(string text)
        {
            // Only the leading run of digits, dots, commas and minus signs is read, and it is
            // taken in the fixed units of AsValueString. Revit parses the whole text, unit symbols
            // included, by the document's units.
            if (IsReadOnly || StorageType != StorageType.Double || text == null) return false;
            string number = new string(text.Trim().TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-').ToArray()).Replace(',', '.');
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return false;
            ForgeTypeId spec = Definition?.GetDataType();
            if (spec == SpecTypeId.Area) value = UnitUtils.ConvertToInternalUnits(value, UnitTypeId.SquareMeters);
            else if (spec == SpecTypeId.Length) value = UnitUtils.ConvertToInternalUnits(value, UnitTypeId.Millimeters);
            else if (spec == SpecTypeId.Volume) value = UnitUtils.ConvertToInternalUnits(value, UnitTypeId.CubicMeters);
            return Set(value);
        }

        private bool SetRaw(StorageType type, object value)
        {
            if (IsReadOnly || StorageType != type) return false;
            _value = value;
            HasValue = value != null;
            return true;
        }

        internal static ForgeTypeId DefaultSpec(StorageType type)
        {
            switch (type)
            {
                case StorageType.String: return SpecTypeId.String.Text;
                case StorageType.Integer: return SpecTypeId.Int.Integer;
                case StorageType.Double: return SpecTypeId.Number;
                case StorageType.ElementId: return SpecTypeId.Reference.Material;
                default: return new ForgeTypeId();
            }
        }

        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            if (spec == SpecTypeId.String.Text || spec == SpecTypeId.String.Url) return StorageType.String;
            if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
            if (spec == SpecTypeId.Reference.Material) return StorageType.ElementId;
            return StorageType.Double;
        }
    }

    public abstract class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; set; }
        /// <summary>The spec (data type) GetDataType returns.</summary>
        public ForgeTypeId DataType { get; set; }
        public ForgeTypeId GroupTypeId { get; set; } = DB.GroupTypeId.Data;
        public ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId();
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
        public override string ToString() => Name;
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name) : base(name) { }
        public InternalDefinition(string name, BuiltInParameter builtIn) : base(name)
        {
            BuiltInParameter = builtIn;
            Id = new ElementId((long)builtIn);
            string text = builtIn.ToString();
            // The spec is guessed from words in the enum name, so a built-in whose name lacks them
            // keeps no DataType and GetDataType gives an empty id. Revit reports each built-in
            // parameter's own spec instead.
            if (text.Contains("AREA")) DataType = SpecTypeId.Area;
            else if (text.Contains("VOLUME")) DataType = SpecTypeId.Volume;
            else if (text.Contains("ELEVATION") || text.Contains("HEIGHT") || text.Contains("LENGTH") || text.Contains("PERIMETER") || text.Contains("OFFSET")) DataType = SpecTypeId.Length;
        }

        public BuiltInParameter BuiltInParameter { get; } = BuiltInParameter.INVALID;
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public bool VariesAcrossGroups { get; set; }
        /// <summary>Set for a project parameter made from a shared parameter.</summary>
        public Guid? SharedGuid { get; set; }

        public ICollection<ElementId> SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            VariesAcrossGroups = allowVaryBetweenGroups;
            return new List<ElementId>();
        }
    }

    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, Guid guid) : base(name) { GUID = guid; }
        public Guid GUID { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new List<Definition>();
        public int Size => _items.Count;
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
        internal void Add(Definition definition) => _items.Add(definition);
        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        public DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        public int Size => _items.Count;
        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);
        internal DefinitionGroup Create(string name) { var group = new DefinitionGroup(name); _items.Add(group); return group; }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A shared parameter file read from disk (Revit's tab-separated GROUP/PARAM format).</summary>
    public class DefinitionFile
    {
        public string Filename { get; private set; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile { Filename = path };
            var groupsById = new Dictionary<string, DefinitionGroup>(StringComparer.Ordinal);
            // Only the GUID, name, data type and group columns of PARAM lines are read.
            // Visibility, description and the other columns Revit reads from this file are
            // ignored.
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string[] cells = rawLine.Split('\t');
                if (cells.Length >= 3 && cells[0] == "GROUP")
                    groupsById[cells[1].Trim()] = file.Groups.Create(cells[2].Trim());
                else if (cells.Length >= 6 && cells[0] == "PARAM")
                {
                    if (!Guid.TryParse(cells[1].Trim(), out Guid guid)) throw new Exceptions.InvalidOperationException("Bad GUID in the shared parameter file.");
                    if (!groupsById.TryGetValue(cells[5].Trim(), out DefinitionGroup group)) throw new Exceptions.InvalidOperationException("Unknown group in the shared parameter file.");
                    var definition = new ExternalDefinition(cells[2], guid)
                    {
                        DataType = SpecTypeId.FromFileDataType(cells[3].Trim()),
                    };
                    group.Definitions.Add(definition);
                }
            }
            return file;
        }
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() : base(new CategorySet()) { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(new CategorySet()) { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category) { if (category == null || Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The project's parameter bindings: definition (matched by name) to binding. Binding a definition gives every
    /// element of the bound categories (instances for InstanceBinding, types for TypeBinding) an empty parameter of it.</summary>
    public class BindingMap : IEnumerable
    {
        internal sealed class Entry
        {
            public InternalDefinition Definition;
            public Binding Binding;
        }

        private readonly Document _document;
        private readonly List<Entry> _entries = new List<Entry>();

        internal BindingMap(Document document) { _document = document; }

        public int Size => _entries.Count;

        public Binding this[Definition key] => Find(key)?.Binding;
        public bool Contains(Definition key) => Find(key) != null;

        public bool Insert(Definition key, Binding binding) => Insert(key, binding, key?.GetGroupTypeId() ?? GroupTypeId.Data);

        public bool Insert(Definition key, Binding binding, ForgeTypeId groupTypeId)
        {
            // Insert and ReInsert need no open transaction here, unlike in Revit.
            if (key == null || binding == null || Find(key) != null) return false;
            var definition = key as InternalDefinition ?? new InternalDefinition(key.Name)
            {
                DataType = key.GetDataType(),
                SharedGuid = (key as ExternalDefinition)?.GUID,
            };
            definition.GroupTypeId = groupTypeId;
            _entries.Add(new Entry { Definition = definition, Binding = binding });
            foreach (Element element in _document.Elements) AddBoundParameters(element);
            return true;
        }

        public bool ReInsert(Definition key, Binding binding) => ReInsert(key, binding, key?.GetGroupTypeId() ?? GroupTypeId.Data);

        public bool ReInsert(Definition key, Binding binding, ForgeTypeId groupTypeId)
        {
            Entry entry = Find(key);
            if (entry == null) return Insert(key, binding, groupTypeId);
            entry.Binding = binding;
            entry.Definition.GroupTypeId = groupTypeId;
            foreach (Element element in _document.Elements) AddBoundParameters(element);
            return true;
        }


        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entries.ToList());
        public IEnumerator GetEnumerator() => _entries.Select(e => e.Binding).GetEnumerator();

        private Entry Find(Definition key) => key == null ? null : _entries.FirstOrDefault(e => e.Definition.Name == key.Name);

        internal void AddBoundParameters(Element element)
        {
            if (element.Category == null) return;
            foreach (Entry entry in _entries)
            {
                if (!(entry.Binding is ElementBinding binding) || !binding.Categories.Contains(element.Category)) continue;
                if ((binding is TypeBinding) != (element is ElementType)) continue;
                if (element.Parameters.Any(p => ReferenceEquals(p.Definition, entry.Definition))) continue;
                element.AddParameter(new Parameter(element, entry.Definition, Parameter.StorageOf(entry.Definition.GetDataType())));
            }
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<BindingMap.Entry> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<BindingMap.Entry> entries) { _entries = entries; }

        public Definition Key => _index >= 0 && _index < _entries.Count ? _entries[_index].Definition : null;
        public object Current => _index >= 0 && _index < _entries.Count ? _entries[_index].Binding : null;
        public bool MoveNext() => ++_index < _entries.Count;
    }

    /// <summary>An identifier of a spec, unit or group (its TypeId text).</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => !ReferenceEquals(other, null) && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
        }

        internal static ForgeTypeId FromFileDataType(string dataType)
        {
            switch (dataType)
            {
                case "TEXT": return String.Text;
                case "URL": return String.Url;
                case "INTEGER": return Int.Integer;
                case "YESNO": return Boolean.YesNo;
                case "NUMBER": return Number;
                case "LENGTH": return Length;
                case "AREA": return Area;
                case "VOLUME": return Volume;
                case "MATERIAL": return Reference.Material;
                default: return new ForgeTypeId(dataType.Contains(":") ? dataType : "autodesk.spec:" + dataType.ToLowerInvariant());
            }
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Ifc { get; } = new ForgeTypeId("autodesk.parameter.group:ifc-1.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId SquareFeet { get; } = new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicFeet { get; } = new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
    }

    /// <summary>Converts between Revit's internal units (feet, square feet, cubic feet) and others.</summary>
    public static class UnitUtils
    {
        /// <summary>
        /// Only the feet, metre and millimetre units tested below are known, and any other unit
        /// throws. Revit converts every unit it defines.
        /// </summary>
        private static double FeetPer(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Feet || unit == UnitTypeId.SquareFeet || unit == UnitTypeId.CubicFeet) return 1d;
            if (unit == UnitTypeId.Meters) return 1d / 0.3048;
            if (unit == UnitTypeId.Millimeters) return 1d / 304.8;
            if (unit == UnitTypeId.SquareMeters) return 1d / (0.3048 * 0.3048);
            if (unit == UnitTypeId.CubicMeters) return 1d / (0.3048 * 0.3048 * 0.3048);
            throw new Exceptions.ArgumentException("Unknown unit " + unit);
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * FeetPer(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / FeetPer(unitTypeId);
    }
}
