/*
 * Decides whether two sets of closed 2D outlines match within a distance tolerance. Equivalent
 * pairs each outline of one set with a distinct outline of the other, using augmenting-path
 * bipartite matching. Two outlines match when Covers holds in both directions. Covers checks that
 * every edge of one outline lies within tolerance of the other outline's boundary. Each edge is
 * written as p + t·v with t in [0,1], and the parameter ranges near each target vertex (a disc)
 * and near each target edge (a band) are collected and merged. Distance is a standalone
 * point-to-segment helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrivia.WallsExchange;

public static class ShapeComparison {
    /// <summary>
    /// Projects p onto line ab and clamps t to the segment; a zero-length segment measures to a.
    /// Example: p=(1,1), a=(0,0), b=(2,0) gives t=2/4=0.5 and distance 1.
    /// </summary>
    public static double Distance(ShapePoint p, ShapePoint a, ShapePoint b) {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var length2 = vx * vx + vy * vy;
        var t = length2 == 0D ? 0D : Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / length2, 0D, 1D);
        return Math.Sqrt(Math.Pow(p.X - a.X - t * vx, 2D) + Math.Pow(p.Y - a.Y - t * vy, 2D));
    }

    private static bool Covers(IReadOnlyList<ShapePoint> source, IReadOnlyList<ShapePoint> target, double tolerance) {
        for (var index = 0; index < source.Count; index++) {
            var p = source[index];
            // The modulo wraps to the first point, so the closing edge is checked too.
            var q = source[(index + 1) % source.Count];
            var vx = q.X - p.X;
            var vy = q.Y - p.Y;
            var v2 = vx * vx + vy * vy;
            // Near-zero-length source edges are skipped, because no parameter range can be
            // measured on them.
            if (v2 < 0.000000000000000000000001D) {
                continue;
            }
            var intervals = new List<(double Start, double End)>();
            for (var targetIndex = 0; targetIndex < target.Count; targetIndex++) {
                var a = target[targetIndex];
                var b = target[(targetIndex + 1) % target.Count];
                // Discs around every target vertex together with bands along every edge form the
                // full tolerance neighbourhood of the outline, rounded corners included.
                AddCircleIntervals(a, tolerance, p, vx, vy, v2, intervals);
                var ex = b.X - a.X;
                var ey = b.Y - a.Y;
                var length = Math.Sqrt(ex * ex + ey * ey);
                if (length < 0.000000000001D) {
                    continue;
                }
                var u = 0D;
                var v = 1D;
                // Keeps only the t for which the point's position along the target edge falls
                // between 0 and the edge length.
                if (!ClipInterval(ref u, ref v, ((p.X - a.X) * ex + (p.Y - a.Y) * ey) / length, (vx * ex + vy * ey) / length, 0D, length)) {
                    continue;
                }
                // Further keeps only the t for which the signed perpendicular distance from the
                // target edge is within ±tolerance.
                if (!ClipInterval(ref u, ref v, ((p.X - a.X) * -ey + (p.Y - a.Y) * ex) / length, (-vx * ey + vy * ex) / length, -tolerance, tolerance)) {
                    continue;
                }
                intervals.Add((u, v));
            }
            var covered = 0D;
            // Clamping can leave empty intervals with Start > End, so these are dropped. A sweep
            // by start then extends coverage: (0,0.4) and (0.3,1) reach 1, while (0,0.4) and
            // (0.5,1) leave a gap and fail.
            foreach (var interval in intervals.Where(x => x.Start <= x.End).OrderBy(x => x.Start)) {
                if (interval.Start > covered + 0.000000001D) {
                    break;
                }
                covered = Math.Max(covered, interval.End);
                if (covered >= 0.999999999D) {
                    break;
                }
            }
            if (covered < 0.999999999D) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Coverage is required both ways so that a short outline lying along part of a longer one does
    /// not count as equal.
    /// </summary>
    private static bool EquivalentSingle(IReadOnlyList<ShapePoint> source, IReadOnlyList<ShapePoint> candidate, double tolerance)
        => source.Count >= 3 && candidate.Count >= 3 && Covers(source, candidate, tolerance) && Covers(candidate, source, tolerance);

    public static bool Equivalent(
        IReadOnlyList<IReadOnlyList<ShapePoint>> a,
        IReadOnlyList<IReadOnlyList<ShapePoint>> b,
        double tolerance) {
        // A NaN, infinite or negative tolerance, or unequal outline counts, gives false; two empty
        // sets give true.
        if (!double.IsFinite(tolerance) || tolerance < 0D || a.Count != b.Count) {
            return false;
        }
        // assigned[c] holds the index of the outline in a currently matched to b[c], or -1 while
        // b[c] is free.
        var assigned = Enumerable.Repeat(-1, b.Count).ToArray();
        for (var index = 0; index < a.Count; index++) {
            if (!Assign(index, new bool[b.Count])) {
                return false;
            }
        }
        return true;

        bool Assign(int source, bool[] seen) {
            for (var candidate = 0; candidate < b.Count; candidate++) {
                if (seen[candidate] || !EquivalentSingle(a[source], b[candidate], tolerance)) {
                    continue;
                }
                seen[candidate] = true;
                // A taken candidate is given to this source only if its current owner can move
                // elsewhere; seen stops revisiting candidates in one search.
                if (assigned[candidate] < 0 || Assign(assigned[candidate], seen)) {
                    assigned[candidate] = source;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Solves |origin + t·v − p|² = tolerance², which is v2·t² + b·t + c = 0. The t-range between
    /// the roots, clamped to [0,1], lies inside the disc; no real root means the edge never comes
    /// within tolerance. The caller ensures v2 &gt; 0.
    /// </summary>
    private static void AddCircleIntervals(
        ShapePoint p,
        double tolerance,
        ShapePoint origin,
        double vx,
        double vy,
        double v2,
        List<(double Start, double End)> intervals) {
        var cx = origin.X - p.X;
        var cy = origin.Y - p.Y;
        var b = 2D * (cx * vx + cy * vy);
        var c = cx * cx + cy * cy - tolerance * tolerance;
        var discriminant = b * b - 4D * v2 * c;
        if (discriminant < 0D) {
            return;
        }
        var root = Math.Sqrt(discriminant);
        intervals.Add((Math.Max(0D, (-b - root) / (2D * v2)), Math.Min(1D, (-b + root) / (2D * v2))));
    }

    /// <summary>
    /// Narrows [start,end] to the t where offset + t·delta lies in [min,max]. Example: offset 2,
    /// delta −4, min 0, max 1 gives bounds 0.5 and 0.25, so [0,1] becomes [0.25,0.5]. A near-zero
    /// delta leaves the range unchanged and only tests that offset is in bounds.
    /// </summary>
    internal static bool ClipInterval(ref double start, ref double end, double offset, double delta, double min, double max) {
        if (Math.Abs(delta) < 0.000000000000001D) {
            return offset >= min - 0.000000000001D && offset <= max + 0.000000000001D;
        }
        var a = (min - offset) / delta;
        var b = (max - offset) / delta;
        start = Math.Max(start, Math.Min(a, b));
        end = Math.Min(end, Math.Max(a, b));
        return start <= end;
    }
}

public readonly record struct ShapePoint(double X, double Y);
