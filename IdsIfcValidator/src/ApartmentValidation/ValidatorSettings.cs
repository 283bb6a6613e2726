/*
 * Holds the product's display and internal names and two on-switches, shared across the tool.
 */
namespace ApartmentValidation;

internal static class ValidatorSettings {
    public const string DisplayName = "IDS Core";
    public const string InternalName = "ids_core";
    public const string ProductTitle = "IDS Core";
    public const string ValidatorName = "IdsIfcValidator";
    /// <summary>
    /// Because these are const, callers compile the values in directly.
    /// </summary>
    public const bool IsEnabled = true;
    public const bool IsStrict = true;
}
