/*
 * Plain mutable data holders for a report: TepOptions carries the inputs, including XML and
 * mapping paths, selected source keys and option flags, and TepResult gathers the outputs into
 * lists of TepSource, TepSpaceRow and TepFieldRow plus summary counters. TepBreakdownRow is a
 * separate row shape that TepResult does not hold. None of these types computes anything beyond a
 * few read-only flags derived from other properties, so every value is whatever the filling code
 * assigns. String fields start from StringTable.StringEntry9() rather than null, and numeric
 * fields start at zero unless an initializer says otherwise.
 */
using System.Collections.Generic;
using App.Text;

namespace IdsIfcValidator.Core
{
    /// <summary>
    /// One input source offered for inclusion. It pairs a Key and Title with a per-source Include
    /// choice, counts of instances, spaces and civil items, and a Status text. Nothing here ties
    /// the counts to any TepSpaceRow list, so they stay as assigned.
    /// </summary>
    public sealed class TepSource
    {
        private string _key = StringTable.StringEntry9();
         /// <summary>
         /// Starts true, so a newly built source counts as selected until the filling code clears
         /// it.
         /// </summary>
         private bool _include = true;
         private string _title = StringTable.StringEntry9();
         private string _kind = StringTable.StringEntry9();
         private int _instances;
         private string _fno = StringTable.StringEntry9();
         private int _spaceCount;
         private int _civilCount;
         private string _status = StringTable.StringEntry9();
         /// <summary>
         /// Also starts true, so a source reads as available unless something explicitly marks it
         /// otherwise.
         /// </summary>
         private bool _available = true;
        public string Key
        {
            get { return this._key; }
            set { this._key = value; }
        }

        public bool Include
        {
            get { return _include; }
            set { _include = value; }
        }

        public string Title
        {
            get { return this._title; }
            set { this._title = value; }
        }

        public string Kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        public int Instances
        {
            get { return _instances; }
            set { _instances = value; }
        }

        public string Fno
        {
            get { return _fno; }
            set { _fno = value; }
        }

        public int SpaceCount
        {
            get { return _spaceCount; }
            set { _spaceCount = value; }
        }

        public int CivilCount
        {
            get { return _civilCount; }
            set { _civilCount = value; }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public bool Available
        {
            get { return _available; }
            set { _available = value; }
        }
    }

    /// <summary>
    /// One space or zone row, carrying its classification, location texts (object, subobject,
    /// floor, basement), grouping and apartment key, an area, and the texts that decide its Counted
    /// and IsFail state.
    /// </summary>
    public sealed class TepSpaceRow
    {
        private string _source = StringTable.StringEntry9();
         private string _kind = StringTable.StringEntry9();
         private string _category = StringTable.StringEntry9();
         private string _ifcClass = StringTable.StringEntry9();
         private string _name = StringTable.StringEntry9();
         private string _rusName = StringTable.StringEntry9();
         private string _fno = StringTable.StringEntry9();
         private string _object = StringTable.StringEntry9();
         private string _subobject = StringTable.StringEntry9();
         private string _floor = StringTable.StringEntry9();
         private string _basement = StringTable.StringEntry9();
         private string _resRoom = StringTable.StringEntry9();
         private string _groupType = StringTable.StringEntry9();
         private string _groupNumber = StringTable.StringEntry9();
         private string _msskName = StringTable.StringEntry9();
         private string _msskCode = StringTable.StringEntry9();
         private string _apartKey = StringTable.StringEntry9();
         /// <summary>
         /// Defaults to 0, so a row never given an element id reports 0 and not a missing value.
         /// </summary>
         private long _elementId;
         private string _areaText = StringTable.StringEntry9();
         private string _hits = StringTable.StringEntry9();
         private string _note = StringTable.StringEntry9();
         /// <summary>
         /// Area and AreaText are stored separately and nothing in this class keeps them in step,
         /// so code that changes one must update the other itself.
         /// </summary>
         private double _area;
        public long ElementId
        {
            get { return this._elementId; }
            set { this._elementId = value; }
        }

        public string Source
        {
            get { return _source; }
            set { _source = value; }
        }

        public string Kind
        {
            get { return this._kind; }
            set { this._kind = value; }
        }

        public string Category
        {
            get { return _category; }
            set { _category = value; }
        }

