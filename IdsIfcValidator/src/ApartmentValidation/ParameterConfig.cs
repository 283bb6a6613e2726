/*
 * Holds the parameter names used to read and write room code, name and group values. They start
 * from defaults and can be replaced by entries from a mapping file.
 */
using System;
using System.IO;
using System.Linq;

using ApartmentBuckets;
using IdsIfcValidator.RoomClassifier;

namespace ApartmentValidation;

/// <summary>
/// Имена параметров помещений для кода, наименования и группы; могут быть переопределены файлом.
/// </summary>
internal sealed class ParameterConfig
{
	public const string CodeParamName = "RUS_MSSK_SpaceAndZone_Code";
	public const string NameParamName = "RUS_MSSK_SpaceAndZone_Name";
	public const string GroupTypeParamName = "RUS_Group_Type";

	/// <summary>
	/// A blank or missing path returns the defaults, and each label keeps its default when the
	/// lookup yields null. If loading throws, the error is logged and the config is returned with
	/// whatever labels were already assigned.
	/// </summary>
	public static ParameterConfig Load(string path)
	{
		var config = new ParameterConfig();
		try
		{
			if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
				return config;

			ValueMap map = MappingLoader.Load(path);
			config.CodeLabel = MappingLoader.Lookup(Localization.Messages.acu(), map, Localization.Messages.Gu(), null) ?? Localization.Messages.acu();
			config.NameLabel = MappingLoader.Lookup(Localization.Messages.acV(), map, Localization.Messages.Gu(), null) ?? Localization.Messages.acV();
			config.GroupLabel = MappingLoader.Lookup(Localization.Messages.Qi(), map, Localization.Messages.Gu(), null) ?? Localization.Messages.Qi();
		}
		catch (Exception ex)
		{
			Logger.AppendLine(Localization.Messages.acv() + path + Localization.Messages.aCH() + ex.Message);
		}
		return config;
	}

	public string CodeLabel = Localization.Messages.acu();
	public string NameLabel = Localization.Messages.acV();
	public string GroupLabel = Localization.Messages.Qi();
}
