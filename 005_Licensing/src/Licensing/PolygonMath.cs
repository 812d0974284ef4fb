/*
 * Splits a wall face of the given width and height into a grid of module cells and turns each cell
 * into one or more polygon frames, according to the pattern. Each frame is then shrunk inward by
 * half the joint width to give the tile outline. BuildTiles validates the settings first, then
 * hands every piece to AddTile, which runs Inset and enforces a running cap on the tile count.
 * ClipPolygon cuts one polygon against another, one clip edge at a time. BowOffset gives a
 * sine-shaped depth for a point inside a tile's frame. The shoelace and cross-product formulas are
 * shared, and a winding sign is folded in so that either vertex order works.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Licensing;

internal readonly record struct Point2(double X, double Y)
{
    /// <summary>
    /// t = 0 returns from, t = 1 returns to, and t = 0.5 gives the midpoint; values outside 0..1
    /// extrapolate along the line.
    /// </summary>
    internal static Point2 Lerp(Point2 from, Point2 to, double t)
    {
        return new Point2(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
    }
}

internal static class Geometry
{
    /// <summary>
    /// Uses the shoelace sum with wraparound to the first vertex. For the square
    /// (0,0),(2,0),(2,2),(0,2) the terms are 0, 4, 4 and 0, so the area is 8 × 0.5 = 4. An empty
    /// list returns 0.
    /// </summary>
    internal static double Area(IReadOnlyList<Point2> polygon)
    {
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            Point2 next = polygon[(i + 1) % polygon.Count];
            sum += polygon[i].X * next.Y - next.X * polygon[i].Y;
        }
        return Math.Abs(sum) * .5;
    }

    /// <summary>
    /// Same sum without Abs: positive for counter-clockwise order in y-up axes and negative for
    /// clockwise, which callers use to pick a winding sign.
    /// </summary>
    internal static double SignedArea(IReadOnlyList<Point2> polygon)
    {
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            Point2 next = polygon[(i + 1) % polygon.Count];
            sum += polygon[i].X * next.Y - next.X * polygon[i].Y;
        }
        return sum * .5;
    }

    internal static List<Point2> ClipPolygon(IReadOnlyList<Point2> subject, IReadOnlyList<Point2> clip)
    {
        // Multiplying by this sign makes the clip interior the positive side of every edge,
        // whatever the clip's winding.
        var sign = SignedArea(clip) >= 0 ? 1 : -1;
        var current = subject.ToList();
        // Each clip edge acts as a half-plane, so the result is the true intersection only for a
        // convex clip. The loop stops early once nothing is left.
        for (int edge = 0; edge < clip.Count && current.Count > 0; edge++)
        {
            var start = clip[edge];
            var end = clip[(edge + 1) % clip.Count];
            var next = new List<Point2>();
            for (int i = 0; i < current.Count; i++)
            {
                var point = current[i];
                var following = current[(i + 1) % current.Count];
                double pointSide = Side(point, sign, start, end), followingSide = Side(following, sign, start, end);
                // The 1e-8 tolerance keeps points lying on the edge line.
                if (pointSide >= -0.00000001) next.Add(point);
                // A new point is added only when the two ends are strictly on opposite sides. For
                // sides 2 and -1, t = 2 / (2 + 1) = 2/3 of the way to the following point.
                if ((pointSide > 0.00000001 && followingSide < -0.00000001) || (pointSide < -0.00000001 && followingSide > 0.00000001)) next.Add(Point2.Lerp(point, following, pointSide / (pointSide - followingSide)));
            }
            current = next;
        }
        var result = new List<Point2>();
        // Drops consecutive points closer than 1e-6, then drops a last point that repeats the
        // first, so no zero-length edges remain.
        foreach (var point in current) if (result.Count == 0 || Distance(result[^1], point) > 0.000001) result.Add(point);
        if (result.Count > 1 && Distance(result[0], result[^1]) < 0.000001) result.RemoveAt(result.Count - 1);
        return result;
    }

    internal static double Distance(Point2 first, Point2 second) => Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));

    internal static List<Tile> BuildTiles(double width, double height, TileSettings settings)
    {
        settings.Validate();
        // Checked after Validate, so module sizes are already known to be in range.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 || width > 10000000 || height > 10000000) throw new InvalidOperationException("가로/세로 길이는 유한한 양의 숫자여야 합니다.");
        double moduleWidth = settings.ModuleWidth, moduleHeight = settings.ModuleHeight;
        // Rounding up covers the whole face. A 1300-wide face with 600 modules gives 3 columns,
        // reaching 1800; pieces are not trimmed here.
        int columns = (int)Math.Ceiling(width / moduleWidth), rows = (int)Math.Ceiling(height / moduleHeight);
        // Checked before any tile is built; the product is computed in double so it cannot
        // overflow int.
        if ((double)columns * rows > 4000) throw new InvalidOperationException("계산 셀이 4,000개를 넘습니다. 설치 면을 모듈보다 크게 분할하거나 모듈 치수를 키워 주세요.");
        var tiles = new List<Tile>();
        for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++)
            {
                double x = column * moduleWidth, y = row * moduleHeight;
                var corners = new Point2[] { new Point2(x, y), new Point2(x + moduleWidth, y), new Point2(x + moduleWidth, y + moduleHeight), new Point2(x, y + moduleHeight) };
                // The corner 0 to corner 2 diagonal makes parts 1 and 2, each half the cell.
                if (settings.Pattern == "SplitTriangle") { AddTile(row, column, 1, new[] { corners[0], corners[1], corners[2] }, tiles, settings); AddTile(row, column, 2, new[] { corners[0], corners[2], corners[3] }, tiles, settings); }
                else if (settings.Pattern == "Diamond")
                {
                    // Part 0 is centred on the cell's bottom-edge midpoint and reaches half a
                    // module below it. Part 1 is centred on the left-edge midpoint and reaches
                    // half a module left of it.
                    AddTile(row, column, 0, new[] { new Point2(x + moduleWidth / 2, y - moduleHeight / 2), new Point2(x + moduleWidth, y), new Point2(x + moduleWidth / 2, y + moduleHeight / 2), new Point2(x, y) }, tiles, settings);
                    AddTile(row, column, 1, new[] { new Point2(x, y), new Point2(x + moduleWidth / 2, y + moduleHeight / 2), new Point2(x, y + moduleHeight), new Point2(x - moduleWidth / 2, y + moduleHeight / 2) }, tiles, settings);
                    // The last column and the last row add diamonds centred on the right and top
                    // edge midpoints, closing the far borders.
                    if (column == columns - 1) AddTile(row, column, 2, new[] { new Point2(x + moduleWidth, y), new Point2(x + moduleWidth * 1.5, y + moduleHeight / 2), new Point2(x + moduleWidth, y + moduleHeight), new Point2(x + moduleWidth / 2, y + moduleHeight / 2) }, tiles, settings);
                    if (row == rows - 1) AddTile(row, column, 3, new[] { new Point2(x + moduleWidth / 2, y + moduleHeight / 2), new Point2(x + moduleWidth, y + moduleHeight), new Point2(x + moduleWidth / 2, y + moduleHeight * 1.5), new Point2(x, y + moduleHeight) }, tiles, settings);
                }
                else AddTile(row, column, 0, corners, tiles, settings);
            }
        return tiles;
    }

    /// <summary>
    /// u and v are the point's clamped position within the frame's bounding box. Sin(πu) is 0 at
    /// the sides and 1 at the centre. At u = v = 0.5 the offset is Bow; at u = 0.25 with DoubleBow
    /// off it is Bow × 0.707.
    /// </summary>
    internal static double BowOffset(Point2 point, Tile tile, TileSettings settings)
    {
        double minX = tile.Frame.Min(p => p.X), maxX = tile.Frame.Max(p => p.X), minY = tile.Frame.Min(p => p.Y), maxY = tile.Frame.Max(p => p.Y);
        double u = Math.Clamp((point.X - minX) / (maxX - minX), 0, 1), v = Math.Clamp((point.Y - minY) / (maxY - minY), 0, 1);
        return settings.Bow * Math.Sin(Math.PI * u) * (settings.DoubleBow ? Math.Sin(Math.PI * v) : 1);
    }

    /// <summary>
    /// This is the cross product of the edge and the point vector. After the sign is applied,
    /// positive means inside.
    /// </summary>
    static double Side(Point2 point, int sign, Point2 start, Point2 end) => sign * ((end.X - start.X) * (point.Y - start.Y) - (end.Y - start.Y) * (point.X - start.X));

    /// <summary>
    /// Moves each edge inward by Joint / 2 along its normal, then intersects neighbouring moved
    /// edges to get the new corners. A 600 square with Joint 10 becomes a 590 square.
    /// </summary>
    static Point2[] Inset(Point2[] frame, TileSettings settings)
    {
        if (settings.Joint == 0) return frame.ToArray();
        var edges = new List<(Point2 Start, Point2 End)>();
        var sign = SignedArea(frame) >= 0 ? 1 : -1;
        for (int i = 0; i < frame.Length; i++)
        {
            var start = frame[i];
            var end = frame[(i + 1) % frame.Length];
            // (-dy, dx) is the left normal, which points inward for counter-clockwise order; the
            // sign flips it for clockwise frames.
            double length = Distance(start, end), dx = -(end.Y - start.Y) / length * settings.Joint * .5 * sign, dy = (end.X - start.X) / length * settings.Joint * .5 * sign;
            edges.Add((new Point2(start.X + dx, start.Y + dy), new Point2(end.X + dx, end.Y + dy)));
        }
        var outline = new Point2[frame.Length];
        for (int i = 0; i < frame.Length; i++)
        {
            var previous = edges[(i + frame.Length - 1) % frame.Length];
            var current = edges[i];
            // t is the parameter along the previous moved edge where it meets the current moved
            // edge's line.
            double previousX = previous.End.X - previous.Start.X, previousY = previous.End.Y - previous.Start.Y, currentX = current.End.X - current.Start.X, currentY = current.End.Y - current.Start.Y, t = ((current.Start.X - previous.Start.X) * currentY - (current.Start.Y - previous.Start.Y) * currentX) / (previousX * currentY - previousY * currentX);
            outline[i] = new Point2(previous.Start.X + t * previousX, previous.Start.Y + t * previousY);
        }
        // Outlines under 1 square unit are rejected, including ones collapsed by a wide joint.
        if (SignedArea(outline) * sign < 1) throw new InvalidOperationException("줄눈 폭이 과도하여 현행 모듈이 유효한 형상을 만들지 못합니다.");
        return outline;
    }

    /// <summary>
    /// Keeps both the inset outline and the untouched frame. The cap is tested after adding, so the
    /// throw happens on the 6001st tile.
    /// </summary>
    static void AddTile(int row, int column, int part, Point2[] frame, List<Tile> tiles, TileSettings settings)
    {
        tiles.Add(new Tile(row, column, part, Inset(frame, settings), frame));
        if (tiles.Count > 6000) throw new InvalidOperationException("유효 계산 결과가 6,000개를 넘어 중단합니다. 입력을 확인해 주세요.");
    }
}
