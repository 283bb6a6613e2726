/*
 * Builds a floor-area breakdown for the host document and its loaded Revit links. LoadLinkSources
 * lists the host first, then one source per distinct link file. Tabulate walks the selected,
 * available sources and feeds rooms, zones and, if enabled, civil elements into one shared
 * ReportFields.AreaAccumulator and one TepResult. Every value is read through EnumerateParameters,
 * so instance parameters win over type parameters, and the names tried come from
 * MappingParameters, built once per run from the mapping file. After collection, apartments are
 * bucketed from the result rows and report fields are filled from the project file. BuildSummary
 * runs last because the collectors change totals and result in place.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ApartmentValidation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Localization;
using RevitCat = Autodesk.Revit.DB.BuiltInCategory;

using IdsIfcValidator.Core;

namespace ApartmentBuckets;

/// <summary>
///     Таблица экспликации помещений (ТЭП): помещения, зоны и гражданские элементы основной модели и Revit-связей.
/// </summary>
internal sealed class SpaceTabulator {
	/// <summary>
	/// The host document is the only state kept between calls; link documents are looked up again
	/// from it on every run and are never cached.
	/// </summary>
	public SpaceTabulator(Document document) => this.document = document;

	/// <summary>
	/// Names parsed later by CategoryMaps.ParseCategory; a name that does not parse is skipped by
	/// CollectByCategories, and an element in one of these categories makes IsRoomElement return
	/// true.
	/// </summary>
	private static readonly string[] RoomCategories = [Messages.aKX(), Messages.aKx()];

	/// <summary>
	/// Collected only when TepOptions.IncludeZones is set; the entry Messages.akV() is also tested
	/// on its own in IsRoomElement, before the other zone categories.
	/// </summary>
	private static readonly string[] ZoneCategories = [Messages.aKY(), Messages.aKy(), Messages.akV()];

	/// <summary>
	/// Categories scanned by CollectCivilElements; being in one of them is not enough, because the
	/// element's IFC export class decides whether it is kept.
	/// </summary>
	private static readonly string[] CivilCategories = [Messages.anF(), Messages.akT(), Messages.akt(), Messages.anf(), Messages.aKS(), Messages.anG(), Messages.aks(), Messages.ake()];

	private readonly Document document;
	public const string HostSourceKey = "HOST";

	private const string CivilElementIfcClass = "IFCCIVILELEMENT";

	private const string SiteIfcClass = "IFCSITE";

	/// <summary>
	///     Источники: сначала основная модель, затем все Revit-связи.
	/// </summary>
	public List<TepSource> LoadLinkSources(string mappingPath) {
		// A blank or nonexistent mapping path gives a null mapping, and then only the default name
		// Messages.jH() is tried on project information.
		string[] fnoParams = ResolveParameterNames(LoadMapping(mappingPath), Messages.jH(), Messages.Qh());
		// The host source always comes first and is marked included; its key Messages.amF() is
		// what Tabulate compares against to use this document instead of searching the links.
		List<TepSource> sources = [
			new() {
				Key = Messages.amF(),
				Title = document.Title,
				Kind = Messages.amf(),
				Instances = 1,
				Include = true,
				Fno = ReadFirst(document.ProjectInformation, fnoParams)
			}
		];

		// Keys compare case-insensitively, the same rule FindLinkDocument uses, so two link
		// instances whose paths differ only in letter case merge into one source.
		Dictionary<string, TepSource> byKey = new(StringComparer.OrdinalIgnoreCase);
		IEnumerable<RevitLinkInstance> links;
		try {
			// ToList runs inside the try, so a failing collector is caught here and the host-only
			// list is returned.
			links = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
		} catch (Exception ex) {
			Logger.AppendException(Messages.amG(), ex);
			return sources;
		}

		foreach (RevitLinkInstance link in links) {
			Document linkDoc = null;
			try {
				linkDoc = link.GetLinkDocument();
			} catch {
				// загружается/выгружена — источник покажется как недоступный
			}

			// A loaded link is keyed by GetDocumentKey; an unloaded one by Messages.ais() plus its
			// display name, so unloaded instances of the same link type still merge into one
			// source.
			string key = linkDoc != null ? GetDocumentKey(linkDoc) : Messages.ais() + GetLinkTitle(link);
			if (byKey.TryGetValue(key, out TepSource existing)) {
				// несколько экземпляров одного файла — считаем площади однократно
				existing.Instances++;
				continue;
			}

			// A new link source is included and available only when its document opened; otherwise
			// its FNO is Messages.e() and its status is Messages.amg().
			TepSource source = new() {
				Key = key, Title = linkDoc != null ? linkDoc.Title : GetLinkTitle(link), Kind = Messages.lM(), Instances = 1, Include = linkDoc != null,
				Available = linkDoc != null,
				Fno = linkDoc != null ? ReadFirst(linkDoc.ProjectInformation, fnoParams) : Messages.e(),
				Status = linkDoc != null ? Messages.e() : Messages.amg()
			};
			byKey[key] = source;
			sources.Add(source);
		}

		// Runs after all links are seen, because only then is Instances final; e.g. a file linked
		// three times gets Messages.amH() formatted with 3. Unavailable sources keep their own
		// status.
		foreach (TepSource source in sources) {
			if (source.Available && source.Instances > 1) {
				source.Status = string.Format(CultureInfo.CurrentCulture, Messages.amH(), source.Instances);
			}
		}

		return sources;
	}

	/// <summary>
	///     Расчёт ТЭП. Синхронный — вызывать в Revit-контексте.
	/// </summary>
	public TepResult Tabulate(TepOptions options, ProjectFile projectFile, Action<int, int, string> progress = null) {
		// Every early exit returns this result with ErrorMessage set instead of throwing.
		TepResult result = new();
		if (options == null) {
			result.ErrorMessage = Messages.amh();
			return result;
		}

		ValueMap mapping;
		try {
			// A blank or missing path is not an error and yields null, so default names are used;
			// an exception from loading ends the run with Messages.amI() plus its message.
			mapping = LoadMapping(options.MappingPath);
		} catch (Exception ex) {
			result.ErrorMessage = Messages.amI() + ex.Message;
			return result;
		}

		// Name lists are resolved once here and shared by every source, so all models are read
		// with the same mapping.
		MappingParameters parameters = new(mapping);
		ReportFields.AreaAccumulator totals = new();
		// Sources are rebuilt from the current links; the Include flags LoadLinkSources set are
		// then overwritten from the user's selection.
		List<TepSource> sources = LoadLinkSources(options.MappingPath);
		// A null selection counts as empty, which includes nothing and ends with Messages.amJ()
		// below.
		HashSet<string> selected = options.Sources ?? [];
		List<(TepSource Src, Document Doc)> included = [];
		foreach (TepSource source in sources) {
			source.Include = selected.Contains(source.Key);
			if (!source.Include || !source.Available) {
				continue;
			}

			// Only the host key maps to this document; link documents are looked up again by key.
			Document sourceDoc = source.Key == Messages.amF() ? document : FindLinkDocument(source.Key);
			// A link that was available but can no longer be found stays in Sources with
			// Messages.ami() joined to its status and is not tabulated.
			if (sourceDoc == null) {
				source.Status = JoinStatus(source.Status, Messages.ami());
				continue;
			}

			included.Add((source, sourceDoc));
		}

		// Sources are still returned, so their statuses reach the caller along with the error.
		if (included.Count == 0) {
			result.Sources = sources;
			result.ErrorMessage = Messages.amJ();
			return result;
		}

		// Progress is 1-based and reported before each source, e.g. (1, 3, …) for the first of
		// three included sources.
		int index = 0;
		foreach ((TepSource source, Document sourceDoc) in included) {
			index++;
			progress?.Invoke(index, included.Count, Messages.amj() + source.Title);
			// Both collectors append rows to result.Spaces and add to the same totals, so areas
			// from all sources sum into one breakdown.
			CollectSpaces(sourceDoc, source, parameters, options, totals, result);
			if (options.IncludeCivil) {
				CollectCivilElements(sourceDoc, source, parameters, options, totals, result);
			}
		}

		// Apartments are built from the finished rows of every source, so this must follow the
		// loop; the bucket counts are stored on totals before fields and summary read them.
		totals.FloorCounts = ApartmentAggregator.CountByAreaBucket(ApartmentAggregator.BuildApartments(result.Spaces, options.ApartmentAreaWithSummer));
		result.Sources = sources;
		// With no project file the null-conditional call makes the lookup return null for every
		// key.
		result.Fields = ReportFields.BuildTepRows(totals, options, key => projectFile?.GetValue(key));
		if (projectFile == null) {
			// прогон без XML: только отчёт, поля не записываются
			foreach (TepFieldRow field in result.Fields) {
				field.CanWrite = false;
				field.Write = false;
				field.XmlValue = Messages.e();
				field.Delta = Messages.e();
				field.Status = Messages.amK();
			}
		}

		// Gets included.Count, the number of sources actually tabulated, not the number listed.
		result.Summary = BuildSummary(result, totals, options, mapping, included.Count);
		return result;
	}

	/// <summary>
	///     Помещения и зоны документа: площадь, группирующие параметры, коды ТЭП и состав квартир.
	/// </summary>
	private void CollectSpaces(Document doc, TepSource source, MappingParameters parameters, TepOptions options, ReportFields.AreaAccumulator totals, TepResult result) {
		// FNO is read once per document from its project information and copied onto every room
		// and zone row of that source.
		string fno = ReadFirst(doc.ProjectInformation, parameters.FnoParams);
		int counted = 0;
		foreach (Element element in GetSpaceElements(doc, options.IncludeZones)) {
			// Excluded elements are counted but produce no row and add no area.
			if (options.SkipNotExported && IsExcludedFromExport(element)) {
				result.SpacesNotExported++;
				continue;
			}

			string rusName = ReadFirst(element, parameters.RusNameParams);
			// Residential status depends on category and on rusName, so rusName must be read
			// first.
			bool residential = IsRoomElement(element, parameters, rusName);
			// Mapped area parameters win; the Revit area is only a fallback when UseRevitArea is
			// set. ReadNumber skips zeros, so a mapped area of 0 also falls through to the Revit
			// area.
			double? area = ReadNumber(element, parameters.AreaParams);
			if (!area.HasValue && options.UseRevitArea) {
				area = GetSpaceArea(element);
			}

			// The string fields are read from the parameters of the same name, IsFirstFloor from
			// BasementParams and IsSummerRoom from ResidentialParams; an absent area becomes 0.
			ReportFields.ApartmentInput input = new() {
				RusName = rusName,
				Fno = fno,
				GroupType = ReadFirst(element, parameters.GroupTypeParams),
				GroupNumber = ReadFirst(element, parameters.GroupNumberParams),
				MsskName = ReadFirst(element, parameters.MsskNameParams),
				MsskCode = ReadFirst(element, parameters.MsskCodeParams),
				IsFirstFloor = ReadFlag(element, parameters.BasementParams),
				IsSummerRoom = ReadFlag(element, parameters.ResidentialParams),
				AreaValue = area.GetValueOrDefault(),
				ElementName = GetElementName(element),
				IsResidential = residential
			};

			// Kind is Messages.ame() for residential elements and Messages.Hz() otherwise;
			// AreaText uses format Messages.PF() with invariant culture, so decimals do not follow
			// the user's locale.
			TepSpaceRow row = new() {
				ElementId = ElementIdConverter.ToLong(element.Id), Source = source.Title, Kind = residential ? Messages.ame() : Messages.Hz(), Category = GetCategoryName(element),
				IfcClass = Messages.afe(),
				Name = input.ElementName, RusName = input.RusName, Fno = input.Fno, Object = ReadFirst(element, parameters.ObjectParams), Subobject = ReadFirst(element, parameters.SubobjectParams),
				Floor = GetLevelName(element, parameters.FloorParams), Basement = FormatFlag(input.IsFirstFloor),
				ResRoom = FormatFlag(input.IsSummerRoom), GroupType = input.GroupType, GroupNumber = input.GroupNumber,
				// номер квартиры — из параметра в настройках, иначе номер группы
				ApartKey = GetApartmentKey(element, parameters, options, input), MsskName = input.MsskName, MsskCode = input.MsskCode, Area = input.AreaValue,
				AreaText = input.AreaValue.ToString(Messages.PF(), CultureInfo.InvariantCulture)
			};
			// Names come from the first residential element; if it has no text parameters, the
			// list stays empty and the next residential element is tried.
			if (residential && result.RoomParams.Count == 0) {
				// параметры первого помещения — для справки в UI (что доступно для добавления)
				CollectRoomParams(element, result);
			}

			// Counted before the area check, so elements without area appear in SpacesTotal and
			// SpaceCount but never in SpacesCounted.
			result.SpacesTotal++;
			source.SpaceCount++;
			// Zero or missing area gives a row with note Messages.amk() and skips codes, apartment
			// counting and DescribeSpace, so it never changes RoomsWithZoneName or ZonesWrongName.
			if (input.AreaValue <= 0) {
				result.SpacesNoArea++;
				row.Note = Messages.amk();
				result.Spaces.Add(row);
				continue;
			}

			// Each matched code receives the full area, so an element with two codes adds its area
			// to both totals.
			List<string> hits = ReportFields.CollectRoomCodes(input, options.StrictZoneKind);
			foreach (string code in hits) {
				totals.AddArea(code, input.AreaValue);
			}

			// Because | binds tighter than &&, this reads IsSpecialRoom() && (!StrictZoneKind |
			// residential): in strict mode only residential special rooms join apartments,
			// otherwise any special room does.
			if (input.IsSpecialRoom && !options.StrictZoneKind | residential) {
				AddApartmentRoom(totals, source.Key, input);
			}

			row.Hits = string.Join(Messages.eG(), hits);
			// Computed after the hits; it also raises the name counters on result.
			row.Note = DescribeSpace(input, options, result);
			// A row is counted only when at least one code matched; rows with area but no code are
			// still listed in Spaces.
			if (hits.Count > 0) {
				result.SpacesCounted++;
				counted++;
			}

			result.Spaces.Add(row);
		}

		// Logged with invariant culture: source title, its space count, the rows counted in this
		// call, and the FNO.
		Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Messages.amL(), source.Title, source.SpaceCount, counted, fno));
	}

	/// <summary>
	/// With no apartment parameter configured the group number is the key; otherwise the configured
	/// name is read from the element, then its type, and an element lacking it gets ReadFirst's
	/// fallback Messages.e(), not the group number.
	/// </summary>
	private static string GetApartmentKey(Element element, MappingParameters parameters, TepOptions options, ReportFields.ApartmentInput input) {
		string paramName = (options.ApartmentParam ?? Messages.e()).Trim();
		if (paramName.Length == 0) {
			return input.GroupNumber;
		}

		return ReadFirst(element, [paramName]);
	}

	/// <summary>
	///     Имена текстовых параметров первого помещения модели — справка для UI.
	/// </summary>
	private static void CollectRoomParams(Element element, TepResult result) {
		// Only text-stored parameters are listed, deduplicated ordinally and sorted by current
		// culture; any failure is logged and RoomParams is left as it was.
		try {
			List<string> names = [];
			foreach (Parameter parameter in element.Parameters) {
				if (parameter == null || parameter.StorageType != StorageType.String) {
					continue;
				}

				string name = parameter.Definition?.Name;
				if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name, StringComparer.Ordinal)) {
					names.Add(name);
				}
			}

			names.Sort(StringComparer.CurrentCulture);
			result.RoomParams = names;
		} catch (Exception ex) {
			Logger.AppendLine(Messages.aml() + ex.Message);
		}
	}

	/// <summary>
	///     Пояснение строки состава: что сопоставлено и каких данных не хватает.
	/// </summary>
	private static string DescribeSpace(ReportFields.ApartmentInput input, TepOptions options, TepResult result) {
		// Residential elements and zones are checked differently; a residential element whose
		// rusName is a known group type is counted in RoomsWithZoneName, with a note that depends
		// on StrictZoneKind.
		if (input.IsResidential) {
			if (ReportFields.IsKnownGroupType(input.RusName)) {
				result.RoomsWithZoneName++;
				return options.StrictZoneKind ? Messages.amP() : Messages.amo();
			}

			// Ordinary residential rooms get Messages.e(); only special rooms are checked for
			// missing FNO, the BasementParams flag and the group number.
			return !input.IsSpecialRoom ? Messages.e() :
				Combine(input);

			static string Combine(ReportFields.ApartmentInput room) {
				List<string> missing = [];
				if (string.IsNullOrEmpty(room.Fno)) {
					missing.Add(Messages.jH());
				}

				if (!room.IsFirstFloor.HasValue) {
					missing.Add(Messages.Qj());
				}

				if (string.IsNullOrEmpty(room.GroupNumber)) {
					missing.Add(Messages.amp());
				}

				// Missing items follow the prefix Messages.amQ(), joined by Messages.eG(); e.g.
				// missing FNO and group number give the prefix, then Messages.jH() and
				// Messages.amp().
				return missing.Count > 0 ? Messages.amQ() + string.Join(Messages.eG(), missing) : Messages.e();
			}
		}

		// A zone whose rusName is not a known group type is counted in ZonesWrongName and returns
		// early, so its other fields are not checked.
		if (!ReportFields.IsKnownGroupType(input.RusName)) {
			result.ZonesWrongName++;
			return string.IsNullOrEmpty(input.RusName) ? Messages.amN() : Messages.amM() + input.RusName + Messages.amm();
		}

		// For zones with a known type, the summer-room flag takes the group number's place in the
		// required list.
		List<string> missing = [];
		if (string.IsNullOrEmpty(input.Fno)) {
			missing.Add(Messages.jH());
		}

		if (!input.IsFirstFloor.HasValue) {
			missing.Add(Messages.Qj());
		}

		if (!input.IsSummerRoom.HasValue) {
			missing.Add(Messages.amn());
		}

		return missing.Count > 0 ? Messages.amO() + string.Join(Messages.eG(), missing) : Messages.e();
	}

	/// <summary>
	///     Учёт помещения в составе квартиры (ключ — источник и номер квартиры).
	/// </summary>
	private static void AddApartmentRoom(ReportFields.AreaAccumulator totals, string sourceKey, ReportFields.ApartmentInput input) {
		// A special room without group number belongs to no apartment and only raises StoryCount.
		if (string.IsNullOrEmpty(input.GroupNumber)) {
			totals.StoryCount = totals.StoryCount + 1;
			return;
		}

		// The key includes the source key, so apartment 12 in the host and apartment 12 in a link
		// are counted as two apartments.
		string key = sourceKey + Messages.Cy() + input.GroupNumber;
		// Created at 0, so an apartment is listed even when none of its rooms is in
		// LivingRoomCodes.
		if (!totals.RoomCounts.ContainsKey(key)) {
			totals.RoomCounts[key] = 0;
		}

		// Only a room whose trimmed MSSK code is in LivingRoomCodes (ordinal,
		// case-sensitive) adds one; e.g. an apartment of three rooms, two of them listed, ends at
		// 2.
		if (ReportFields.LivingRoomCodes.Contains((input.MsskCode ?? Messages.e()).Trim(), StringComparer.Ordinal)) {
			totals.RoomCounts[key]++;
		}
	}

	/// <summary>
	///     Помещения + зоны (если включены).
	/// </summary>
	private static IEnumerable<Element> GetSpaceElements(Document doc, bool includeZones) {
		// Room categories come first, so an element reachable through two categories is kept once,
		// at its first position.
		List<string> categories = [.. RoomCategories];
		if (includeZones) {
			categories.AddRange(ZoneCategories);
		}

		return CollectByCategories(doc, categories);
	}

	/// <summary>
	///     Жилое помещение: по категории элемента, иначе — по наличию параметров распознавания.
	/// </summary>
	private static bool IsRoomElement(Element element, MappingParameters parameters, string rusName) {
		// An element whose category cannot be read is residential only if it has one of the
		// detection parameters.
		RevitCat? category = TryGetCategory(element);
		if (category == null) {
			return HasAnyParameter(element, parameters.RoomDetectionParams);
		}

		foreach (string name in RoomCategories) {
			RevitCat? candidate = CategoryMaps.ParseCategory(name);
			if (candidate == category) {
				return true;
			}
		}

		// Messages.akV() is also in ZoneCategories, so it must be tested before the zone loop;
		// such an element is residential only if its rusName is not a known group type and it has
		// a detection parameter.
		RevitCat? special = CategoryMaps.ParseCategory(Messages.akV());
		if (special != null) {
			if (special == category) {
				return !ReportFields.IsKnownGroupType(rusName) && HasAnyParameter(element, parameters.RoomDetectionParams);
			}
		}

		// Any other zone category is never residential.
		foreach (string name in ZoneCategories) {
			RevitCat? candidate = CategoryMaps.ParseCategory(name);
			if (candidate == category) {
				return false;
			}
		}

		// Elements outside every listed category fall back to the detection parameters.
		return HasAnyParameter(element, parameters.RoomDetectionParams);
	}

	/// <summary>
	///     Элементы гражданских категорий (по классу экспорта IFC): площадь и коды ТЭП.
	/// </summary>
	private void CollectCivilElements(Document doc, TepSource source, MappingParameters parameters, TepOptions options, ReportFields.AreaAccumulator totals, TepResult result) {
		int counted = 0;
		foreach (Element element in CollectByCategories(doc, CivilCategories)) {
			// Read from the element, then its type; null means no class was set.
			string exportClass = GetIfcExportClass(element);
			// Civil means class Messages.aHz(), or no class and category Messages.akt(). Elements
			// classed Messages.ahb() are kept as well; all others are skipped before the export
			// check.
			bool civil = exportClass == Messages.aHz() || exportClass == null && IsCivilFallbackCategory(element);
			if (exportClass != Messages.ahb() && !civil) {
				continue;
			}

			if (options.SkipNotExported && IsExcludedFromExport(element)) {
				result.SpacesNotExported++;
				continue;
			}

			string rusName = ReadFirst(element, parameters.RusNameParams);
			// The general area drives group codes; civilArea, read from its own name list, feeds
			// only code Messages.amS().
			double? area = ReadNumber(element, parameters.AreaParams);
			if (!area.HasValue && options.UseRevitArea) {
				area = GetSpaceArea(element);
			}

			double? civilArea = ReadNumber(element, parameters.CivilAreaParams);
			// IfcClass is Messages.amr() for civil elements not classed Messages.ahb(), else
			// Messages.amR(); a missing area shows as 0.
			TepSpaceRow row = new() {
				ElementId = ElementIdConverter.ToLong(element.Id), Source = source.Title, Kind = Messages.amq(), Category = GetCategoryName(element),
				IfcClass = civil && exportClass != Messages.ahb() ? Messages.amr() : Messages.amR(),
				Name = GetElementName(element), RusName = rusName, Object = ReadFirst(element, parameters.ObjectParams), Subobject = ReadFirst(element, parameters.SubobjectParams), Floor = GetLevelName(element, parameters.FloorParams),
				Area = area ?? 0, AreaText = (area ?? 0).ToString(Messages.PF(), CultureInfo.InvariantCulture)
			};
			// Civil elements count in CivilTotal and CivilCount, never in SpacesTotal, but a
			// matched one also raises SpacesCounted.
			result.CivilTotal++;
			source.CivilCount++;
			List<string> hits = [];
			// A positive civil area is added and replaces AreaText with the suffix Messages.ams(),
			// while Area keeps the general area.
			if (civilArea is > 0) {
				totals.AddArea(Messages.amS(), civilArea.Value);
				hits.Add(Messages.amS());
				row.AreaText = civilArea.Value.ToString(Messages.PF(), CultureInfo.InvariantCulture) + Messages.ams();
			}

			// The lifted comparison is false for a null area, so nothing is added; the note is set
			// only if rusName would have matched a code.
			if (area > 0) {
				foreach (string code in ReportFields.GetGroupCodes(rusName)) {
					totals.AddArea(code, area.Value);
					hits.Add(code);
				}
			} else if (ReportFields.GetGroupCodes(rusName).Count > 0) {
				row.Note = Messages.amk();
			}

			row.Hits = string.Join(Messages.eG(), hits);
			if (hits.Count > 0) {
				result.SpacesCounted++;
				counted++;
			}

			result.Spaces.Add(row);
		}

		Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Messages.amT(), source.Title, source.CivilCount, counted));
	}

	private static bool IsCivilFallbackCategory(Element element) {
		RevitCat? category = TryGetCategory(element);
		return CategoryMaps.ParseCategory(Messages.akt()) == category;
	}

	/// <summary>
	///     Класс экспорта IFC элемента, иначе — его типа; не задан — null.
	/// </summary>
	private static string GetIfcExportClass(Element element) {
		// Parameters in CategoryMaps.InstanceExportClassParameters are read on the element first
		// and win; the type is read only with the separate list
		// CategoryMaps.TypeExportClassParameters.
		foreach (string name in CategoryMaps.InstanceExportClassParameters) {
			string value = ApartmentValidation.TextNormalizer.ToRuleKey(ReadParameter(element, name));
			if (value != null) {
				return value;
			}
		}

		Element type = null;
		try {
			// A throwing GetTypeId or InvalidElementId leaves type null, and the method then
			// returns null.
			ElementId typeId = element.GetTypeId();
			if (typeId != null && typeId != ElementId.InvalidElementId) {
				type = element.Document.GetElement(typeId);
			}
		} catch {
			// нет типа
		}

		if (type == null) {
			return null;
		}

		foreach (string name in CategoryMaps.TypeExportClassParameters) {
			string value = ApartmentValidation.TextNormalizer.ToRuleKey(ReadParameter(type, name));
			if (value != null) {
				return value;
			}
		}

		return null;
	}

	/// <summary>
	///     Элементы категорий без повторов по Id.
	/// </summary>
	private static IEnumerable<Element> CollectByCategories(Document doc, IEnumerable<string> categories) {
		// Ids are deduplicated across categories as long values; elements keep the order of the
		// first category that returned them.
		HashSet<long> seen = [];
		List<Element> elements = [];
		foreach (string name in categories) {
			RevitCat? category = CategoryMaps.ParseCategory(name);
			if (category == null) {
				continue;
			}

			IEnumerable<Element> found;
			try {
				// Only instances are collected; element types of the same category are left out.
				found = new FilteredElementCollector(doc).OfCategory(category.Value).WhereElementIsNotElementType()
					.ToElements();
			} catch {
				// категория неприменима в модели — пропускаем
				continue;
			}

			foreach (Element element in found) {
				if (element != null && seen.Add(ElementIdConverter.ToLong(element.Id))) {
					elements.Add(element);
				}
			}
		}

		return elements;
	}

	/// <summary>
	/// Any exception while reading the category becomes null, which IsRoomElement treats as an
	/// unknown category.
	/// </summary>
	private static RevitCat? TryGetCategory(Element element) {
		try {
			return ElementIdConverter.GetCategory(element);
		} catch {
			return null;
		}
	}

	/// <summary>
	///     Открытый документ связанной модели по ключу источника.
	/// </summary>
	private Document FindLinkDocument(string key) {
		// Returns the first loaded link whose GetDocumentKey matches case-insensitively, the same
		// rule used to build source keys; no match, unloaded links or a failing collector give
		// null.
		try {
			foreach (RevitLinkInstance link in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance))
				         .Cast<RevitLinkInstance>()) {
				Document linkDoc = null;
				try {
					linkDoc = link.GetLinkDocument();
				} catch {
					continue;
				}

				if (linkDoc != null && string.Equals(GetDocumentKey(linkDoc), key, StringComparison.OrdinalIgnoreCase)) {
					return linkDoc;
				}
			}
		} catch (Exception ex) {
			Logger.AppendException(Messages.amt(), ex);
		}

		return null;
	}

	/// <summary>
	///     Уникальный ключ модели: полный путь; модель без пути — префикс и название.
	/// </summary>
	private static string GetDocumentKey(Document doc) {
		string path = Messages.e();
		try {
			path = doc.PathName ?? Messages.e();
		} catch {
			// модель без пути
		}

		// A model without a path is keyed by Messages.aiw() plus its title, so two such models
		// with the same title share one key.
		return path.Length > 0 ? path : Messages.aiw() + doc.Title;
	}

	/// <summary>
	///     Название связи для отображения в окне, когда открыть модель нельзя.
	/// </summary>
	private static string GetLinkTitle(RevitLinkInstance link) {
		try {
			// Prefers the link type's name, then the instance name; any exception gives
			// Messages.aiX().
			if (link.Document.GetElement(link.GetTypeId()) is RevitLinkType linkType
			    && !string.IsNullOrEmpty(linkType.Name)) {
				return linkType.Name;
			}

			return link.Name ?? Messages.aiX();
		} catch {
			return Messages.aiX();
		}
	}

	/// <summary>
	///     Имена параметра роли: сопоставленные по таблице для каждого класса IFC, затем исходное имя.
	/// </summary>
	private static string[] ResolveParameterNames(ValueMap mapping, string name, params string[] ifcClasses) {
		// Mapped names are trimmed and kept in class order without duplicates, and the default
		// name goes last, so mapped names are tried first; e.g. two classes both mapped to P give
		// [P, name].
		List<string> names = [];
		if (mapping != null) {
			foreach (string ifcClass in ifcClasses) {
				string mapped = MappingLoader.Lookup(name, mapping, ifcClass, null);
				if (!string.IsNullOrWhiteSpace(mapped) && !names.Contains(mapped.Trim(), StringComparer.Ordinal)) {
					names.Add(mapped.Trim());
				}
			}
		}

		if (!names.Contains(name, StringComparer.Ordinal)) {
			names.Add(name);
		}

		return names.ToArray();
	}

	/// <summary>
	/// A blank or nonexistent path yields null, meaning default names only; exceptions from
	/// MappingLoader.Load go to the caller.
	/// </summary>
	private static ValueMap LoadMapping(string path) => string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : MappingLoader.Load(path);

	/// <summary>
	/// Lazily yields valued parameters: all instance matches in name order, then all type matches
	/// in name order, so an instance value always comes before the type's, and the type is looked
	/// up only if the caller keeps iterating.
	/// </summary>
	private static IEnumerable<Parameter> EnumerateParameters(Element element, string[] names) {
		if (element == null || names == null) {
			yield break;
		}

		foreach (string name in names) {
			Parameter parameter = null;
			try {
				parameter = element.LookupParameter(name);
			} catch {
				// имя не найдено в модели
			}

			// Parameters that exist but have no value are skipped here, unlike in HasAnyParameter.
			if (parameter is { HasValue: true }) {
				yield return parameter;
			}
		}

		Element type = null;
		try {
			ElementId typeId = element.GetTypeId();
			if (typeId != null && typeId != ElementId.InvalidElementId) {
				type = element.Document.GetElement(typeId);
			}
		} catch {
			// нет типа
		}

		if (type == null) {
			yield break;
		}

		foreach (string name in names) {
			Parameter parameter = null;
			try {
				parameter = type.LookupParameter(name);
			} catch {
				// имя не найдено в модели
			}

			if (parameter is { HasValue: true }) {
				yield return parameter;
			}
		}
	}

	/// <summary>
	/// Checks existence on the element only, not its type, and ignores whether the parameter has a
	/// value.
	/// </summary>
	private static bool HasAnyParameter(Element element, string[] names) {
		if (element == null || names == null) {
			return false;
		}

		foreach (string name in names) {
			try {
				if (element.LookupParameter(name) != null) {
					return true;
				}
			} catch {
				// имя не найдено
			}
		}

		return false;
	}

	/// <summary>
	///     Значение параметра элемента по имени: нет значения — null.
	/// </summary>
	private static string ReadParameter(Element element, string name) {
		// Looks only at the element passed in; GetIfcExportClass calls it separately for the type.
		try {
			Parameter parameter = element.LookupParameter(name);
			return parameter != null && parameter.HasValue ? FormatParameter(parameter) : null;
		} catch {
			return null;
		}
	}

	/// <summary>
	///     Первое непустое текстовое значение из параметров элемента и его типа.
	/// </summary>
	private static string ReadFirst(Element element, string[] names) {
		// A parameter whose formatted text is empty is passed over, so an empty instance value
		// lets a type value through.
		foreach (Parameter parameter in EnumerateParameters(element, names)) {
			string text = FormatParameter(parameter);
			if (!string.IsNullOrEmpty(text)) {
				return text;
			}
		}

		return Messages.e();
	}

	/// <summary>
	///     Значение параметра текстом: строка, целое, отображаемое значение или имя связанного элемента.
	/// </summary>
	private static string FormatParameter(Parameter parameter) {
		try {
			// Doubles use AsValueString, the project's display text, not the stored value;
			// ReadNumber reads raw doubles itself.
			switch (parameter.StorageType) {
				case StorageType.String:
					return (parameter.AsString() ?? Messages.e()).Trim();
				case StorageType.Integer:
					return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
				case StorageType.Double:
					return (parameter.AsValueString() ?? Messages.e()).Trim();
				case StorageType.ElementId: {
					// An ElementId parameter shows the referenced element's name, or Messages.e()
					// when unset or not found.
					ElementId id = parameter.AsElementId();
					if (id == null || id == ElementId.InvalidElementId) {
						return Messages.e();
					}

					Element target = parameter.Element?.Document?.GetElement(id);
					return target != null ? target.Name : Messages.e();
				}
				default:
					return (parameter.AsValueString() ?? Messages.e()).Trim();
			}
		} catch {
			// Any exception while reading gives Messages.e() instead of failing the caller.
			return Messages.e();
		}
	}

	/// <summary>
	///     Логический параметр: целое ≠ 0 или текстовое да/нет; не распознано — null.
	/// </summary>
	private static bool? ReadFlag(Element element, string[] names) {
		foreach (Parameter parameter in EnumerateParameters(element, names)) {
			try {
				// An integer parameter decides at once: non-zero is true, 0 is false, and later
				// names are not tried.
				if (parameter.StorageType == StorageType.Integer) {
					return parameter.AsInteger() != 0;
				}
			} catch {
				// не применимо — пробуем по строке
			}

			// Text is lowercased and compared with two fixed sets of five tokens; unrecognised
			// text moves on to the next parameter, and if nothing is recognised the result is
			// null.
			string text = FormatParameter(parameter).ToLowerInvariant();
			if (text.Length == 0) {
				continue;
			}

			if (text == Messages.EX() || text == Messages.ay() || text == Messages.Ev() || text == Messages.amU() || text == Messages.Ew()) {
				return true;
			}

			if (text == Messages.Ey() || text == Messages.BD() || text == Messages.ck() || text == Messages.amu() || text == Messages.EW()) {
				return false;
			}
		}

		return null;
	}

	/// <summary>
	///     Первое ненулевое числовое значение параметра; площадь переводится в м².
	/// </summary>
	private static double? ReadNumber(Element element, string[] names) {
		foreach (Parameter parameter in EnumerateParameters(element, names)) {
			try {
				switch (parameter.StorageType) {
					case StorageType.Integer: {
						int whole = parameter.AsInteger();
						// Zero integers and doubles below 1e-12 in magnitude count as unset;
						// continue here moves the foreach to the next parameter.
						if (whole == 0) {
							continue;
						}

						return whole;
					}
					case StorageType.Double: {
						if (Math.Abs(parameter.AsDouble()) < 1e-12) {
							continue;
						}

						// Only area-typed doubles are converted from internal square feet, e.g.
						// 100 becomes 9.290304 m²; other doubles are returned as stored.
						return IsAreaParameter(parameter) ? SquareFeetToSquareMeters(parameter.AsDouble()) : parameter.AsDouble();
					}
				}

				// Other storage types are parsed from their formatted text and must be positive;
				// an exception on any parameter just moves on.
				if (ReportFields.TryParseNumber(FormatParameter(parameter), out double number) && number > 0) {
					return number;
				}
			} catch {
				// не применимо — следующий
			}
		}

		return null;
	}

	internal static bool IsAreaParameter(Parameter parameter) {
		try {
			// A definition whose data type cannot be read counts as non-area, so its value is
			// returned unconverted.
			return parameter.Definition.GetDataType() == SpecTypeId.Area;
		} catch {
			return false;
		}
	}

	/// <summary>
	/// 0.09290304 is 0.3048², the exact square-foot to square-metre factor.
	/// </summary>
	internal static double SquareFeetToSquareMeters(double squareFeet) => squareFeet * 0.09290304;

	internal static double? GetSpaceArea(Element element) {
		try {
			switch (element) {
				case SpatialElement spatial: {
					// A spatial element without location gives null; areas at or below 1e-9 ft²
					// count as none.
					return spatial.Location == null ? null : spatial.Area > 1e-9 ? SquareFeetToSquareMeters(spatial.Area) : null;
				}
				case Zone zone:
					return zone.Area > 1e-9 ? SquareFeetToSquareMeters(zone.Area) : null;
			}

			// Other elements try three built-in parameters by enum name in order; names that do
			// not parse as BuiltInParameter are skipped, and the first positive double wins.
			string[] builtInNames = [
				Messages.amV(),
				Messages.amv(),
				Messages.amW()
			];
			foreach (string name in builtInNames) {
				if (Enum.TryParse(name, out BuiltInParameter builtIn)) {
					Parameter parameter = null;
					try {
						parameter = element.get_Parameter(builtIn);
					} catch {
						continue;
					}

					if (parameter is { HasValue: true, StorageType: StorageType.Double }) {
						double value = parameter.AsDouble();
						if (value > 1e-9) {
							return SquareFeetToSquareMeters(value);
						}
					}
				}
			}
		} catch {
			// платформа не отдала значение
		}

		return null;
	}

	private static string GetLevelName(Element element, string[] names) {
		try {
			// The level comes from the spatial element, then from LevelId; the fixed FloorParams
			// names are read as text only when neither gives a level.
			if (element is SpatialElement spatial && spatial.Level != null) {
				return spatial.Level.Name;
			}

			ElementId levelId = element.LevelId;
			if (levelId != null && levelId != ElementId.InvalidElementId) {
				Element level = element.Document.GetElement(levelId);
				if (level != null) {
					return level.Name;
				}
			}
		} catch {
			// нет уровня
		}

		return ReadFirst(element, names);
	}

	/// <summary>
	///     Помещение помечено как не экспортируемое или исключённое из расчёта.
	/// </summary>
	private static bool IsExcludedFromExport(Element element) {
		// In this list an integer of exactly 2 excludes and any other integer goes to the next
		// name without a text check; text is uppercased and matched against
		// CategoryMaps.NotExportedValues.
		foreach (string name in CategoryMaps.ExportSwitchParameters) {
			Parameter parameter = null;
			try {
				parameter = element.LookupParameter(name);
			} catch {
				continue;
			}

			if (parameter == null || !parameter.HasValue) {
				continue;
			}

			try {
				if (parameter.StorageType == StorageType.Integer) {
					if (parameter.AsInteger() == 2) {
						return true;
					}

					continue;
				}
			} catch {
				continue;
			}

			string text = FormatParameter(parameter).ToUpperInvariant();
			if (text.Length > 0 && CategoryMaps.NotExportedValues.Contains(text)) {
				return true;
			}
		}

		foreach (string name in CategoryMaps.ExclusionClassParameters) {
			Parameter parameter = null;
			try {
				parameter = element.LookupParameter(name);
			} catch {
				continue;
			}

			if (parameter == null || !parameter.HasValue) {
				continue;
			}

			// Text is uppercased and four substrings removed before matching
			// CategoryMaps.ExcludedTypeNames, so values that differ only by those substrings
			// compare equal.
			string text = FormatParameter(parameter).ToUpperInvariant().Replace(Messages.dw(), Messages.e()).Replace(Messages.Hm(), Messages.e())
				.Replace(Messages.al(), Messages.e()).Replace(Messages.gj(), Messages.e());
			if (text.Length > 0 && CategoryMaps.ExcludedTypeNames.Contains(text)) {
				return true;
			}
		}

		return false;
	}

	/// <summary>
	///     Имя категории элемента; при ошибке — пусто.
	/// </summary>
	private static string GetCategoryName(Element element) {
		try {
			return element.Category != null ? element.Category.Name : Messages.e();
		} catch {
			return Messages.e();
		}
	}

	/// <summary>
	///     Имя элемента; при ошибке — пусто.
	/// </summary>
	private static string GetElementName(Element element) {
		try {
			return element.Name ?? Messages.e();
		} catch {
			return Messages.e();
		}
	}

	/// <summary>
	/// Null gives Messages.e(), true Messages.fK(), false Messages.fj().
	/// </summary>
	private static string FormatFlag(bool? flag) => flag == null ? Messages.e() : flag.Value ? Messages.fK() : Messages.fj();

	/// <summary>
	/// Joins with Messages.Ek() only when both parts are non-empty; e.g. an empty first status
	/// returns the second unchanged.
	/// </summary>
	private static string JoinStatus(string first, string second) =>
		string.IsNullOrEmpty(first) ? second :
		string.IsNullOrEmpty(second) ? first : first + Messages.Ek() + second;

	/// <summary>
	///     Текстовый отчёт расчёта: источники, помещения, итоги по кодам и квартирам.
	/// </summary>
	private static string BuildSummary(TepResult result, ReportFields.AreaAccumulator totals, TepOptions options, ValueMap mapping, int sourceCount) {
		StringBuilder report = new();
		report.AppendLine(Messages.amw());
		report.AppendLine();
		report.AppendLine(Messages.amX());
		// The mapping path is shown only when a mapping loaded; otherwise Messages.amY().
		report.AppendLine(Messages.amx() + (mapping != null ? options.MappingPath : Messages.amY()));
		report.AppendLine(Messages.amy() + sourceCount.ToString(CultureInfo.CurrentCulture));
		report.AppendLine(Messages.amZ() + (options.StrictZoneKind ? Messages.aNA() : Messages.amz()));
		report.AppendLine();
		report.AppendLine(Messages.aNa());
		foreach (TepSource source in result.Sources) {
			// Marked Messages.aNb() when a source was selected and available, even if its document
			// could later not be found.
			string mark = source.Include && source.Available ? Messages.aNb() : Messages.aNB();
			report.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aNC(), mark, source.Title, source.Kind, source.SpaceCount,
				source.CivilCount, Messages.jH(), source.Fno, string.IsNullOrEmpty(source.Status) ? Messages.e() : Messages.BQ() + source.Status + Messages.BR()));
			// Per-source areas are matched by Title, not by Key.
			string hits = DescribeSourceHits(result, source.Title);
			if (hits.Length > 0) {
				report.AppendLine(Messages.aNc() + hits);
			}
		}

		report.AppendLine();
		report.AppendLine(Messages.aND());
		report.AppendLine(Messages.aNd() + result.SpacesTotal.ToString(CultureInfo.CurrentCulture));
		report.AppendLine(Messages.aNE() + result.CivilTotal.ToString(CultureInfo.CurrentCulture));
		report.AppendLine(Messages.aNe() + result.SpacesCounted.ToString(CultureInfo.CurrentCulture));
		report.AppendLine(Messages.aNF() + result.SpacesNoArea.ToString(CultureInfo.CurrentCulture));
		if (options.SkipNotExported) {
			report.AppendLine(Messages.aNf() + result.SpacesNotExported.ToString(CultureInfo.CurrentCulture));
		}

		if (result.ZonesWrongName > 0) {
			report.AppendLine(Messages.aNG() + result.ZonesWrongName.ToString(CultureInfo.CurrentCulture));
		}

		if (result.RoomsWithZoneName > 0) {
			report.AppendLine(Messages.aNg() + result.RoomsWithZoneName.ToString(CultureInfo.CurrentCulture) + (options.StrictZoneKind ? Messages.aNh() : Messages.aNH()));
		}

		report.AppendLine();
		report.AppendLine(Messages.aNI());
		// The room codes are listed in fixed order, each with its accumulated area and count from
		// totals.
		AppendAreaLine(report, totals, Messages.jW(), Messages.aNi());
		AppendAreaLine(report, totals, Messages.jX(), Messages.aNJ());
		AppendAreaLine(report, totals, Messages.jY(), Messages.aNj());
		AppendAreaLine(report, totals, Messages.jZ(), Messages.aNK());
		AppendAreaLine(report, totals, Messages.jz(), Messages.aNk());
		AppendAreaLine(report, totals, Messages.KA(), Messages.aNL());
		AppendAreaLine(report, totals, Messages.KB(), Messages.aNl());
		AppendAreaLine(report, totals, Messages.Kb(), Messages.aNM());
		AppendAreaLine(report, totals, Messages.KC(), Messages.aNm());
		AppendAreaLine(report, totals, Messages.Ka(), Messages.aNN());
		report.AppendLine();
		report.AppendLine(Messages.aNn());
		// Messages.amS() is the code CollectCivilElements adds civil area under.
		AppendAreaLine(report, totals, Messages.amS(), Messages.aNO());
		AppendAreaLine(report, totals, Messages.Kc(), Messages.aNo());
		AppendAreaLine(report, totals, Messages.aNP(), Messages.aNp());
		AppendAreaLine(report, totals, Messages.aNQ(), Messages.aNq());
		AppendAreaLine(report, totals, Messages.aNR(), Messages.aNr());
		report.AppendLine();
		// Indexed by room count and read at 1 through 6, so it needs at least seven entries; index
		// 6 gets the Messages.aNU() prefix and no number.
		int[] histogram = totals.BuildFloorHistogram();
		report.AppendLine(Messages.aNS());
		report.AppendLine(Messages.aNs() + totals.EffectiveCount.ToString(CultureInfo.CurrentCulture));
		// The room total is printed separately only when it differs from the effective count.
		if (totals.RoomTotal != totals.EffectiveCount) {
			report.AppendLine(Messages.aNT() + totals.RoomTotal.ToString(CultureInfo.CurrentCulture));
		}

		for (int rooms = 1; rooms <= 6; rooms++) {
			report.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aNt(),
				rooms == 6 ? Messages.aNU() : Messages.e(), rooms == 6 ? Messages.e() : rooms.ToString(CultureInfo.CurrentCulture),
				histogram[rooms]));
		}

		if (totals.CountZeroRooms > 0) {
			report.AppendLine(Messages.aNu() + totals.CountZeroRooms.ToString(CultureInfo.CurrentCulture));
		}

		if (totals.StoryCount > 0) {
			report.AppendLine(Messages.aNV() + totals.StoryCount.ToString(CultureInfo.CurrentCulture));
		}

		// No bucket counts gives three zeros; the loop runs to BucketNames.Length, so the array
		// must be at least that long.
		int[] buckets = totals.FloorCounts ?? new int[3];
		string apartmentParam = string.IsNullOrWhiteSpace(options.ApartmentParam) ? Messages.QJ() : options.ApartmentParam.Trim();
		report.AppendLine();
		report.AppendLine(Messages.aNv() + apartmentParam + Messages.aNW() + (options.ApartmentAreaWithSummer ? Messages.aNX() : Messages.aNw()) +
		                  Messages.eQ());
		for (int bucket = 0; bucket < ApartmentAggregator.BucketNames.Length; bucket++) {
			report.AppendLine(Messages.en() + ApartmentAggregator.BucketNames[bucket] + Messages.EK() + buckets[bucket].ToString(CultureInfo.CurrentCulture));
		}

		// With no apartment bucketed, the hint names the apartment parameter in use (Messages.QJ()
		// by default) and, when CountUnassignedSpaces over the raw rows finds candidates, their
		// number.
		if (buckets.Sum() == 0) {
			// квартиры не набраны — подсказка про параметр номера квартиры
			int candidates = ApartmentAggregator.CountUnassignedSpaces(result.Spaces);
			report.AppendLine(Messages.aNx() + apartmentParam + Messages.aNY() +
			                  (candidates > 0 ? Messages.aNy() + candidates.ToString(CultureInfo.CurrentCulture) : Messages.e()) +
			                  Messages.aNZ());
		}

		AppendUnassignedDetails(report, result);
		// Civil rows, Kind Messages.amq(), are left out, since FNO is never set on them.
		int missingFno = result.Spaces.Count(row => row.Kind != Messages.amq() && string.IsNullOrEmpty(row.Fno));
		if (missingFno > 0) {
			report.AppendLine();
			report.AppendLine(Messages.aNz() + missingFno.ToString(CultureInfo.CurrentCulture) + Messages.anA());
		}

		return report.ToString();
	}

	/// <summary>
	///     Площади источника по кодам ТЭП одной строкой.
	/// </summary>
	private static string DescribeSourceHits(TepResult result, string sourceTitle) {
		// Rows are picked by exact Title; for each code in RoomCodeList then SummaryCodes, the
		// Area of rows whose Hits contain it is summed, only positive totals are listed, and none
		// gives Messages.ana().
		List<TepSpaceRow> rows = result.Spaces.Where(row => string.Equals(row.Source, sourceTitle, StringComparison.Ordinal)).ToList();
		if (rows.Count == 0) {
			return Messages.e();
		}

		List<string> parts = [];
		foreach (string code in ReportFields.RoomCodeList.Concat(ReportFields.SummaryCodes)) {
			double area = rows.Where(row => TepBreakdownBuilder.ContainsCode(row.Hits, code)).Sum(row => row.Area);
			if (area > 0) {
				parts.Add(code + Messages.dw() + area.ToString(Messages.PF(), CultureInfo.InvariantCulture));
			}
		}

		return parts.Count > 0 ? string.Join(Messages.eG(), parts) : Messages.ana();
	}

	/// <summary>
	///     Разбор помещений с отдельными кодами ТЭП: по категории и типу группы, по наименованию, перечень наименований.
	/// </summary>
	private static void AppendUnassignedDetails(StringBuilder report, TepResult result) {
		// Only rows hit by Messages.KA() or Messages.Ka() are analysed; with none, nothing is
		// appended.
		List<TepSpaceRow> rows = result.Spaces.Where(row => TepBreakdownBuilder.ContainsCode(row.Hits, Messages.KA()) || TepBreakdownBuilder.ContainsCode(row.Hits, Messages.Ka())).ToList();
		if (rows.Count == 0) {
			return;
		}

		report.AppendLine();
		report.AppendLine(Messages.anB());
		// Groups are keyed by Category and GroupType and printed largest total area first.
		foreach (IGrouping<CompositeKey<string, string>, TepSpaceRow> group in rows.GroupBy(row => new CompositeKey<string, string>(row.Category, row.GroupType)).OrderByDescending(grp => grp.Sum(row => row.Area))) {
			// Counts distinct source and group-number pairs, ignoring rows without a group number.
			int groupCount = group.Where(row => row.GroupNumber.Length > 0).Select(row => row.Source + Messages.Cy() + row.GroupNumber)
				.Distinct(StringComparer.Ordinal).Count();
			report.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.anb(),
				string.IsNullOrEmpty(group.Key.First()) ? Messages.MG() : group.Key.First(),
				string.IsNullOrEmpty(group.Key.Second()) ? Messages.anC() : Messages.io() + group.Key.Second() + Messages.BN(),
				group.Count(), group.Sum(row => row.Area).ToString(Messages.PF(), CultureInfo.InvariantCulture), groupCount));
		}

		// Only Messages.KA() rows, named by trimmed MSSK name or else element name, top 15 by
		// area.
		List<IGrouping<string, TepSpaceRow>> byName = rows.Where(row => TepBreakdownBuilder.ContainsCode(row.Hits, Messages.KA())).GroupBy(row =>
				row.MsskName.Trim().Length > 0 ? row.MsskName.Trim() : row.Name.Trim())
			.OrderByDescending(grp => grp.Sum(row => row.Area)).Take(15).ToList();
		if (byName.Count > 0) {
			report.AppendLine(Messages.anc());
			foreach (IGrouping<string, TepSpaceRow> group in byName) {
				report.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.anD(), string.IsNullOrEmpty(group.Key) ? Messages.@and() : group.Key, group.Count(),
					group.Sum(row => row.Area).ToString(Messages.PF(), CultureInfo.InvariantCulture)));
			}
		}

		List<TepSpaceRow> secondary = rows.Where(row => TepBreakdownBuilder.ContainsCode(row.Hits, Messages.Ka())).ToList();
		if (secondary.Count > 0) {
			// Messages.Ka() rows list distinct lowercased MSSK names in current-culture order;
			// rows without one are left out.
			List<string> names = secondary.Select(row => row.MsskName.ToLowerInvariant().Trim()).Where(name => name.Length > 0).Distinct(StringComparer.Ordinal)
				.OrderBy(name => name, StringComparer.CurrentCulture).ToList();
			report.AppendLine(Messages.anE() + string.Join(Messages.eG(), names));
		}
	}

	/// <summary>
	///     Строка итога по коду: площадь и количество.
	/// </summary>
	private static void AppendAreaLine(StringBuilder report, ReportFields.AreaAccumulator totals, string code, string label) => report.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.ane(), code, label,
		totals.GetArea(code).ToString(Messages.PF(), CultureInfo.InvariantCulture), totals.GetCount(code)));

	/// <summary>
	/// Parameter name lists per role, resolved once per run against the mapping; each list ends
	/// with the role's default name, so lookups still work without a mapping.
	/// </summary>
	private sealed class MappingParameters {
		public readonly string[] RusNameParams;
		public readonly string[] AreaParams;
		public readonly string[] CivilAreaParams;
		public readonly string[] BasementParams;
		public readonly string[] ResidentialParams;
		public readonly string[] GroupTypeParams;
		public readonly string[] GroupNumberParams;
		public readonly string[] MsskNameParams;
		public readonly string[] MsskCodeParams;
		public readonly string[] FnoParams;
		public readonly string[] RoomDetectionParams;
		public readonly string[] ObjectParams;
		public readonly string[] SubobjectParams;

		/// <summary>
		/// Fixed and not mapped; read only when GetLevelName finds no level.
		/// </summary>
		public readonly string[] FloorParams = [
			Messages.PQ(),
			Messages.aGI(),
			Messages.aSK(),
			Messages.aSk(),
			Messages.jV()
		];

		/// <summary>
		/// The trailing arguments are the IFC classes whose mapping entries are consulted for each
		/// role, in order; CivilAreaParams alone uses Messages.aHz().
		/// </summary>
		public MappingParameters(ValueMap mapping) {
			RusNameParams = ResolveParameterNames(mapping, Messages.KR(), Messages.Gu(), Messages.LJ(), Messages.ahb());
			AreaParams = ResolveParameterNames(mapping, Messages.GU(), Messages.Gu(), Messages.LJ(), Messages.ahb());
			CivilAreaParams = ResolveParameterNames(mapping, Messages.aSL(), Messages.aHz(), Messages.ahb());
			BasementParams = ResolveParameterNames(mapping, Messages.Qj(), Messages.Gu(), Messages.LJ());
			ResidentialParams = ResolveParameterNames(mapping, Messages.afK(), Messages.Gu(), Messages.LJ());
			GroupTypeParams = ResolveParameterNames(mapping, Messages.Qi(), Messages.Gu(), Messages.LJ());
			GroupNumberParams = ResolveParameterNames(mapping, Messages.QJ(), Messages.Gu(), Messages.LJ());
			MsskNameParams = ResolveParameterNames(mapping, Messages.acV(), Messages.Gu(), Messages.LJ());
			MsskCodeParams = ResolveParameterNames(mapping, Messages.acu(), Messages.Gu(), Messages.LJ());
			FnoParams = ResolveParameterNames(mapping, Messages.jH(), Messages.Qh(), Messages.Gu());
			RoomDetectionParams = ResolveParameterNames(mapping, Messages.afi(), Messages.Gu());
			ObjectParams = ResolveParameterNames(mapping, Messages.jT(), Messages.Gu(), Messages.LJ(), Messages.ahb(), Messages.Qh());
			SubobjectParams = ResolveParameterNames(mapping, Messages.jU(), Messages.Gu(), Messages.LJ(), Messages.ahb(), Messages.Qh());
		}
	}
}
