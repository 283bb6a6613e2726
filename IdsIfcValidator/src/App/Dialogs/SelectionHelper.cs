/*
 * Replaces the current Revit selection with the given elements.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace App.Dialogs;

internal static class SelectionHelper
{
    /// <summary>
    /// Ids that no longer resolve are dropped. Returns null when the selection was set, otherwise
    /// the text to show instead.
    /// </summary>
    public static string SelectElements(UIApplication app, List<ElementId> elementIds, bool showElements)
    {
        try
        {
            UIDocument uiDocument = app?.ActiveUIDocument;
            if (uiDocument == null)
            {
                return Localization.Messages.Bg();
            }
            List<ElementId> found = elementIds.Where(id => uiDocument.Document.GetElement(id) != null).ToList();
            uiDocument.Selection.SetElementIds(found);
            if (showElements && found.Count > 0)
            {
                uiDocument.ShowElements(found);
            }
            return null;
        }
        catch (Exception ex)
        {
            ApartmentValidation.Logger.AppendException(Localization.Messages.arA(), ex);
            return ex.Message;
        }
    }
}
