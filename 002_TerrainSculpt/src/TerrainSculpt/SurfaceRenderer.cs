/*
 * Draws Revit solids in the dialogs' WPF 3D previews: every face that the filter accepts is
 * triangulated, its points passed through the display map when one is given, and the triangles
 * added to the group as one grey model with the given opacity. The mesh is returned so callers can
 * fit the camera to it or move its points.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;

namespace TerrainSculpt;

internal static class SurfaceRenderer
{
    internal static MeshGeometry3D Add(Model3DGroup group, IEnumerable<Solid> solids, Document document, Element element, Func<Face, bool> acceptFace, Func<XYZ, XYZ>? toDisplay, double opacity)
    {
        var mesh = new MeshGeometry3D();
        foreach (var solid in solids)
        {
            foreach (Face face in solid.Faces)
            {
                if (!acceptFace(face)) continue;
                var triangles = face.Triangulate();
                for (int i = 0; i < triangles.NumTriangles; i++)
                {
                    var triangle = triangles.get_Triangle(i);
                    for (int corner = 0; corner < 3; corner++)
                    {
                        var point = toDisplay?.Invoke(triangle.get_Vertex(corner)) ?? triangle.get_Vertex(corner);
                        mesh.TriangleIndices.Add(mesh.Positions.Count);
                        mesh.Positions.Add(new Point3D(point.X, point.Y, point.Z));
                    }
                }
            }
        }
        var material = new DiffuseMaterial(new SolidColorBrush(Colors.LightGray) { Opacity = opacity });
        group.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
        return mesh;
    }
}
