/*
 * Turns a wall face, picked in the host model or a linked model, into a flat triangle mesh in
 * millimetres measured from the corner of the face's UV bounding box. Configure runs once when an
 * instance is built. It takes millimetre-per-UV scales at the box centre, then either covers the
 * whole rectangle with two triangles when the face fills its box, or projects each triangle of
 * Revit's triangulation into that grid. ToUV, ToScan and ToPoint3D convert between mesh, UV and
 * model coordinates, and ToPoint3D applies the link transform. FromFace leaves the reference and
 * id strings null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using App.Revit;

namespace Licensing;

internal sealed class FaceUvMesh
{
    internal Face Face = null!;
    /// <summary>
    /// Total transform of the link instance, or identity for faces in the host document.
    /// </summary>
    internal Transform Transform = null!;
    /// <summary>
    /// Stable representation of the picked reference against the host document, which
    /// FromStoredReference parses again.
    /// </summary>
    internal string Reference = null!;
    internal string SourceId = null!;
    /// <summary>
    /// Unique id of the link instance, or "" when the face is in the host document.
    /// </summary>
    internal string LinkId = null!;
    /// <summary>
    /// Vertices are in millimetres, with (0,0) at the Bounds minimum corner.
    /// </summary>
    internal readonly List<Point2[]> Triangles = new();
    internal double Width;
    internal double Height;
    /// <summary>
    /// Millimetres per UV unit, measured only at the centre of Bounds.
    /// </summary>
    internal double ScaleU;
    internal double ScaleV;
    internal BoundingBoxUV Bounds = null!;

    /// <summary>
    /// The filter accepts every element, so picks that are not faces are rejected later in
    /// FromReference.
    /// </summary>
    internal static FaceUvMesh PickFace(UIDocument uiDocument)
    {
        return FromReference(
            uiDocument.Document,
            uiDocument.Selection.PickObject(
                ObjectType.PointOnElement,
                new AnySelectionFilter(),
                "Select the wall face to identify before exporting"));
    }

    internal static FaceUvMesh FromReference(
        Document document, Reference reference)
    {
        var selectedDocument = document;
        var element = document.GetElement(reference.ElementId);
        var transform = Transform.Identity;
        var linkId = "";
        var faceReference = reference;
        // For a link, the element and face are resolved in the linked document through a
        // link-relative reference, while the transform is kept so ToPoint3D returns host
        // coordinates.
        if (element is RevitLinkInstance link)
        {
            selectedDocument = link.GetLinkDocument() ??
                throw new InvalidOperationException(
                    "The selected linked model is unavailable.");
            transform = link.GetTotalTransform();
            linkId = link.UniqueId;
            faceReference = reference.CreateReferenceInLink();
            element = selectedDocument.GetElement(
                reference.LinkedElementId);
        }

        var face = element?.GetGeometryObjectFromReference(faceReference)
            as Face ?? throw new InvalidOperationException(
                "The selected object is not a face.");
        var source = new FaceUvMesh
        {
            Face = face,
            Transform = transform,
            Reference = reference.ConvertToStableRepresentation(document),
            SourceId = element!.UniqueId,
            LinkId = linkId,
        };
        source.Configure();
        return source;
    }

    internal static FaceUvMesh FromStoredReference(
        Document document, TileSettings result)
    {
        try
        {
            return FromReference(
                document,
                Autodesk.Revit.DB.Reference.ParseFromStableRepresentation(
                    document, result.Reference));
        }
        catch (Exception exception)
        {
            // Any parse or resolution failure is rewrapped with one message, and the cause is kept
            // as the inner exception.
            throw new InvalidOperationException(
                "Revit cannot resolve the remembered exact face. Select the face once, then reidentify again to create another occurrence.",
                exception);
        }
    }

    internal static FaceUvMesh FromFace(Face face)
    {
        var source = new FaceUvMesh
        {
            Face = face,
            Transform = Transform.Identity,
        };
        source.Configure();
        return source;
    }

    /// <summary>
    /// Example: a UV box of 0..10 by 0..3 with unit derivative lengths in internal feet gives
    /// ScaleU and ScaleV of 304.8, a Width of 3048 mm and a Height of 914.4 mm. Because the scales
    /// come from the centre only, millimetre positions are exact only where the face
    /// parametrisation is uniform.
    /// </summary>
    private void Configure()
    {
        Bounds = Face.GetBoundingBox();
        var sample = new UV(
            (Bounds.Min.U + Bounds.Max.U) / 2,
            (Bounds.Min.V + Bounds.Max.V) / 2);
        var derivatives = Face.ComputeDerivatives(sample);
        ScaleU = UnitUtils.ConvertFromInternalUnits(
            derivatives.BasisX.GetLength(), UnitTypeId.Millimeters);
        ScaleV = UnitUtils.ConvertFromInternalUnits(
            derivatives.BasisY.GetLength(), UnitTypeId.Millimeters);
        Width = (Bounds.Max.U - Bounds.Min.U) * ScaleU;
        Height = (Bounds.Max.V - Bounds.Min.V) * ScaleV;
        // The sum is non-finite whenever either side is NaN or infinite.
        if (!double.IsFinite(Width + Height) || Width < 1 || Height < 1)
        {
            throw new InvalidOperationException(
                "Select a finite wall face with at least 1 mm × 1 mm of area.");
        }

        // Triangulating before the rectangle test applies the 50,000 limit to both paths; 0.7 is
        // the level of detail passed to Revit.
        var submission = Face.Triangulate(0.7);
        if (submission.NumTriangles > 50_000)
            throw new InvalidOperationException(
                "The selected face has more than 50,000 triangles. Select a simpler wall face.");

        // On this path the mesh is exactly the rectangle (0,0)-(Width,Height), independent of
        // tessellation.
        if (TryAddRectangularSurface())
        {
            Triangles.Add(new[] { new Point2(0, 0), new Point2(Width, 0), new Point2(Width, Height) });
            Triangles.Add(new[] { new Point2(0, 0), new Point2(Width, Height), new Point2(0, Height) });
            return;
        }

        var mesh = submission;
        if (mesh.NumTriangles > 50_000)
            throw new InvalidOperationException(
                "The selected face has more than 50,000 triangles. Select a simpler wall face.");

        for (var index = 0; index < mesh.NumTriangles; index++)
        {
            var triangle = mesh.get_Triangle(index);
            var vertices = new Point2[3];
            // A projection that fails or throws is stored as null, and the second pass repairs it
            // using the vertices that did project.
            var projections = new UV?[3];
            for (var part = 0; part < 3; part++)
            {
                try
                {
                    projections[part] = Face.Project(
                        triangle.get_Vertex(part))?.UVPoint;
                }
                catch { projections[part] = null; }
            }
            for (var part = 0; part < 3; part++)
            {
                if (projections[part] is null)
                {
                    // Fall back to the bounding-box edge point nearest to
                    // the vertex that Revit could not project.
                    var others = projections
                        .Where(point => point is not null)
                        .ToList();
                    var left = Bounds.Min.U;
                    var right = Bounds.Max.U;
                    var top = Bounds.Min.V;
                    var bottom = Bounds.Max.V;
                    // The candidates are the mean U of the projected vertices on the top and
                    // bottom edges, and their mean V on the left and right edges; if none
                    // projected, the box centre is used. The candidate that evaluates closest to
                    // the vertex is kept.
                    var x = others.Count > 0
                        ? others.Average(point => point!.U)
                        : (Bounds.Min.U + Bounds.Max.U) / 2;
                    var candidates = new[]
                    {
                        new UV(x, top),
                        new UV(x, bottom),
                        new UV(left, others.Count > 0
                            ? others.Average(point => point!.V)
                            : sample.V),
                        new UV(right, others.Count > 0
                            ? others.Average(point => point!.V)
                            : sample.V),
                    };
                    projections[part] = candidates
                        .OrderBy(candidate =>
                            Face.Evaluate(candidate)
                                .DistanceTo(triangle.get_Vertex(part)))
                        .First();

                    // The repair is accepted only if it lands within 1e-6 internal units of the
                    // vertex, so only vertices lying on the box boundary can be recovered.
                    if (Face.Evaluate(projections[part]!)
                            .DistanceTo(triangle.get_Vertex(part)) > 1e-6)
                    {
                        throw new InvalidOperationException(
                            "Revit returned a non-conforming exact face coordinate. Select a simpler or rectangular wall face.");
                    }
                }
                vertices[part] = ToScan(projections[part]!);
            }
            AddTriangle(vertices);
        }

        // Reached when AddTriangle skipped every triangle as outside or degenerate.
        if (Triangles.Count == 0)
            throw new InvalidOperationException(
                "Revit did not return scannable face geometry.");
    }

    /// <summary>
    /// True only when every tessellation point and curve midpoint of every edge lies on the UV box
    /// boundary, and all 25 grid samples at 10–90% of each span lie inside the face. More than
    /// 20,000 edge samples, or any exception, gives false and falls back to the triangulated mesh.
    /// </summary>
    private bool TryAddRectangularSurface()
    {
        try
        {
            int samples = 0;
            foreach (var edge in Face.EdgeLoops.Cast<EdgeArray>()
                         .SelectMany(loop => loop.Cast<Edge>()))
            {
                foreach (var point in edge.Tessellate().Concat(
                             new[] { edge.AsCurve().Evaluate(0.5, true) }))
                {
                    if (++samples > 20_000 || !ContainsProjected(point))
                        return false;
                }
            }
            foreach (var u in new[] { 0.1, 0.3, 0.5, 0.7, 0.9 })
            {
                foreach (var v in new[] { 0.1, 0.3, 0.5, 0.7, 0.9 })
                {
                    if (!Face.IsInside(new UV(
                            Bounds.Min.U + (Bounds.Max.U - Bounds.Min.U) * u,
                            Bounds.Min.V + (Bounds.Max.V - Bounds.Min.V) * v)))
                        return false;
                }
            }

            return true;
        }
        catch { return false; }
    }

    private bool ContainsProjected(XYZ point)
    {
        UV? projection = null;
        try { projection = Face.Project(point)?.UVPoint; }
        catch { }
        // If the point cannot be projected, it counts as on the boundary only when it lies within
        // 1e-6 of one of the four box corners.
        if (projection is null)
        {
            foreach (var u in new[] { Bounds.Min.U, Bounds.Max.U })
            {
                foreach (var v in new[] { Bounds.Min.V, Bounds.Max.V })
                {
                    if (Face.Evaluate(new UV(u, v)).DistanceTo(point) < 1e-6)
                        return true;
                }
            }
            return false;
        }

        // Each tolerance is 1e-7 of its span, but never below 1e-7, so tiny boxes still allow some
        // slack.
        var tolerance = Math.Max(1, Bounds.Max.U - Bounds.Min.U) * 1e-7;
        var tolerance2 = Math.Max(1, Bounds.Max.V - Bounds.Min.V) * 1e-7;
        return Math.Abs(projection.U - Bounds.Min.U) < tolerance ||
               Math.Abs(projection.U - Bounds.Max.U) < tolerance ||
               Math.Abs(projection.V - Bounds.Min.V) < tolerance2 ||
               Math.Abs(projection.V - Bounds.Max.V) < tolerance2;
    }

    /// <summary>
    /// On cyclic surfaces a triangle spanning more than half a period is taken to cross the seam,
    /// and its low vertices are moved up one period. Example: with a period of 1000 mm and X values
    /// 950, 980 and 20, the span is 960 and the midpoint is 485, so 20 becomes 1020. With a Width
    /// of 1000, both the 0 copy (950..1020) and the -1000 copy (-50..20) overlap the rectangle, so
    /// both are added.
    /// </summary>
    private void AddTriangle(Point2[] vertices)
    {
        double periodU = Face.get_IsCyclic(0)
            ? Face.get_Period(0) * ScaleU : 0;
        double periodV = Face.get_IsCyclic(1)
            ? Face.get_Period(1) * ScaleV : 0;
        if (periodU > 0 &&
            vertices.Max(vertex => vertex.X) -
            vertices.Min(vertex => vertex.X) > periodU / 2)
        {
            double mid = (vertices.Max(vertex => vertex.X) +
                          vertices.Min(vertex => vertex.X)) / 2;
            vertices = vertices.Select(vertex =>
                vertex.X < mid
                    ? new Point2(vertex.X + periodU, vertex.Y)
                    : vertex
            ).ToArray();
        }
        if (periodV > 0 &&
            vertices.Max(vertex => vertex.Y) -
            vertices.Min(vertex => vertex.Y) > periodV / 2)
        {
            double mid = (vertices.Max(vertex => vertex.Y) +
                          vertices.Min(vertex => vertex.Y)) / 2;
            vertices = vertices.Select(vertex =>
                vertex.Y < mid
                    ? new Point2(vertex.X, vertex.Y + periodV)
                    : vertex).ToArray();
        }

        foreach (double dx in periodU > 0
            ? new[] { -periodU, 0, periodU } : new[] { 0.0 })
        {
            foreach (double dy in periodV > 0
                ? new[] { -periodV, 0, periodV } : new[] { 0.0 })
            {
                var shifted = vertices.Select(vertex =>
                    new Point2(vertex.X + dx, vertex.Y + dy)).ToArray();
                // Copies lying wholly outside [0,Width]×[0,Height], or whose Geometry.Area is at
                // most 1e-6, are dropped.
                if (shifted.Max(vertex => vertex.X) < 0 ||
                    shifted.Min(vertex => vertex.X) > Width ||
                    (shifted.Max(vertex => vertex.Y) < 0) ||
                    (shifted.Min(vertex => vertex.Y) > Height) ||
                    Geometry.Area(shifted) <= 1e-6)
                    continue;
                Triangles.Add(shifted);
            }
        }
    }

    /// <summary>
    /// This is the inverse of ToScan and uses the same linear centre scales.
    /// </summary>
    internal UV ToUV(Point2 point) => new(
        Bounds.Min.U + point.X / ScaleU,
        Bounds.Min.V + point.Y / ScaleV);

    private Point2 ToScan(UV uv) => new(
        (uv.U - Bounds.Min.U) * ScaleU,
        (uv.V - Bounds.Min.V) * ScaleV);

    /// <summary>
    /// Offsets the evaluated face point along ComputeNormal by the converted distance, then maps it
    /// to host coordinates with Transform.
    /// </summary>
    internal XYZ ToPoint3D(
        Point2 point, double distanceMillimetres)
    {
        var uv = ToUV(point);
        var local = Face.Evaluate(uv) +
                    Face.ComputeNormal(uv) *
                    WallTypeBuilder.ToInternalLength(distanceMillimetres);
        return Transform.OfPoint(local);
    }

    private sealed class AnySelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => true;

        public bool AllowReference(Reference r, XYZ p) => true;
    }
}
