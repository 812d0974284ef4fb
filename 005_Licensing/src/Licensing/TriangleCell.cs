/*
 * Groups a Tile cell with its triangles, 3D nodes and a completion flag.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Licensing;

internal sealed class TriangleCell
{
    internal Tile Cell;
    internal bool Complete;
    internal List<Point2[]> Triangles = new();
    internal List<XYZ> Nodes = new();
}
