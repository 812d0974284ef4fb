/*
 * Turns a picked face, already sampled as triangles in its own 2D parameter space, into tiled
 * panels and places them in the model. BuildPanels clips the source triangles to each tile outline
 * and marks each kept tile as complete or partial. PlacePanels then either puts an adaptive family
 * instance on each tile's nodes, or builds a slab mesh with BuildPanelMesh and turns it into
 * solids with CreatePanelGeometry. That step falls back from extrusions and
 * boundary-representation solids to tessellated shapes and per-triangle prisms. The settings are
 * stored as JSON on every placed element, and elements with the same batch value are deleted once
 * the new batch exists.
 */
namespace Licensing;

using System.Globalization;
using System.Text.Json;
using App.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Messages = Resources.Messages;

/// <summary>Stored tiling settings, panel geometry and batch placement.</summary>
internal static class ShellBuilder
{
    /// <summary>
    /// Serves two roles: the absolute slack when a clipped panel's area is compared with its tile's
    /// area, and the edge tolerance passed to refinement on curved faces.
    /// </summary>
    private const double CurvedEdgeTolerance = 0.1;
    internal const string AppId = "TORNERA.SHELLSURFACE";

    /// <summary>
    /// Fixed identifier shared by ReadSettings and Write, so changing it makes settings already
    /// stored on panels unreadable to ReadSettings.
    /// </summary>
    private static readonly Guid SchemaId =
        new("a018c5cc-c9ce-4f53-93e9-8d86f9e62a20");

