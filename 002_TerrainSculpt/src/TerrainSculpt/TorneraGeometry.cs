/*
 * Traces the top or bottom boundary of a wall as a chain of lines and arcs that follow its
 * location curve. TraceWallOutline gathers the wall's up- or down-facing faces and maps each
 * face's edges onto a parameter range along the axis. For each resulting piece it takes the
 * highest or lowest face that a vertical probe from SurfacePointAtAxis hits. AppendFittedCurve
 * then fits a line or arc through that face and bisects until interior samples lie within
 * FitToleranceMm. ElevationGrid is separate: it rounds plan coordinates to integer keys and counts
 * effective changes in Version.
 */
using App.Railings;
using Autodesk.Revit.DB;
using System.Globalization;

namespace TerrainSculpt;

/// <summary>Shared B-Rep geometry operations on walls and their horizontal boundary faces.</summary>
internal static class WallGeometry
{
    /// <summary>
    /// Largest allowed distance, after ToFeet, between a sampled surface point and the candidate
    /// curve; a smaller value makes AppendFittedCurve split into more pieces.
    /// </summary>
    internal const double FitToleranceMm = 0.25;

    /// <summary>
    /// Pairs a face with the range of axis parameters that its edges cover.
    /// </summary>
    private sealed record FaceSpan(Face Face, CurveRanges.Span Span);

    /// <summary>
    /// Flattens nested geometry by recursing into GeometryInstance contents, so solids inside
    /// family instances are included.
    /// </summary>
    private static IEnumerable<Solid> Solids(GeometryElement geometry)
    {
        foreach (GeometryObject obj in geometry)
        {
            // Solids with volume at or below 1e-9 are skipped, so empty solids contribute no
            // faces.
            if (obj is Solid solid && solid.Volume > 1e-9) yield return solid;
            else if (obj is GeometryInstance instance)
                foreach (Solid nested in Solids(instance.GetInstanceGeometry()))
                    yield return nested;
        }
    }

