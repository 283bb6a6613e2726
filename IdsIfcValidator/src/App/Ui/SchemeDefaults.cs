/*
 * A single static helper returns the Standard export scheme value.
 */
using Autodesk.Revit.DB;

namespace App.Ui
{
    internal static class SchemeDefaults
    {
        public static IdsIfcValidator.Core.ExportScheme DefaultScheme()
            => IdsIfcValidator.Core.ExportScheme.Standard;
    }
}