    /// <summary>
    /// Returns the schema if it is already registered in the session; otherwise it builds one with
    /// a single string field named Data, which carries the JSON-serialised settings.
    /// </summary>
    private static Schema GetSchema()
    {
        var existing = Schema.Lookup(SchemaId);
        if (existing is not null) return existing;
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("TORNERA_SHELL_SURFACE");
        builder.AddSimpleField("Data", typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Returns null when the element is null, when no schema with this id is registered yet, or
    /// when the element has no entity for it. Unlike Write it never registers the schema.
    /// PlacePanels treats a non-null result as a sign that the element belongs to an earlier batch.
    /// </summary>
    internal static TileSettings? ReadSettings(Element element)
    {
        if (element is null) return null;
        var schema = Schema.Lookup(SchemaId);
        if (schema is null) return null;
        var entity = element.GetEntity(schema);
        if (!entity.IsValid()) return null;
        return JsonSerializer.Deserialize<TileSettings>(
            entity.Get<string>(schema.GetField("Data")));
    }

    /// <summary>
    /// Replaces any entity of this schema already on the element with the full settings, batch id
    /// included, serialised as JSON.
    /// </summary>
    private static void Write(Element element, TileSettings data)
    {
        var schema = GetSchema();
        var entity = new Entity(schema);
        entity.Set(schema.GetField("Data"), JsonSerializer.Serialize(data));
        element.SetEntity(entity);
    }

    /// <summary>
    /// Clips the face's triangles against every tile, keeps the tiles that cover enough area and
    /// gives each kept tile its corner nodes in 3D. Throws when no tile survives.
    /// </summary>
    internal static List<TriangleCell> BuildPanels(FaceUvMesh source, TileSettings data)
    {
        data.Validate();
        var cells = Geometry.BuildTiles(source.Width, source.Height, data);
        var panels = new List<TriangleCell>();
        // Counts triangle-versus-tile tests over all tiles together, not per tile, so the
        // 5,000,000 cap bounds the total work: 2,000 tiles over 2,501 triangles already exceed it.
        long processed = 0;

        foreach (var cell in cells)
        {
            // Axis-aligned bounds of the tile outline; a triangle whose own bounds fall wholly
            // outside them is skipped before the costlier clip.
            var minX = cell.Outline.Min(p => p.X);
            var maxX = cell.Outline.Max(p => p.X);
            var minY = cell.Outline.Min(p => p.Y);
            var maxY = cell.Outline.Max(p => p.Y);
            var panel = new TriangleCell { Cell = cell };

            foreach (var tri in source.Triangles)
            {
                if (++processed > 5_000_000)
                    throw new InvalidOperationException(Messages.GeometrySourceTooLarge());
                if (tri.Max(p => p.X) < minX || tri.Min(p => p.X) > maxX ||
                    tri.Max(p => p.Y) < minY || tri.Min(p => p.Y) > maxY) continue;

                // A clipped piece is dropped when it has fewer than three points or an area below
                // 0.01, which keeps slivers along tile edges out of the panel.
                var clipped = Geometry.ClipPolygon(tri, cell.Outline);
                if (clipped.Count < 3 || Geometry.Area(clipped) < 0.01)
                    continue;

                // Splits the clipped polygon into a fan from its first point. A pentagon p0..p4
                // gives (p0,p1,p2), (p0,p2,p3) and (p0,p3,p4), and each is kept only when its area
                // is above 0.01.
                for (int i = 1; i < clipped.Count - 1; i++)
                {
                    var subTri = new[] { clipped[0], clipped[i], clipped[i + 1] };
                    if (Geometry.Area(subTri) > 0.01)
                        panel.Triangles.Add(subTri);
                }
            }

            // Tiles whose collected area is under 1 are skipped entirely and get no panel.
            var area = panel.Triangles.Sum(t => Geometry.Area(t));
            if (area < 1.0)
                continue;

            var expected = Geometry.Area(cell.Outline);
            // A panel counts as complete when its covered area matches the tile's own area within
            // 0.1 or one part in 100,000, whichever is larger. A tile of area 20,000 may differ by
            // up to 0.2.
            panel.Complete = Math.Abs(area - expected) < Math.Max(CurvedEdgeTolerance, area * 0.000_01);
            // Because && binds before ||, every complete panel is kept. A partial panel is kept
            // only when WholeOnly is off and the output is not an adaptive component.
            if (!data.WholeOnly && data.Output != Messages.AdaptiveComponentOutput() || panel.Complete)
            {
                // Nodes are the tile corners lifted off the face by Offset, to the other side when
                // Reverse is set. Adaptive placement later puts its points on these in order.
                panel.Nodes = cell.Outline
                    .Select(p => source.ToPoint3D(p, data.Offset * (data.Reverse ? -1 : 1))).ToList();
                panels.Add(panel);
            }
        }

        if (panels.Count == 0)
            throw new InvalidOperationException(Messages.NoCompletePanel());
        return panels;
    }

    /// <summary>
    /// Builds a closed slab for one panel as an indexed triangle mesh. Each 2D point becomes vertex
    /// 2k on the inner surface and vertex 2k+1 on the outer surface. The inner and outer caps are
    /// triangulated, subdivided and lifted by Offset plus bow, with Thickness added for the outer
    /// layer. Side walls then join the two caps along their boundary edges.
    /// </summary>
    internal static MeshGeometry BuildPanelMesh(FaceUvMesh source, TriangleCell panel,
        TileSettings data, bool topologyCheck = true)
    {
        var mesh = new MeshGeometry();
        int sign = data.Reverse ? -1 : 1;
        var triangles = panel.Triangles;
        // A complete panel ignores its clipped triangles and fans the tile outline from the
        // average of its corners, so a square gives four triangles meeting at its centre.
        if (panel.Complete)
        {
            triangles = [];
            var center = new Point2(panel.Cell.Outline.Average(p => p.X), panel.Cell.Outline.Average(p => p.Y));
            for (int i = 0; i < panel.Cell.Outline.Length; i++)
                triangles.Add([center, panel.Cell.Outline[i], panel.Cell.Outline[(i + 1) % panel.Cell.Outline.Length]]);
        }
        else
        {
            // A partial panel is retriangulated from its clipped pieces. With topologyCheck on,
            // this goes through TriangulatePanelOutline, which rebuilds the pieces from their
            // boundary loops.
            triangles = topologyCheck ? TriangulatePanelOutline(triangles) : PolygonOps.SplitAtVertices(triangles);
        }
        var refined = new List<Point2[]>();
        // Midpoint subdivision splits a triangle into four at each level, so depth 3 yields 64
        // triangles and depth 1 yields 4. Bowed panels get the finer depth so the surface follows
        // the offset from BowOffset more closely.
        void RefineTriangle(Point2 a, Point2 b, Point2 c, int depth)
        {
            if (depth == 0) { refined.Add([a, b, c]); return; }
            var ab = Point2.Lerp(a, b, 0.5);
            var bc = Point2.Lerp(b, c, 0.5);
            var ca = Point2.Lerp(c, a, 0.5);
            RefineTriangle(a, ab, ca, depth - 1); RefineTriangle(ab, b, bc, depth - 1);
            RefineTriangle(ca, bc, c, depth - 1); RefineTriangle(ab, bc, ca, depth - 1);
        }
        foreach (var t in triangles)
            RefineTriangle(t[0], t[1], t[2], Math.Abs(data.Bow) > 0.001 ? 3 : 1);

        // Only partial panels get further refinement, and it is measured on the 3D positions the
        // points will actually take.
        if (!panel.Complete)
        {
            // Caches both lifted positions for each 2D point, because the refinement steps ask for
            // the same corner many times.
            var samples = new Dictionary<Point2, (XYZ Inner, XYZ Outer)>();
            (XYZ Inner, XYZ Outer) Sample(Point2 p)
            {
                if (!samples.TryGetValue(p, out var value))
                {
                    double unit = Geometry.BowOffset(p, panel.Cell, data);
                    value = (source.ToPoint3D(p, sign * (data.Offset + unit)),
                        source.ToPoint3D(p, sign * (data.Offset + unit + data.Thickness)));
                    samples.Add(p, value);
                }
                return value;
            }
            // 3D length of an edge in millimetres (304.8 per foot, Revit's internal unit), taken
            // as the longer of its inner and outer images.
            double Dist(Point2 a, Point2 b)
            {
                var sa = Sample(a); var sb = Sample(b);
                return 304.8 * Math.Max(sa.Inner.DistanceTo(sb.Inner), sa.Outer.DistanceTo(sb.Outer));
            }
            // Scores a triangle by the worse of its inner and outer images, using TriangleQuality.
            double Quality(Point2 a, Point2 b, Point2 c)
            {
                var sa = Sample(a); var sb = Sample(b); var sc = Sample(c);
                return Math.Min(TriangleQuality(sa.Inner, sb.Inner, sc.Inner), TriangleQuality(sa.Outer, sb.Outer, sc.Outer));
            }
            // RefineEdges is given 0.8 on planar faces, and CurvedEdgeTolerance with its last flag
            // set on curved faces; only curved faces also go through RefineByQuality.
            refined = source.Face is PlanarFace
                ? PolygonOps.CollapseShortEdges(refined, 0.8, Dist, false)
                : PolygonOps.CollapseShortEdges(refined, CurvedEdgeTolerance, Dist, true);
            if (source.Face is not PlanarFace)
                refined = PolygonOps.FlipEdges(refined, Quality);
        }
        // BuildTopology merges the triangles into unique points and index triples. Each point's
        // two vertices are added in this fixed order because Coincident, the caps and the walls
        // all address them as 2k and 2k+1.
        var (points, indexedTriangles) = PolygonOps.BuildMesh(refined);
        foreach (var point in points)
        {
            double offset = Geometry.BowOffset(point, panel.Cell, data);
            mesh.Vertices.Add(source.ToPoint3D(point, sign * (data.Offset + offset)));
            mesh.Vertices.Add(source.ToPoint3D(point, sign * (data.Offset + offset + data.Thickness)));
        }

        // Counts how many cap triangles use each undirected edge. Edges are keyed by the smaller
        // and larger inner vertex index, and the direction of the first use is kept.
        var edges = new Dictionary<(int a, int b), (int first, int second, int count)>();
        void AddEdge(int a, int b)
        {
            var k = (Math.Min(a, b), Math.Max(a, b));
            if (edges.TryGetValue(k, out var e))
                edges[k] = (e.first, e.second, e.count + 1);
            else edges.Add(k, (a, b, 1));
        }
        // Two points count as the same when both their inner and their outer positions lie within
        // 1e-08 of each other; WeldFaces receives this test.
        bool Coincident(int a, int b) => mesh.Vertices[a * 2].DistanceTo(mesh.Vertices[b * 2]) < 1e-08
            && mesh.Vertices[a * 2 + 1].DistanceTo(mesh.Vertices[b * 2 + 1]) < 1e-08;

        foreach (var face in PolygonOps.MergeVertices(indexedTriangles, Coincident))
        {
            // Indices are doubled to address each point's inner vertex. A triangle with zero area
            // on the inner layer is dropped.
            int a = face.Item1 * 2, b = face.Item2 * 2, c = face.Item3 * 2;
            var n = (mesh.Vertices[b] - mesh.Vertices[a]).CrossProduct(mesh.Vertices[c] - mesh.Vertices[a]);
            if (n.GetLength() < 1e-12) continue;
            // The winding is flipped where needed so the inner triangle's normal points toward the
            // outer layer. The inner cap is then stored reversed and the outer cap as it is, so
            // both caps face away from the slab.
            if (n.DotProduct(mesh.Vertices[a + 1] - mesh.Vertices[a]) < 0)
                (b, c) = (c, b);
            mesh.Faces.Add((a, c, b));
            mesh.Faces.Add((a + 1, b + 1, c + 1));
            AddEdge(a, b); AddEdge(b, c); AddEdge(c, a);
        }

        // An edge used by two cap triangles is interior. One used once lies on the boundary and
        // gets a wall of two triangles joining inner a, b to outer a+1, b+1. Three or more uses
        // means the caps overlap, and this throws.
        foreach (var edge in edges.Values)
        {
            if (edge.count > 2) throw new InvalidOperationException(Messages.ConflictingPanelEdge());
            if (edge.count != 1) continue;
            int a = Math.Min(edge.first, edge.second), b = Math.Max(edge.first, edge.second);
            mesh.Faces.Add((a, b, a + 1));
            mesh.Faces.Add((b, b + 1, a + 1));
        }

        // Walls are always added with a below b, whatever the cap direction, so the whole mesh is
        // reoriented. The 50,000 cap counts caps and walls together.
        OrientFaces(mesh);
        if (mesh.Faces.Count > 50_000)
            throw new InvalidOperationException(Messages.PanelMeshTooLarge());
        return mesh;
    }

    /// <summary>
    /// Makes each connected part of the mesh wound outward. After NormaliseFaces, each component's
    /// signed volume is summed from triple products taken about one of its vertices. A negative
    /// total means the faces point inward, so every face in that component is flipped by swapping
    /// its last two indices. A closed unit cube wound inward sums to -6 and is flipped.
    /// </summary>
    internal static void OrientFaces(MeshGeometry mesh)
    {
        var normalised = PolygonOps.OrientFaces(mesh.Faces);
        mesh.Faces.Clear();
        mesh.Faces.AddRange(normalised);
        foreach (var component in PolygonOps.FaceComponents(mesh.Faces))
        {
            var origin = mesh.Vertices[mesh.Faces[component[0]].Item1];
            double signed = component.Sum(faceIndex =>
            {
                var face = mesh.Faces[faceIndex];
                return (mesh.Vertices[face.Item1] - origin).DotProduct(
                    (mesh.Vertices[face.Item2] - origin).CrossProduct(mesh.Vertices[face.Item3] - origin));
            });
            if (signed < 0)
                foreach (int faceIndex in component)
                {
                    var face = mesh.Faces[faceIndex];
                    mesh.Faces[faceIndex] = (face.Item1, face.Item3, face.Item2);
                }
        }
    }

    /// <summary>
    /// Builds a boundary-representation solid with one planar face per listed triangle. Points are
    /// first moved by -origin and multiplied by scale. The finished solid is then scaled by 1/scale
    /// and moved back by origin, so callers can build near the origin at a larger size and still
    /// get the solid in its original place.
    /// </summary>
    internal static Solid CreateSolidFromMesh(MeshGeometry mesh, IReadOnlyList<int> faceIdx,
        ElementId material, double scale, XYZ origin)
    {
        XYZ Point(int i) => (mesh.Vertices[i] - origin) * scale;
        using var brep = new BRepBuilder(BRepType.Solid);
        brep.SetAllowShortEdges();
        // Each undirected edge is created once, from its smaller to its larger vertex index, and
        // both faces that use it share it. A co-edge is marked reversed when its face walks the
        // edge from larger to smaller, so the faces must be wound consistently for the solid to
        // close.
        var edgeIds = new Dictionary<(int, int), BRepBuilderGeometryId>();
        foreach (int fi in faceIdx)
        {
            var face = mesh.Faces[fi];
            var a = Point(face.Item1);
            var b = Point(face.Item2);
            var c = Point(face.Item3);
            // The plane's normal comes from the triangle's winding, so the faces must already
            // point outward, as OrientFaces leaves them.
            var normal = (b - a).CrossProduct(c - a).Normalize();
            using var plane = Plane.CreateByNormalAndOrigin(normal, a);
            using var surface = BRepBuilderSurfaceGeometry.Create(plane, null);
            var faceId = brep.AddFace(surface, false);
            if (material != ElementId.InvalidElementId)
                brep.SetFaceMaterialId(faceId, material);
            var loop = brep.AddLoop(faceId);
            foreach (var edgeIndices in new[]
                     {
                         (a: face.Item1, b: face.Item2),
                         (a: face.Item2, b: face.Item3),
                         (a: face.Item3, b: face.Item1)
                     })
            {
                var key = (Math.Min(edgeIndices.a, edgeIndices.b),
                    Math.Max(edgeIndices.a, edgeIndices.b));
                if (!edgeIds.TryGetValue(key, out var edgeId))
                {
                    using var edgeGeometry = BRepBuilderEdgeGeometry.Create(
                        Point(key.Item1), Point(key.Item2));
                    edgeId = brep.AddEdge(edgeGeometry);
                    edgeIds.Add(key, edgeId);
                }
                brep.AddCoEdge(loop, edgeId, edgeIndices.a > edgeIndices.b);
            }
            brep.FinishLoop(loop);
            brep.FinishFace(faceId);
        }

        // Any outcome other than Success throws, and the callers catch this to try their next
        // fallback.
        if (brep.Finish() != BRepBuilderOutcome.Success)
            throw new InvalidOperationException(Messages.DirectSolidBuildFailed());
        var result = brep.GetResult();
        // Undoes the scale and the shift: with scale 1000 and origin O, a point P built at
        // (P−O)·1000 comes back to P.
        if (scale != 1 || origin.GetLength() > 0)
        {
            var transform = Transform.CreateTranslation(origin)
                .Multiply(Transform.Identity.ScaleBasis(1 / scale));
            result = SolidUtils.CreateTransformed(result, transform);
        }
        return result;
    }

    /// <summary>
    /// Builds the listed triangles as one closed face set and lets Revit return a solid or fall
    /// back to a mesh. A mesh result fails the callers' validity check, which accepts only solids.
    /// </summary>
    internal static IList<GeometryObject> CreateTessellatedShapes(MeshGeometry mesh,
        IReadOnlyList<int> faceIdx, ElementId material)
    {
        using var shapeBuilder = new TessellatedShapeBuilder();
        shapeBuilder.OpenConnectedFaceSet(true);
        foreach (int faceIndex in faceIdx)
        {
            var face = mesh.Faces[faceIndex];
            shapeBuilder.AddFace(new TessellatedFace(
                [mesh.Vertices[face.Item1], mesh.Vertices[face.Item2], mesh.Vertices[face.Item3]],
                material));
        }
        shapeBuilder.CloseConnectedFaceSet();
        shapeBuilder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
        shapeBuilder.Fallback = TessellatedShapeBuilderFallback.Mesh;
        shapeBuilder.Build();
        return shapeBuilder.GetBuildResult().GetGeometricalObjects();
    }

    /// <summary>
    /// Last resort for one triangular prism. Vertices 0 to 2 form one cap and 3 to 5 the other, and
    /// the prism is split into the tetrahedra (0,1,2,3), (1,2,3,4) and (2,3,4,5). Each tetrahedron
    /// is built unscaled, then scaled by 1000 about its first vertex, then tessellated. If all
    /// three attempts fail for any tetrahedron, the call throws.
    /// </summary>
    internal static IList<GeometryObject> CreateSolidsWithFallbacks(MeshGeometry mesh,
        ElementId material, Func<IList<GeometryObject>, bool> validate)
    {
        var geometry = new List<GeometryObject>();
        foreach (var tetIndices in new[]
                 { new[] { 0, 1, 2, 3 }, new[] { 1, 2, 3, 4 }, new[] { 2, 3, 4, 5 } })
        {
            var tet = new MeshGeometry();
            foreach (int i in tetIndices) tet.Vertices.Add(mesh.Vertices[i]);
            double tetraVolume = Math.Abs((tet.Vertices[1]-tet.Vertices[0])
                .DotProduct((tet.Vertices[2]-tet.Vertices[0])
                .CrossProduct(tet.Vertices[3]-tet.Vertices[0])))/6;
            // Tetrahedra with a volume at or below 1e-12 are skipped, since a split can leave one
            // flat.
            if (tetraVolume <= 0.000000000001) continue;
            // Each face is listed with its opposite vertex. Where the face normal points toward
            // that vertex, two indices are swapped so every face points outward.
            foreach (var oriented in new[] { (0, 1, 2, 3), (0, 3, 1, 2), (1, 3, 2, 0), (2, 3, 0, 1) })
            {
                var (a, b, c, opposite) = oriented;
                if ((tet.Vertices[b]-tet.Vertices[a]).CrossProduct(tet.Vertices[c]-tet.Vertices[a])
                    .DotProduct(tet.Vertices[opposite]-tet.Vertices[a]) > 0) (b, c) = (c, b);
                tet.Faces.Add((a, b, c));
            }
            var tetIdx = new[] { 0, 1, 2, 3 };
            IList<GeometryObject>? solids = null;
            try
            {
                solids = [CreateSolidFromMesh(tet, tetIdx, material, 1, XYZ.Zero)];
                if (!validate(solids)) solids = null;
            }
            catch { }
            if (solids is null)
            {
                try
                {
                    solids = [CreateSolidFromMesh(tet, tetIdx, material, 1000, tet.Vertices[0])];
                    if (!validate(solids)) solids = null;
                }
                catch { }
            }
            if (solids is null) try { solids = CreateTessellatedShapes(tet, tetIdx, material); if (!validate(solids)) solids = null; } catch { }
            if (solids is null) throw new InvalidOperationException(Messages.PanelVolumeFailed());
            geometry.AddRange(solids);
        }
        return geometry;
    }

    /// <summary>
    /// Turns a closed mesh into solids one connected component at a time. It tries an unscaled
    /// boundary-representation solid, then a rescaled one, then a tessellated shape. A component
    /// where all three fail is rebuilt as one prism per inner triangle, each with its own chain of
    /// fallbacks. Every result must be a non-empty list of solids with a volume above 1e-12 that
    /// also passes the caller's validate.
    /// </summary>
    internal static IList<GeometryObject> CreateGeometryFromMesh(MeshGeometry mesh, ElementId material,
        Func<IList<GeometryObject>, bool>? validate = null)
    {
        bool IsValid(IList<GeometryObject> candidate) =>
            candidate.Count > 0
            && candidate.All(g => g is Solid solid && solid.Volume > 1e-12)
            && (validate == null || validate(candidate));

        var geometry = new List<GeometryObject>();
        foreach (var group in PolygonOps.FaceComponents(mesh.Faces))
        {
            var vertexIndices = group
                .SelectMany(faceIndex => new[] { mesh.Faces[faceIndex].Item1, mesh.Faces[faceIndex].Item2, mesh.Faces[faceIndex].Item3 })
                .Distinct().ToList();
            // Rescaling is about the component's first vertex and aims for an extent of about
            // 30,000, clamped between 1 and 10,000. An extent of 10 gives 3,000, an extent of 0.5
            // gives 10,000 and an extent of 50,000 gives 1.
            var referenceOrigin = mesh.Vertices[vertexIndices[0]];
            double extent = vertexIndices.Max(i => mesh.Vertices[i].DistanceTo(referenceOrigin));
            double comfortScale = Math.Max(1, Math.Min(10000, 30000 / Math.Max(extent, 0.000001)));
            IList<GeometryObject>? built = null;
            try
            {
                built = [CreateSolidFromMesh(mesh, group, material, 1, XYZ.Zero)];
                if (!IsValid(built)) built = null;
            }
            catch { }
            if (built is null) try
            {
                built = [CreateSolidFromMesh(mesh, group, material, comfortScale, referenceOrigin)];
                if (!IsValid(built)) built = null;
            }
            catch { }
            if (built is null) try
            {
                built = CreateTessellatedShapes(mesh, group, material);
                if (!IsValid(built)) built = null;
            }
            catch { }
            if (built is not null) { geometry.AddRange(built); continue; }
            // Per-prism fallback: only triangles whose three indices are all even, that is inner
            // cap faces, are kept, and each reaches to its outer points at the next odd index.
            // More than 2,000 such triangles throws instead.
            var triangles = group.Select(fi => mesh.Faces[fi])
                .Where(f => (f.Item1 & 1) == 0 && (f.Item2 & 1) == 0 && (f.Item3 & 1) == 0).ToList();
            if (triangles.Count > 2_000)
                throw new InvalidOperationException(Messages.FineGeometricalRepresentationFailed());
            foreach (var (a, b, c) in triangles)
            {
                var prism = new MeshGeometry();
                // Sorting the three indices puts the inner corners at prism vertices 0 to 2 and
                // their outer partners at 3 to 5, in matching order.
                var idx = new[] { a, b, c }.OrderBy(index => index).ToArray();
                foreach (int i in idx.Concat(idx.Select(index => index + 1)))
                    prism.Vertices.Add(mesh.Vertices[i]);
                prism.Faces.Add((0, 1, 2));
                prism.Faces.Add((3, 5, 4));
                foreach (var edge in new[] { (0, 1), (1, 2), (2, 0) })
                {
                    int ea=Math.Min(edge.Item1,edge.Item2), eb=Math.Max(edge.Item1,edge.Item2);
                    prism.Faces.Add((ea,eb,ea+3)); prism.Faces.Add((eb,eb+3,ea+3));
                }
                OrientFaces(prism);
                double innerArea=(prism.Vertices[1]-prism.Vertices[0]).CrossProduct(prism.Vertices[2]-prism.Vertices[0]).GetLength()*0.5;
                double outerArea=(prism.Vertices[4]-prism.Vertices[3]).CrossProduct(prism.Vertices[5]-prism.Vertices[3]).GetLength()*0.5;
                double wall=Enumerable.Range(0,3).Max(i=>prism.Vertices[i+3].DistanceTo(prism.Vertices[i]));
                // A prism whose larger cap area times its longest wall is at or below 1e-12 is
                // skipped as having no volume.
                if (Math.Max(innerArea,outerArea)*wall<=0.000000000001) continue;
                var prismIdx = Enumerable.Range(0, 8).ToList();
                built = null;
                try
                {
                    built = [CreateSolidFromMesh(prism, prismIdx, material, 1, XYZ.Zero)];
                    if (!IsValid(built)) built = null;
                }
                catch { }
                if (built is null) try
                {
                    built = CreateTessellatedShapes(prism, prismIdx, material);
                    if (!IsValid(built)) built = null;
                }
                catch { }
                // The extrusion fallback works at 1000 times size about vertex 0 and needs a true
                // prism. Outer corners 4 and 5 must sit at the same offset from their inner
                // corners as corner 3 does from corner 0, within 1e-09. Otherwise it throws and
                // the tetrahedra are tried.
                if (built is null) try
                {
                    var localOrigin=prism.Vertices[0];
                    var dir=prism.Vertices[3]-prism.Vertices[0];
                    var options=new SolidOptions(material,ElementId.InvalidElementId);
                    XYZ Local(int i)=>(prism.Vertices[i]-localOrigin)*1000;
                    if (!Enumerable.Range(1,2).All(i=>(prism.Vertices[i+3]-prism.Vertices[i]-dir).GetLength()<0.000000001))
                        throw new InvalidOperationException(Messages.NonPrismaticTriangle());
                    var loop=new CurveLoop();
                    for(int i=0;i<3;i++) loop.Append(Line.CreateBound(Local(i),Local((i+1)%3)));
                    var solid=GeometryCreationUtilities.CreateExtrusionGeometry(new[]{loop},
                        dir.Normalize(),dir.GetLength()*1000,options);
                    solid=SolidUtils.CreateTransformed(solid,Transform.CreateTranslation(localOrigin).Multiply(Transform.Identity.ScaleBasis(0.001)));
                    built=[solid];
                    if(!IsValid(built)) built=null;
                } catch { }
                if (built is null) try
                {
                    built = CreateSolidsWithFallbacks(prism, material, IsValid);
                    if (!IsValid(built)) built = null;
                }
                catch { }
                // Every fallback failed, so the message reports the inner cap area in square
                // millimetres and its shortest edge in millimetres.
                if (built is null)
                {
                    double shortestEdge = Math.Min(prism.Vertices[0].DistanceTo(prism.Vertices[1]),
                        Math.Min(prism.Vertices[1].DistanceTo(prism.Vertices[2]), prism.Vertices[2].DistanceTo(prism.Vertices[0])));
                    throw new InvalidOperationException(Messages.ComponentLocalFailed()
                        + (innerArea * 304.8 * 304.8).ToString(Messages.NumberFormat())
                        + Messages.ComponentLocalFailedEdge()
                        + (304.8 * shortestEdge).ToString(Messages.NumberFormat())
                        + Messages.ComponentLocalFailedEnd());
                }
                geometry.AddRange(built);
            }
        }
        // The combined list is checked as well, so a mesh whose prisms were all skipped leaves an
        // empty list and throws.
        if (!IsValid(geometry))
            throw new InvalidOperationException(Messages.CombinedMeshVolumeFailed());
        return geometry;
    }

    /// <summary>
    /// Rebuilds a partial panel's triangles from its outline through a Revit extrusion.
    /// Disconnected pieces are handled one at a time by recursion. Within a piece, boundary loops
    /// with positive signed area are outer boundaries, those with negative area are holes, and
    /// loops with zero area are dropped. Each outer boundary takes the holes whose first point lies
    /// inside it, is extruded along Z, and its triangulated top face is mapped back to 2D.
    /// </summary>
    internal static List<Point2[]> TriangulatePanelOutline(IReadOnlyList<Point2[]> triangles)
    {
        var components = PolygonOps.SplitIntoPatches(triangles);
        if (components.Count > 1) return components.SelectMany(c => TriangulatePanelOutline(c)).ToList();
        var loops = PolygonOps.ExtractOutlines(triangles);
        var islands = loops.Where(l => Geometry.SignedArea(l) > 0).ToList();
        var holes = loops.Where(l => Geometry.SignedArea(l) < 0).ToList();
        var refined = new List<Point2[]>();
        foreach (var boundary in islands)
        {
            // The loops are shifted by their minimum corner and scaled about it, and the inverse
            // is applied to every triangle vertex when mapping back.
            double minX = boundary.Min(p => p.X), minY = boundary.Min(p => p.Y);
            var localLoops = new List<List<Point2>> { boundary };
            localLoops.AddRange(holes.Where(h => PolygonOps.ContainsPoint(h[0], boundary)));
            // Enlarges the loops so that their shortest edge longer than 1e-08 becomes at least
            // 0.01. A shortest edge of 0.002 gives scale 5; one of 0.5 leaves scale 1. If no edge
            // exceeds 1e-08, Min throws on the empty sequence.
            double shortest = localLoops
                .SelectMany(part => part.Select((p, i) => Geometry.Distance(p, part[(i + 1) % part.Count])))
                .Where(length => length > 1e-08).Min();
            double scale = Math.Max(1, 0.01 / shortest);
            var curveLoops = new List<CurveLoop>();
            foreach (var part in localLoops)
            {
                var loop = new CurveLoop();
                for (int i = 0; i < part.Count; i++)
                {
                    var a = part[i]; var b = part[(i + 1) % part.Count];
                    loop.Append(Line.CreateBound(new XYZ((a.X - minX) * scale, (a.Y - minY) * scale, 0),
                        new XYZ((b.X - minX) * scale, (b.Y - minY) * scale, 0)));
                }
                curveLoops.Add(loop);
            }
            // Only the top face, whose normal is within 0.99 of +Z, is triangulated. Its triangles
            // lie at the extrusion height, but only X and Y are read back.
            var mesh = GeometryCreationUtilities.CreateExtrusionGeometry(curveLoops, XYZ.BasisZ,
                WallTypeBuilder.ToInternalLength(100)).Faces.Cast<Face>().OfType<PlanarFace>()
                .First(f => f.FaceNormal.DotProduct(XYZ.BasisZ) > 0.99).Triangulate();
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                var t = mesh.get_Triangle(i);
                refined.Add(new[] { 0, 1, 2 }.Select(j => { var p = t.get_Vertex(j); return new Point2(p.X / scale + minX, p.Y / scale + minY); }).ToArray());
            }
        }
        if (refined.Count==0) throw new InvalidOperationException(Messages.EdgeRetessellationFailed());
        return refined;
    }

    /// <summary>
    /// Produces the solids for one panel. Faces that are not planar go straight to the mesh path.
    /// On a planar face, an unbowed panel is a plain extrusion of the tile outline by Thickness,
    /// and a bowed one is meshed as if it were complete. A partial panel is then trimmed by
    /// intersecting it with a prism built from the face's own edge loops.
    /// </summary>
    internal static IList<GeometryObject> CreatePanelGeometry(FaceUvMesh source, TriangleCell panel,
        TileSettings data, ElementId material, Func<IList<GeometryObject>, bool>? validate = null)
    {
        if (source.Face is not PlanarFace planarFace)
            return CreateGeometryFromMesh(BuildPanelMesh(source, panel, data, true), material, validate);
        int sign = data.Reverse ? -1 : 1;
        // The extrusion direction is the face normal in model coordinates, flipped when Reverse is
        // set.
        var direction = source.Transform.OfVector(planarFace.FaceNormal) * sign;
        var options = new SolidOptions(material, ElementId.InvalidElementId);
        IList<GeometryObject> geometry;
        if (Math.Abs(data.Bow) > 0.001)
        {
            var completePanel = new TriangleCell { Cell = panel.Cell, Complete = true, Nodes = panel.Nodes };
            geometry = CreateGeometryFromMesh(BuildPanelMesh(source, completePanel, data, true), material, validate);
        }
        else
        {
            var outline = new CurveLoop();
            var points = panel.Cell.Outline.Select(p => source.ToPoint3D(p, sign * data.Offset)).ToList();
            for (int i = 0; i < points.Count; i++)
                outline.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
            geometry = new List<GeometryObject>
            {
                GeometryCreationUtilities.CreateExtrusionGeometry(new[] { outline }, direction,
                    WallTypeBuilder.ToInternalLength(data.Thickness), options)
            };
        }
        if (panel.Complete)
            return geometry;

        // The trimming prism starts at Offset plus the lesser of 0 and Bow, less 1, and is
        // Thickness plus |Bow| plus 2 deep. With Offset 10, Thickness 20 and Bow -5, it starts at
        // 4 and is 27 deep, spanning 4 to 31.
        double start = data.Offset + Math.Min(0, data.Bow) - 1;
        double depth = data.Thickness + Math.Abs(data.Bow) + 2;
        // The face's edge loops are moved by the face's transform and then shifted along the
        // direction by start.
        var transform = Transform.CreateTranslation(direction * WallTypeBuilder.ToInternalLength(start))
            .Multiply(source.Transform);
        var boundaryLoops = planarFace.GetEdgesAsCurveLoops()
            .Select(loop => CurveLoop.Create(loop.Select(curve => curve.CreateTransformed(transform)).ToList()))
            .ToList();
        var boundary = GeometryCreationUtilities.CreateExtrusionGeometry(boundaryLoops, direction,
            WallTypeBuilder.ToInternalLength(depth), options);
        var clipped = new List<GeometryObject>();
        foreach (var solid in geometry.OfType<Solid>())
        {
            try
            {
                // Intersection parts of 1e-12 volume or less are dropped. A failed Boolean on a
                // bowed panel returns the mesh of the clipped shape instead; without bow the
                // exception propagates.
                var part = BooleanOperationsUtils.ExecuteBooleanOperation(solid, boundary, BooleanOperationsType.Intersect);
                if (part.Volume > 1e-12)
                    clipped.Add(part);
            }
            catch when (Math.Abs(data.Bow) > 0.001)
            {
                return CreateGeometryFromMesh(BuildPanelMesh(source, panel, data, true), material, validate);
            }
        }
        // When validate rejects the trimmed solids, the mesh of the clipped shape is used instead.
        // With no validate, the trimmed list is returned, even if it is empty.
        if (validate != null && !validate(clipped))
            return CreateGeometryFromMesh(BuildPanelMesh(source, panel, data, true), material, validate);
        return clipped;
    }

    /// <summary>
    /// Resolves and checks the adaptive family type before any instance is placed. It must exist
    /// and be adaptive, with three placement points for the triangle pattern or four otherwise. A
    /// bow other than zero also needs a bow parameter name.
    /// </summary>
    internal static FamilySymbol GetAdaptiveSymbol(Document document, TileSettings data)
    {
        if (document.GetElement(data.SymbolId) is not FamilySymbol symbol)
            throw new InvalidOperationException(Messages.AdaptiveSymbolMissing());
        if (!AdaptiveComponentInstanceUtils.IsAdaptiveFamilySymbol(symbol))
            throw new InvalidOperationException(Messages.SymbolNotAdaptive());
        int actual = AdaptiveComponentFamilyUtils.GetNumberOfPlacementPoints(symbol.Family);
        int expected = data.Pattern == Messages.TrianglePattern() ? 3 : 4;
        if (actual != expected)
            throw new InvalidOperationException(Messages.PlacementPointsExpected() + expected
                + Messages.PlacementPointsFound() + actual + Messages.PlacementPointsEnd());
        if (Math.Abs(data.Bow) > 0.001 && string.IsNullOrWhiteSpace(data.BowParameter))
            throw new InvalidOperationException(Messages.BowParameterRequired());
        return symbol;
    }

    /// <summary>
    /// Creates one adaptive instance and moves its placement points onto the panel's nodes, in
    /// order. The number of points must match the number of nodes.
    /// </summary>
    internal static FamilyInstance PlaceAdaptiveInstance(Document document, FamilySymbol symbol,
        TriangleCell panel, TileSettings data)
    {
        // An inactive type is activated, and the document regenerated, before an instance of it is
        // created.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            document.Regenerate();
        }
        var instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(document, symbol);
        var pointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
        if (pointIds.Count != panel.Nodes.Count)
            throw new InvalidOperationException(Messages.PlacementPointMismatch());
        for (int i = 0; i < pointIds.Count; i++)
            ((ReferencePoint)document.GetElement(pointIds[i])).Position = panel.Nodes[i];
        AdaptiveComponentInstanceUtils.SetInstanceFlipped(instance, data.Reverse);
        // The bow value goes into exactly one writable length parameter of that name; finding none
        // or several throws.
        if (!string.IsNullOrWhiteSpace(data.BowParameter))
        {
            var parameters = instance.GetParameters(data.BowParameter)
                .Where(p => p.StorageType == StorageType.Double && !p.IsReadOnly
                    && p.Definition.GetDataType() == SpecTypeId.Length)
                .ToList();
            if (parameters.Count != 1)
                throw new InvalidOperationException(Messages.BowParameterNotUnique());
            parameters[0].Set(WallTypeBuilder.ToInternalLength(data.Bow));
        }
        return instance;
    }

