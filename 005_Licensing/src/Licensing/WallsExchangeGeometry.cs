/*
 * Reads an element's geometry as one triangle mesh for the 3D previews, with the colour they draw
 * it in, and gives the direction from which a wall's shell is seen. The first commit calls it
 * (also as `e`) but does not hold it.
 */
using Autodesk.Revit.DB;

namespace Licensing;

internal static class WallsExchangeGeometry
{
    /// <summary>Every element is drawn in one grey.</summary>
    private const string Grey = "#B4B4B4";

    /// <summary>The element's geometry as one mesh, flattened by ShellDesignWindow.AppendGeometry.</summary>
    internal static List<(MeshGeometry Mesh, string HexRgba)> Read(Element element)
    {
        var mesh = new MeshGeometry();
        ShellDesignWindow.AppendGeometry(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), mesh);
        return mesh.Faces.Count == 0 ? [] : [(mesh, Grey)];
    }

    /// <summary>The wall's exterior normal, or its opposite for a shell on the interior face.</summary>
    internal static XYZ FaceDirection(Wall wall, bool interior) => interior ? wall.Orientation.Negate() : wall.Orientation;
}
