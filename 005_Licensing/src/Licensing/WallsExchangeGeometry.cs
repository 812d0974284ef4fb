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

    internal static List<(MeshGeometry Mesh, string HexRgba)> Read(Element element)
    {
        var mesh = new MeshGeometry();
        Append(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), mesh);
        return mesh.Faces.Count == 0 ? [] : [(mesh, Grey)];
    }

    private static void Append(GeometryElement geometry, MeshGeometry target)
    {
        foreach (GeometryObject item in geometry)
        {
            if (item is GeometryInstance instance) { Append(instance.GetInstanceGeometry(), target); continue; }
            if (item is not Solid solid) continue;
            foreach (Face face in solid.Faces)
            {
                var triangles = face.Triangulate();
                for (int i = 0; i < triangles.NumTriangles; i++)
                {
                    int first = target.Vertices.Count;
                    for (int corner = 0; corner < 3; corner++) target.Vertices.Add(triangles.get_Triangle(i).get_Vertex(corner));
                    target.Faces.Add((first, first + 1, first + 2));
                }
            }
        }
    }

    /// <summary>The wall's exterior normal, or its opposite for a shell on the interior face.</summary>
    internal static XYZ FaceDirection(Wall wall, bool interior) => interior ? wall.Orientation.Negate() : wall.Orientation;
}