    /// <summary>
    /// Places every panel of one batch and then removes the earlier batch. Earlier elements are
    /// collected before a new batch id is issued, and an empty Batch matches nothing, so a first
    /// placement deletes nothing. Deletion comes only after all new panels exist, so a throw midway
    /// never reaches it.
    /// </summary>
    internal static List<ElementId> PlacePanels(Document document, FaceUvMesh source, TileSettings data,
        List<TriangleCell> panels)
    {
        JournalManager.TrackWall(document, source.SourceId, source.LinkId);
        var previous = new FilteredElementCollector(document).WhereElementIsNotElementType().ToElements()
            .Where(e => e is DirectShape || e is FamilyInstance)
            .Where(e =>
            {
                var existing = ReadSettings(e);
                return existing != null && !string.IsNullOrEmpty(data.Batch) && existing.Batch == data.Batch;
            })
            .Select(e => e.Id)
            .ToList();
        if (string.IsNullOrEmpty(data.Batch))
            data.Batch = Guid.NewGuid().ToString(Messages.GuidFormat());
        // The source reference and ids are copied into the settings before any Write, so every
        // panel of the batch carries them.
        data.Reference = source.Reference;
        data.SourceId = source.SourceId;
        data.LinkId = source.LinkId;

        var created = new List<ElementId>();
        var symbol = data.Output == Messages.AdaptiveComponentOutput() ? GetAdaptiveSymbol(document, data) : null;
        var material = ElementId.InvalidElementId;
        // Material and category are resolved and checked only for direct shapes.
        if (symbol is null)
        {
            if (!string.IsNullOrEmpty(data.MaterialId))
            {
                material = (document.GetElement(data.MaterialId) as Material
                    ?? throw new InvalidOperationException(Messages.MaterialMissing())).Id;
            }
            else
            {
                // Without an explicit material, one is looked up by a name built from the colour
                // and the transparency and created on first use, so panels with the same colour
                // and transparency share it.
                var name = string.Concat(Messages.MaterialNamePrefix(), data.Colour, Messages.MaterialNameSeparator(),
                    data.Transparency.ToString(Messages.TransparencyFormat(), CultureInfo.InvariantCulture));
                var found = new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>()
                    .FirstOrDefault(m => m.Name == name);
                if (found is null)
                {
                    found = (Material)document.GetElement(Material.Create(document, name));
                    // The colour is read as one leading character followed by three two-digit hex
                    // pairs, so "#FF8000" gives red 255, green 128 and blue 0. A shorter string
                    // throws in Substring.
                    found.Color = new Color(
                        byte.Parse(data.Colour.Substring(1, 2), NumberStyles.HexNumber),
                        byte.Parse(data.Colour.Substring(3, 2), NumberStyles.HexNumber),
                        byte.Parse(data.Colour.Substring(5, 2), NumberStyles.HexNumber));
                    found.UseRenderAppearanceForShading = false;
                    found.Transparency = (int)Math.Round(data.Transparency);
                }
                material = found.Id;
            }
            if (!DirectShape.IsValidCategoryId(new ElementId(data.Category), document))
                throw new InvalidOperationException(Messages.InvalidCategory());
        }

        // Running face total for the whole batch. Each mesh adds its face count, then its solids
        // add only the faces they have beyond the mesh: a 1,000-face mesh whose solids have 1,200
        // faces adds 200 more. Going past 350,000 at either step throws.
        long faceCount = 0;
        foreach (var panel in panels)
        {
            Element element;
            if (symbol is not null)
            {
                element = PlaceAdaptiveInstance(document, symbol, panel, data);
            }
            else
            {
                var mesh = BuildPanelMesh(source, panel, data, true);
                faceCount += mesh.Faces.Count;
                if (faceCount > 350_000)
                    throw new InvalidOperationException(Messages.TooManyMeshFaces());
                var shape = DirectShape.CreateElement(document, new ElementId(data.Category));
                IList<GeometryObject> geometry;
                // Any failure is rethrown with the panel's mark in front, keeping the original
                // exception as the inner one.
                try
                {
                    geometry = CreatePanelGeometry(source, panel, data, material, shape.IsValidShape);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        string.Concat(Messages.PanelFailed(), panel.Cell.Mark, Messages.MessageSeparator(), ex.Message), ex);
                }
                // A panel that yields no geometry has its empty shape deleted and gets no
                // settings, mark or comment.
                if (geometry.Count == 0)
                {
                    document.Delete(shape.Id);
                    continue;
                }
                faceCount += Math.Max(0, geometry.OfType<Solid>().Sum(s => s.Faces.Size) - mesh.Faces.Count);
                if (faceCount > 350_000)
                    throw new InvalidOperationException(Messages.TooManySolidFaces());
                shape.ApplicationId = Messages.ShapeApplicationId();
                shape.ApplicationDataId = data.Batch;
                shape.Name = string.Concat(data.Name, Messages.NameSeparator(), panel.Cell.Mark);
                shape.SetShape(geometry);
                element = shape;
            }
            // Every created element gets the full settings, whose Batch lets the next run find and
            // replace it. Mark and Comments are set only where the parameter exists.
            Write(element, data);
            element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(panel.Cell.Mark);
            element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(string.Concat(
                Messages.CommentPrefix(), data.Name, Messages.CommentSeparator(),
                panel.Complete ? Messages.CompletePanel() : Messages.PartialPanel()));
            created.Add(element.Id);
        }
        if (previous.Count > 0)
            document.Delete(previous);
        return created;
    }

    /// <summary>
    /// Scores a triangle's shape as twice its area over the sum of its squared edge lengths. An
    /// equilateral triangle scores the maximum, √3/6 or about 0.289, and a flat one scores 0. A sum
    /// that is zero or NaN returns 0.
    /// </summary>
    internal static double TriangleQuality(XYZ a, XYZ b, XYZ c)
    {
        double sum = (b - a).GetLength() * (b - a).GetLength()
            + (c - b).GetLength() * (c - b).GetLength()
            + (a - c).GetLength() * (a - c).GetLength();
        if (!(sum > 0))
            return 0;
        return (b - a).CrossProduct(c - a).GetLength() / sum;
    }
}
