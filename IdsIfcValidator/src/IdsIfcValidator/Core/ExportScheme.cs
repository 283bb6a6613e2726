/*
 * Export schemes with fixed integer values; Standard is zero and so the default.
 */
namespace IdsIfcValidator.Core {
    public enum ExportScheme : int {
        Standard = 0,
        SingleIfcExportAs = 1,
    }
}
