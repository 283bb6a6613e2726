/*
 * Plans one schedule entry per configured category, or per area scheme, and binds the shared
 * parameters those schedules lack. CreateEntries reads the project's bound parameter names and its
 * existing non-template schedules once, then hands both to PrepareOne for every entry. PrepareOne
 * counts elements, switching to the fallback category when the main one is empty, links any
 * existing schedule with the same name, maps the required parameters and records the ones not yet
 * bound. BindSharedParameters later merges those gaps across entries, points the application at a
 * shared-parameter file for the call, and creates or widens instance bindings. The application's
 * own shared-parameter path is restored afterwards, whatever happens.
 */
using ApartmentBuckets;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ApartmentValidation
{
    /// <summary>
    /// One planned schedule: its resolved category and final name, a matching existing view if
    /// there is one, its element count, and its required and missing parameters. AreaSchemeId stays
    /// InvalidElementId for entries that are not tied to a scheme, and CountElements and
    /// CreateSchedule read that as "no scheme filter".
    /// </summary>
    internal sealed class ScheduleEntry
    {
        public ScheduleConfig Config;
        public BuiltInCategory Category;
        public string Name;
        public ViewSchedule ViewSchedule;
        public int ElementCount;
        /// <summary>
        /// True when a schedule with the same name already exists, in which case PopulateSchedules
        /// records an error and creates nothing for this entry.
        /// </summary>
        public bool HasViewSchedule { get { return ViewSchedule != null; } }
        public ElementId AreaSchemeId = ElementId.InvalidElementId;
        public List<MappingResult> Parameters = new List<MappingResult>();
        public List<MappingResult> MissingParameters = new List<MappingResult>();
    }

    /// <summary>
    /// Static description of one kind of schedule. PerAreaScheme makes CreateEntries produce one
    /// entry per area scheme, and FallbackCategory is tried only when Category has no elements.
    /// </summary>
    internal sealed class ScheduleConfig
    {
        public string Name;
        public BuiltInCategory Category;
        public BuiltInCategory? FallbackCategory;
        public string Label;
        public string[] FieldNames;
        public bool IncludeAll;
        public bool PerAreaScheme;
        public string Alias;
    }

    internal static class ScheduleBuilder
    {
        private const string FopResourceName = "IdsIfcValidator.Modules.RalveviaSchedules.Resources.ФОП.txt";

        /// <summary>
        /// Entries follow the order of CategoryRegistry.Categories, and within a per-scheme config
        /// the name order of the schemes. A per-scheme config yields no entry at all when the
        /// project has no area schemes.
        /// </summary>
        public static List<ScheduleEntry> CreateEntries(Document document, ValueMap valueMap)
        {
            var boundParameterNames = GetBoundParameterNames(document);
            var existingSchedules = new FilteredElementCollector(document)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(schedule => !schedule.IsTemplate)
                .ToList();

            var prepared = new List<ScheduleEntry>();
            foreach (ScheduleConfig definition in CategoryRegistry.Categories)
            {
                if (!definition.PerAreaScheme)
                {
                    prepared.Add(PrepareOne(document, definition, valueMap, boundParameterNames, existingSchedules, null, ElementId.InvalidElementId));
                    continue;
                }

                foreach (var areaScheme in GetAreaSchemes(document))
                {
                    prepared.Add(PrepareOne(document, definition, valueMap, boundParameterNames, existingSchedules, areaScheme.Name, areaScheme.Id));
                }
            }

            return prepared;
        }

        /// <summary>
        /// The name is the config name alone when suffix is null. Otherwise it is the config name,
        /// the separator and the suffix: config "Areas" with scheme "Gross" gives "Areas", then the
        /// separator, then "Gross".
        /// </summary>
        private static ScheduleEntry PrepareOne(
            Document document,
            ScheduleConfig definition,
            ValueMap valueMap,
            HashSet<string> boundParameterNames,
            List<ViewSchedule> existingSchedules,
            string suffix,
            ElementId areaSchemeId)
        {
            var scheduleName = suffix == null ? definition.Name : definition.Name + Localization.Messages.ScheduleNameSeparator() + suffix;
            var category = definition.Category;
            var elementCount = CountElements(document, category, areaSchemeId);

            // The fallback wins only if it actually has elements. When both counts are zero, the
            // entry keeps the primary category with a count of 0.
            if (elementCount == 0 && definition.FallbackCategory.HasValue)
            {
                var fallbackCount = CountElements(document, definition.FallbackCategory.Value, areaSchemeId);
                if (fallbackCount > 0)
                {
                    category = definition.FallbackCategory.Value;
                    elementCount = fallbackCount;
                }
            }

            // The existing schedule is matched by name ignoring case, and the first match is
            // taken. The collection already excludes view templates.
            var result = new ScheduleEntry
            {
                Config = definition,
                Category = category,
                Name = scheduleName,
                AreaSchemeId = areaSchemeId,
                ViewSchedule = existingSchedules.FirstOrDefault(item => string.Equals(item.Name, scheduleName, StringComparison.OrdinalIgnoreCase)),
                ElementCount = elementCount
            };
            // A requirement counts as missing when its ResolvedCode is not among the bound
            // definition names. That comparison is ordinal, so it is case-sensitive, unlike the
            // schedule-name match.
            result.Parameters = ScheduleMapper.MapAll(definition, valueMap);
            foreach (var requirement in result.Parameters)
            {
                if (!boundParameterNames.Contains(requirement.ResolvedCode))
                {
                    result.MissingParameters.Add(requirement);
                }
            }
            return result;
        }

        /// <summary>
        /// Counts instances, not types. With a scheme id it enumerates every element of the
        /// category and keeps only Areas whose scheme id matches. Any exception is logged and gives
        /// 0, which can then trigger the fallback category in PrepareOne.
        /// </summary>
        private static int CountElements(Document document, BuiltInCategory category, ElementId areaSchemeId)
        {
            try
            {
                var collector = new FilteredElementCollector(document).OfCategory(category).WhereElementIsNotElementType();
                if (areaSchemeId == ElementId.InvalidElementId)
                {
                    return collector.GetElementCount();
                }
                return collector.Cast<Element>().Count(item => item is Area area && area.AreaScheme != null && area.AreaScheme.Id == areaSchemeId);
            }
            catch (Exception ex)
            {
                Logger.AppendException(Localization.Messages.RalveviaCountFailed(), ex);
                return 0;
            }
        }

        /// <summary>
        /// Sorting by name in the current culture gives the per-scheme entries a stable order.
        /// </summary>
        public static List<AreaScheme> GetAreaSchemes(Document document)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(AreaScheme))
                .Cast<AreaScheme>()
                .OrderBy(item => item.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Collects the definition name of every entry in the project's parameter bindings. If
        /// reading fails partway, the names gathered so far are returned, so more parameters than
        /// necessary may be reported as missing.
        /// </summary>
        public static HashSet<string> GetBoundParameterNames(Document document)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var iterator = document.ParameterBindings.ForwardIterator();
                while (iterator.MoveNext())
                {
                    var definition = iterator.Key;
                    if (definition != null)
                    {
                        names.Add(definition.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AppendException(Localization.Messages.ProjectBindingsReadFailed(), ex);
            }
            return names;
        }

        /// <summary>
        /// Error is set only when the whole pass fails. Created and Updated hold parameter names,
        /// and Failures hold a parameter name followed by a localized reason suffix.
        /// </summary>
        public sealed class ParameterReport
        {
            public string Error;
            public List<string> Created = new List<string>();
            public List<string> Updated = new List<string>();
            public List<string> Failures = new List<string>();
        }

        /// <summary>
        /// Returns an empty report without touching the shared-parameter setting when no entry
        /// lacks a parameter. It changes document bindings, so the Revit API requires it to run
        /// inside an open transaction.
        /// </summary>
        public static ParameterReport BindSharedParameters(Document document, IEnumerable<ScheduleEntry> schedules, string preferredSharedParameterFilePath)
        {
            var result = new ParameterReport();
            var missing = CollectMissingParameterCategories(schedules);
            if (missing.Count == 0)
            {
                return result;
            }

            var application = document.Application;
            // Saved so the finally block can put the application-wide setting back instead of
            // leaving it on a file that is deleted below.
            var originalSharedPath = application.SharedParametersFilename;
            var temporaryPath = Path.Combine(Path.GetTempPath(), Localization.Messages.TemporarySharedParametersFileName());
            try
            {
                // The preferred file is used only if the path is non-blank and the file exists.
                // Otherwise the embedded resource is written to the temp path, overwriting any
                // earlier file there.
                bool usingPreferredFile = !string.IsNullOrWhiteSpace(preferredSharedParameterFilePath) && File.Exists(preferredSharedParameterFilePath);
                if (!usingPreferredFile)
                {
                    File.WriteAllBytes(temporaryPath, ReadEmbeddedSharedParameters());
                }

                application.SharedParametersFilename = usingPreferredFile
                    ? preferredSharedParameterFilePath
                    : temporaryPath;
                // A null result means the selected file could not be opened as a shared-parameter
                // file, so no binding is attempted.
                var definitionFile = application.OpenSharedParameterFile();
                if (definitionFile == null)
                {
                    result.Error = Localization.Messages.EmbeddedSharedParametersReadFailed();
                    return result;
                }

                // Definitions are indexed by name across all groups. When a name appears in
                // several groups, the one read last wins.
                var definitions = new Dictionary<string, ExternalDefinition>(StringComparer.Ordinal);
                foreach (DefinitionGroup group in definitionFile.Groups)
                {
                    foreach (Definition definition in group.Definitions)
                    {
                        if (definition is ExternalDefinition externalDefinition)
                        {
                            definitions[externalDefinition.Name] = externalDefinition;
                        }
                    }
                }

                // Each missing code is bound once, with the union of categories from every entry
                // that needs it.
                foreach (var item in missing)
                {
                    if (!definitions.TryGetValue(item.Key, out var definition))
                    {
                        result.Failures.Add(item.Key + Localization.Messages.MissingSharedParameterDefinitionSuffix());
                        continue;
                    }

                    HarmonizeOneParameter(document, definition, item.Value, result);
                }
            }
            catch (Exception ex)
            {
                Logger.AppendException(Localization.Messages.SharedParametersHarmonizationFailed(), ex);
                result.Error = ex.Message;
            }
            finally
            {
                // Restoring the setting and deleting the temp file each have their own try, so a
                // failure in one does not skip the other or replace the report.
                try
                {
                    application.SharedParametersFilename = originalSharedPath;
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                    // Temporary file cleanup is best-effort.
                }
            }

            return result;
        }

        /// <summary>
        /// Maps each missing code to the categories of the entries that lack it. For example, Rooms
        /// and Areas entries both missing code X give X → {Rooms, Areas}. The category used is the
        /// entry's resolved one, so it is the fallback category when that was chosen.
        /// </summary>
        private static Dictionary<string, HashSet<BuiltInCategory>> CollectMissingParameterCategories(IEnumerable<ScheduleEntry> schedules)
        {
            var result = new Dictionary<string, HashSet<BuiltInCategory>>(StringComparer.Ordinal);
            foreach (var schedule in schedules)
            {
                foreach (var requirement in schedule.MissingParameters)
                {
                    if (!result.TryGetValue(requirement.ResolvedCode, out var categories))
                    {
                        categories = new HashSet<BuiltInCategory>();
                        result[requirement.ResolvedCode] = categories;
                    }
                    categories.Add(schedule.Category);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps only the categories that exist in the project and allow bound parameters. If none
        /// remain, a failure is recorded and nothing is bound.
        /// </summary>
        private static void HarmonizeOneParameter(
            Document document,
            ExternalDefinition definition,
            HashSet<BuiltInCategory> categoryEnums,
            ParameterReport result)
        {
            var categories = document.Application.Create.NewCategorySet();
            foreach (var categoryEnum in categoryEnums)
            {
                var category = Category.GetCategory(document, categoryEnum);
                if (category != null && category.AllowsBoundParameters)
                {
                    categories.Insert(category);
                }
            }

            if (categories.IsEmpty)
            {
                result.Failures.Add(definition.Name + Localization.Messages.NoProjectCategoriesForParameterSuffix());
                return;
            }

            // An existing instance binding keeps its current categories: they are merged into the
            // new set before ReInsert. A non-instance binding gives null here, and the code goes
            // on to the Insert path.
            var existingBinding = document.ParameterBindings[definition] as InstanceBinding;
            if (existingBinding != null)
            {
                foreach (Category category in existingBinding.Categories)
                {
                    categories.Insert(category);
                }
                existingBinding.Categories = categories;
                if (document.ParameterBindings.ReInsert(definition, existingBinding))
                {
                    result.Updated.Add(definition.Name);
                    TryAllowVaryBetweenGroups(document, definition, result);
                }
                else
                {
                    result.Failures.Add(definition.Name + Localization.Messages.UpdateBindingFailedSuffix());
                }
                return;
            }

            // A new binding is inserted through TryInsertBinding, which places it in the IFC
            // parameter group.
            var binding = document.Application.Create.NewInstanceBinding(categories);
            if (TryInsertBinding(document, definition, binding))
            {
                result.Created.Add(definition.Name);
                TryAllowVaryBetweenGroups(document, definition, result);
            }
            else
            {
                result.Failures.Add(definition.Name + Localization.Messages.CreateBindingFailedSuffix());
            }
        }

        /// <summary>
        /// After a successful bind, finds the project's internal definition by name and enables
        /// varying values between groups only if it is not already enabled. A failure is recorded
        /// and logged, but the binding itself stays.
        /// </summary>
        private static void TryAllowVaryBetweenGroups(Document document, Definition definition, ParameterReport result)
        {
            try
            {
                var internalDefinition = GetInternalDefinition(document, definition.Name);
                if (internalDefinition == null || internalDefinition.VariesAcrossGroups)
                {
                    return;
                }

                internalDefinition.SetAllowVaryBetweenGroups(document, true);
            }
            catch (Exception ex)
            {
                result.Failures.Add(definition.Name + Localization.Messages.VaryAcrossGroupsFailedSuffix());
                Logger.AppendException(Localization.Messages.VaryAcrossGroupsError(), ex);
            }
        }

        /// <summary>
        /// Scans the bindings in order and returns the first internal definition whose name matches
        /// exactly, or null if none matches.
        /// </summary>
        private static InternalDefinition GetInternalDefinition(Document document, string name)
        {
            var iterator = document.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                if (iterator.Key is InternalDefinition definition && string.Equals(definition.Name, name, StringComparison.Ordinal))
                {
                    return definition;
                }
            }
            return null;
        }

        private static bool TryInsertBinding(Document document, Definition definition, Binding binding)
        {
            return document.ParameterBindings.Insert(definition, binding, GroupTypeId.Ifc);
        }

        /// <summary>
        /// Looks for the exact resource name first, then for the first resource ending with the
        /// localized suffix. If neither exists it throws InvalidOperationException, which
        /// BindSharedParameters catches and turns into the report's Error.
        /// </summary>
        public static byte[] ReadEmbeddedSharedParameters()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name == FopResourceName);
            if (resourceName == null)
            {
                resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(Localization.Messages.SharedParametersResourceSuffix(), StringComparison.Ordinal));
            }

            using (var stream = resourceName == null ? null : assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(Localization.Messages.EmbeddedSharedParametersResourceNotFound());
                }
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}
