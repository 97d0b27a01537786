/*
 * Gives a Leader an arrowhead, using the block found by name in the working database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using lorlaVik;

namespace JALDALIX
{
    internal static class Arrows
    {
        public static void SetArrow(this Leader le, string name = "_CLOSED")
        {
            le.HasArrowHead = true;
            le.Dimldrblk = HostApplicationServices.WorkingDatabase.Search(name, TBType.Block);
        }
    }
}
