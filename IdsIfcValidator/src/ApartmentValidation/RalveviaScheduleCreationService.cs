/*
 * Creates the schedule views planned by ScheduleBuilder and fills them with fields in a fixed
 * priority order. PopulateSchedules can first bind missing shared parameters, so they become
 * schedulable fields, and then creates, configures and names every schedule that does not already
 * exist. Each entry gets an outcome row recording whether it was created, its error, and the
 * fields used or not found. A failure on one schedule is logged and does not stop the others.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApartmentValidation
{
    internal sealed class ScheduleBatchResult
    {
        public ScheduleBuilder.ParameterReport SharedParameters;
        /// <summary>
        /// Recomputed from Outcomes on every read, so it always matches the rows.
        /// </summary>
        public int CreatedCount { get { return Outcomes.Count(item => item.Created); } }
        public List<ScheduleOutcome> Outcomes = new List<ScheduleOutcome>();
    }

    internal sealed class ScheduleOutcome
    {
        public string Name;
        public bool Created;
        public string Error;
        public List<string> UsedFields = new List<string>();
        public List<string> MissingFields = new List<string>();
    }

    /// <summary>
    /// Every name list is applied through TryAddField, and its shared "added" set keeps a
    /// name that appears in several lists from being added twice.
    /// </summary>
    internal static class ScheduleFieldPopulator
    {
        private static readonly string[] PrimarySortParameterPriority = { };
        private static readonly string[] AdditionalSortParameterPriority = { };
        private static readonly string[] SecondarySortParameterPriority = { };
        private static readonly string[] RoomFieldOrder = { };
        private static readonly string[] AreaFieldOrder = { };
        private static readonly string[] OptionalNames = { };
        private static readonly string[] MaterialGeometryNames = { };
        private static readonly string[] AreaFloorSortNames = { };
        private static readonly string[] AreaOptionalExtensionNames = { };
        private static readonly BuiltInCategory[] SpatialElementCategories = { };
        private static readonly BuiltInCategory[] MaterialGeometryCategories = { };

        /// <summary>
        /// The input is materialized once because both the binding pass and the creation loop
        /// enumerate it.
        /// </summary>
        public static ScheduleBatchResult PopulateSchedules(
            Document document,
            IEnumerable<ScheduleEntry> schedules,
            bool bindSharedParameters,
            string preferredSharedParameterFilePath)
        {
            var items = schedules.ToList();
            var result = new ScheduleBatchResult();
            // Binding runs before any schedule is created, so fields for newly bound parameters
            // are already schedulable when ConfigureSchedule reads them.
            if (bindSharedParameters)
            {
                result.SharedParameters = ScheduleBuilder.BindSharedParameters(document, items, preferredSharedParameterFilePath);
            }

            foreach (var item in items)
            {
                var row = new ScheduleOutcome { Name = item.Name };
                result.Outcomes.Add(row);
                if (item.HasViewSchedule)
                {
                    row.Error = Localization.Messages.ScheduleAlreadyExists();
                    continue;
                }

                ViewSchedule view = null;
                try
                {
                    view = CreateSchedule(document, item);
                    ConfigureSchedule(document, view, item, row);
                    // The name is assigned only after configuration succeeds. An exception in
                    // creation or configuration deletes the new view, leaves Created false and
                    // stores the message.
                    view.Name = item.Name;
                    row.Created = true;
                }
                catch (Exception ex)
                {
                    if (view != null) document.Delete(view.Id);
                    Logger.AppendException(Localization.Messages.RalveviaCreateFailed() + item.Name, ex);
                    row.Error = ex.Message;
                }
            }

            Logger.AppendLine(string.Format(Localization.Messages.RalveviaCreationCompleteTotal(), result.CreatedCount, result.Outcomes.Count));
            return result;
        }

        /// <summary>
        /// Entries tied to an area scheme use the overload that takes the scheme id, which limits
        /// the schedule to that scheme's areas.
        /// </summary>
        private static ViewSchedule CreateSchedule(Document document, ScheduleEntry entry)
        {
            var categoryId = new ElementId(entry.Category);
            if (entry.AreaSchemeId != ElementId.InvalidElementId)
            {
                return ViewSchedule.CreateSchedule(document, categoryId, entry.AreaSchemeId);
            }
            return ViewSchedule.CreateSchedule(document, categoryId);
        }

        /// <summary>
        /// Builds a lookup of the available schedulable fields keyed by display name, ignoring case
        /// in the current culture. When names repeat, the first field is kept, and fields whose
        /// name cannot be read all fall under the empty key. Columns are then added in a fixed
        /// order, and the result is either itemized or grouped.
        /// </summary>
        private static void ConfigureSchedule(Document document, ViewSchedule view, ScheduleEntry entry, ScheduleOutcome result)
        {
            var scheduleDefinition = view.Definition;
            var fieldsByName = scheduleDefinition.GetSchedulableFields()
                .GroupBy(field => GetParameterName(document, field), StringComparer.CurrentCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.CurrentCultureIgnoreCase);
            var added = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            var isRoomOrArea = entry.Category == BuiltInCategory.OST_Rooms || entry.Category == BuiltInCategory.OST_Areas;

            // Rooms and areas take their full preferred column order. Every other category takes
            // sort columns chosen by priority.
            if (isRoomOrArea)
            {
                var preferredOrder = entry.Category == BuiltInCategory.OST_Rooms ? RoomFieldOrder : AreaFieldOrder;
                foreach (string name in preferredOrder)
                {
                    TryAddField(scheduleDefinition, fieldsByName, added, name, result);
                }
            }
            else
            {
                // The primary and additional lists each add at most their first available name,
                // and both run. The secondary list is consulted only if neither of them added a
                // field.
                bool addedSortField = false;
                foreach (string name in PrimarySortParameterPriority)
                {
                    if (TryAddField(scheduleDefinition, fieldsByName, added, name, result))
                    {
                        addedSortField = true;
                        break;
                    }
                }

                foreach (string name in AdditionalSortParameterPriority)
                {
                    if (TryAddField(scheduleDefinition, fieldsByName, added, name, result))
                    {
                        addedSortField = true;
                        break;
                    }
                }

                if (!addedSortField)
                {
                    foreach (string name in SecondarySortParameterPriority)
                    {
                        if (TryAddField(scheduleDefinition, fieldsByName, added, name, result))
                        {
                            break;
                        }
                    }
                }
            }

            // Required parameters come next. Any that are not schedulable are recorded as missing
            // with a suffix, and they do not cause an exception.
            foreach (var requirement in entry.Parameters)
            {
                if (!TryAddField(scheduleDefinition, fieldsByName, added, requirement.ResolvedCode, result))
                {
                    result.MissingFields.Add(requirement.ResolvedCode + Localization.Messages.FieldNotFoundSuffix());
                }
            }

            // Categories in these lists get at most one extra field each: the first available name
            // from the list.
            if (Array.IndexOf(MaterialGeometryCategories, entry.Category) >= 0)
            {
                foreach (var name in MaterialGeometryNames)
                {
                    if (TryAddField(scheduleDefinition, fieldsByName, added, name, result))
                    {
                        break;
                    }
                }
            }

            if (Array.IndexOf(SpatialElementCategories, entry.Category) >= 0)
            {
                foreach (var name in AreaFloorSortNames)
                {
                    if (TryAddField(scheduleDefinition, fieldsByName, added, name, result))
                    {
                        break;
                    }
                }

                foreach (var name in AreaOptionalExtensionNames)
                {
                    if (TryAddField(scheduleDefinition, fieldsByName, added, name, result))
                    {
                        break;
                    }
                }
            }

            // Optional names are all added when they are available, and absent ones are silently
            // skipped.
            foreach (var optionalName in OptionalNames)
            {
                TryAddField(scheduleDefinition, fieldsByName, added, optionalName, result);
            }

            // Rooms and areas list one row per element. Other categories are grouped instead, and
            // they get a single ascending sort.
            if (isRoomOrArea)
            {
                scheduleDefinition.IsItemized = true;
                return;
            }

            scheduleDefinition.IsItemized = false;
            // Sorts by the first primary-priority field present, or by the first column when there
            // is none. A schedule with no fields gets no sort.
            var firstField = FindField(document, scheduleDefinition, PrimarySortParameterPriority) ?? (scheduleDefinition.GetFieldCount() > 0 ? scheduleDefinition.GetField(0) : null);
            if (firstField != null)
            {
                scheduleDefinition.AddSortGroupField(new ScheduleSortGroupField(firstField.FieldId, ScheduleSortOrder.Ascending));
            }
        }

        /// <summary>
        /// Returns the first schedule column, in column order, whose name matches any of the given
        /// names. Column order, not list order, decides. Columns whose name cannot be read are
        /// skipped.
        /// </summary>
        private static ScheduleField FindField(Document document, ScheduleDefinition definition, string[] names)
        {
            for (int i = 0; i < definition.GetFieldCount(); ++i)
            {
                var field = definition.GetField(i);
                string fieldName;
                try { fieldName = field.GetName(); } catch { continue; }
                foreach (var expected in names)
                {
                    if (string.Equals(fieldName, expected, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return field;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when a field was actually added. A blank name, a name already added or
        /// a name with no schedulable field returns false, which lets callers loop until the first
        /// name that succeeds. For example, with list [A, B] and only B available: A gives false, B
        /// is added and the loop breaks.
        /// </summary>
        private static bool TryAddField(ScheduleDefinition definition, IDictionary<string, SchedulableField> allFields, HashSet<string> added, string name, ScheduleOutcome result)
        {
            if (string.IsNullOrWhiteSpace(name) || added.Contains(name))
            {
                return false;
            }
            if (!allFields.TryGetValue(name, out var field))
            {
                return false;
            }
            definition.AddField(field);
            added.Add(name);
            result.UsedFields.Add(name);
            return true;
        }

        /// <summary>
        /// Unreadable names become the empty string, and TryAddField rejects blank names,
        /// so such fields are never added.
        /// </summary>
        private static string GetParameterName(Document document, SchedulableField field)
        {
            try { return field.GetName(document); }
            catch { return string.Empty; }
        }
    }
}
