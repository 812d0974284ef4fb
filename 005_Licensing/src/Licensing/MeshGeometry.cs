/*
 * Callers fill both fixed lists in place.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Licensing;

internal sealed class MeshGeometry
{
    internal readonly List<XYZ> Vertices = new();
    /// <summary>
    /// Each index must fall within Vertices.
    /// </summary>
    internal readonly List<(int A, int B, int C)> Faces = new();
}
