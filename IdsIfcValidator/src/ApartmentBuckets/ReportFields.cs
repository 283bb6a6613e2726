/*
 * Builds the rows of a summary table from totals kept in an AreaAccumulator, and holds the rules
 * that sort one room into area codes. CollectRoomCodes and GetGroupCodes decide which codes a room
 * belongs to, and the caller is expected to feed those codes into AreaAccumulator.AddArea and fill
 * its per-key room counts and floor counts. BuildTepRows then turns a fixed list of field
 * definitions into TepFieldRow objects. For each row it reads the accumulated sum and count, looks
 * up the value already stored under the row's XML tag through the supplied lookup delegate,
 * formats both numbers and decides whether the row may be written. FormatNumber, FormatDelta and
 * TryParseNumber share one invariant-culture number format, so a computed value and a stored value
 * can be compared digit for digit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IdsIfcValidator.Core;

namespace ApartmentBuckets
{
    /// <summary>
    /// Stateless helpers plus nested types; every method works only on its arguments, so calls can
    /// come in any order once the accumulator has been filled.
    /// </summary>
    internal static class ReportFields
    {
        #region Фиксированные коды параметров РУС-БСШ

        /// <summary>
        /// Fixed parameter keys and labels used by callers; no member in this class reads them, so
        /// renaming one changes only what the callers match against.
        /// </summary>
        public const string NameKey = "RUS_Name";
        public const string FnoKey = "RUS_FNO";
        public const string AreaKey = "RUS_Area";
        public const string AreaSquareKey = "RUS_AreaSquare";
        public const string BasementFloorKey = "RUS_BasementFloor";
        public const string ResidentialRoomKey = "RUS_ResidentalRoom";
        public const string GroupTypeKey = "RUS_Group_Type";
        public const string GroupNumberKey = "RUS_Group_Number";
        public const string StudioApartKey = "RUS_StudioApart";
        public const string ObjectKey = "RUS_Object";
        public const string ObjectSubKey = "RUS_Object_Sub";
        public const string GnsSppLabel = "СПП в ГНС";
        public const string TotalAreaLabel = "Общая площадь";
        public const string ResidentialBuildingLabel = "Жилое здание";
        public const string NonResidentialBuildingLabel = "Нежилое здание";
        public const string LawnLabel = "газон";
        public const string PlaygroundLabel = "детская площадка";
        public const string AdultRestAreaLabel = "площадка для отдыха взрослых";
        public const string SportLabel = "спорт";
        public const string Spp11Label = "spp1.1";
        public const string Spp12Label = "spp1.2";
        public const string Spp2Label = "spp2";
        public const string SpaceZoneNameKey = "RUS_MSSK_SpaceAndZone_Name";
        public const string SpaceZoneCodeKey = "RUS_MSSK_SpaceAndZone_Code";
        public const string SnKey = "Sn";
        public const string SpKey = "Sp";
        public const string S1Key = "S1";
        public const string S2Key = "S2";
        public const string S3Key = "S3";
        public const string S4Key = "S4";
        public const string S5Key = "S5";
        public const string L0Key = "L0";
        public const string L1Key = "L1";
        public const string L2Key = "L2";
        public const string L3Key = "L3";
        public const string SportLevelLabel = "L-спорт";

        /// <summary>
        /// BuildTepRows does not read this table. IsKnownGroupType compares against it ordinally,
        /// and its two entries are the same ms() and mS() values that CollectRoomCodes tests
        /// RusName against.
        /// </summary>
        public static readonly string[] GroupTypeNames =
        {
            Localization.Messages.ms(),
            Localization.Messages.mS()
        };

        /// <summary>
        /// Whole-name matches for IsSummerRoomName; the input is lowercased and trimmed before the
        /// ordinal comparison, so an entry that is not in that form can never match.
        /// </summary>
        public static readonly string[] SummerRoomNames =
        {
            Localization.Messages.aOQ(),
            Localization.Messages.aOq(),
            Localization.Messages.aOR(),
            Localization.Messages.aOr()
        };

        /// <summary>
        /// Substring matches for IsSummerRoomName, tried only after no whole-name match is found;
        /// like SummerRoomNames, they are compared against the lowercased input.
        /// </summary>
        public static readonly string[] SummerRoomKeywords =
        {
            Localization.Messages.aOS(),
            Localization.Messages.aOs(),
            Localization.Messages.aOT(),
            Localization.Messages.aOt()
        };

        public static readonly string[] LivingRoomCodes =
        {
            Localization.Messages.aOU(),
            Localization.Messages.aOu(),
            Localization.Messages.aOV(),
            Localization.Messages.aOv()
        };

        /// <summary>
        /// Holds the same ten codes that CollectRoomCodes can emit, so it can serve as the complete
        /// list of room-level codes.
        /// </summary>
        public static readonly string[] RoomCodeList =
        {
            Localization.Messages.jW(),
            Localization.Messages.jX(),
            Localization.Messages.jY(),
            Localization.Messages.jZ(),
            Localization.Messages.jz(),
            Localization.Messages.KA(),
            Localization.Messages.KB(),
            Localization.Messages.Kb(),
            Localization.Messages.KC(),
            Localization.Messages.Ka()
        };

        /// <summary>
        /// Codes of the last five summary rows in BuildTepRows; GetGroupCodes emits four of them
        /// (all except amS()).
        /// </summary>
        public static readonly string[] SummaryCodes =
        {
            Localization.Messages.amS(),
            Localization.Messages.Kc(),
            Localization.Messages.aNP(),
            Localization.Messages.aNQ(),
            Localization.Messages.aNR()
        };

        #endregion

        #region Расчет параметров

        /// <summary>
        /// Returns every code the room falls into, and the result may hold several codes or none.
        /// When strictZoneKind is false, both residential and non-residential rooms pass every
        /// gate. When it is true, the branches that use groupBranchesAllowed accept only
        /// non-residential rooms, and the final branch accepts only residential rooms.
        /// </summary>
        public static List<string> CollectRoomCodes(ApartmentInput room, bool strictZoneKind)
        {
            var codes = new List<string>();
            // groupBranchesAllowed gates the branches that depend on group type;
            // specialBranchAllowed gates only the last, special-room branch.
            var groupBranchesAllowed = !strictZoneKind || !room.IsResidential;
            var specialBranchAllowed = !strictZoneKind || room.IsResidential;
            // A RusName that equals neither ms() nor mS() ordinally leaves both flags false, so
            // only the last branch can add a code.
            var isFirstGroupType = groupBranchesAllowed && string.Equals(room.RusName, Localization.Messages.ms(), StringComparison.Ordinal);
            var isSecondGroupType = groupBranchesAllowed && string.Equals(room.RusName, Localization.Messages.mS(), StringComparison.Ordinal);
            // IsFirstFloor and IsSummerRoom are nullable, and "== false" or "== true" is false for
            // null. A room whose floor or summer state is unknown therefore gets none of the codes
            // that need that state. For example, a loggia with IsSummerRoom null gets neither jW()
            // nor jX().
            if ((isFirstGroupType && room.IsLoggiaType) && room.IsFirstFloor == false && room.IsSummerRoom == true)
            {
                codes.Add(Localization.Messages.jW());
            }

            if ((isFirstGroupType && room.IsLoggiaType) && room.IsFirstFloor == false && room.IsSummerRoom == false)
            {
                codes.Add(Localization.Messages.jX());
            }

            if ((isFirstGroupType && room.IsTerraceType) && room.IsFirstFloor == false && room.IsSummerRoom == false)
            {
                codes.Add(Localization.Messages.jY());
            }

            // With isSecondGroupType set, a room with a known floor always gets exactly one of
            // jZ() or jz(), and the loggia and terrace branches below can add more codes. For
            // example, a non-first-floor loggia that is not a summer room yields jZ() and KB().
            if (isSecondGroupType && room.IsFirstFloor == false)
            {
                codes.Add(Localization.Messages.jZ());
            }

            if (isSecondGroupType && room.IsFirstFloor == true)
            {
                codes.Add(Localization.Messages.jz());
            }

            if ((isSecondGroupType && room.IsLoggiaType) && room.IsFirstFloor == false && room.IsSummerRoom == false)
            {
                codes.Add(Localization.Messages.KB());
            }

            if ((isSecondGroupType && room.IsTerraceType) && room.IsFirstFloor == false && room.IsSummerRoom == false)
            {
                codes.Add(Localization.Messages.Kb());
            }

            if ((isSecondGroupType && room.IsLoggiaType) && room.IsFirstFloor == false && room.IsSummerRoom == true)
            {
                codes.Add(Localization.Messages.KC());
            }

            // This branch ignores RusName, so the room can get this code on top of codes added
            // above. HasSummerRoomName chooses between Ka() and KA().
            if ((specialBranchAllowed && room.IsLoggiaType) && room.IsFirstFloor == false && room.IsSpecialRoom)
            {
                codes.Add(room.HasSummerRoomName ? Localization.Messages.Ka() : Localization.Messages.KA());
            }

            return codes;
        }

        /// <summary>
        /// Normalizes null to e(), then lowercases and trims the text. A blank result is never an
        /// summer room. Otherwise the text matches if it equals an entry of SummerRoomNames or
        /// contains any entry of SummerRoomKeywords, both compared ordinally.
        /// </summary>
        public static bool IsSummerRoomName(string name)
        {
            var normalized = (name ?? Localization.Messages.e()).ToLowerInvariant().Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            if (SummerRoomNames.Contains(normalized, StringComparer.Ordinal))
            {
                return true;
            }

            // Substring test, so a longer name that merely contains a keyword also counts.
            return SummerRoomKeywords.Any(x => normalized.IndexOf(x, StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Maps a group-type text to the summary codes it adds to. Three exact values always
        /// include Kc(), and two of them also add aNP() or aNQ(). Any other text adds aNR() only if
        /// it carries the group marker, and otherwise the list is empty.
        /// </summary>
        public static List<string> GetGroupCodes(string text)
        {
            var codes = new List<string>();
            var normalized = (text ?? Localization.Messages.e()).ToLowerInvariant().Trim();
            // The checks run in order and each exact match returns early, so a text that matches
            // exactly never reaches the marker test and never adds aNR().
            if (normalized == Localization.Messages.ang())
            {
                codes.Add(Localization.Messages.Kc());
                return codes;
            }

            if (normalized == Localization.Messages.anH())
            {
                codes.Add(Localization.Messages.Kc());
                codes.Add(Localization.Messages.aNP());
                return codes;
            }

            if (normalized == Localization.Messages.anh())
            {
                codes.Add(Localization.Messages.Kc());
                codes.Add(Localization.Messages.aNQ());
                return codes;
            }

            // normalized is already lowercased and trimmed here, so the marker must be found in that
            // normalized form.
            if (ContainsGroupMarker(normalized))
            {
                codes.Add(Localization.Messages.aNR());
            }

            return codes;
        }

        /// <summary>
        /// Replaces every anI() with dw() before searching for ani(), so the two spellings are
        /// treated alike; the search is ordinal.
        /// </summary>
        private static bool ContainsGroupMarker(string text)
        {
            return (text ?? Localization.Messages.e())
                .Replace(Localization.Messages.anI(), Localization.Messages.dw()).IndexOf(Localization.Messages.ani(), StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Unlike the other checks, this one neither trims nor lowercases, so the input must match
        /// an entry of GroupTypeNames exactly.
        /// </summary>
        public static bool IsKnownGroupType(string groupType)
        {
            return GroupTypeNames.Contains(groupType ?? Localization.Messages.e(), StringComparer.Ordinal);
        }

        #endregion

        #region Сводная таблица РУС-БСШ

        /// <summary>
        /// totals supplies the sums, options is optional (null behaves as all options off), and
        /// getStoredValue maps an XML tag to the value already stored for it, with null meaning the
        /// tag was not found. getStoredValue is called only for rows with a non-empty tag. The rows come out in list order: the fixed
        /// fields, six histogram rows, one row per apartment bucket, and five summary rows.
        /// </summary>
        public static List<TepFieldRow> BuildTepRows(AreaAccumulator totals, TepOptions options, Func<string, string> getStoredValue)
        {
            // When set, the anP() tag moves from the combined anO() row to the Ka() row, and the
            // other row gets e() in its place, so the same tag is never given to both rows.
            var areaDivisionBySummer = options != null && options.TotalFloorAreaAsSummer;
            // The histogram is computed once here, and the histogram rows' lambdas read this array
            // instead of their argument.
            var histogram = totals.BuildFloorHistogram();
            var definitions = new List<FieldDefinition>
            {
                new()
                {
                    Code = Localization.Messages.anJ(),
                    Name = Localization.Messages.anj(),
                    XmlTag = Localization.Messages.anK(),
                    Rule = Localization.Messages.ank(),
                    NumericGetter = x => x.GetArea(Localization.Messages.jW()) + x.GetArea(Localization.Messages.jX()),
                    CountGetter = x => x.GetCount(Localization.Messages.jW()) + x.GetCount(Localization.Messages.jX())
                },
                new()
                {
                    Code = Localization.Messages.jW(),
                    Name = Localization.Messages.aNi(),
                    XmlTag = Localization.Messages.anL(),
                    Rule = Localization.Messages.anl(),
                    NumericGetter = x => x.GetArea(Localization.Messages.jW()),
                    CountGetter = x => x.GetCount(Localization.Messages.jW())
                },
                new()
                {
                    Code = Localization.Messages.jX(),
                    Name = Localization.Messages.aNJ(),
                    XmlTag = Localization.Messages.anM(),
                    Rule = Localization.Messages.anm(),
                    NumericGetter = x => x.GetArea(Localization.Messages.jX()),
                    CountGetter = x => x.GetCount(Localization.Messages.jX())
                },
                new()
                {
                    Code = Localization.Messages.jY(),
                    Name = Localization.Messages.aNj(),
                    XmlTag = Localization.Messages.anN(),
                    Rule = Localization.Messages.ann(),
                    NumericGetter = x => x.GetArea(Localization.Messages.jY()),
                    CountGetter = x => x.GetCount(Localization.Messages.jY())
                },
                new()
                {
                    Code = Localization.Messages.anO(),
                    Name = Localization.Messages.ano(),
                    XmlTag = areaDivisionBySummer ? Localization.Messages.e() : Localization.Messages.anP(),
                    Rule = Localization.Messages.anp(),
                    NumericGetter = x => x.GetArea(Localization.Messages.jW()) + x.GetArea(Localization.Messages.jX()) + x.GetArea(Localization.Messages.jY()),
                    CountGetter = x => x.GetCount(Localization.Messages.jW()) + x.GetCount(Localization.Messages.jX()) + x.GetCount(Localization.Messages.jY())
                },
                new()
                {
                    Code = Localization.Messages.anQ(),
                    Name = Localization.Messages.anq(),
                    XmlTag = Localization.Messages.anR(),
                    Rule = Localization.Messages.anr(),
                    NumericGetter = x => x.GetArea(Localization.Messages.jZ()) + x.GetArea(Localization.Messages.jz()),
                    CountGetter = x => x.GetCount(Localization.Messages.jZ()) + x.GetCount(Localization.Messages.jz())
                },
                new()
                {
                    Code = Localization.Messages.jZ(),
                    Name = Localization.Messages.anS(),
                    XmlTag = Localization.Messages.ans(),
                    Rule = Localization.Messages.anT(),
                    NumericGetter = x => x.GetArea(Localization.Messages.jZ()),
                    CountGetter = x => x.GetCount(Localization.Messages.jZ())
                },
                new()
                {
                    Code = Localization.Messages.jz(),
                    Name = Localization.Messages.ant(),
                    XmlTag = Localization.Messages.anU(),
                    Rule = Localization.Messages.anu(),
                    NumericGetter = x => x.GetArea(Localization.Messages.jz()),
                    CountGetter = x => x.GetCount(Localization.Messages.jz())
                },
                new()
                {
                    Code = Localization.Messages.KB(),
                    Name = Localization.Messages.aNl(),
                    XmlTag = Localization.Messages.anV(),
                    Rule = Localization.Messages.anv(),
                    NumericGetter = x => x.GetArea(Localization.Messages.KB()),
                    CountGetter = x => x.GetCount(Localization.Messages.KB())
                },
                new()
                {
                    Code = Localization.Messages.Kb(),
                    Name = Localization.Messages.aNM(),
                    XmlTag = Localization.Messages.anW(),
                    Rule = Localization.Messages.anw(),
                    NumericGetter = x => x.GetArea(Localization.Messages.Kb()),
                    CountGetter = x => x.GetCount(Localization.Messages.Kb())
                },
                new()
                {
                    Code = Localization.Messages.KC(),
                    Name = Localization.Messages.aNm(),
                    XmlTag = Localization.Messages.e(),
                    Rule = Localization.Messages.anX(),
                    NumericGetter = x => x.GetArea(Localization.Messages.KC()),
                    CountGetter = x => x.GetCount(Localization.Messages.KC())
                },
                new()
                {
                    Code = Localization.Messages.KA(),
                    Name = Localization.Messages.aNL(),
                    XmlTag = Localization.Messages.anx(),
                    Rule = Localization.Messages.anY(),
                    NumericGetter = x => x.GetArea(Localization.Messages.KA()),
                    CountGetter = x => x.GetCount(Localization.Messages.KA())
                },
                new()
                {
                    Code = Localization.Messages.Ka(),
                    Name = Localization.Messages.aNN(),
                    XmlTag = areaDivisionBySummer ? Localization.Messages.anP() : Localization.Messages.e(),
                    Rule = Localization.Messages.any(),
                    NumericGetter = x => x.GetArea(Localization.Messages.Ka()),
                    CountGetter = x => x.GetCount(Localization.Messages.Ka())
                },
                new()
                {
                    Code = Localization.Messages.anZ(),
                    Name = Localization.Messages.anz(),
                    XmlTag = Localization.Messages.aOA(),
                    Rule = Localization.Messages.aOa(),
                    NumericGetter = x => x.GetArea(Localization.Messages.KA()) + x.GetArea(Localization.Messages.Ka()),
                    CountGetter = x => x.GetCount(Localization.Messages.KA()) + x.GetCount(Localization.Messages.Ka()),
                    SkipWrite = true
                },
                new()
                {
                    Code = Localization.Messages.aDa(),
                    Name = Localization.Messages.aOB(),
                    XmlTag = Localization.Messages.aOb(),
                    Rule = Localization.Messages.aOC(),
                    NumericGetter = x => x.EffectiveCount,
                    CountGetter = x => x.EffectiveCount,
                    Decimals = 0
                }
            };

            // Levels 1 to 5 each get their own numbered name and tag; level 6 uses a separate name
            // and tag because histogram slot 6 pools every count of six or more.
            for (var i = 1; i <= 6; i++)
            {
                // A for-loop variable is shared by all iterations, so without this copy every
                // lambda would read histogram[7] after the loop ends and throw.
                var level = i;
                var levelText = level.ToString(CultureInfo.InvariantCulture);
                definitions.Add(new FieldDefinition
                {
                    Code = Localization.Messages.aDa() + levelText,
                    Name = (level < 6) ? levelText + Localization.Messages.aOD() : Localization.Messages.aOc(),
                    XmlTag = (level < 6) ? Localization.Messages.aOE() + levelText : Localization.Messages.aOd(),
                    Rule = Localization.Messages.aOe(),
                    NumericGetter = x => histogram[level],
                    CountGetter = x => histogram[level],
                    Decimals = 0
                });
            }

            // FloorCounts has a public setter and can be null, so the bucket rows fall back to an
            // array of three zeros.
            var defaultFloorCounts = totals.FloorCounts ?? new int[3];
            // One rule text shared by every bucket row. It names the apartment parameter from
            // options (trimmed, or QJ() when missing or blank) and picks aNX() or aNw() by
            // ApartmentAreaWithSummer.
            var bucketRule = Localization.Messages.aOF() + (string.IsNullOrWhiteSpace(options?.ApartmentParam) ? Localization.Messages.QJ() : options.ApartmentParam.Trim()) + Localization.Messages.aNW() + (((options != null) && options.ApartmentAreaWithSummer) ? Localization.Messages.aNX() : Localization.Messages.aNw());
            for (var j = 0; j < ApartmentAggregator.BucketNames.Length; j++)
            {
                // Per-iteration copy of the loop index so each bucket lambda reads its own slot;
                // without it, they would all read index BucketNames.Length.
                var rooms = j;
                definitions.Add(new FieldDefinition
                {
                    Code = Localization.Messages.aOf() + (j + 1).ToString(CultureInfo.InvariantCulture),
                    Name = Localization.Messages.aOG() + ApartmentAggregator.BucketNames[j],
                    XmlTag = Localization.Messages.e(),
                    Rule = bucketRule,
                    NumericGetter = x => (x.FloorCounts ?? defaultFloorCounts)[rooms],
                    CountGetter = x => (x.FloorCounts ?? defaultFloorCounts)[rooms],
                    Decimals = 0
                });
            }

            // The stored sum is divided by 10000 and shown with four decimals. For example, an
            // accumulated 25000 becomes 2.5 and is displayed as FormatNumber(2.5, 4).
            definitions.Add(new FieldDefinition
            {
                Code = Localization.Messages.amS(),
                Name = Localization.Messages.aOg(),
                XmlTag = Localization.Messages.aGi(),
                Rule = Localization.Messages.aOH(),
                NumericGetter = x => x.GetArea(Localization.Messages.amS()) / 10000.0,
                CountGetter = x => x.GetCount(Localization.Messages.amS()),
                Decimals = 4
            });
            definitions.Add(new FieldDefinition
            {
                Code = Localization.Messages.Kc(),
                Name = Localization.Messages.aOh(),
                XmlTag = Localization.Messages.aOI(),
                Rule = Localization.Messages.aOi(),
                NumericGetter = x => x.GetArea(Localization.Messages.Kc()),
                CountGetter = x => x.GetCount(Localization.Messages.Kc())
            });
            definitions.Add(new FieldDefinition
            {
                Code = Localization.Messages.aNP(),
                Name = Localization.Messages.aOJ(),
                XmlTag = Localization.Messages.aOj(),
                Rule = Localization.Messages.aOK(),
                NumericGetter = x => x.GetArea(Localization.Messages.aNP()),
                CountGetter = x => x.GetCount(Localization.Messages.aNP())
            });
            definitions.Add(new FieldDefinition
            {
                Code = Localization.Messages.aNQ(),
                Name = Localization.Messages.aOk(),
                XmlTag = Localization.Messages.aOL(),
                Rule = Localization.Messages.aOl(),
                NumericGetter = x => x.GetArea(Localization.Messages.aNQ()),
                CountGetter = x => x.GetCount(Localization.Messages.aNQ())
            });
            // The aNR() row has the e() tag, so it gets no getStoredValue lookup, its CanWrite is false, and it
            // is never written.
            definitions.Add(new FieldDefinition
            {
                Code = Localization.Messages.aNR(),
                Name = Localization.Messages.aOM(),
                XmlTag = Localization.Messages.e(),
                Rule = Localization.Messages.aOm(),
                NumericGetter = x => x.GetArea(Localization.Messages.aNR()),
                CountGetter = x => x.GetCount(Localization.Messages.aNR())
            });

            // Turns every definition into a row. Numeric drives the displayed value and the delta,
            // while the count alone decides whether anything was found.
            var rows = new List<TepFieldRow>();
            foreach (var definition in definitions)
            {
                var numeric = definition.NumericGetter(totals);
                var count = definition.CountGetter(totals);
                // getStoredValue is called only for non-empty tags. A null result marks the tag as missing and
                // also leaves the delta blank, because TryParseNumber rejects an empty value.
                var storedValue = string.IsNullOrEmpty(definition.XmlTag) ? null : getStoredValue(definition.XmlTag);
                var tagMissing = !string.IsNullOrEmpty(definition.XmlTag) && storedValue == null;
                // Only a row whose tag was found is writable. Write also needs a non-zero count
                // and no SkipWrite flag, so a found tag with zero sources stays unchecked.
                var canWrite = !string.IsNullOrEmpty(definition.XmlTag) && !tagMissing;
                var row = new TepFieldRow
                {
                    Code = definition.Code,
                    Name = definition.Name,
                    XmlTag = string.IsNullOrEmpty(definition.XmlTag) ? Localization.Messages.aON() : definition.XmlTag,
                    Rule = definition.Rule,
                    XmlValue = storedValue ?? Localization.Messages.e(),
                    Numeric = numeric,
                    Decimals = definition.Decimals,
                    Value = FormatNumber(numeric, definition.Decimals),
                    CountText = count.ToString(CultureInfo.InvariantCulture),
                    TagMissing = tagMissing,
                    CanWrite = canWrite,
                    Write = canWrite && !definition.SkipWrite && (count > 0)
                };
                // Statuses are checked in order of importance: no tag, then tag not found, then
                // zero count, then skipped. A row that passes all four gets e().
                if (string.IsNullOrEmpty(definition.XmlTag))
                {
                    row.Status = Localization.Messages.aOn();
                }
                else if (tagMissing)
                {
                    row.Status = Localization.Messages.aOO();
                }
                else if (count == 0)
                {
                    row.Status = Localization.Messages.aOo();
                }
                else if (definition.SkipWrite)
                {
                    row.Status = Localization.Messages.aOP();
                }
                else
                {
                    row.Status = Localization.Messages.e();
                }

                // Computed by subtracting the stored value from the computed one and rounding to
                // the row's own number of decimals.
                row.Delta = FormatDelta(storedValue, numeric, definition.Decimals);
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// For decimals of 0 or less, the value is first rounded half away from zero (2.5 gives 3,
        /// -2.5 gives -3) and then formatted with BD(). Otherwise the format is aOp() followed by
        /// decimals '0' characters, always in invariant culture.
        /// </summary>
        public static string FormatNumber(double value, int decimals)
        {
            if (decimals <= 0)
            {
                return Math.Round(value, MidpointRounding.AwayFromZero).ToString(Localization.Messages.BD(), CultureInfo.InvariantCulture);
            }

            return value.ToString(Localization.Messages.aOp() + new string('0', decimals), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns e() when the stored text does not parse, BD() when the two values agree within
        /// half a unit of the last shown decimal, and otherwise the signed difference.
        /// </summary>
        private static string FormatDelta(string storedText, double computed, int decimals)
        {
            if (!TryParseNumber(storedText, out var stored))
            {
                return Localization.Messages.e();
            }

            var difference = computed - stored;
            // The tolerance is half of the smallest displayed step. With two decimals it is 0.005,
            // so 12.346 against a stored "12.34" (a difference of 0.006) counts as a change, while
            // 12.344 does not.
            var tolerance = (decimals <= 0) ? 0.5 : Math.Pow(10d, -decimals) / 2.0;
            if (Math.Abs(difference) < tolerance)
            {
                return Localization.Messages.BD();
            }

            // Only a positive difference gets the Hu() prefix; a negative difference keeps the
            // sign that FormatNumber produces.
            return ((difference > 0.0) ? Localization.Messages.Hu() : Localization.Messages.e()) + FormatNumber(difference, decimals);
        }

        /// <summary>
        /// Sets value to 0 first, so a failed parse always leaves 0. Blank or null text fails without
        /// parsing.
        /// </summary>
        public static bool TryParseNumber(string text, out double value)
        {
            value = 0.0;
            // Commas become dots before parsing, so both "3,5" and "3.5" read as 3.5. Parsing uses
            // NumberStyles.Float in invariant culture, so thousands separators are not accepted.
            return !string.IsNullOrWhiteSpace(text) && double.TryParse(text.Trim().Replace(',', '.').Replace(Localization.Messages.dw(), Localization.Messages.e()).Replace(Localization.Messages.dw(), Localization.Messages.e()), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// One room's attributes as read by CollectRoomCodes; the string fields start from e()
        /// rather than null.
        /// </summary>
        internal sealed class ApartmentInput
        {
            /// <summary>
            /// null means unknown; CollectRoomCodes then skips every code that needs the value.
            /// </summary>
            public bool? IsFirstFloor;

            public bool? IsSummerRoom;

            public double AreaValue;

            public bool IsResidential;

            public string RusName = Localization.Messages.e();

            public string Fno = Localization.Messages.e();

            public string GroupType = Localization.Messages.e();

            public string GroupNumber = Localization.Messages.e();

            public string MsskName = Localization.Messages.e();

            public string MsskCode = Localization.Messages.e();

            public string ElementName = Localization.Messages.e();

            /// <summary>
            /// Exact ordinal match on Fno, with no trimming or case folding.
            /// </summary>
            public bool IsLoggiaType => string.Equals(Fno, Localization.Messages.aHy(), StringComparison.Ordinal);

            public bool IsTerraceType => string.Equals(Fno, Localization.Messages.aHZ(), StringComparison.Ordinal);

            /// <summary>
            /// True only when the lowercased GroupType contains acw() and does not contain acW(); a
            /// null group type gives false.
            /// </summary>
            public bool IsSpecialRoom
            {
                get
                {
                    var text = (GroupType ?? Localization.Messages.e()).ToLowerInvariant();
                    if (text.IndexOf(Localization.Messages.acw(), StringComparison.Ordinal) < 0)
                    {
                        return false;
                    }

                    return text.IndexOf(Localization.Messages.acW(), StringComparison.Ordinal) < 0;
                }
            }

            /// <summary>
            /// A trimmed, non-blank MsskName takes priority; ElementName is consulted only when
            /// MsskName is blank, and IsSummerRoomName then handles null and blank values.
            /// </summary>
            public bool HasSummerRoomName
            {
                get
                {
                    var text = (MsskName ?? Localization.Messages.e()).Trim();
                    if (text.Length > 0)
                    {
                        return IsSummerRoomName(text);
                    }

                    return IsSummerRoomName(ElementName);
                }
            }
        }

        /// <summary>
        /// Running totals keyed by code with ordinal comparison. Areas and counts grow through
        /// AddArea; RoomCounts, StoryCount and FloorCounts are set by the caller from outside.
        /// </summary>
        internal sealed class AreaAccumulator
        {
            private readonly Dictionary<string, double> areas = new Dictionary<string, double>(StringComparer.Ordinal);

            private readonly Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);

            /// <summary>
            /// Per-key counts exposed for the caller to fill. Only the values are used: positive
            /// values feed the histogram, and zero or negative values count toward CountZeroRooms
            /// and RoomTotal.
            /// </summary>
            private readonly Dictionary<string, int> roomCounts = new Dictionary<string, int>(StringComparer.Ordinal);

            private int storyCount;

            /// <summary>
            /// Indexed by the bucket rows in BuildTepRows, one slot per bucket.
            /// </summary>
            private int[] floorCounts = new int[3];

            public Dictionary<string, int> RoomCounts
            {
                get { return roomCounts; }
            }

            public int StoryCount
            {
                get { return storyCount; }
                set { storyCount = value; }
            }

            public int[] FloorCounts
            {
                get { return floorCounts; }
                set { floorCounts = value; }
            }

            /// <summary>
            /// A missing key reads as 0 through TryGetValue, so the first call sets the sum to area
            /// and the count to 1. Each later call adds area and one more to the count, even when
            /// area is 0.
            /// </summary>
            public void AddArea(string code, double area)
            {
                areas.TryGetValue(code, out var sum);
                areas[code] = sum + area;
                counts.TryGetValue(code, out var count);
                counts[code] = count + 1;
            }

            /// <summary>
            /// Unknown codes give 0, so a row whose codes were never added shows 0 rather than
            /// failing.
            /// </summary>
            public double GetArea(string code)
            {
                if (!areas.TryGetValue(code, out var value))
                {
                    return 0.0;
                }

                return value;
            }

            public int GetCount(string code)
            {
                if (!counts.TryGetValue(code, out var value))
                {
                    return 0;
                }

                return value;
            }

            /// <summary>
            /// Slot k counts the keys whose value is k, for k from 1 to 5, and slot 6 pools every
            /// value of 6 or more. Slot 0 stays 0 because values of 0 or less are skipped. For
            /// example, values 2, 7 and 0 give slot 2 = 1 and slot 6 = 1.
            /// </summary>
            public int[] BuildFloorHistogram()
            {
                var histogram = new int[7];
                foreach (var item in RoomCounts.Values.Where(x => x > 0))
                {
                    histogram[(item >= 6) ? 6 : item]++;
                }

                return histogram;
            }

            /// <summary>
            /// Counts keys whose value is 0 or negative, the entries that BuildFloorHistogram
            /// leaves out.
            /// </summary>
            public int CountZeroRooms
            {
                get { return RoomCounts.Values.Count(x => x <= 0); }
            }

            public int RoomTotal
            {
                get { return RoomCounts.Count; }
            }

            public int CountOccupiedRooms
            {
                get { return RoomCounts.Values.Count(x => x > 0); }
            }

            /// <summary>
            /// Counts only the keys with a positive value. If there are none, it falls back to all
            /// keys, so values {0, 0} give 2, while {0, 3} give 1.
            /// </summary>
            public int EffectiveCount
            {
                get
                {
                    if (CountOccupiedRooms <= 0)
                    {
                        return RoomTotal;
                    }

                    return CountOccupiedRooms;
                }
            }
        }

        /// <summary>
        /// One summary field before evaluation. The two getters are run against the accumulator
        /// passed to BuildTepRows.
        /// </summary>
        private sealed class FieldDefinition
        {
            public string Code;

            public string Name;

            public string XmlTag;

            public string Rule;

            public Func<AreaAccumulator, double> NumericGetter;

            public Func<AreaAccumulator, int> CountGetter;

            /// <summary>
            /// Display precision, also used for the delta tolerance; count-style rows set it to 0.
            /// </summary>
            public int Decimals = 2;

            /// <summary>
            /// Blocks Write and sets the aOP() status while the row can still show as CanWrite.
            /// </summary>
            public bool SkipWrite;
        }
        #endregion
    }
}
