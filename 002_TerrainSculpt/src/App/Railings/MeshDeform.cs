/*
 * Edits terrain vertex heights under a circular brush, finds where a ray first meets a triangle
 * set, and cuts triangles to the brush outline. ApplyDeformation moves each unlocked vertex
 * straight up or down by a signed offset. That offset is scaled by the strength percentage and by
 * Falloff of the vertex's horizontal distance from the brush centre. One direction value is routed
 * to SmoothDeform instead, which pulls unlocked vertices toward the mean height of the vertices
 * inside the disc. Each method is static and builds a new list rather than altering its input, and
 * the three small structs compare by exact component equality.
 */
namespace App.Railings;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
///     Pure, host-independent mesh-sculpt kernels.
///     Falloff: f = 1 - (3s²-2s³), s = clamp(d/r,0,1).
/// </summary>
internal static class MeshDeform
{
    /// <summary>
    /// Immutable 3D point or direction used for positions, edges and rays; the operators and
    /// Dot/Cross are the only arithmetic the kernels use.
    /// </summary>
    internal readonly struct Vector3(double X, double Y, double Z) : IEquatable<Vector3>
    {
        public double X { get; init; } = X;
        public double Y { get; init; } = Y;
        public double Z { get; init; } = Z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, double s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        internal double Dot(Vector3 o) => X * o.X + Y * o.Y + Z * o.Z;
        /// <summary>
        /// Right-handed cross product; RayTriangleHit relies on this component order for the signs
        /// of u, v and t.
        /// </summary>
        internal Vector3 Cross(Vector3 o) => new Vector3(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localization.Messages.lD());
            sb.Append(Localization.Messages.fh());
            // Format returns true, so a space always precedes the closing brace.
            if (Format(sb)) sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private bool Format(System.Text.StringBuilder sb)
        {
            sb.Append(Localization.Messages.fI()); sb.Append(X.ToString());
            sb.Append(Localization.Messages.fi()); sb.Append(Y.ToString());
            sb.Append(Localization.Messages.LX()); sb.Append(Z.ToString());
            return true;
        }
        public static bool operator !=(Vector3 left, Vector3 right)
        {
            return !(left == right);
        }

        public static bool operator ==(Vector3 left, Vector3 right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Mixes the three component hashes with a fixed multiplier; products wrap on overflow
            // in the default unchecked context.
            return (((EqualityComparer<double>.Default.GetHashCode(X) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(Y)) * -1521134295) + EqualityComparer<double>.Default.GetHashCode(Z);
        }

        public override bool Equals(object? obj)
        {
            return obj is Vector3 vec && Equals(vec);
        }

        public bool Equals(Vector3 other)
        {
            // EqualityComparer<double>.Default uses double.Equals, so components that are both NaN
            // count as equal here, unlike with the raw == on doubles.
            return EqualityComparer<double>.Default.Equals(X, other.X) &&
                   EqualityComparer<double>.Default.Equals(Y, other.Y) &&
                   EqualityComparer<double>.Default.Equals(Z, other.Z);
        }

        public void Deconstruct(out double X, out double Y, out double Z)
        {
            X = this.X;
            Y = this.Y;
            Z = this.Z;
        }
    }

    /// <summary>A mesh triangle as three world-space vertices.</summary>
    internal readonly struct Triangle(Vector3 V0, Vector3 V1, Vector3 V2) : IEquatable<Triangle>
    {
        public Vector3 V0 { get; init; } = V0;
        public Vector3 V1 { get; init; } = V1;
        public Vector3 V2 { get; init; } = V2;
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localization.Messages.Lw());
            sb.Append(Localization.Messages.fh());
            if (Format(sb)) sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
        private bool Format(System.Text.StringBuilder sb)
        {
            sb.Append(Localization.Messages.ld()); sb.Append(V0.ToString());
            sb.Append(Localization.Messages.lE()); sb.Append(V1.ToString());
            sb.Append(Localization.Messages.le()); sb.Append(V2.ToString());
            return true;
        }

        public static bool operator !=(Triangle left, Triangle right)
        {
            return !(left == right);
        }

        public static bool operator ==(Triangle left, Triangle right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return (((EqualityComparer<Vector3>.Default.GetHashCode(V0) * -1521134295) + EqualityComparer<Vector3>.Default.GetHashCode(V1)) * -1521134295) + EqualityComparer<Vector3>.Default.GetHashCode(V2);
        }

        public override bool Equals(object? obj)
        {
            return obj is Triangle tri && Equals(tri);
        }

        public bool Equals(Triangle other)
        {
            return EqualityComparer<Vector3>.Default.Equals(V0, other.V0) &&
                   EqualityComparer<Vector3>.Default.Equals(V1, other.V1) &&
                   EqualityComparer<Vector3>.Default.Equals(V2, other.V2);
        }

        public void Deconstruct(out Vector3 V0, out Vector3 V1, out Vector3 V2)
        {
            V0 = this.V0;
            V1 = this.V1;
            V2 = this.V2;
        }
    }

