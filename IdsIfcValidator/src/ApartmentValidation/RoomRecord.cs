/*
 * One collected room or space, with its values read once at collection time.
 */
using IdsIfcValidator.RoomClassifier;

namespace ApartmentValidation;

/// <summary>Помещение или пространство модели с прочитанными параметрами классификации.</summary>
internal sealed class RoomRecord
{
	public long ElementKey;
	public string RoomName;
	/// <summary>Значение параметра кода (пусто, если параметра нет или он не заполнен).</summary>
	public string ZoneCode;
	public RoomScope Scope;

	/// <summary>
	/// True whenever the code parameter exists, even if unset, which separates a blank code from a
	/// missing parameter.
	/// </summary>
	public bool HasZoneParameter;
}
