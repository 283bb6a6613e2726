/*
 * Which outlines a level analysis draws and which walls it takes: Exterior joins the rooms into
 * floor-plate outlines and takes exterior walls, Interior keeps one outline per room and takes the
 * other walls, All keeps one outline per room and takes every wall.
 */
namespace App.Dialogs
{
    internal enum AreaMode
    {
        Exterior,
        Interior,
        All
    }
}
