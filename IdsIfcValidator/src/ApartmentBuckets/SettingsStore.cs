/*
 * Holds a flat set of switches, strings, integers, item lists and an export scheme, and
 * round-trips them through a line-based key/value text file under the roaming application data
 * folder. Load starts from a fresh instance whose field initializers supply every default, then
 * overwrites only the fields whose keys it finds, so missing or unreadable entries quietly fall
 * back. Save writes every field back in a fixed order, turning booleans into one of two marker
 * strings and lists into joined strings. Both methods resolve the same path through
 * SettingsFilePath and swallow every exception, so callers never see an I/O failure. Instances are
 * independent mutable holders with no shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IdsIfcValidator.Core;
using Localization;

namespace ApartmentBuckets
{
    /// <summary>
    /// Every public property reads and writes its backing field directly, with no validation,
    /// copying or change notification, so Save writes whatever the fields hold at the moment it
    /// runs.
    /// </summary>
    internal sealed class SettingsStore
    {
        /// <summary>
        /// The list is stored by reference, so a caller that keeps and later mutates the list it
        /// assigned changes what Save writes. Assigning null is tolerated by Save, which writes an
        /// empty join in its place.
        /// </summary>
        public List<string> ExcludedItems { get => excludedItems; set => excludedItems = value; }

        public string MappingPath { get => mappingPath; set => mappingPath = value; }

        public string FolderPath { get => folderPath; set => folderPath = value; }

        public bool OptionA { get => optionA; set => optionA = value; }

        public bool OptionB { get => optionB; set => optionB = value; }

        public bool OptionC { get => optionC; set => optionC = value; }

        public bool OptionD { get => optionD; set => optionD = value; }

        public string ValueA { get => valueA; set => valueA = value; }

        public string AreaSchemeName { get => areaSchemeName; set => areaSchemeName = value; }

        public string LevelName { get => levelName; set => levelName = value; }

        public bool ExteriorMode { get => exteriorMode; set => exteriorMode = value; }

        public bool IncludeOpenings { get => includeOpenings; set => includeOpenings = value; }

        public bool IncludeHidden { get => includeHidden; set => includeHidden = value; }

        /// <summary>
        /// No range check is made: zero or negative values are kept, written and read back
        /// unchanged, as long as they parse as an int.
        /// </summary>
        public int TolerancePercent { get => tolerancePercent; set => tolerancePercent = value; }

        public bool RoundValues { get => roundValues; set => roundValues = value; }

        public bool OptionQ { get => optionQ; set => optionQ = value; }

        public List<string> SelectedItems { get => selectedItems; set => selectedItems = value; }

        /// <summary>
        /// Load can only produce SingleIfcExportAs or default(ExportScheme), so any other member
        /// assigned here comes back after a save and reload as the enum's zero value.
        /// </summary>
        public ExportScheme ExportScheme { get => exportScheme; set => exportScheme = value; }

        /// <summary>
        /// Load keeps the current value when the stored text is empty, so, unlike the other
        /// strings, an empty output name does not persist.
        /// </summary>
        public string OutputName { get => outputName; set => outputName = value; }

        public string TepRulesPath { get => tepRulesPath; set => tepRulesPath = value; }

        public string TepMappingPath { get => tepMappingPath; set => tepMappingPath = value; }

        public bool IncludeZones { get => includeZones; set => includeZones = value; }

        public bool IncludeCivil { get => includeCivil; set => includeCivil = value; }

        public bool StrictZoneKind { get => strictZoneKind; set => strictZoneKind = value; }

        public bool SkipNotExported { get => skipNotExported; set => skipNotExported = value; }

        public bool UseRevitArea { get => useRevitArea; set => useRevitArea = value; }

        public bool TotalFloorAreaAsSummer { get => totalFloorAreaAsSummer; set => totalFloorAreaAsSummer = value; }

        public string ApartmentParam { get => apartmentParam; set => apartmentParam = value; }

        public bool ApartmentAreaWithSummer { get => apartmentAreaWithSummer; set => apartmentAreaWithSummer = value; }

        public bool IncludeSectionReport { get => includeSectionReport; set => includeSectionReport = value; }

        public List<string> ExcludedSourceKeys { get => excludedSourceKeys; set => excludedSourceKeys = value; }

        public string ValueG { get => valueG; set => valueG = value; }

        public string ValueH { get => valueH; set => valueH = value; }

        public string ValueI { get => valueI; set => valueI = value; }

        public bool FlagP { get => flagP; set => flagP = value; }

        public int RetryCount { get => retryCount; set => retryCount = value; }

        public bool FlagQ { get => flagQ; set => flagQ = value; }

        public bool FlagR { get => flagR; set => flagR = value; }

        public string ValueJ { get => valueJ; set => valueJ = value; }

        public string ValueK { get => valueK; set => valueK = value; }

        public string ValidationMappingPath { get => validationMappingPath; set => validationMappingPath = value; }

        public string NameParameter { get => nameParameter; set => nameParameter = value; }

        public string SectionParameter { get => sectionParameter; set => sectionParameter = value; }

        public string ValueO { get => valueO; set => valueO = value; }

        public bool FlagS { get => flagS; set => flagS = value; }

        /// <summary>
        /// Recomputed on every access from the current user's roaming application data folder plus
        /// a folder name and a file name taken from Messages, so Load and Save target the same file
        /// for that user.
        /// </summary>
        private static string SettingsFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Messages.aw(),
                    Messages.Fh());
            }
        }

        /// <summary>
        /// Builds a fresh instance first, so a missing file, an unreadable file or an exception
        /// mid-read all return an object. Keys applied before an exception keep their loaded
        /// values, and the rest keep their defaults.
        /// </summary>
        public static SettingsStore Load()
        {
            var settings = new SettingsStore();
            try
            {
                // Resolving the path sits inside the try, so a failure to find the application
                // data folder also yields defaults.
                var path = SettingsFilePath;
                // With no file yet, as before the first Save, defaults are returned and nothing is
                // created on disk.
                if (!File.Exists(path))
                    return settings;

                // The whole file is read at once and its lines are applied in order, so when a key
                // appears twice the later line wins.
                foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Only the first '=' splits the line, so values may contain '=' themselves. A
                    // line with no '=' (index -1) or starting with '=' (index 0) has no key and is
                    // skipped. For "k = a=b", the key is "k" and the value "a=b" after trimming.
                    var separatorIndex = line.IndexOf('=');
                    if (separatorIndex <= 0)
                        continue;

                    var key = line.Substring(0, separatorIndex).Trim();
                    var value = line.Substring(separatorIndex + 1).Trim();

                    // Each case compares the trimmed key by ordinal string equality with a
                    // Messages value, and the first matching case wins. Keys that match no case
                    // are ignored, so unrelated lines in the file do no harm.
                    switch (key)
                    {
                        case var _ when key == Messages.adQ():
                            // Splitting on '|' and dropping empty pieces means an empty value
                            // gives an empty list and "a||b|" gives ["a", "b"]. Pieces are not
                            // trimmed one by one.
                            settings.ExcludedItems = value.Split('|')
                                .Where(item => item.Length > 0)
                                .ToList();
                            break;
                        case var _ when key == Messages.aJM():
                            settings.MappingPath = value;
                            break;
                        case var _ when key == Messages.aJN():
                            settings.FolderPath = value;
                            break;
                        case var _ when key == Messages.aJp():
                            // A boolean is true only when the value equals Messages.ay() exactly.
                            // Any other text, including an empty value, sets false rather than
                            // keeping the field's default.
                            settings.OptionA = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJs():
                            settings.OptionB = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJT():
                            settings.OptionC = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJt():
                            settings.OptionD = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJU():
                            settings.ValueA = value;
                            break;
                        case var _ when key == Messages.aJu():
                            settings.AreaSchemeName = value;
                            break;
                        case var _ when key == Messages.aJx():
                            settings.LevelName = value;
                            break;
                        case var _ when key == Messages.aJm():
                            settings.ExteriorMode = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJV():
                            settings.IncludeOpenings = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJn():
                            settings.IncludeHidden = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJY():
                            // A value that fails int.TryParse leaves the current tolerance, 50 on a
                            // fresh instance, instead of setting 0.
                            if (int.TryParse(value, out var parsedTolerance))
                                settings.TolerancePercent = parsedTolerance;
                            break;
                        case var _ when key == Messages.aJv():
                            settings.RoundValues = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJW():
                            settings.OptionQ = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJz():
                            settings.SelectedItems = value.Split('|')
                                .Where(item => item.Length > 0)
                                .ToList();
                            break;
                        case var _ when key == Messages.adn():
                            // Only an exact match with Messages.ajh() selects SingleIfcExportAs.
                            // Anything else becomes default(ExportScheme), the enum's zero value,
                            // which need not equal what SchemeDefaults.DefaultScheme() gave the
                            // field.
                            settings.ExportScheme = value == Messages.ajh()
                                ? ExportScheme.SingleIfcExportAs
                                : default(ExportScheme);
                            break;
                        case var _ when key == Messages.ajD():
                            // Empty values are ignored here so the output name keeps its field
                            // default, whereas the other string keys accept an empty value and
                            // overwrite their default with it.
                            if (value.Length > 0)
                                settings.OutputName = value;
                            break;
                        case var _ when key == Messages.ajC():
                            settings.TepRulesPath = value;
                            break;
                        case var _ when key == Messages.aJw():
                            settings.TepMappingPath = value;
                            break;
                        case var _ when key == Messages.ajd():
                            settings.IncludeZones = value == Messages.ay();
                            break;
                        case var _ when key == Messages.ajE():
                            settings.IncludeCivil = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJQ():
                            settings.StrictZoneKind = value == Messages.ay();
                            break;
                        case var _ when key == Messages.ajf():
                            settings.SkipNotExported = value == Messages.ay();
                            break;
                        case var _ when key == Messages.ajg():
                            settings.UseRevitArea = value == Messages.ay();
                            break;
                        case var _ when key == Messages.ajG():
                            settings.TotalFloorAreaAsSummer = value == Messages.ay();
                            break;
                        case var _ when key == Messages.ajA():
                            settings.ApartmentParam = value;
                            break;
                        case var _ when key == Messages.aJq():
                            settings.ApartmentAreaWithSummer = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJR():
                            settings.IncludeSectionReport = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJP():
                            // Same splitting rule as the other lists: '|' separates items and
                            // empty items are dropped.
                            settings.ExcludedSourceKeys = value.Split('|')
                                .Where(item => item.Length > 0)
                                .ToList();
                            break;
                        case var _ when key == Messages.aja():
                            settings.ValueG = value;
                            break;
                        case var _ when key == Messages.ajB():
                            settings.ValueH = value;
                            break;
                        case var _ when key == Messages.aJr():
                            settings.ValueI = value;
                            break;
                        case var _ when key == Messages.ajb():
                            settings.FlagP = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJZ():
                            // An unparsable value leaves RetryCount at its current value, 0 on a
                            // fresh instance.
                            if (int.TryParse(value, out var parsedRetryCount))
                                settings.RetryCount = parsedRetryCount;
                            break;
                        case var _ when key == Messages.aJy():
                            settings.FlagQ = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJO():
                            settings.FlagR = value == Messages.ay();
                            break;
                        case var _ when key == Messages.aJS():
                            settings.ValueJ = value;
                            break;
                        case var _ when key == Messages.ajc():
                            settings.ValueK = value;
                            break;
                        case var _ when key == Messages.aJX():
                            settings.ValidationMappingPath = value;
                            break;
                        case var _ when key == Messages.aje():
                            settings.NameParameter = value;
                            break;
                        case var _ when key == Messages.aJo():
                            settings.SectionParameter = value;
                            break;
                        case var _ when key == Messages.ajF():
                            settings.ValueO = value;
                            break;
                        case var _ when key == Messages.ajH():
                            settings.FlagS = value == Messages.ay();
                            break;
                    }
                }
            }
            catch
            {
            }
            // Reached both on success and after a swallowed exception, so the result is never
            // null.
            return settings;
        }

        /// <summary>
        /// Rewrites the whole file with every field at once; there is no per-key update. Any
        /// failure, such as a denied folder or a locked file, is swallowed and the caller gets no
        /// signal.
        /// </summary>
        public void Save()
        {
            try
            {
                var path = SettingsFilePath;
                // The directory of the combined path is the folder under application data. It is
                // created when missing because File.WriteAllLines does not create folders and
                // would throw instead.
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Each line is a prefix from Messages followed by the value text. Null strings
                // concatenate as empty, null lists become an empty join, booleans become
                // Messages.ay() or Messages.BD(), integers use their default ToString, and lists
                // are joined with Messages.Cy(). Load matches by key, so the order here carries no
                // meaning for reading.
                var lines = new[]
                {
                    Messages.ajI() + string.Join(Messages.Cy(), excludedItems ?? new List<string>()),
                    Messages.aji() + mappingPath,
                    Messages.ajJ() + folderPath,
                    Messages.ajj() + (optionA ? Messages.ay() : Messages.BD()),
                    Messages.ajK() + (optionB ? Messages.ay() : Messages.BD()),
                    Messages.ajk() + (optionC ? Messages.ay() : Messages.BD()),
                    Messages.ajL() + (optionD ? Messages.ay() : Messages.BD()),
                    Messages.ajl() + valueA,
                    Messages.ajM() + areaSchemeName,
                    Messages.ajm() + levelName,
                    Messages.ajN() + (exteriorMode ? Messages.ay() : Messages.BD()),
                    Messages.ajn() + (includeOpenings ? Messages.ay() : Messages.BD()),
                    Messages.ajO() + (includeHidden ? Messages.ay() : Messages.BD()),
                    Messages.ajo() + tolerancePercent,
                    Messages.ajP() + (roundValues ? Messages.ay() : Messages.BD()),
                    Messages.ajp() + (optionQ ? Messages.ay() : Messages.BD()),
                    Messages.ajQ() + string.Join(Messages.Cy(), selectedItems ?? new List<string>()),
                    Messages.ajq() + (exportScheme == ExportScheme.SingleIfcExportAs ? Messages.ajh() : Messages.ajR()),
                    Messages.ajr() + outputName,
                    Messages.ajS() + tepRulesPath,
                    Messages.ajs() + tepMappingPath,
                    Messages.ajT() + (includeZones ? Messages.ay() : Messages.BD()),
                    Messages.ajt() + (includeCivil ? Messages.ay() : Messages.BD()),
                    Messages.ajU() + (strictZoneKind ? Messages.ay() : Messages.BD()),
                    Messages.aju() + (skipNotExported ? Messages.ay() : Messages.BD()),
                    Messages.ajV() + (useRevitArea ? Messages.ay() : Messages.BD()),
                    Messages.ajv() + (totalFloorAreaAsSummer ? Messages.ay() : Messages.BD()),
                    Messages.ajW() + apartmentParam,
                    Messages.ajw() + (apartmentAreaWithSummer ? Messages.ay() : Messages.BD()),
                    Messages.ajX() + (includeSectionReport ? Messages.ay() : Messages.BD()),
                    Messages.ajx() + string.Join(Messages.Cy(), excludedSourceKeys ?? new List<string>()),
                    Messages.ajY() + valueG,
                    Messages.ajy() + valueH,
                    Messages.ajZ() + valueI,
                    Messages.ajz() + (flagP ? Messages.ay() : Messages.BD()),
                    Messages.aKA() + (flagQ ? Messages.ay() : Messages.BD()),
                    Messages.aKa() + (flagR ? Messages.ay() : Messages.BD()),
                    Messages.aKB() + valueJ,
                    Messages.aKb() + retryCount,
                    Messages.aKC() + valueK,
                    Messages.aKc() + validationMappingPath,
                    Messages.aKD() + nameParameter,
                    Messages.aKd() + sectionParameter,
                    Messages.aKE() + valueO,
                    Messages.aKe() + (flagS ? Messages.ay() : Messages.BD())
                };
                // UTF8Encoding(false) writes no byte order mark. Load reads the file as UTF-8, so
                // non-ASCII names and folder paths round-trip.
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Field initializers are the defaults. Load starts from them and overwrites only the keys
        /// it finds, so these values are what a first run or an unreadable file yields.
        /// </summary>
        private List<string> excludedItems = new List<string>();
        /// <summary>
        /// String defaults come from Messages calls. A stored empty value replaces them for every
        /// string except outputName.
        /// </summary>
        private string mappingPath = Messages.e();
        private string folderPath = Messages.aGJ();
        /// <summary>
        /// Bool fields with an initializer start true. Those without one, such as optionQ,
        /// totalFloorAreaAsSummer and the flags other than flagS, start false.
        /// </summary>
        private bool optionA = true;
        private bool optionB = true;
        private bool optionC = true;
        private bool optionD = true;
        private string valueA = Messages.e();
        private string areaSchemeName = Messages.e();
        private string levelName = Messages.e();
        private bool exteriorMode = true;
        private bool includeOpenings = true;
        private bool includeHidden = true;
        /// <summary>
        /// Used when the file lacks the key or its value does not parse as an int.
        /// </summary>
        private int tolerancePercent = 50;
        private bool roundValues = true;
        private bool optionQ;
        private List<string> selectedItems = new List<string>();
        /// <summary>
        /// Evaluated for each new instance, so the fallback scheme is whatever
        /// SchemeDefaults.DefaultScheme() returns when the object is built.
        /// </summary>
        private ExportScheme exportScheme = App.Ui.SchemeDefaults.DefaultScheme();
        /// <summary>
        /// Kept by Load whenever the stored output name is empty, so this default reappears after
        /// an empty name is saved.
        /// </summary>
        private string outputName = Messages.aGl();
        private string tepRulesPath = Messages.e();
        private string tepMappingPath = Messages.e();
        private bool includeZones = true;
        private bool includeCivil = true;
        private bool strictZoneKind = true;
        private bool skipNotExported = true;
        private bool useRevitArea = true;
        private bool totalFloorAreaAsSummer;
        private string apartmentParam = Messages.e();
        private bool apartmentAreaWithSummer;
        private bool includeSectionReport = true;
        private List<string> excludedSourceKeys = new List<string>();
        private string valueG = Messages.e();
        private string valueH = Messages.e();
        private string valueI = Messages.e();
        private bool flagP;
        /// <summary>
        /// Starts at 0 and changes only through the property or a parsable stored value.
        /// </summary>
        private int retryCount;
        private bool flagQ;
        private bool flagR;
        private string valueJ = Messages.e();
        private string valueK = Messages.e();
        private string validationMappingPath = Messages.e();
        private string nameParameter = Messages.e();
        private string sectionParameter = Messages.e();
        private string valueO = Messages.e();
        private bool flagS = true;
    }
}
