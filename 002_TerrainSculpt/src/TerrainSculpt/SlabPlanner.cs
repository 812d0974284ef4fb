/*
 * Plans a grid of control points for a slab-shaped element and keeps the element's shape points,
 * split lines and overlay lines in step with it. Grid settings are stored on the element as one
 * JSON string in an extensible-storage entity. BuildPlan turns those settings and the element's
 * geometry into numbered nodes and neighbour links. LoadPlan rebuilds that plan and snaps each
 * node onto an existing shape vertex, so it only succeeds after RebuildSlabShape has added the
 * points. RebuildSlabShape adds points and split lines, stores the settings and then refreshes the
 * overlay lines, all in one transaction; UpdateModelCurves relies on that order because it reads
 * the stored settings and the new vertices.
 */
using App.Railings;

using System.Text.Json;

using Autodesk.Revit.DB;

using Autodesk.Revit.DB.ExtensibleStorage;



namespace TerrainSculpt;

/// <summary>
/// Grid settings storage and control-point planning for a slab-shaped topography.
/// </summary>
internal static class SlabPlanner
{
    /// <summary>
    /// Schema() and ReadSettings both key on this id, so the settings are found only under this
    /// exact schema.
    /// </summary>
    private static readonly Guid SchemaId = new(Localization.Messages.GM());

    /// <summary>
    /// Faces whose normal at the centre of their parameter range points upward.
    /// </summary>
    internal static bool IsUpwardFace(Face face)
    {
        // The UV box is the face's parameter range, and the normal is sampled at its midpoint. A Z
        // threshold of 0.05 drops faces tilted more than about 87 degrees from horizontal.
        var uv = face.GetBoundingBox();
        return face.ComputeNormal((uv.Min + uv.Max) * 0.5).Z > 0.05;
    }

