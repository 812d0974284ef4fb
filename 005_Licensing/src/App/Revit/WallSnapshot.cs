/*
 * Captures a straight wall's geometry and settings in one coordinate frame, then captures a live
 * wall the same way and compares the two field by field, throwing at the first difference. Create
 * takes an optional transform that maps the wall into the snapshot's frame, but CheckCompatibility
 * captures the live wall with the identity transform, so that wall must already be in the
 * snapshot's frame. Face outlines are flattened into 2D points (distance along the wall axis from
 * the base start point, and height), and arcs are split into chords fine enough to stay within
 * tolerance.
 */
using Autodesk.Revit.DB;
using Velrivia.WallsExchange;

namespace App.Revit;

internal sealed class WallSnapshot
{
    /// <summary>
    /// Length tolerance for the axis and height checks. Outlines are compared at half of it, and
    /// arc chord counts are sized from it.
    /// </summary>
    private const double Eps = 0.0016404199475065617;

    private readonly XYZ origin;
    private readonly XYZ axis;
    private readonly XYZ orientation;
    private readonly Curve location;
    private readonly double baseZ;
    private readonly double? topZ;
    private readonly bool sketch;
    private readonly int inserts;
    private readonly int attachments;
    /// <summary>
    /// Keyed by the message text that names each structural parameter. A key exists only if that
    /// name parses as a BuiltInParameter and the wall holds it as a Double or Integer.
    /// </summary>
    private readonly Dictionary<string, double> state = new();
    private readonly List<IReadOnlyList<ShapePoint>> exterior;
    private readonly List<IReadOnlyList<ShapePoint>> interior;