    /// <summary>
    /// A mesh vertex plus a flag; when Locked is true, both deformers return its Position
    /// unchanged.
    /// </summary>
    internal readonly struct Vertex(Vector3 Position, bool Locked) : IEquatable<Vertex>
    {
        public Vector3 Position { get; init; } = Position;

        public bool Locked { get; init; } = Locked;

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localization.Messages.lF());
            sb.Append(Localization.Messages.fh());
            if (Format(sb)) sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
        private bool Format(System.Text.StringBuilder sb)
        {
            sb.Append(Localization.Messages.lf()); sb.Append(this.Position.ToString());
            sb.Append(Localization.Messages.lG()); sb.Append(this.Locked.ToString());
            return true;
        }

        public static bool operator !=(Vertex left, Vertex right)
        {
            return !(left == right);
        }

        public static bool operator ==(Vertex left, Vertex right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return (EqualityComparer<Vector3>.Default.GetHashCode(Position) * -1521134295) + EqualityComparer<bool>.Default.GetHashCode(Locked);
        }

        public override bool Equals(object? obj)
        {
            return obj is Vertex vertex && Equals(vertex);
        }

        public bool Equals(Vertex other)
        {
            return EqualityComparer<Vector3>.Default.Equals(Position, other.Position) &&
                   EqualityComparer<bool>.Default.Equals(Locked, other.Locked);
        }

