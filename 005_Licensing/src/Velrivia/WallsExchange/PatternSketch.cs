/*
 * Builds hatch patterns from user input on top of PatDefinition. WithJoints doubles lines into
 * pairs a joint width apart. Generate turns edges drawn between points of a divisions-by-divisions
 * grid on a tile into repeating lines, and Simplify thins a drawn point path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrivia.WallsExchange;

public readonly record struct SketchPoint(int X, int Y);
public readonly record struct SketchEdge(SketchPoint Start, SketchPoint End);
public static class PatSketch
{
    /// <summary>
    /// Lines at 0 degrees use horizontal, lines at 90 use vertical, and all others use inclined,
    /// judged by the angle modulo 180. A spacing of 0 keeps the line unchanged; otherwise the line
    /// is replaced by two copies moved by half the spacing each way along its normal.
    /// </summary>
    public static PatDefinition WithJoints(PatDefinition source, double horizontal, double vertical, double inclined = 0)
    {
        foreach (var v in new[] { horizontal, vertical, inclined })
            if (!double.IsFinite(v) || v < 0 || v > 200) throw new InvalidOperationException("Joint spacing must be between 0 and 200.");
        source.Validate();
        var result = source.Copy();
        result.Grids.Clear();
        foreach (var g in source.Grids)
        {
            var angle = ((g[0] % 180) + 180) % 180;
            var spacing = Math.Abs(angle) < 1e-7 || Math.Abs(angle - 180) < 1e-7 ? horizontal :
                Math.Abs(angle - 90) < 1e-7 ? vertical : inclined;
            if (spacing == 0) { result.Grids.Add(g.ToArray()); continue; }
            if (spacing >= Math.Abs(g[4])) throw new InvalidOperationException("Joint spacing must be smaller than the segment pitch.");
            // Unit normal to the line: for angle 0 it is (0,1), so with spacing 10 the copies sit
            // 5 below and 5 above the original.
            var lateralX = -Math.Sin(g[0] * Math.PI / 180);
            var lateralY = Math.Cos(g[0] * Math.PI / 180);
            foreach (var direction in new[] { -.5, .5 })
            {
                var shifted = g.ToArray();
                shifted[1] += lateralX * spacing * direction;
                shifted[2] += lateralY * spacing * direction;
                result.Grids.Add(shifted);
            }
        }
        result.Validate();
        return result;
    }

    private static int Gcd(int a, int b)
    {
        a = Math.Abs(a); b = Math.Abs(b);
        while (b != 0) { var t = a % b; a = b; b = t; }
        return a;
    }

    public static PatDefinition Generate(string name, string target, double width, double height,
        int divisions, IEnumerable<SketchEdge> edges)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < 1 || height < 1 ||
            width > 20000 || height > 20000 || divisions < 2 || divisions > 100)
            throw new InvalidOperationException("Pattern tile dimensions are invalid.");
        var result = new PatDefinition { Name = name, Target = target, Source = "Created in Velrivia" };
        var seen = new HashSet<SketchEdge>();
        foreach (var item in edges)
        {
            var a = item.Start; var b = item.End;
            if (a == b) continue;
            if (a.X < 0 || a.Y < 0 || b.X < 0 || b.Y < 0 || a.X > divisions || b.X > divisions || a.Y > divisions || b.Y > divisions)
                throw new InvalidOperationException("Pattern points must be inside the selected tile.");
            // Orders each edge from its lower-X end, taking the lower Y on ties, so an edge and
            // its reverse collapse into one entry in seen.
            if (a.X > b.X || (a.X == b.X && a.Y > b.Y)) (a, b) = (b, a);
            if (!seen.Add(new SketchEdge(a, b))) continue;
            var edgeX = b.X - a.X;
            var edgeY = b.Y - a.Y;
            var common = Gcd(edgeX, edgeY);
            var dirX = edgeX / common;
            var dirY = edgeY / common;
            // Searches -100..100 for integers satisfying dirX*m - dirY*n = 1, which is solvable
            // because dirX and dirY share no factor.
            var n = 0; var m = 0; var found = false;
            for (var mm = -100; mm <= 100 && !found; mm++)
                for (var nn = -100; nn <= 100; nn++)
                    if (dirX * nn - dirY * mm == 1) { n = mm; m = nn; found = true; break; }
            if (!found) throw new InvalidOperationException("A Revit pattern line cannot be represented for this direction.");
            // Example: divisions 4, a 100 by 50 tile and edge (0,0)-(2,0) give common 2, direction
            // (1,0), n=-100 and m=1, so patternLength is 100, offset is -10000 reduced to 0, gap
            // is 50, solid is 50 and dash is 50, giving [0,0,0,0,50,50,-50].
            var vx = dirX * width; var vy = dirY * height;
            var patternLength = Math.Sqrt(vx * vx + vy * vy);
            var offset = (n * width * vx + m * height * vy) / patternLength;
            // gap equals the tile area divided by the repeat length, which is the distance between
            // neighbouring parallel lines.
            var gap = width * height / patternLength;
            offset -= Math.Round(offset / patternLength) * patternLength;
            // solid is the drawn edge's own length, common/divisions of a full repeat. The rest is
            // written as a negative dash, or left out when the edge spans the whole repeat.
            var solid = patternLength * common / divisions;
            var dash = patternLength - solid;
            var angle = Math.Atan2(vy, vx) * 180 / Math.PI;
            var originX = a.X * width / divisions;
            var originY = a.Y * height / divisions;
            result.Grids.Add(dash < 0.000001
                ? [angle, originX, originY, offset, gap]
                : [angle, originX, originY, offset, gap, solid, -dash]);
        }
        result.Validate();
        return result;
    }

    /// <summary>
    /// Recursively splits the path at its farthest point. It keeps only the two ends when every
    /// inner point lies within tolerance of the segment between them; otherwise it simplifies each
    /// side and joins the results. Fewer than three points come back with repeats removed.
    /// </summary>
    public static List<SketchPoint> Simplify(IReadOnlyList<SketchPoint> points, double tolerance = 1)
    {
        if (points.Count < 3) return points.Distinct().ToList();
        double maximum = 0; var index = 0;
        var first = points[0]; var last = points[^1];
        double dx = last.X - first.X; double dy = last.Y - first.Y;
        var lengthSquared = dx * dx + dy * dy;
        for (var i = 1; i < points.Count - 1; i++)
        {
            var point = points[i];
            // Clamping measures to the segment rather than the infinite line; when both ends
            // coincide, the distance is taken to the first point.
            var projection = lengthSquared == 0 ? 0 : Math.Clamp(((point.X - first.X) * dx + (point.Y - first.Y) * dy) / lengthSquared, 0, 1);
            var distance = Math.Sqrt(Math.Pow(point.X - first.X - projection * dx, 2) + Math.Pow(point.Y - first.Y - projection * dy, 2));
            if (distance > maximum) { maximum = distance; index = i; }
        }
        if (maximum <= tolerance) return [first, last];
        // The split point ends the left half and starts the right half, so one copy is removed.
        var left = Simplify(points.Take(index + 1).ToList(), tolerance); left.RemoveAt(left.Count - 1);
        left.AddRange(Simplify(points.Skip(index).ToList(), tolerance));
        return left;
    }
}