    internal static List<Face> GetHorizontalFaces(Wall wall, bool bottom)
    {
        IEnumerable<Solid> solids = Solids(wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        return solids.SelectMany(solid => solid.Faces.Cast<Face>()).Where(face =>
        {
            BoundingBoxUV b = face.GetBoundingBox();
            // The normal is sampled only at the centre of the face's UV bounding box, and that one
            // value classifies the whole face.
            XYZ normal = face.ComputeNormal((b.Min + b.Max) * 0.5);
            // Any face whose normal Z is beyond ±0.05 counts, so sloped faces pass too;
            // near-vertical side faces are excluded.
            return bottom ? normal.Z < -0.05 : normal.Z > 0.05;
        }).ToList();
    }

    /// <summary>
    /// Returns a position along the axis for a point; for a line this is the clamped projection
    /// fraction.
    /// </summary>
    private static double ParameterOn(Curve curve, XYZ p)
    {
        if (curve is Arc arc)
        {
            // For an arc, the angle is measured in the arc's own X/Y frame and then mapped into
            // its parameter range.
            XYZ v = p - arc.Center;
            double a = Math.Atan2(v.DotProduct(arc.YDirection), v.DotProduct(arc.XDirection));
            return CurveRanges.GetNormalizedPosition(a, arc.GetEndParameter(0), arc.GetEndParameter(1));
        }
        XYZ a0 = curve.GetEndPoint(0), dir = curve.GetEndPoint(1) - a0;
        // Example: a line from (0,0) to (10,0) gives 0.4 for p=(4,3); for p=(12,0) the raw 1.2 is
        // clamped to 1.
        return Math.Clamp((p - a0).DotProduct(dir) / dir.DotProduct(dir), 0, 1);
    }

    private static XYZ? SurfacePointAtAxis(Face face, Curve axis, double t, double low, double high, bool bottom)
    {
        XYZ q = axis.Evaluate(t, true);
        // A vertical segment from low to high through the axis point serves as the probe;
        // TraceWallOutline widens low and high beyond the wall's bounding box.
        Line line = Line.CreateBound(new XYZ(q.X, q.Y, low), new XYZ(q.X, q.Y, high));
        face.Intersect(line, out IntersectionResultArray results);
        List<XYZ> hits = [];
        if (results is not null)
            foreach (IntersectionResult r in results)
                if (r.XYZPoint is not null) hits.Add(r.XYZPoint);
        // When the probe crosses the face several times, the lowest hit is taken for bottom and
        // the highest for top.
        if (hits.Count > 0) return bottom ? hits.OrderBy(h => h.Z).First() : hits.OrderByDescending(h => h.Z).First();

        BoundingBoxUV box = face.GetBoundingBox();
        XYZ midpoint = face.Evaluate((box.Min + box.Max) * 0.5);
        // If the probe misses, the plan point at the face's mid elevation is projected onto the
        // face instead. The result is kept only if it lies inside the face and within ToFeet(0.01)
        // of the plan point, measured as |dx|+|dy|.
        IntersectionResult? projection = face.Project(new XYZ(q.X, q.Y, midpoint.Z));
        return projection is not null && face.IsInside(projection.UVPoint)
            && Math.Abs(projection.XYZPoint.X - q.X) + Math.Abs(projection.XYZPoint.Y - q.Y) < LandscapeBuilder.ToFeet(0.01)
            ? projection.XYZPoint : null;
    }

    internal static List<Curve> TraceWallOutline(Wall wall, bool bottom)
    {
        if (wall.Location is not LocationCurve { Curve.IsBound: true } location
            || location.Curve is not (Line or Arc))
            throw new ArgumentException("The selected wall/elevation instance has no bounded line or arc location curve.");
        Curve axis = location.Curve;
        List<Face> faces = GetHorizontalFaces(wall, bottom);
        List<FaceSpan> spans = [];
        foreach (Face face in faces)
        {
            List<double> sampled = [];
            foreach (EdgeArray loop in face.EdgeLoops)
                foreach (Edge edge in loop)
                {
                    Curve c = edge.AsCurve();
                    // Unbound edges and those shorter than ToFeet(0.1) are skipped; every
                    // tessellated point of the rest is mapped onto the axis.
                    if (!c.IsBound || c.Length < LandscapeBuilder.ToFeet(0.1)) continue;
                    foreach (XYZ p in c.Tessellate()) sampled.Add(ParameterOn(axis, p));
                }
            // A face needs at least two samples to define a span.
            if (sampled.Count > 1) spans.Add(new FaceSpan(face, new CurveRanges.Span(sampled.Min(), sampled.Max())));
        }
        BoundingBoxXYZ box = wall.get_BoundingBox(null) ?? throw new ArgumentException("The wall has no geometry.");
        double low = box.Min.Z - LandscapeBuilder.ToFeet(100), high = box.Max.Z + LandscapeBuilder.ToFeet(100);
        List<CurveRanges.Span> basis = CurveRanges.FindGaps(
            spans.Select(item => item.Span),
            LandscapeBuilder.ToFeet(0.01) / axis.Length);
        List<Curve> result = [];
        foreach (var piece in basis)
        {
            double mid = (piece.Start + piece.End) * 0.5;
            // Only faces whose span contains the piece's midpoint compete, and only if the probe
            // there actually hits them.
            var firing = spans.Where(item => mid >= item.Span.Start && mid <= item.Span.End)
                .Select(item => (item.Face, Point: SurfacePointAtAxis(item.Face, axis, mid, low, high, bottom)))
                .Where(item => item.Point is not null).ToList();
            if (firing.Count == 0) continue;
            // The winning face is then fitted over the whole piece, not just at its midpoint.
            var best = bottom ? firing.OrderBy(item => item.Point!.Z).First() : firing.OrderByDescending(item => item.Point!.Z).First();
            AppendFittedCurve(best.Face, axis, piece.Start, piece.End, low, high, bottom, result);
        }
        if (result.Count == 0) throw new ArgumentException("No requested B-Rep surface fires on the axis of the selected wall/elevation.");
        LandscapeBuilder.SplitIntoLoops(result);
        return result;
    }

    /// <summary>
    /// Appends curves in axis order: the left half is always recursed before the right half.
    /// </summary>
    private static void AppendFittedCurve(
        Face face, Curve axis, double t0, double t1, double low, double high,
        bool bottom, List<Curve> result, int depth = 0)
    {
        XYZ p0 = SurfacePointAtAxis(face, axis, t0, low, high, bottom) ?? throw new ArgumentException("The boundary surface does not fire on the wall/elevation axis.");
        XYZ p1 = SurfacePointAtAxis(face, axis, t1, low, high, bottom) ?? throw new ArgumentException("The boundary surface does not fire on the wall/elevation axis.");
        double midT = (t0 + t1) * 0.5;
        XYZ pm = SurfacePointAtAxis(face, axis, midT, low, high, bottom) ?? throw new ArgumentException("The boundary surface does not fire on the wall/elevation axis.");
        // Throws when the end points are closer than ToFeet(1.0), so very short pieces fail rather
        // than produce a tiny curve.
        if (p0.DistanceTo(p1) < LandscapeBuilder.ToFeet(1.0)) throw new ArgumentException("A degenerate boundary span was detected.");

        Curve candidate;
        if (axis is Arc arc)
        {
            XYZ normal = (pm - p0).CrossProduct(p1 - p0);
            // When the three points are collinear, the cross product vanishes and no plane exists,
            // so a line is used.
            if (normal.GetLength() < 1e-12) candidate = Line.CreateBound(p0, p1);
            else
            {
                var a = (Arc)arc.Clone();
                double a0 = arc.GetEndParameter(0);
                double a1 = arc.GetEndParameter(1) - a0;
                // Normalized t is mapped to the arc's raw parameters; for an arc from 0 to π,
                // t0=0.25 and t1=0.5 bound the copy to π/4..π/2.
                a.MakeBound(a0 + t0 * a1, a0 + t1 * a1);
                candidate = WallBuilder.ProjectArcOntoPlane(a, p0, normal.Normalize());
            }
        }
        else candidate = Line.CreateBound(p0, p1);

        bool exact = true;
        foreach (double f in new[] { 0.25, 0.5, 0.75 })
        {
            XYZ? fieldPoint = SurfacePointAtAxis(face, axis, t0 + (t1 - t0) * f, low, high, bottom);
            IntersectionResult? projection = fieldPoint is null ? null : candidate.Project(fieldPoint);
            // A sample where the probe misses also counts as a failed fit and forces a split.
            if (projection is null || projection.Distance > LandscapeBuilder.ToFeet(FitToleranceMm)) { exact = false; break; }
        }
        if (!exact)
        {
            // Depth 12 allows pieces as small as 1/4096 of the span; the throw happens only when a
            // piece still fails at that depth or the result already holds over 4096 curves.
            if (depth >= 12 || result.Count > 4096)
                throw new ArgumentException("An exact boundance could not be represented with a bounded number of curve pieces.");
            AppendFittedCurve(face, axis, t0, midT, low, high, bottom, result, depth + 1);
            AppendFittedCurve(face, axis, midT, t1, low, high, bottom, result, depth + 1);
        }
        else result.Add(candidate);
    }

    internal static XYZ GetNearestFaceNormal(IEnumerable<Face> topFaces, XYZ point, bool bottom)
    {
        var rows = topFaces.Select(face => (Face: face, Projection: face.Project(point)))
            .Where(x => x.Projection is not null && x.Face.IsInside(x.Projection.UVPoint))
            .OrderBy(x => x.Projection!.Distance).ToList();
        // The nearest face whose inside contains the projection wins, but only if it lies within
        // ToFeet(0.5) of the point.
        if (rows.Count == 0 || rows[0].Projection!.Distance > LandscapeBuilder.ToFeet(0.5))
            throw new ArgumentException("The probed plan point is not over one valid top face.");
        return rows[0].Face.ComputeNormal(rows[0].Projection!.UVPoint);
    }
}

/// <summary>Floor elevation samples keyed on a 0.01 mm plan lattice.</summary>
internal sealed class ElevationGrid
{
    /// <summary>
    /// Feet times 30480 gives hundredths of a millimetre (304.8 mm per foot). Example: x=1.0 gives
    /// key 30480, so points closer than half a step share one key.
    /// </summary>
    internal static (long X, long Y) ToKey(double x, double y) => (
        (long)Math.Round(x * 30480), (long)Math.Round(y * 30480));

