/*
 * Where a room belongs: inside an apartment, in the common part of the building, or not known.
 */
namespace IdsIfcValidator.RoomClassifier;

/// <summary>Область помещения.</summary>
public enum RoomScope
{
    Unknown = 0,
    Apartment,
    Common
}
