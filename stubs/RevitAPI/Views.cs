// Stand-in for the Revit API (not Revit): views, plans and schedules; a schedule's table is computed from the document's elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        private readonly Dictionary<ElementId, RevitLinkGraphicsSettings> _linkOverrides = new Dictionary<ElementId, RevitLinkGraphicsSettings>();

        /// <summary>A view's name is unique among the document's views of its class; a taken name is refused.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.Elements.OfType<View>().Any(v => v != this && v.GetType() == GetType() && v.Name == value))
                    throw new Exceptions.ArgumentException("The name is already in use.");
                base.Name = value;
            }
        }
        public bool IsTemplate { get; set; }
        public bool CropBoxActive { get; set; }
        public BoundingBoxXYZ CropBox { get; set; }
        /// <summary>Categories hidden in this view.</summary>
        public HashSet<ElementId> HiddenCategories { get; } = new HashSet<ElementId>();

        /// <summary>Elements hidden in this view (what Element.IsHidden reads).</summary>
        public HashSet<ElementId> HiddenElementIds { get; } = new HashSet<ElementId>();

        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) HiddenCategories.Add(categoryId);
            else HiddenCategories.Remove(categoryId);
        }

        /// <summary>The link's display settings in this view (by host view unless set).</summary>
        public RevitLinkGraphicsSettings GetLinkOverrides(ElementId linkId)
            => _linkOverrides.TryGetValue(linkId, out RevitLinkGraphicsSettings settings) ? settings : new RevitLinkGraphicsSettings();

        public void SetLinkOverrides(ElementId linkId, RevitLinkGraphicsSettings settings) => _linkOverrides[linkId] = settings;
    }

    public class RevitLinkGraphicsSettings
    {
        public LinkVisibility LinkVisibilityType { get; set; } = LinkVisibility.ByHostView;
        public ElementId LinkedViewId { get; set; } = ElementId.InvalidElementId;
    }

    public class View3D : View
    {
        public bool IsSectionBoxActive { get; set; }
        public BoundingBoxXYZ SectionBox { get; set; }
        public BoundingBoxXYZ GetSectionBox() => SectionBox;
    }

    public class ViewPlan : View
    {
        /// <summary>The plan's level (its LevelId).</summary>
        public Level GenLevel
        {
            get => Document?.GetElement(LevelId) as Level;
            set => LevelId = value?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>The area scheme of an area plan (InvalidElementId for other plans).</summary>
        public ElementId AreaSchemeId { get; set; } = ElementId.InvalidElementId;
        public AreaScheme AreaScheme => Document?.GetElement(AreaSchemeId) as AreaScheme;
    }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => other != null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
    }

    /// <summary>A parameter a schedule can show: its id and name.</summary>
    public class SchedulableField
    {
        public SchedulableField() : this(ScheduleFieldType.Instance, ElementId.InvalidElementId) { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name) : this(fieldType, parameterId) { Name = name; }

        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; }
        internal string Name { get; set; }

        public string GetName(Document document)
        {
            if (Name != null) return Name;
            if (ParameterId.Value < 0 && Enum.IsDefined(typeof(BuiltInParameter), (int)ParameterId.Value)) return ((BuiltInParameter)(int)ParameterId.Value).ToString();
            return document?.GetElement(ParameterId)?.Name ?? throw new Exceptions.ArgumentException("The field's parameter is unknown.");
        }
    }

    public class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId fieldId, SchedulableField source, string name)
        {
            FieldId = fieldId;
            FieldType = source.FieldType;
            ParameterId = source.ParameterId;
            Name = name;
            ColumnHeading = name;
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        internal string Name { get; }
        public string GetName() => Name;
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField() { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleSortGroupField> _sortFields = new List<ScheduleSortGroupField>();
        private int _nextFieldId;

        internal ScheduleDefinition(ViewSchedule schedule) { _schedule = schedule; }

        public ElementId CategoryId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId AreaSchemeId { get; internal set; } = ElementId.InvalidElementId;
        public bool IsItemized { get; set; } = true;
        public bool ShowHeaders { get; set; } = true;

        /// <summary>The parameters found on the schedule's elements and bound to its category, one field per name.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var fields = new List<SchedulableField>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (Element element in _schedule.ScheduledElements())
                foreach (Parameter parameter in element.Parameters)
                {
                    string name = parameter.Definition?.Name;
                    if (name == null || !names.Add(name)) continue;
                    ElementId id = (parameter.Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
                    fields.Add(new SchedulableField(ScheduleFieldType.Instance, id, name));
                }
            return fields;
        }

        public ScheduleField AddField(SchedulableField field)
        {
            var added = new ScheduleField(new ScheduleFieldId(_nextFieldId++), field, field.GetName(_schedule.Document));
            _fields.Add(added);
            return added;
        }

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];

        public void AddSortGroupField(ScheduleSortGroupField field) => _sortFields.Add(field);

        internal IList<ScheduleField> Fields => _fields;
        internal IList<ScheduleSortGroupField> SortFields => _sortFields;
    }

    /// <summary>A schedule of one category's elements; its body table is built from those elements when asked for.</summary>
    public class ViewSchedule : View
    {
        public ViewSchedule()
        {
            Definition = new ScheduleDefinition(this);
        }

        public ScheduleDefinition Definition { get; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => CreateSchedule(document, categoryId, ElementId.InvalidElementId);

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId)
        {
            Category category = Category.GetCategory(document, categoryId);
            if (category == null) throw new Exceptions.ArgumentException("The category cannot be scheduled.");
            var schedule = new ViewSchedule { Name = category.Name };
            schedule.Definition.CategoryId = categoryId;
            schedule.Definition.AreaSchemeId = areaSchemeId;
            return document.Add(schedule, BuiltInCategory.OST_Schedules);
        }

        internal IEnumerable<Element> ScheduledElements()
            => Document == null ? Enumerable.Empty<Element>() : Document.Elements.Where(e => !(e is ElementType) && e.Category != null
                && e.Category.Id == Definition.CategoryId
                && (Definition.AreaSchemeId == ElementId.InvalidElementId || (e as Area)?.AreaSchemeId == Definition.AreaSchemeId));

        public TableData GetTableData() => new TableData(BuildBody());

        public string GetCellText(SectionType sectionType, int row, int column) => GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        private List<string[]> BuildBody()
        {
            List<ScheduleField> columns = Definition.Fields.Where(f => !f.IsHidden).ToList();
            var rows = new List<string[]>();
            if (Definition.ShowHeaders) rows.Add(columns.Select(c => c.ColumnHeading).ToArray());

            List<string[]> lines = ScheduledElements().Select(e => columns.Select(c => CellText(e, c)).ToArray()).ToList();
            var sortIndexes = Definition.SortFields
                .Select(s => (Index: columns.FindIndex(c => c.FieldId.Equals(s.FieldId)), s.SortOrder))
                .Where(s => s.Index >= 0).ToList();
            IOrderedEnumerable<string[]> ordered = null;
            foreach (var sort in sortIndexes)
            {
                // Cells are compared as text in the current culture, so "10" sorts before "9",
                // while Revit orders numeric fields by value.
                Func<string[], string> key = line => line[sort.Index];
                ordered = ordered == null
                    ? (sort.SortOrder == ScheduleSortOrder.Ascending ? lines.OrderBy(key, StringComparer.CurrentCulture) : lines.OrderByDescending(key, StringComparer.CurrentCulture))
                    : (sort.SortOrder == ScheduleSortOrder.Ascending ? ordered.ThenBy(key, StringComparer.CurrentCulture) : ordered.ThenByDescending(key, StringComparer.CurrentCulture));
            }
            if (ordered != null) lines = ordered.ToList();

            if (!Definition.IsItemized)
            {
                // Lines with equal sort values become one; other cells keep a value only when every line agrees.
                lines = lines.GroupBy(line => string.Join("\u0001", sortIndexes.Select(s => line[s.Index])))
                    .Select(group => Enumerable.Range(0, columns.Count)
                        .Select(i => group.Select(line => line[i]).Distinct().Count() == 1 ? group.First()[i] : string.Empty).ToArray())
                    .ToList();
            }
            rows.AddRange(lines);
            return rows;
        }

        private static string CellText(Element element, ScheduleField field)
        {
            Parameter parameter = field.ParameterId.Value < 0 && field.ParameterId != ElementId.InvalidElementId ? element.get_Parameter((BuiltInParameter)(int)field.ParameterId.Value) : null;
            parameter = parameter ?? element.LookupParameter(field.GetName());
            if (parameter == null || !parameter.HasValue) return string.Empty;
            return (parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString()) ?? string.Empty;
        }
    }

    public class TableData
    {
        private readonly TableSectionData _body;
        internal TableData(List<string[]> bodyRows) { _body = new TableSectionData(bodyRows); }
        /// <summary>
        /// Only the body has rows in this stub, and every other section comes back empty, including
        /// the header that holds the schedule title in Revit.
        /// </summary>
        public TableSectionData GetSectionData(SectionType sectionType)
            => sectionType == SectionType.Body ? _body : new TableSectionData(new List<string[]>());
    }

    public class TableSectionData
    {
        private readonly List<string[]> _rows;
        internal TableSectionData(List<string[]> rows) { _rows = rows; }
        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns => _rows.Count == 0 ? 0 : _rows.Max(r => r.Length);

        public string GetCellText(int row, int column)
        {
            if (row < 0 || row >= _rows.Count || column < 0 || column >= NumberOfColumns)
                throw new Exceptions.ArgumentOutOfRangeException("row/column");
            return column < _rows[row].Length ? _rows[row][column] : string.Empty;
        }
    }
}
