// Stand-in for the Revit API: a plain in-memory model that lets the add-in's code run. Not Revit.
namespace Autodesk.Revit.DB
{
}
