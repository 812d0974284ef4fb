/*
 * Builds a plan-view lookup of the upward-facing triangles of a picked floor or toposolid, then
 * reads surface heights from it. TriangulatedSurface keeps its triangle list, which the
 * constructor fills once. CurveParameters turns that list into break parameters along a line or
 * arc. ElevationAt returns the highest surface height at a plan point. SampleLine checks that a
 * segment lies over the surface and then samples heights at even spacing through ElevationAt.
 * SurfacePicker lets the user choose the host element, and SurfaceToolSettings holds the tool's
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using TORNERA.Landscape;
using TerrainSculpt;

namespace App.Railings
{
    /// <summary>
    /// Upward-facing triangles of a host element's solids, for elevation queries and line sampling.
    /// </summary>
    internal sealed class TriangulatedSurface
    {
        /// <summary>
        /// Each entry stores vertex a as its origin, with edges b and c relative to it. The list is
        /// filled only by the constructor and is never empty once construction returns.
        /// </summary>
        private readonly List<SurfaceTriangle> triangles;

        /// <summary>
        /// Triangulates every solid of the host at fine detail and keeps only triangles from faces
        /// that point upward and that can be inverted in plan. Throws when none qualify.
        /// </summary>
        internal TriangulatedSurface(Element host)
        {
            triangles = new List<SurfaceTriangle>();
            Element element = host;
            Options opt = new Options { DetailLevel = ViewDetailLevel.Fine };
            foreach (Solid solid in SolidExtractor.CollectSolids(element.get_Geometry(opt)))
            {
                foreach (Face face in solid.Faces)
                {
                    BoundingBoxUV bb = face.GetBoundingBox();
                    // The normal is sampled once, at the centre of the face's UV box. A Z of 1e-6
                    // or less drops vertical and downward faces, so soffits and sides never
                    // compete with the top in ElevationAt.
                    if (face.ComputeNormal((bb.Min + bb.Max) * .5).Z <= 1e-6) continue;
                    Mesh mesh = face.Triangulate();
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        MeshTriangle tri = mesh.get_Triangle(i);
                        XYZ a = tri.get_Vertex(0), b = tri.get_Vertex(1), c = tri.get_Vertex(2);
                        // These are the plan edge vectors from a. den is their 2D cross product,
                        // which is twice the signed plan area.
                        double bx = b.X - a.X, by = b.Y - a.Y, cx = c.X - a.X, cy = c.Y - a.Y;
                        double den = bx * cy - by * cx;
                        // A near-zero den means the triangle collapses to a line in plan, so the
                        // barycentric solve in ElevationAt would divide by about zero.
                        if (Math.Abs(den) < 1e-12) continue;
                        // The plan bounds are stored so that ElevationAt can reject far triangles
                        // cheaply before doing any division.
                        triangles.Add(new SurfaceTriangle(a.X, a.Y, a.Z, bx, by, b.Z - a.Z, cx, cy, c.Z - a.Z, den,
                            Math.Min(a.X, Math.Min(b.X, c.X)), Math.Max(a.X, Math.Max(b.X, c.X)),
                            Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Max(a.Y, Math.Max(b.Y, c.Y))));
                    }
                }
            }
            if (triangles.Count == 0) throw new ArgumentException(Strings.Get("landscape.geometry.error.no_triangles"));
        }

        /// <summary>
        /// Returns sorted, de-duplicated parameters in [0,1] where the curve crosses triangle
        /// boundaries. It always includes 0 and 1. Curves other than Line or Arc get only these two
        /// endpoints.
        /// </summary>
        internal List<double> CurveParameters(Curve curve)
        {
            List<double> values = new List<double> { 0, 1 };
            foreach (SurfaceTriangle t in triangles)
            {
                if (curve is Line)
                {
                    XYZ p = curve.GetEndPoint(0), q = curve.GetEndPoint(1);
                    if (SurfaceIntervalMath.Triangle(p.X, p.Y, q.X, q.Y, t.X, t.Y, t.BX, t.BY, t.CX, t.CY,
                        out double u, out double v))
                    {
                        // Clamping keeps crossings that SurfaceIntervalMath reports just past an
                        // endpoint inside the curve's 0..1 range.
                        values.Add(Math.Clamp(u, 0, 1));
                        values.Add(Math.Clamp(v, 0, 1));
                    }
                }
                else if (curve is Arc arc)
                {
                    // The triangle corners are flattened to z = 0 so that each edge can be
                    // intersected with the arc's circle in plan.
                    XYZ[] c = { new XYZ(t.X, t.Y, 0), new XYZ(t.X + t.BX, t.Y + t.BY, 0), new XYZ(t.X + t.CX, t.Y + t.CY, 0) };
                    for (int i = 0; i < 3; i++)
                    {
                        XYZ a = c[i], d = c[(i + 1) % 3] - a;
                        XYZ m = a - new XYZ(arc.Center.X, arc.Center.Y, 0);
                        // Substituting a + d·u into |p − centre|² = r² gives aa·u² + bb·u + rem =
                        // 0. A negative discriminant means the edge line misses the circle.
                        double aa = d.DotProduct(d), bb = 2 * m.DotProduct(d),
                            rem = m.DotProduct(m) - arc.Radius * arc.Radius, disc = bb * bb - 4 * aa * rem;
                        if (aa < 1e-12 || disc < 0) continue;
                        foreach (double u in new[] { (-bb - Math.Sqrt(disc)) / (2 * aa), (-bb + Math.Sqrt(disc)) / (2 * aa) })
                        {
                            // Roots outside 0..1 lie on the edge's extension, not on the edge
                            // itself.
                            if (u < 0 || u > 1) continue;
                            XYZ rad = a + d * u - arc.Center;
                            // The hit's angle is measured in the arc's own X/Y frame and then
                            // mapped to a position between the arc's end parameters by
                            // CurveRanges.
                            values.Add(CurveRanges.GetNormalizedPosition(Math.Atan2(rad.DotProduct(arc.YDirection), rad.DotProduct(arc.XDirection)),
                                arc.GetEndParameter(0), arc.GetEndParameter(1)));
                        }
                    }
                }
            }
            // Sorts the values and keeps each one only if it is more than 1e-9 above the last kept
            // value. For example, 0, 0.5, 0.5000000001, 1 becomes 0, 0.5, 1.
            return values.OrderBy(v => v).Aggregate(new List<double>(), (acc, v) =>
            {
                if (acc.Count == 0 || v - acc[acc.Count - 1] > 1e-9) acc.Add(v);
                return acc;
            });
        }

        /// <summary>
        /// Returns the point lifted to the highest triangle under its X and Y, or null if no
        /// triangle covers it within the ToFeet(.5) tolerance. The input Z is ignored.
        /// </summary>
        internal XYZ ElevationAt(XYZ point)
        {
            double? top = null;
            foreach (SurfaceTriangle t in triangles)
            {
                // The bounds check is widened by the same tolerance used for edge snapping below,
                // so near-miss triangles still reach that test.
                if (point.X < t.MinX - LandscapeBuilder.ToFeet(.5) || point.X > t.MaxX + LandscapeBuilder.ToFeet(.5) ||
                    point.Y < t.MinY - LandscapeBuilder.ToFeet(.5) || point.Y > t.MaxY + LandscapeBuilder.ToFeet(.5)) continue;
                double x = point.X - t.X, y = point.Y - t.Y;
                // Cramer's rule solves (x, y) = u·B + v·C, using den as the determinant.
                double u = (x * t.CY - y * t.CX) / t.Den, v = (t.BX * y - t.BY * x) / t.Den;
                // For a point just outside the triangle, the weights are clamped to 0..1 and
                // rescaled to sum to 1, giving a nearby point on the triangle. For example, u =
                // −0.001 and v = 0.5 become weights 0 and about 0.4995. The clamped weights are
                // used only if that point lies within the tolerance.
                if (u < 0 || v < 0 || u + v > 1)
                {
                    double raw1 = Math.Clamp(1 - u - v, 0, 1), raw2 = Math.Clamp(u, 0, 1), raw3 = Math.Clamp(v, 0, 1), sum = raw1 + raw2 + raw3;
                    if (sum < 1e-12) continue;
                    raw2 /= sum; raw3 /= sum;
                    double qx = t.X + raw2 * t.BX + raw3 * t.CX, qy = t.Y + raw2 * t.BY + raw3 * t.CY;
                    if (Math.Sqrt((qx - point.X) * (qx - point.X) + (qy - point.Y) * (qy - point.Y)) > LandscapeBuilder.ToFeet(.5)) continue;
                    u = raw2; v = raw3;
                }
                // The plane is interpolated from a's height along the two edges. Taking the
                // maximum lets overlapping upward faces resolve to the top one.
                double z = t.Z + u * t.BZ + v * t.CZ;
                if (top == null || z > top.Value) top = z;
            }
            return top == null ? null : new XYZ(point.X, point.Y, top.Value);
        }

        /// <summary>
        /// Samples the plan segment a→b over the surface, or throws if part of it is uncovered, if
        /// it needs too many points, or if any sample misses.
        /// </summary>
        internal List<XYZ> SampleLine(XYZ a, XYZ b)
        {
            List<ValueTuple<double, double>> ranges = new List<ValueTuple<double, double>>();
            foreach (SurfaceTriangle t in triangles)
            {
                if (SurfaceIntervalMath.Triangle(a.X, a.Y, b.X, b.Y, t.X, t.Y,
                    t.BX, t.BY, t.CX, t.CY, out double u, out double v))
                {
                    ranges.Add(new ValueTuple<double, double>(u, v));
                }
            }
            // The coverage test runs on the triangle intervals before any sampling, so a partly
            // draped line is rejected as a whole.
            if (!SurfaceIntervalMath.Covers(ranges)) throw new ArgumentException(Strings.Get("landscape.geometry.error.partial"));
            // For example, a plan length equal to ToFeet(600) gives ceil(2.4) = 3 segments and 4
            // points. A zero-length segment still gives 1 segment.
            int num = Math.Max(1, (int)Math.Ceiling(SlabPlanner.Distance2D(a, b) / LandscapeBuilder.ToFeet(250)));
            if (num > 20000) throw new ArgumentException(Strings.Get("landscape.geometry.error.too_many_shape_points"));
            List<XYZ> list = new List<XYZ>();
            for (int i = 0; i <= num; i++)
            {
                // Interpolating a→b also blends Z, but ElevationAt replaces it with the surface
                // height.
                XYZ point = ElevationAt(a + (b - a) * ((double)i / (double)num));
                if (point == null) throw new ArgumentException(Strings.Get("landscape.geometry.error.outside_mesh"));
                list.Add(point);
            }

            return list;
        }

        /// <summary>
        /// An immutable value holding one triangle as origin a, edge vectors to b and c, the plan
        /// determinant and the plan bounds. Equality compares all fields exactly.
        /// </summary>
        private readonly struct SurfaceTriangle : IEquatable<SurfaceTriangle>
        {
            private readonly double x, y, z, bx, by, bz, cx, cy, cz, den, minX, maxX, minY, maxY;

            public SurfaceTriangle(double X, double Y, double Z, double BX, double BY, double BZ, double CX, double CY, double CZ,
                double Den, double MinX, double MaxX, double MinY, double MaxY)
            { x = X; y = Y; z = Z; bx = BX; by = BY; bz = BZ; cx = CX; cy = CY; cz = CZ; den = Den; minX = MinX; maxX = MaxX; minY = MinY; maxY = MaxY; }

            public double X { get => x; init => x = value; }
            public double Y { get => y; init => y = value; }
            public double Z { get => z; init => z = value; }
            public double BX { get => bx; init => bx = value; }
            public double BY { get => by; init => by = value; }
            public double BZ { get => bz; init => bz = value; }
            public double CX { get => cx; init => cx = value; }
            public double CY { get => cy; init => cy = value; }
            public double CZ { get => cz; init => cz = value; }
            public double Den { get => den; init => den = value; }
            public double MinX { get => minX; init => minX = value; }
            public double MaxX { get => maxX; init => maxX = value; }
            public double MinY { get => minY; init => minY = value; }
            public double MaxY { get => maxY; init => maxY = value; }

            /// <summary>
            /// Formats as "Tri { X = …, … }", listing all fields through PrintMembers.
            /// </summary>
            public override string ToString()
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append("Tri");
                builder.Append(" { ");
                if (PrintMembers(builder))
                {
                    builder.Append(' ');
                }
                builder.Append('}');
                return builder.ToString();
            }

            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append("X = ");
                builder.Append(X.ToString());
                builder.Append(", Y = ");
                builder.Append(Y.ToString());
                builder.Append(", Z = ");
                builder.Append(Z.ToString());
                builder.Append(", BX = ");
                builder.Append(BX.ToString());
                builder.Append(", BY = ");
                builder.Append(BY.ToString());
                builder.Append(", BZ = ");
                builder.Append(BZ.ToString());
                builder.Append(", CX = ");
                builder.Append(CX.ToString());
                builder.Append(", CY = ");
                builder.Append(CY.ToString());
                builder.Append(", CZ = ");
                builder.Append(CZ.ToString());
                builder.Append(", Den = ");
                builder.Append(Den.ToString());
                builder.Append(", MinX = ");
                builder.Append(MinX.ToString());
                builder.Append(", MaxX = ");
                builder.Append(MaxX.ToString());
                builder.Append(", MinY = ");
                builder.Append(MinY.ToString());
                builder.Append(", MaxY = ");
                builder.Append(MaxY.ToString());
                return true;
            }

            public static bool operator !=(SurfaceTriangle left, SurfaceTriangle right) => !(left == right);

            public static bool operator ==(SurfaceTriangle left, SurfaceTriangle right) => left.Equals(right);

            /// <summary>
            /// Combines the hashes of all fields in declaration order, consistent with Equals.
            /// </summary>
            public override int GetHashCode()
                => ((((((((((((EqualityComparer<double>.Default.GetHashCode(x) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(y)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(z)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(bx)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(by)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(bz)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(cx)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(cy)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(cz)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(den)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(minX)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(maxX)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(minY)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(maxY);

            public override bool Equals(object obj) => obj is SurfaceTriangle other && Equals(other);

            public bool Equals(SurfaceTriangle other)
                => EqualityComparer<double>.Default.Equals(x, other.x) && EqualityComparer<double>.Default.Equals(y, other.y) && EqualityComparer<double>.Default.Equals(z, other.z) && EqualityComparer<double>.Default.Equals(bx, other.bx) && EqualityComparer<double>.Default.Equals(by, other.by) && EqualityComparer<double>.Default.Equals(bz, other.bz) && EqualityComparer<double>.Default.Equals(cx, other.cx) && EqualityComparer<double>.Default.Equals(cy, other.cy) && EqualityComparer<double>.Default.Equals(cz, other.cz) && EqualityComparer<double>.Default.Equals(den, other.den) && EqualityComparer<double>.Default.Equals(minX, other.minX) && EqualityComparer<double>.Default.Equals(maxX, other.maxX) && EqualityComparer<double>.Default.Equals(minY, other.minY) && EqualityComparer<double>.Default.Equals(maxY, other.maxY);

            public void Deconstruct(out double X, out double Y, out double Z, out double BX, out double BY, out double BZ, out double CX, out double CY, out double CZ, out double Den, out double MinX, out double MaxX, out double MinY, out double MaxY)
            { X = x; Y = y; Z = z; BX = bx; BY = by; BZ = bz; CX = cx; CY = cy; CZ = cz; Den = den; MinX = minX; MaxX = maxX; MinY = minY; MaxY = maxY; }
        }
    }

    /// <summary>
    /// Lets the user pick a floor or toposolid, then hands it to the slab path dialog.
    /// </summary>
    internal static class SurfacePicker
    {
        internal const string Source = "Draw over surface (no grid)";

        internal static (List<Curve> Curves, ElementId Surface) PickSurface(UIDocument ui)
        {
            // Only Floor and Toposolid elements pass the filter. If the user presses Escape,
            // PickObject throws OperationCanceledException, which this method does not catch.
            Reference reference = ui.Selection.PickObject(ObjectType.Element,
                new KerbCommands.DelegateSelectionFilter(candidate => candidate is Floor || candidate is Toposolid),
                Strings.Get("landscape.draw.pick"));
            // The returned curves and surface id are whatever the dialog returns for the picked
            // element.
            return SlabPathPicker.ShowPickDialog(ui, ui.Document.GetElement(reference));
        }
    }

    /// <summary>Settings for the surface drawing tool; lengths in mm.</summary>
    internal sealed class SurfaceToolSettings
    {
        public bool ZonePicking = false;
        public bool BrushEdit = false;
        public bool BrushNeighbours = true;
        public bool BrushControl2 = false;
        public double StartMm = 0;
        public double EndMm = 0;
        public double ZoneRadiusMm = 3000;
        public double ZoneStrength = 50;
        /// <summary>
        /// The default is a localized string, so any code that compares against it must use the
        /// same localization key.
        /// </summary>
        public string ZoneOperation = Strings.Get("landscape.draw.option.lift");
        public double ZoneStepMm = 100;

        public ElevationGrid Pending = new ElevationGrid();
        public GridOptions Grid = new GridOptions();
        public double SubdivisionMm = 500;
        public double Strength = 70;
        public double BrushRadiusMm = 2000;
        public double ArrowStepMm = 100;
        public double CorridorMm = 2000;
        public double SnapMm = 1000;
        public bool TwoPoints = true;
        public bool Smooth = true;
        public bool PreserveBoundary = true;
    }
}