    private WallSnapshot(Wall wall, Transform transform)
    {
        if (wall.WallType.Kind != WallKind.Basic || wall.Location is not LocationCurve { Curve: Line line })
            throw new InvalidOperationException(Resources.Messages.OnlyBasicLineWalls());
        location = line.CreateTransformed(transform);
        origin = location.GetEndPoint(0);
        axis = (location.GetEndPoint(1) - origin).Normalize();
        // The axis is later used to project outline points, so it must lie flat, and the wall must
        // be vertical.
        if (Math.Abs(axis.Z) > 1e-8) throw new InvalidOperationException(Resources.Messages.VerticalWallsOnly());
        orientation = transform.OfVector(wall.Orientation).Normalize();
        var baseLevel = wall.Document.GetElement(wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? wall.LevelId) as Level ?? throw new InvalidOperationException(Resources.Messages.BaseLevelInvalid());
        // Base elevation is the base level's elevation plus the base offset, passed through the
        // transform. Only the Z value is kept.
        baseZ = transform.OfPoint(new XYZ(0, 0, baseLevel.ProjectElevation + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0))).Z;
        // Moves the line down or up to base height, so origin sits at the wall's base and the axis
        // comparison does not depend on the Z of the location curve.
        location = location.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, baseZ - location.GetEndPoint(0).Z)));
        origin = location.GetEndPoint(0);
        var topLevel = wall.Document.GetElement(wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId) as Level;
        // With no top level, the top is base plus the user height. Otherwise it is the top level's
        // elevation plus the top offset, transformed like the base.
        topZ = topLevel is null ? baseZ + (wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0) : transform.OfPoint(new XYZ(0, 0, topLevel.ProjectElevation + (wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0))).Z;
        sketch = wall.SketchId != ElementId.InvalidElementId;
        inserts = wall.FindInserts(true, true, true, true).Count;
        attachments = wall.GetAttachmentIds(AttachmentLocation.Base).Count + wall.GetAttachmentIds(AttachmentLocation.Top).Count;
        string[] names = [Resources.Messages.WallStructuralSignificant(), Resources.Messages.WallStructuralUsageParam(), Resources.Messages.StructuralWallEndExtensionParam(), Resources.Messages.StructuralWallEndExtension(), Resources.Messages.StructuralAnalyticalAlignment()];
        foreach (var name in names)
        {
            // Names that are not BuiltInParameter members are skipped without error.
            if (!Enum.TryParse(name, out BuiltInParameter bip)) continue;
            var parameter = wall.get_Parameter(bip);
            if (parameter is not null && parameter.StorageType == StorageType.Double) state[name] = parameter.AsDouble();
            else if (parameter is not null && parameter.StorageType == StorageType.Integer) state[name] = parameter.AsInteger();
        }
        exterior = ReadShell(wall, ShellLayerType.Exterior, transform);
        interior = ReadShell(wall, ShellLayerType.Interior, transform);
        // Both sides must give at least one loop of three or more points.
        if (exterior.Count == 0 || interior.Count == 0) throw new InvalidOperationException(Resources.Messages.WallShellUnavailable());
    }

    internal static WallSnapshot Create(Wall wall, Transform? transform = null) => new(wall, transform ?? Transform.Identity);

    /// <summary>
    /// Each edge loop of each side face becomes one polygon. An edge adds its start point and its
    /// interior samples but not its end point, because the next edge in the loop starts there.
    /// Loops with fewer than three points are dropped.
    /// </summary>
    private List<IReadOnlyList<ShapePoint>> ReadShell(Wall wall, ShellLayerType type, Transform transform)
    {
        var result = new List<IReadOnlyList<ShapePoint>>();
        foreach (var reference in HostObjectUtils.GetSideFaces(wall, type))
        {
            var face = wall.GetGeometryObjectFromReference(reference) as Face ?? throw new InvalidOperationException(Resources.Messages.WallFaceUnavailable());
            foreach (EdgeArray loop in face.EdgeLoops)
            {
                var points = new List<ShapePoint>();
                foreach (Edge edge in loop)
                {
                    var curve = edge.AsCurveFollowingFace(face);
                    int steps = curve switch
                    {
                        Line => 1,
                        Arc arc => AdaptiveArcSegments(arc),
                        _ => throw new InvalidOperationException(Resources.Messages.UnsupportedWallOutlineCurve()),
                    };
                    for (int i = 0; i < steps; i++)
                    {
                        // For an arc split into 4 steps, this samples normalized parameters 0,
                        // 0.25, 0.5 and 0.75.
                        var p = transform.OfPoint(curve.Evaluate((double)i / steps, true));
                        points.Add(new ShapePoint((p - origin).DotProduct(axis), p.Z));
                    }
                }
                if (points.Count >= 3) result.Add(points);
            }
        }
        return result;
    }

    internal void CheckCompatibility(Wall wall)
    {
        var other = new WallSnapshot(wall, Transform.Identity);
        if (WallHelper.ComputeCurveDistance(other.location, location) > Eps) throw new InvalidOperationException(Resources.Messages.VerifyAxisChanged());
        // The top values are compared only when both snapshots have one.
        if (Math.Abs(baseZ - other.baseZ) > Eps || topZ.HasValue != other.topZ.HasValue || (topZ.HasValue && Math.Abs(topZ.Value - other.topZ!.Value) > Eps)) throw new InvalidOperationException(Resources.Messages.VerifyElevationChanged());
        // Both vectors are unit length, so a reversed facing gives a distance of 2 and fails.
        if (orientation.DistanceTo(other.orientation) > 1e-8) throw new InvalidOperationException(Resources.Messages.VerifyOrientationChanged());
        if (sketch != other.sketch) throw new InvalidOperationException(Resources.Messages.VerifyProfileMode());
        if (inserts != other.inserts) throw new InvalidOperationException(Resources.Messages.VerifyInserts());
        if (attachments != other.attachments) throw new InvalidOperationException(Resources.Messages.VerifyAttachments());
        // Only keys held by this snapshot are checked. A key missing on the live wall fails, but
        // an extra key on the live wall is ignored.
        foreach (var item in state)
            if (!other.state.TryGetValue(item.Key, out var value) || Math.Abs(item.Value - value) > 1e-8) throw new InvalidOperationException(Resources.Messages.VerifyParameterPrefix() + item.Key + Resources.Messages.VerifyParameterChanged());
        // Called on this snapshot, so the live wall's points are measured from the stored origin
        // and axis. A shifted or reversed wall therefore produces different coordinates.
        var currentExterior = ReadShell(wall, ShellLayerType.Exterior, Transform.Identity);
        var currentInterior = ReadShell(wall, ShellLayerType.Interior, Transform.Identity);
        if (!ShapeComparison.Equivalent(exterior, currentExterior, Eps / 2) || !ShapeComparison.Equivalent(interior, currentInterior, Eps / 2))
            throw new InvalidOperationException(Resources.Messages.VerifyOutlineChanged());
    }

    private static int AdaptiveArcSegments(Arc arc)
    {
        const int maximumSegments = 4096;
        double span = arc.Length / arc.Radius;
        // Picks the chord angle whose sagitta r(1−cos(θ/2)) equals Eps/4. The lower clamp keeps
        // Acos defined when the radius is tiny. For example, r = Eps/2 gives acos(0.5) = π/3, so θ
        // = 2π/3, and a half circle (span π) needs ceil(1.5) = 2 segments.
        double angle = 2.0 * Math.Acos(Math.Max(-1.0, 1.0 - Eps / (4.0 * arc.Radius)));
        int required = (int)Math.Ceiling(span / Math.Max(1e-8, angle));
        if (required > maximumSegments)
            throw new InvalidOperationException(Resources.Messages.ArcTooComplex());
        // At least two chords per arc. More than 4096 throws above.
        return Math.Max(2, required);
    }
}
