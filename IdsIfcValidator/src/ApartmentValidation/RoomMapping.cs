/*
 * One key, value and category triple queued by RoomCacheStore for sending.
 */
using IdsIfcValidator.RoomClassifier;

namespace ApartmentValidation;

internal sealed class RoomMapping
{
	public string Key;
	public string Value;
	public string Category;
}