    /// <summary>
    /// Increments only on effective changes: re-setting the same z, removing an absent key, or
    /// clearing an empty grid leaves it unchanged.
    /// </summary>
    internal int Version { get; private set; }
    internal int Count => values.Count;
    internal void Set(double x, double y, double z)
    {
        // Checking the sum rejects the call if any of x, y or z is NaN or infinite.
        if (!double.IsFinite(x + y + z)) throw new ArgumentException("Floor elevation coordinates must be finite.");
        var key = ToKey(x, y);
        if (!values.TryGetValue(key, out double old) || old != z) { values[key] = z; Version++; }
    }
    internal bool TryGet(double x, double y, out double z) => values.TryGetValue(ToKey(x, y), out z);
    internal void Remove(double x, double y) { if (values.Remove(ToKey(x, y))) Version++; }
    internal void Clear() { if (values.Count == 0) return; values.Clear(); Version++; }

    internal static double ParseLength(string? s)
    {
        // Commas become dots and only a leading sign and a decimal point are allowed, so " -12,5 "
        // gives -12.5 while "1,234.5" or "1e3" is rejected.
        if (!double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v)) throw new ArgumentException("Enter a finite numerical lattice elevation in millimetres.");
        return v;
    }
    /// <summary>
    /// Prints up to three decimals with no trailing zeros; 12.34567 becomes "12.346" and 5.0
    /// becomes "5".
    /// </summary>
    internal static string FormatLength(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    internal static double Interpolate(double x, double total, double start, double end)
    {
        if (!double.IsFinite(x + total + start + end) || total <= 0) throw new ArgumentException("The datum path and finite Cartesianisation endpoints are required.");
        // Linear interpolation with x clamped to [0,total]; with total=10, start=100 and end=200,
        // x=5 gives 150 and x=15 gives 200.
        return start + (end - start) * Math.Clamp(x / total, 0, 1);
    }
    /// <summary>
    /// Holds one elevation per lattice key; a later Set on the same key overwrites the earlier
    /// value.
    /// </summary>
    private readonly Dictionary<(long X, long Y), double> values = [];
}