        public void Deconstruct(out Vector3 Position, out bool Locked)
        {
            Position = this.Position;
            Locked = this.Locked;
        }
    }

    /// <summary>
    /// Horizontal distance only: Z is ignored, so the brush acts as a vertical cylinder, e.g.
    /// (3,4,10) to (0,0,0) gives 5.
    /// </summary>
    internal static double Distance(Vector3 p, Vector3 centre) => Math.Sqrt((p.X - centre.X) * (p.X - centre.X) + (p.Y - centre.Y) * (p.Y - centre.Y));

    /// <summary>
    /// Smoothstep weight falling from 1 at the centre to 0 at the rim: d=0 gives 1, d=r/2 gives
    /// s=0.5 and 1-0.25*2=0.5, and any d&gt;=r gives 0; a negative d clamps to 1.
    /// </summary>
    internal static double Falloff(double d, double r)
    {
        if (!double.IsFinite(r) || r <= 0) throw new ArgumentException(Localization.Messages.iX());
        double s = Math.Clamp(d / r, 0d, 1d);
        return 1d - s * s * (3d - 2d * s);
    }

    /// <summary>Raises or lowers vertices inside the brush radius by a falloff-weighted offset (locked vertices untouched); one direction value delegates to <see cref="SmoothDeform"/>.</summary>
    internal static List<Vector3> ApplyDeformation(
        IReadOnlyList<Vertex> vertices, Vector3 centre, double radius, double strengthPct, string direction, double maxOffset)
    {
        // The smoothing value is tested first, so those calls are validated by SmoothDeform and
        // maxOffset is ignored for them.
        if (direction == Localization.Messages.Ev())
        {
            return SmoothDeform(vertices, centre, radius, strengthPct);
        }
        // Any direction other than the smoothing, raise and lower values is rejected by ordinal
        // string comparison.
        if (direction != Localization.Messages.EW() && direction != Localization.Messages.Ew()) throw new ArgumentException(Localization.Messages.iW());

        // Summing the inputs and testing the sum rejects NaN or infinity in any of them in one
        // check; finite values whose sum overflows are rejected too.
        if (!double.IsFinite(centre.X + centre.Y + centre.Z + radius + strengthPct + maxOffset)
            || radius <= 0 || strengthPct < 0 || strengthPct > 100 || maxOffset < 0
            || vertices.Any(v => !double.IsFinite(v.Position.X + v.Position.Y + v.Position.Z))) throw new ArgumentException(Localization.Messages.iw());

        // Signed peak offset at the brush centre, e.g. maxOffset 2 and strength 50 give +1.0 for
        // raise or -1.0 for lower.
        double delta = (direction == Localization.Messages.EW() ? maxOffset : -maxOffset) * strengthPct / 100d;
        // The result matches the input list index for index; with delta 1.0, a vertex at half the
        // radius rises 0.5, and one at or beyond the radius gets a zero offset.
        return [.. vertices.Select(v => v.Locked ? v.Position : v.Position + new Vector3(0, 0, delta * Falloff(Distance(v.Position, centre), radius)))];
    }

    /// <summary>Relax over the brush disc: z += (mean-z) * strength * falloff (locked untouched), where mean is the average z of vertices within the disc.</summary>
    internal static List<Vector3> SmoothDeform(IReadOnlyList<Vertex> vertices, Vector3 centre, double radius, double strengthPct)
    {
        // Same validation as ApplyDeformation, without maxOffset.
        if (!double.IsFinite(centre.X + centre.Y + centre.Z + radius + strengthPct) || radius <= 0 || strengthPct < 0 || strengthPct > 100 || vertices.Any(v => !double.IsFinite(v.Position.X + v.Position.Y + v.Position.Z))) throw new ArgumentException(Localization.Messages.ix());

        // A brush that covers no vertices is a no-op: return the input positions untouched.
        List<Vertex> inRange = [.. vertices.Where(v => Distance(v.Position, centre) < radius)];

        if (inRange.Count == 0) return [.. vertices.Select(v => v.Position)];

        // Locked vertices inside the disc still count toward the mean, and the disc test is
        // strict, so vertices exactly on the rim are excluded.
        double mean = inRange.Average(v => v.Position.Z);

        // Example: in-disc heights 1, 2 and 3 give a mean of 2, so an unlocked vertex at the
        // centre with z=3 and strength 50 moves to 3+(2-3)*0.5*1=2.5.
        return [.. vertices.Select(v => v.Locked ? v.Position : v.Position + new Vector3(0, 0, (mean - v.Position.Z) * strengthPct / 100d * Falloff(Distance(v.Position, centre), radius)))];
    }

    /// <summary>Closest (minimum-t) Möller-Trumbore hit of a ray against a triangle set, or null when the ray misses.</summary>
    internal static Vector3? RayTriangleHit(IEnumerable<Triangle> tris, Vector3 origin, Vector3 dir)
    {
        // Determinants below this size mean the ray lies nearly in the triangle's plane, and that
        // triangle is skipped.
        double eps = 1e-12;
        double best = double.PositiveInfinity;
        Vector3? hit = null;

        // Both faces are tested, since only the determinant's magnitude is checked.
        foreach (Triangle t in tris)
        {
            Vector3 e1 = t.V1 - t.V0, e2 = t.V2 - t.V0;
            Vector3 pvec = dir.Cross(e2);
            double det = e1.Dot(pvec);
            if (Math.Abs(det) < eps) continue;
            Vector3 tvec = origin - t.V0;
            // First barycentric coordinate; values outside 0..1 put the ray's crossing outside the
            // triangle.
            double u = tvec.Dot(pvec) / det;
            if (u < 0 || u > 1) continue;
            Vector3 qvec = tvec.Cross(e1);
            // Second barycentric coordinate; the u+v>1 test rejects crossings past the edge
            // opposite V0.
            double v = dir.Dot(qvec) / det;
            if (v < 0 || u + v > 1) continue;
            // tt is the ray parameter, measured in multiples of dir's length, so dir need not be
            // unit length.
            double tt = e2.Dot(qvec) / det;
            // Negative tt values lie behind the origin and are ignored; on equal tt the first
            // triangle found is kept.
            if (tt >= 0 && tt < best) { best = tt; hit = origin + dir * tt; }
        }
        return hit;
    }

    /// <summary>Clips each triangle that overlaps the circle's XY bounding box against a 48-sided circle polygon; returns the non-degenerate clipped polygons.</summary>
    internal static List<List<Vector3>> ClipTrianglesToCircle(IEnumerable<Triangle> s, Vector3 c, double r)
    {
        // Same radius rule as Falloff.
        if (!double.IsFinite(r) || r <= 0) throw new ArgumentException(Localization.Messages.iX());

        // Corners of a 48-gon inscribed in the brush circle in counter-clockwise order, so the
        // inside of every edge is on its left; their Z is 0 because only X and Y enter the
        // clipping.
        Vector3[] samples = [.. Enumerable.Range(0, 48).Select(i => new Vector3(c.X + r * Math.Cos(i * 2 * Math.PI / 48d), c.Y + r * Math.Sin(i * 2 * Math.PI / 48d), 0d))];
        List<List<Vector3>> outSecs = [];
        foreach (Triangle tri in s)
        {
            double mnX = Math.Min(tri.V0.X, Math.Min(tri.V1.X, tri.V2.X)), mxX = Math.Max(tri.V0.X, Math.Max(tri.V1.X, tri.V2.X));
            double mnY = Math.Min(tri.V0.Y, Math.Min(tri.V1.Y, tri.V2.Y)), mxY = Math.Max(tri.V0.Y, Math.Max(tri.V1.Y, tri.V2.Y));
            // Triangles whose XY bounding box misses the circle's box are skipped without
            // clipping.
            if (mnX > c.X + r || mxX < c.X - r || mnY > c.Y + r || mxY < c.Y - r) continue;
            List<Vector3> ring = [tri.V0, tri.V1, tri.V2];
            // Sutherland-Hodgman clipping keeps the part of the ring on the inner side of each
            // polygon edge in turn; the loop ends early once the ring is empty.
            for (int i = 0; i < 48 && ring.Count > 0; i++)
            {
                Vector3 p0 = samples[i], edge = samples[(i + 1) % 48] - p0;
                List<Vector3> next = [];
                Vector3 prev = ring[^1];
                // A non-negative cross product means the point is on the edge line or to its left,
                // i.e. inside.
                double dprev = Cross2D(edge, prev - p0);
                foreach (Vector3 cur in ring)
                {
                    double dcur = Cross2D(edge, cur - p0);
                    // When consecutive ring points straddle the edge line, the crossing point is
                    // inserted between them.
                    if ((dprev >= 0) != (dcur >= 0))
                    {
                        // k is the crossing fraction from prev to cur, e.g. dprev=2 and dcur=-1
                        // give k=2/3; the signs differ, so the divisor is never zero.
                        double k = dprev / (dprev - dcur);
                        // Interpolating the full 3D points keeps Z linear along the triangle's
                        // edge, so cut points stay on the triangle's surface.
                        next.Add(prev + (cur - prev) * k);
                    }
                    if (dcur >= 0) next.Add(cur);
                    prev = cur; dprev = dcur;
                }
                ring = next;
            }
            // Rings with fewer than three points enclose no area and are dropped.
            if (ring.Count >= 3) outSecs.Add(ring);
        }
        return outSecs;
    }

    /// <summary>
    /// Z part of the cross product of the XY parts: positive when b turns counter-clockwise from a,
    /// e.g. (1,0) and (0,1) give 1.
    /// </summary>
    internal static double Cross2D(Vector3 a, Vector3 b) => a.X * b.Y - a.Y * b.X;
}