    private static Schema Schema()
    {
        // Lookup comes first so the schema is built only once per session; later calls reuse the
        // registered one.
        return Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId)
            ?? new SchemaBuilder(SchemaId)
                .SetSchemaName(Localization.Messages.Gd())
                .SetReadAccessLevel(AccessLevel.Public)
                .SetWriteAccessLevel(AccessLevel.Public)
                .AddSimpleField(Localization.Messages.Fm(), typeof(string))
                .Finish();
    }

    /// <summary>
    /// Signed cross product of two 2D vectors.
    /// </summary>
    internal static double Cross2D(XYZ p, XYZ q) => p.X * q.Y - p.Y * q.X;

    internal static GridOptions ReadSettings(Element element)
    {
        // Unlike Schema(), this never creates the schema, so an element in a document that never
        // stored settings yields null.
        var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaId);
        if (schema is null)
        {
            return null;
        }

        var entity = element.GetEntity(schema);
        // Returns null when the element has no entity of this schema; IncludeFields matches
        // StoreSettings so that public fields of GridOptions survive the round trip.
        return !entity.IsValid() ? null : JsonSerializer.Deserialize<GridOptions>(entity.Get<string>(schema.GetField(Localization.Messages.Fm())), new JsonSerializerOptions { IncludeFields = true });
    }

    private static void StoreSettings(Element element, GridOptions settings)
    {
        var schema = Schema();
        // A fresh entity replaces any entity of this schema already on the element, so only the
        // latest settings are kept.
        var entity = new Entity(schema);
        entity.Set(schema.GetField(Localization.Messages.Fm()), JsonSerializer.Serialize(settings, new JsonSerializerOptions { IncludeFields = true }));
        element.SetEntity(entity);
    }

    /// <summary>
    /// Stores settings that match the saved grid and refreshes the overlay lines.
    /// </summary>
    internal static void ApplySettings(Document document, Element element, GridOptions settings)
    {
        LicenceGuard.EnsureLicence();
        // SettingsMatch is false when nothing is stored yet, so this also throws for an element
        // without saved settings.
        if (!SettingsMatch(ReadSettings(element), settings))
        {
            throw new ArgumentException(Localization.Messages.GE());
        }

        StoreSettings(element, settings);
        UpdateModelCurves(document, element);
    }

    internal static bool SettingsMatch(GridOptions current, GridOptions latest)
    {
        // Sums the absolute differences of the five numeric settings and compares them with 1e-06;
        // for example, StepX off by 1e-7 and Rotation off by 1e-7 gives 2e-7 and still matches.
        // Visible and any other members are not compared.
        return current is not null && latest is not null && Math.Abs(current.StepX - latest.StepX) + Math.Abs(current.StepY - latest.StepY) + Math.Abs(current.Rotation - latest.Rotation) + Math.Abs(current.OffsetX - latest.OffsetX) + Math.Abs(current.OffsetY - latest.OffsetY) < 1e-06;
    }

    /// <summary>
    /// Builds grid nodes on the upper faces of the host and links between neighbouring nodes.
    /// </summary>
    internal static ControlGrid BuildPlan(Element host, GridOptions settings)
    {
        // Adding the five values makes the sum non-finite if any of them is NaN or infinite, so
        // one check covers all of them.
        if (settings.StepX < 50 || settings.StepY < 50 || !double.IsFinite(settings.StepX + settings.StepY + settings.Rotation + settings.OffsetX + settings.OffsetY))
        {
            throw new ArgumentException(Localization.Messages.Ge());
        }

        // A null view gives the element's model-space box, which bounds the grid range and the ray
        // heights in FindSurfaceBelow.
        var bounding = host.get_BoundingBox(null) ?? throw new ArgumentException(Localization.Messages.GF());
        // Rotation is in degrees; u and v are the rotated grid axes in plan. At 90 degrees u is
        // (0,1,0) and v is (-1,0,0).
        double cos = Math.Cos(settings.Rotation * Math.PI / 180), sin = Math.Sin(settings.Rotation * Math.PI / 180);
        var u = new XYZ(cos, sin, 0);
        var v = new XYZ(-sin, cos, 0);
        var origin = new XYZ(bounding.Min.X + LandscapeBuilder.ToFeet(settings.OffsetX), bounding.Min.Y + LandscapeBuilder.ToFeet(settings.OffsetY), 0);
        // The four box corners relative to the grid origin; their projections on u and v bound
        // every grid index that can fall inside the box.
        var corners = new[] { bounding.Min.X, bounding.Max.X }.SelectMany(x => new[] { bounding.Min.Y, bounding.Max.Y }.Select(y => new XYZ(x, y, 0) - origin)).ToList();
        double stepU = LandscapeBuilder.ToFeet(settings.StepX), stepV = LandscapeBuilder.ToFeet(settings.StepY);
        // Ceiling and floor with a 1e-8 slack keep a grid line that lies exactly on a corner.
        // Example: projections from 0 to 10 ft with a 3 ft step give minU 0 and maxU 3.
        int minU = (int)Math.Ceiling(corners.Min(p => p.DotProduct(u)) / stepU - 1e-08), maxU = (int)Math.Floor(corners.Max(p => p.DotProduct(u)) / stepU + 1e-08);
        int minV = (int)Math.Ceiling(corners.Min(p => p.DotProduct(v)) / stepV - 1e-08), maxV = (int)Math.Floor(corners.Max(p => p.DotProduct(v)) / stepV + 1e-08);
        // The product is taken as long so that a huge range cannot overflow int before it is
        // compared with the 50000 cap.
        if ((long)(maxU - minU + 1) * (maxV - minV + 1) > 50000)
        {
            throw new ArgumentException(Localization.Messages.Gf());
        }

        var solids = SolidExtractor.CollectSolids(host.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        // Only upward faces are kept; FindSurfaceBelow casts vertical rays against these.
        var selectedFaces = solids.SelectMany(solid => solid.Faces.Cast<Face>()).Where(IsUpwardFace).ToList();

        // Boundary edges separate an upper face from a face that is not upper.
        var profile = solids.SelectMany(solid => solid.Edges.Cast<Edge>()).Where(edge => IsUpwardFace(edge.GetFace(0)) != IsUpwardFace(edge.GetFace(1))).Select(edge => edge.AsCurve()).ToList();
        // The boundary curves are broken into straight pieces so that grid-line crossings and link
        // cuts can be found with simple 2D line maths.
        var segments = new List<(XYZ a, XYZ b)>();
        foreach (var curve in profile)
        {
            var points = curve.Tessellate();
            for (int i = 1; i < points.Count; i++)
            {
                segments.Add((points[i - 1], points[i]));
            }
        }

        var plan = new ControlGrid();
        for (int row = minU; row <= maxU; row++)
        {
            for (int col = minV; col <= maxV; col++)
            {
                // Grid points with no upward face below them get null from FindSurfaceBelow, and
                // AddNode drops them. Row follows the u index and col the v index.
                AddNode(FindSurfaceBelow(origin + u * (row * stepU) + v * (col * stepV)), row, col);
            }
        }

        foreach (var curve in profile)
        {
            // Boundary end points are added with the default row and col and keep the curve's own
            // Z rather than being projected.
            AddNode(curve.GetEndPoint(0));
            AddNode(curve.GetEndPoint(1));
        }

        foreach (var segment in segments)
        {
            var p = segment.a - origin;
            var q = segment.b - origin;
            double pu = p.DotProduct(u), pv = p.DotProduct(v), qu = q.DotProduct(u), qv = q.DotProduct(v);
            // A segment with no change along u runs parallel to the grid lines of that family and
            // cannot cross one, which also avoids dividing by zero.
            if (Math.Abs(qu - pu) > 1e-9)
            {
                for (int row = minU; row <= maxU; row++)
                {
                    // t is the fraction along the segment where it meets the grid line; for
                    // example pu 1, qu 4 and stepU 2 give t = (2 - 1) / 3 = 0.33 for row 1.
                    double t = (row * stepU - pu) / (qu - pu);
                    if (t >= -1e-8 && t <= 1 + 1e-8)
                    {
                        // Clamping keeps points accepted through the 1e-8 slack on the segment
                        // itself.
                        AddNode(FindSurfaceBelow(segment.a + (segment.b - segment.a) * Math.Clamp(t, 0, 1)));
                    }
                }
            }

            if (Math.Abs(qv - pv) > 1e-9)
            {
                for (int col = minV; col <= maxV; col++)
                {
                    double t = (col * stepV - pv) / (qv - pv);
                    if (t >= -1e-8 && t <= 1 + 1e-8)
                    {
                        AddNode(FindSurfaceBelow(segment.a + (segment.b - segment.a) * Math.Clamp(t, 0, 1)));
                    }
                }
            }
        }

        // Sorting by X and then Y, rounded to tenths of a millimetre, numbers the nodes the same
        // way each time the plan is rebuilt. Links store indices into this sorted list, so the
        // sort has to come before the links are built.
        plan.Nodes = plan.Nodes.OrderBy(n => Math.Round(n.Point.X * 3048)).ThenBy(n => Math.Round(n.Point.Y * 3048)).ToList();
        int perimeterIndex = 0, innerIndex = 0;
        for (int i = 0; i < plan.Nodes.Count; i++)
        {
            var node = plan.Nodes[i];
            // A node counts as perimeter when it lies within the ToFeet(.5) tolerance of any
            // boundary curve; perimeter and inner nodes are numbered by separate counters.
            node.Perimeter = profile.Any(curve => curve.Distance(node.Point) < LandscapeBuilder.ToFeet(.5));
            node.Id = (node.Perimeter ? Localization.Messages.GH() : Localization.Messages.GG()) + (node.Perimeter ? ++perimeterIndex : ++innerIndex).ToString(Localization.Messages.Gg());
        }

        // Each link is stored as (smaller index, larger index), so the set removes duplicates.
        var links = new HashSet<(int, int)>();
        for (int axis = 0; axis < 2; axis++)
        {
            // Axis 0 groups nodes by their v coordinate, which gives lines running along u; axis 1
            // groups them by u.
            double size = axis == 0 ? stepV : stepU;
            var across = axis == 0 ? v : u;
            var along = axis == 0 ? u : v;
            var lines = new Dictionary<int, List<int>>();
            for (int i = 0; i < plan.Nodes.Count; i++)
            {
                double d = (plan.Nodes[i].Point - origin).DotProduct(across);
                // k is the nearest grid line index; for example d 6.001 ft with a 3 ft step gives
                // k 2. Nodes farther than the tolerance from every line, such as most boundary
                // points, join no line.
                int k = (int)Math.Round(d / size);
                if (Math.Abs(d - k * size) <= LandscapeBuilder.ToFeet(.5))
                {
                    if (!lines.TryGetValue(k, out var line))
                    {
                        lines[k] = line = new List<int>();
                    }

                    line.Add(i);
                }
            }

            foreach (var line in lines.Values)
            {
                // Nodes on one line are ordered along it so that only consecutive neighbours get
                // linked.
                var ordered = line.OrderBy(i => (plan.Nodes[i].Point - origin).DotProduct(along)).ToList();

                // Connect neighbours only when the complete segment is inside the topography.
                for (int i = 1; i < ordered.Count; i++)
                {
                    int a = ordered[i - 1], b = ordered[i];
                    if (IsClearPath(plan.Nodes[a].Point, plan.Nodes[b].Point))
                    {
                        links.Add((Math.Min(a, b), Math.Max(a, b)));
                    }
                }
            }
        }

        plan.Links = links.ToList();
        return plan;

        XYZ FindSurfaceBelow(XYZ p)
        {
            // The ray runs 10 feet above the box top to 10 feet below its bottom, so it crosses
            // every upward face under the plan point.
            var ray = Line.CreateBound(new XYZ(p.X, p.Y, bounding.Max.Z + 10), new XYZ(p.X, p.Y, bounding.Min.Z - 10));
            var hits = new List<XYZ>();
            foreach (var face in selectedFaces)
            {
                // Face.Intersect leaves results null when the ray misses, and that case is
                // skipped.
                face.Intersect(ray, out var results);
                if (results is not null)
                {
                    hits.AddRange(results.Cast<IntersectionResult>().Select(r => r.XYZPoint));
                }
            }

            // The highest hit is taken so that the top face wins where faces overlap in plan; with
            // no hits the result is null.
            return hits.OrderByDescending(h => h.Z).FirstOrDefault();
        }

        void AddNode(XYZ p, int row = int.MinValue, int col = int.MinValue)
        {
            // A point within the tolerance of an existing node in plan is ignored, so earlier
            // nodes win: grid nodes first, then boundary end points, then crossings.
            if (p is null || plan.Nodes.Any(n => Distance2D(n.Point, p) < LandscapeBuilder.ToFeet(.5)))
            {
                return;
            }

            plan.Nodes.Add(new GridNode(row, col, p));
            // The cap is checked after adding, so the exception fires when the node count reaches
            // 5001.
            if (plan.Nodes.Count > 5000)
            {
                throw new ArgumentException(Localization.Messages.LQ());
            }
        }

        bool IsClearPath(XYZ a, XYZ b)
        {
            var d = b - a;
            // Cut parameters along the link; 0 and 1 are its ends.
            var cuts = new List<double> { 0, 1 };

            // Split the link where it crosses boundary segments and test the midpoint of each piece.
            foreach (var edge in segments)
            {
                var ed = edge.b - edge.a;
                // A zero cross product means the link and the boundary piece are parallel and
                // cannot cross at one point.
                double den = Cross2D(d, ed);
                if (Math.Abs(den) < 1e-12)
                {
                    continue;
                }

                var ao = edge.a - a;
                // t is the fraction along the link and u the fraction along the boundary piece;
                // this u hides the grid axis of the same name.
                double t = Cross2D(ao, ed) / den, u = Cross2D(ao, d) / den;
                // Crossings at the link ends are excluded, because a node on the boundary would
                // otherwise cut the link at zero length.
                if (t > 1e-8 && t < 1 - 1e-8 && u >= -1e-8 && u <= 1 + 1e-8)
                {
                    cuts.Add(t);
                }
            }

            cuts = cuts.OrderBy(t => t).ToList();
            for (int i = 1; i < cuts.Count; i++)
            {
                // Each piece between cuts lies wholly on one side of the boundary, so testing its
                // midpoint is enough; for example cuts 0, 0.4 and 1 test t 0.2 and 0.7.
                if (FindSurfaceBelow(a + d * ((cuts[i - 1] + cuts[i]) * .5)) is null)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Builds the plan from the stored settings and moves each node onto its slab-shape vertex.
    /// </summary>
    internal static ControlGrid LoadPlan(Element element)
    {
        var settings = ReadSettings(element) ?? throw new ArgumentException(Localization.Messages.Gh());
        var plan = BuildPlan(element, settings);
        // Vertices come from the element's shape editor.
        var vertices = BrushHelpers.GetVertices(BrushHelpers.GetShapeEditor(element));
        for (int i = 0; i < plan.Nodes.Count; i++)
        {
            var node = plan.Nodes[i];
            var vertex = vertices.OrderBy(v => Distance2D(v.Position, node.Point)).FirstOrDefault();
            // Any node without a vertex within the tolerance makes the whole load fail.
            if (vertex is null || Distance2D(vertex.Position, node.Point) > LandscapeBuilder.ToFeet(.5))
            {
                throw new ArgumentException(Localization.Messages.GI());
            }

            // The node's point is replaced by the actual vertex position, so later steps use the
            // real shape height.
            plan.Nodes[i] = node with { Point = vertex.Position };
        }

        return plan;
    }

    /// <summary>
    /// Returns the plan node nearest to the given point in plan, if it lies within the tolerance.
    /// </summary>
    internal static XYZ SnapToPlanNode(Element element, XYZ rawElevation, double tolerance)
    {
        // The plan is rebuilt from geometry on each call.
        var plan = LoadPlan(element);
        if (plan.Nodes.Count == 0)
        {
            throw new ArgumentException(Localization.Messages.Gi());
        }

        // Only X and Y of the given point matter, because Distance2D ignores Z.
        var nearest = plan.Nodes.OrderBy(n => Distance2D(n.Point, rawElevation)).First().Point;
        if (Distance2D(nearest, rawElevation) > tolerance)
        {
            throw new ArgumentException(Localization.Messages.GJ());
        }

        return nearest;
    }

    internal static double Distance2D(XYZ p, XYZ q) => new XYZ(p.X - q.X, p.Y - q.Y, 0).GetLength();

    /// <summary>
    /// Adds slab-shape points and split lines for the plan and stores the settings.
    /// </summary>
    internal static int RebuildSlabShape(Document document, Element element, GridOptions settings)
    {
        LicenceGuard.EnsureLicence();
        BrushHelpers.GetShapeEditor(element);
        // The plan is built before the transaction starts, so invalid settings throw before
        // anything is changed.
        var plan = BuildPlan(element, settings);
        if (plan.Nodes.Count == 0)
        {
            throw new ArgumentException(Localization.Messages.Gj());
        }

        using var transaction = new Transaction(document, Localization.Messages.GK());
        transaction.Start();
        FailureHandling.Enable(transaction);
        var editor = BrushHelpers.GetShapeEditor(element);
        // Points cannot be added until shape editing is enabled.
        if (!editor.IsEnabled)
        {
            editor.Enable();
        }

        // Regenerating lets the vertex list below show the state after shape editing is enabled.
        document.Regenerate();

        // Points added in the loop are appended, so two nodes closer than the tolerance do not
        // both add a point.
        var existing = BrushHelpers.GetVertices(editor).Select(v => v.Position).ToList();
        foreach (var node in plan.Nodes)
        {
            // Skip points that already have a vertex.
            if (!existing.Any(p => Distance2D(p, node.Point) < LandscapeBuilder.ToFeet(.5)))
            {
                editor.AddPoint(node.Point);
                existing.Add(node.Point);
            }
        }

        // New vertices must exist before split lines are drawn between them, and the final
        // regenerate precedes the refresh of the overlay lines.
        document.Regenerate();
        AddMissingCreases(editor, plan);
        document.Regenerate();

        // Persist settings inside the same transaction; aborting discards all shape and overlay edits.
        StoreSettings(element, settings);
        // UpdateModelCurves reads the settings just stored, and its LoadPlan snaps to the vertices
        // just added.
        UpdateModelCurves(document, element);
        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(Localization.Messages.Gk());
        }

        // Returns the number of plan nodes, not the number of points added.
        return plan.Nodes.Count;
    }

    private static void AddMissingCreases(SlabShapeEditor editor, ControlGrid plan)
    {
        // The vertex list is read once; split lines are attached to these vertices.
        var vertices = BrushHelpers.GetVertices(editor);
        var curves = editor.SlabShapeCreases.Cast<SlabShapeCrease>().Select(c =>
        {
            var ends = c.EndPoints.Cast<SlabShapeVertex>().Select(v => v.Position).ToList();
            // Each crease is reduced to a straight line between its first and last end points, and
            // creases of zero length are dropped.
            return ends.Count >= 2 && ends[0].DistanceTo(ends[^1]) > 1e-6 ? Line.CreateBound(ends[0], ends[^1]) : null;
        }).Where(c => c is not null).Cast<Curve>().ToList();
        foreach (var link in plan.Links)
        {
            var a = plan.Nodes[link.Item1].Point;
            var b = plan.Nodes[link.Item2].Point;
            if (IsCoveredByCreases(a, b))
            {
                continue;
            }

            // Add a split line between the vertices nearest to the link ends.
            var one = vertices.OrderBy(v => Distance2D(v.Position, a)).First();
            var two = vertices.OrderBy(v => Distance2D(v.Position, b)).First();
            foreach (SlabShapeCrease line in editor.AddSplitLine(one, two))
            {
                var ends = line.EndPoints.Cast<SlabShapeVertex>().Select(v => v.Position).ToList();
                if (ends.Count >= 2 && ends[0].DistanceTo(ends[^1]) > 1e-6)
                {
                    // New creases are added to the list, so later links that they cover are
                    // skipped.
                    curves.Add(Line.CreateBound(ends[0], ends[^1]));
                }
            }
        }

        bool IsCoveredByCreases(XYZ p, XYZ q)
        {
            var d = new XYZ(q.X - p.X, q.Y - p.Y, 0);
            double len = d.GetLength();
            // Distances along the link are measured in plan from p, with len as the link length.
            var unit = d / len;
            var ranges = new List<(double min, double max)>();
            foreach (var curve in curves)
            {
                var a = curve.GetEndPoint(0) - p;
                var b = curve.GetEndPoint(1) - p;
                double ta = a.DotProduct(unit), tb = b.DotProduct(unit);

                // Only creases lying on the link's line count.
                if (new XYZ(a.X, a.Y, 0).Subtract(unit * ta).GetLength() > LandscapeBuilder.ToFeet(.5) || new XYZ(b.X, b.Y, 0).Subtract(unit * tb).GetLength() > LandscapeBuilder.ToFeet(.5))
                {
                    continue;
                }

                ranges.Add((Math.Min(ta, tb), Math.Max(ta, tb)));
            }

            double covered = 0;
            // Sweeps the intervals in order and extends coverage while each gap stays within the
            // tolerance. Example: with len 10, intervals (0,4) and (4 plus half the tolerance, 10)
            // give coverage 10, so the link is covered.
            foreach (var range in ranges.OrderBy(r => r.min))
            {
                // An interval lying wholly behind p adds nothing.
                if (range.max < 0)
                {
                    continue;
                }

                if (range.min > covered + LandscapeBuilder.ToFeet(.5))
                {
                    break;
                }

                covered = Math.Max(covered, range.max);
            }

            return covered >= len - LandscapeBuilder.ToFeet(.5);
        }
    }

    /// <summary>
    /// Keeps the overlay model lines aligned with the current plan links.
    /// </summary>
    internal static void UpdateModelCurves(Document document, Element element)
    {
        var settings = ReadSettings(element);
        if (settings is null)
        {
            return;
        }

        var plan = LoadPlan(element);
        WireframeText.RebuildWireframe(document, element, settings, plan);
        var kept = new HashSet<ElementId>();

        // Overlay lines belong to this element when their stored value equals the element's
        // UniqueId.
        var existing = new FilteredElementCollector(document).OfClass(typeof(CurveElement)).OfType<ModelCurve>().Where(c => StorageSchema.ReadValue(c, Localization.Messages.Gl()) == element.UniqueId).ToList();
        // When the overlay is hidden, every overlay line of the element is deleted.
        if (!settings.Visible)
        {
            if (existing.Count > 0)
            {
                document.Delete(existing.Select(e => e.Id).ToList());
            }

            return;
        }

        var graphics = new Color(0, 110, 230);
        // Colour overrides are applied in each non-template 3D view.
        var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate && v.ViewType == ViewType.ThreeD).ToList();
        var planes = new Dictionary<string, SketchPlane>();
        // Existing lines are queued by their plan end points, so each one can be reused by only
        // one link.
        var queues = existing.GroupBy(c => MakeEdgeKey(c.GeometryCurve.GetEndPoint(0), c.GeometryCurve.GetEndPoint(1))).ToDictionary(g => g.Key, g => new Queue<ModelCurve>(g));
        foreach (var link in plan.Links)
        {
            // Lines are drawn ToFeet(2) above the nodes.
            var a = plan.Nodes[link.Item1].Point + XYZ.BasisZ * LandscapeBuilder.ToFeet(2);
            var b = plan.Nodes[link.Item2].Point + XYZ.BasisZ * LandscapeBuilder.ToFeet(2);
            var key = MakeEdgeKey(a, b);
            if (queues.TryGetValue(key, out var queue) && queue.Count > 0)
            {
                var overlay = queue.Dequeue();
                var current = overlay.GeometryCurve;

                // Keep the existing line's direction when it runs the other way.
                bool reversed = Distance2D(current.GetEndPoint(0), a) > Distance2D(current.GetEndPoint(0), b);
                var startPoint = reversed ? b : a;
                var endPoint = reversed ? a : b;
                // Lines whose ends moved by no more than ToFeet(.01) combined are left unchanged.
                if (current.GetEndPoint(0).DistanceTo(startPoint) + current.GetEndPoint(1).DistanceTo(endPoint) > LandscapeBuilder.ToFeet(.01))
                {
                    overlay.SetGeometryCurve(Line.CreateBound(startPoint, endPoint), true);
                }

                kept.Add(overlay.Id);
                continue;
            }

            // Lines in the same vertical plane share one sketch plane.
            var normal = (b - a).Normalize().CrossProduct(XYZ.BasisZ);
            if (normal.GetLength() < 1e-8)
            {
                normal = XYZ.BasisX;
            }

            normal = normal.Normalize();
            // The key holds the normal's X and Y and the plane offset normal·a, formatted with
            // invariant culture; the normal's Z is always zero here, so lines in the same vertical
            // plane map to the same key.
            string h = normal.X.ToString(Localization.Messages.GL(), System.Globalization.CultureInfo.InvariantCulture) + Localization.Messages.at() + normal.Y.ToString(Localization.Messages.GL(), System.Globalization.CultureInfo.InvariantCulture) + Localization.Messages.at() + normal.DotProduct(a).ToString(Localization.Messages.GL(), System.Globalization.CultureInfo.InvariantCulture);
            if (!planes.TryGetValue(h, out var plane))
            {
                planes[h] = plane = SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(normal, a));
            }

            var created = document.Create.NewModelCurve(Line.CreateBound(a, b), plane);
            // Tagging with the element's UniqueId lets the next refresh find this line.
            StorageSchema.StoreValues(created, element.UniqueId, Localization.Messages.Gl());
            kept.Add(created.Id);
            foreach (var view in views)
            {
                view.SetElementOverrides(created.Id, new OverrideGraphicSettings().SetProjectionLineColor(graphics).SetProjectionLineWeight(1));
            }
        }

        // Remove lines that no longer match a link.
        var stale = existing.Where(c => !kept.Contains(c.Id)).Select(e => e.Id).ToList();
        if (stale.Count > 0)
        {
            document.Delete(stale);
        }
    }

    internal static (long x1, long y1, long x2, long y2) MakeEdgeKey(XYZ a, XYZ b)
    {
        // Round to tenths of a millimetre so that both directions of a segment give the same key.
        long ax = (long)Math.Round(a.X * 3048), ay = (long)Math.Round(a.Y * 3048), bx = (long)Math.Round(b.X * 3048), by = (long)Math.Round(b.Y * 3048);
        return ax < bx || (ax == bx && ay <= by) ? (ax, ay, bx, by) : (bx, by, ax, ay);
    }
}