        public string IfcClass
        {
            get { return _ifcClass; }
            set { _ifcClass = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string RusName
        {
            get { return _rusName; }
            set { _rusName = value; }
        }

        public string Fno
        {
            get { return _fno; }
            set { _fno = value; }
        }

        public string Object
        {
            get { return _object; }
            set { _object = value; }
        }

        public string Subobject
        {
            get { return _subobject; }
            set { _subobject = value; }
        }

        public string Floor
        {
            get { return _floor; }
            set { _floor = value; }
        }

        public string Basement
        {
            get { return _basement; }
            set { _basement = value; }
        }

        public string ResRoom
        {
            get { return _resRoom; }
            set { _resRoom = value; }
        }

        public string GroupType
        {
            get { return _groupType; }
            set { _groupType = value; }
        }

        public string GroupNumber
        {
            get { return _groupNumber; }
            set { _groupNumber = value; }
        }

        public string MsskName
        {
            get { return _msskName; }
            set { _msskName = value; }
        }

        public string MsskCode
        {
            get { return _msskCode; }
            set { _msskCode = value; }
        }

        public string ApartKey
        {
            get { return _apartKey; }
            set { _apartKey = value; }
        }

        public double Area
        {
            get { return _area; }
            set { _area = value; }
        }

        public string AreaText
        {
            get { return _areaText; }
            set { _areaText = value; }
        }

        public string Hits
        {
            get { return _hits; }
            set { _hits = value; }
        }

        public string Note
        {
            get { return _note; }
            set { _note = value; }
        }

        /// <summary>
        /// Derived on each read and not stored: any non-empty Hits marks the row as counted. For
        /// example, Hits set to a one-character text gives Length 1, so Counted is true. Hits must
        /// not be null when this is read, because Length is taken directly.
        /// </summary>
        public bool Counted
        {
            get { return Hits.Length > 0; }
        }

        /// <summary>
        /// Works like Counted but on Note: any non-empty Note makes the row a failure, so writing a
        /// note is what flags a failing space. Note must not be null when this is read.
        /// </summary>
        public bool IsFail
        {
            get { return Note.Length > 0; }
        }
    }

    /// <summary>
    /// One line of an area breakdown keyed by source, object, subobject and floor. Every figure is
    /// held as text, so formatting and rounding are settled before assignment and these values
    /// cannot be summed without parsing them again.
    /// </summary>
    public sealed class TepBreakdownRow
    {
        private string _source = StringTable.StringEntry9();
         private string _object = StringTable.StringEntry9();
         private string _subobject = StringTable.StringEntry9();
         private string _floor = StringTable.StringEntry9();
         private string _spp11 = StringTable.StringEntry9();
         private string _spp12 = StringTable.StringEntry9();
         private string _spp2 = StringTable.StringEntry9();
         private string _sn = StringTable.StringEntry9();
         private string _sp = StringTable.StringEntry9();
         private string _s1 = StringTable.StringEntry9();
         private string _s2 = StringTable.StringEntry9();
         private string _s3 = StringTable.StringEntry9();
         private string _s4 = StringTable.StringEntry9();
         private string _s5 = StringTable.StringEntry9();
         private string _l1 = StringTable.StringEntry9();
         private string _apartments = StringTable.StringEntry9();
         private string _elements = StringTable.StringEntry9();
         /// <summary>
         /// Defaults to false; only rows explicitly flagged as totals are told apart from ordinary
         /// detail lines.
         /// </summary>
         private bool _isTotal;
        public string Source
        {
            get { return this._source; }
            set { this._source = value; }
        }

        public string Object
        {
            get { return this._object; }
            set { this._object = value; }
        }

        public string Subobject
        {
            get { return _subobject; }
            set { _subobject = value; }
        }

        public string Floor
        {
            get { return _floor; }
            set { _floor = value; }
        }

        public string Spp11
        {
            get { return _spp11; }
            set { _spp11 = value; }
        }

        public string Spp12
        {
            get { return _spp12; }
            set { _spp12 = value; }
        }

        public string Spp2
        {
            get { return _spp2; }
            set { _spp2 = value; }
        }

        public string Sn
        {
            get { return _sn; }
            set { _sn = value; }
        }

        public string Sp
        {
            get { return _sp; }
            set { _sp = value; }
        }

        public string S1
        {
            get { return _s1; }
            set { _s1 = value; }
        }

        public string S2
        {
            get { return _s2; }
            set { _s2 = value; }
        }

        public string S3
        {
            get { return _s3; }
            set { _s3 = value; }
        }

        public string S4
        {
            get { return _s4; }
            set { _s4 = value; }
        }

        public string S5
        {
            get { return _s5; }
            set { _s5 = value; }
        }

        public string L1
        {
            get { return _l1; }
            set { _l1 = value; }
        }

        public string Apartments
        {
            get { return _apartments; }
            set { _apartments = value; }
        }

        public string Elements
        {
            get { return _elements; }
            set { _elements = value; }
        }

        public bool IsTotal
        {
            get { return _isTotal; }
            set { _isTotal = value; }
        }
    }

    /// <summary>
    /// One output field comparing a value with what an XML tag holds: XmlValue is the text read
    /// from the tag, Value and Numeric are the computed side, and Delta and CountText hold display
    /// text. Write records whether the value is to be written; TagMissing and CanWrite feed IsFail.
    /// </summary>
    public sealed class TepFieldRow
    {
        private string _code = StringTable.StringEntry9();
         private string _name = StringTable.StringEntry9();
         private string _xmlTag = StringTable.StringEntry9();
         private string _rule = StringTable.StringEntry9();
         private string _xmlValue = StringTable.StringEntry9();
         private string _value = StringTable.StringEntry9();
         private string _delta = StringTable.StringEntry9();
         private string _countText = StringTable.StringEntry9();
         private string _status = StringTable.StringEntry9();
         /// <summary>
         /// Write and CanWrite are separate flags: Write is a choice that can be set even when
         /// CanWrite is false, and nothing here stops that pairing.
         /// </summary>
         private bool _write;
         /// <summary>
         /// Defaults to 2 digits after the point; this class only stores the number and applies no
         /// rounding itself.
         /// </summary>
         private int _decimals = 2;
         /// <summary>
         /// Nullable, so null means there is no number at all, which is kept apart from a computed
         /// value of 0.
         /// </summary>
         private System.Nullable<double> _numeric;
         private bool _tagMissing;
         private bool _canWrite;
        public bool Write
        {
            get { return this._write; }
            set { this._write = value; }
        }

        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        public string XmlTag
        {
            get { return _xmlTag; }
            set { _xmlTag = value; }
        }

        public string Rule
        {
            get { return _rule; }
            set { _rule = value; }
        }

        public string XmlValue
        {
            get { return _xmlValue; }
            set { _xmlValue = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string Delta
        {
            get { return _delta; }
            set { _delta = value; }
        }

        public string CountText
        {
            get { return _countText; }
            set { _countText = value; }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public System.Nullable<double> Numeric
        {
            get { return _numeric; }
            set { _numeric = value; }
        }

        public int Decimals
        {
            get { return _decimals; }
            set { _decimals = value; }
        }

        public bool TagMissing
        {
            get { return _tagMissing; }
            set { _tagMissing = value; }
        }

        public bool CanWrite
        {
            get { return _canWrite; }
            set { _canWrite = value; }
        }

        /// <summary>
        /// True when the tag is missing or the row cannot be written. Because CanWrite starts
        /// false, a freshly built row reports IsFail true until CanWrite is set. For example,
        /// TagMissing false with CanWrite true gives false, while TagMissing true with CanWrite
        /// true still gives true.
        /// </summary>
        public bool IsFail
        {
            get { return TagMissing || !CanWrite; }
        }
    }

    /// <summary>
    /// Input settings for one run: file paths, the set of selected source keys, and flags that
    /// switch parts of the calculation on or off. Only the defaults are fixed here; how each flag
    /// is applied lives in the code that reads it.
    /// </summary>
    public sealed class TepOptions
    {
        private string _xmlPath = StringTable.StringEntry9();
         private string _mappingPath = StringTable.StringEntry9();
         /// <summary>
         /// A set, so adding the same key twice keeps one entry. The default comparer for strings
         /// matches keys exactly, with case counted. The setter accepts any set, null included, so
         /// readers cannot assume a non-null value after assignment.
         /// </summary>
         private System.Collections.Generic.HashSet<string> _sources = new System.Collections.Generic.HashSet<string>();
         /// <summary>
         /// Zones, civil items, strict zone kind, skipping not-exported spaces and using the Revit
         /// area all start enabled, so a default TepOptions turns them on unless the caller clears
         /// them.
         /// </summary>
         private bool _includeZones = true;
         private bool _includeCivil = true;
         /// <summary>
         /// Starts false, like ApartmentAreaWithSummer below, so both summer-related area options
         /// are off unless set.
         /// </summary>
         private bool _totalFloorAreaAsSummer;
         private bool _strictZoneKind = true;
         private bool _skipNotExported = true;
         private bool _useRevitArea = true;
         /// <summary>
         /// Starts from the string table default like the paths; nothing here checks that the
         /// caller has filled it before it is used.
         /// </summary>
         private string _apartmentParam = StringTable.StringEntry9();
         private bool _apartmentAreaWithSummer;
        public string XmlPath
        {
            get { return this._xmlPath; }
            set { this._xmlPath = value; }
        }

        public string MappingPath
        {
            get { return this._mappingPath; }
            set { this._mappingPath = value; }
        }

        public System.Collections.Generic.HashSet<string> Sources
        {
            get { return _sources; }
            set { _sources = value; }
        }

        public bool IncludeZones
        {
            get { return _includeZones; }
            set { _includeZones = value; }
        }

        public bool IncludeCivil
        {
            get { return _includeCivil; }
            set { _includeCivil = value; }
        }

        public bool StrictZoneKind
        {
            get { return _strictZoneKind; }
            set { _strictZoneKind = value; }
        }

        public bool SkipNotExported
        {
            get { return _skipNotExported; }
            set { _skipNotExported = value; }
        }

        public bool UseRevitArea
        {
            get { return _useRevitArea; }
            set { _useRevitArea = value; }
        }

        public bool TotalFloorAreaAsSummer
        {
            get { return _totalFloorAreaAsSummer; }
            set { _totalFloorAreaAsSummer = value; }
        }

        public string ApartmentParam
        {
            get { return _apartmentParam; }
            set { _apartmentParam = value; }
        }

        public bool ApartmentAreaWithSummer
        {
            get { return _apartmentAreaWithSummer; }
            set { _apartmentAreaWithSummer = value; }
        }
    }

    /// <summary>
    /// Everything one run produces: per-field and per-space rows, the sources seen, the room
    /// parameter names found, a summary text, counters and an error message. A failed run is shown
    /// through ErrorMessage, not by an exception kept here.
    /// </summary>
    public sealed class TepResult
    {
        /// <summary>
        /// Has no initializer, unlike the other strings, so it stays null until an error is
        /// recorded; a fresh result therefore reports HasError false.
        /// </summary>
        private string _errorMessage;
         /// <summary>
         /// The lists start empty rather than null, so filling code can add to them at once; the
         /// setters may still swap in another list, null included.
         /// </summary>
         private List<TepFieldRow> _fields = new List<TepFieldRow>();
         private List<TepSpaceRow> _spaces = new List<TepSpaceRow>();
         private List<TepSource> _sources = new List<TepSource>();
         private List<string> _roomParams = new List<string>();
         private string _summary = StringTable.StringEntry9();
         /// <summary>
         /// Every counter starts at 0 and is only what the filling code assigns. Nothing here
         /// checks that it agrees with the contents of Spaces, for example that SpacesCounted
         /// equals the number of rows whose Counted is true.
         /// </summary>
         private int _spacesTotal;
         private int _civilTotal;
         private int _spacesCounted;
         private int _spacesNoArea;
         private int _spacesNotExported;
         private int _zonesWrongName;
         private int _roomsWithZoneName;
        public List<TepFieldRow> Fields
        {
            get { return this._fields; }
            set { this._fields = value; }
        }

        public List<TepSpaceRow> Spaces
        {
            get { return _spaces; }
            set { _spaces = value; }
        }

        public List<TepSource> Sources
        {
            get { return _sources; }
            set { _sources = value; }
        }

        public List<string> RoomParams
        {
            get { return _roomParams; }
            set { _roomParams = value; }
        }

        public string Summary
        {
            get { return _summary; }
            set { _summary = value; }
        }

        public string ErrorMessage
        {
            get { return this._errorMessage; }
            set { this._errorMessage = value; }
        }

        /// <summary>
        /// Null and an empty message both mean no error, so clearing ErrorMessage in either way
        /// makes HasError false again.
        /// </summary>
        public bool HasError
        {
            get { return !string.IsNullOrEmpty(ErrorMessage); }
        }

        public int SpacesTotal
        {
            get { return _spacesTotal; }
            set { _spacesTotal = value; }
        }

        public int CivilTotal
        {
            get { return _civilTotal; }
            set { _civilTotal = value; }
        }

        public int SpacesCounted
        {
            get { return _spacesCounted; }
            set { _spacesCounted = value; }
        }

        public int SpacesNoArea
        {
            get { return _spacesNoArea; }
            set { _spacesNoArea = value; }
        }

        public int SpacesNotExported
        {
            get { return _spacesNotExported; }
            set { _spacesNotExported = value; }
        }

        public int ZonesWrongName
        {
            get { return _zonesWrongName; }
            set { _zonesWrongName = value; }
        }

        public int RoomsWithZoneName
        {
            get { return _roomsWithZoneName; }
            set { _roomsWithZoneName = value; }
        }
    }
}
