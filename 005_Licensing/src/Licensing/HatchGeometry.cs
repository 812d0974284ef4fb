/*
 * Converts hatch pattern definitions into line segments clipped to a rectangle and renders them
 * into a frozen WPF brush. It also decides where definitions are loaded from and saved to. Each
 * grid of a definition is a family of parallel lines. The enumerator projects the rectangle onto
 * the family's normal to pick the lines that can cross it, clips each line, splits it into dashes,
 * and throws once fixed caps are exceeded. The library merges embedded, plug-in and per-user
 * definitions and keeps the first of any duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Velrivia.WallsExchange;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Messages = Resources.Messages;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace Licensing;

internal static class HatchGeometry
{
    /// <summary>
    /// Cap on segments yielded by one enumeration, counted across all grids; exceeding it throws
    /// instead of truncating.
    /// </summary>
    internal const int MaxSegments = 60_000;

    /// <summary>Превращает координаты семейства в прямые отрезки.</summary>
    internal static IEnumerable<(Point Start, Point End)> EnumerateHatchSegments(PatDefinition definition, Rect rect)
    {
        // Both counters span all grids of the definition, so the caps limit the whole pattern, not
        // each grid.
        int emitted = 0;
        int visitedLines = 0;
        foreach (double[] grid in definition.Grids)
        {
            // Each grid holds, at indices 0 to 4, the angle in degrees, origin x and y, shift
            // along the line and spacing between lines, followed by optional dash values.
            double angleRadians = grid[0] * Math.PI / 180d;
            double cos = Math.Cos(angleRadians), sin = Math.Sin(angleRadians);
            // (nx, ny) is the unit normal to the lines; line k lies at normal coordinate offset +
            // k * grid[4].
            double nx = -sin, ny = cos;
            Point[] rectCorners = [new(rect.Left, rect.Top), new(rect.Right, rect.Top), new(rect.Right, rect.Bottom), new(rect.Left, rect.Bottom)];
            double offset = grid[1] * nx + grid[2] * ny;
            double minCoordinate = rectCorners.Min(point => point.X * nx + point.Y * ny);
            double maxCoordinate = rectCorners.Max(point => point.X * nx + point.Y * ny);
            // Example: angle 0, origin (0,0), spacing 2 and a 10 by 10 rectangle give normal
            // coordinates 0 to 10 and indices 0 to 5, so six lines at y = 0, 2, ..., 10. Min and
            // Max below keep the range ordered when the spacing is negative.
            double firstIndex = (minCoordinate - offset) / grid[4];
            double lastIndex = (maxCoordinate - offset) / grid[4];
            // The 1e-7 slack keeps lines that lie exactly on a rectangle edge despite rounding.
            long fromIndex = (long)Math.Ceiling(Math.Min(firstIndex, lastIndex) - 1.0e-7);
            long toIndex = (long)Math.Floor(Math.Max(firstIndex, lastIndex) + 1.0e-7);
            if (toIndex - fromIndex > 12_000) throw new InvalidOperationException(Messages.PatternTooManyLines());
            double dashPeriod = grid.Skip(5).Sum(Math.Abs);
            for (long line = fromIndex; line <= toIndex; line++)
            {
                if (++visitedLines > 200_000) throw new InvalidOperationException(Messages.PatternTooManyLineSteps());
                // Each step moves the anchor by the shift along the line plus the spacing along
                // the normal, so successive lines are staggered by grid[3].
                double anchorX = grid[1] + line * (grid[3] * cos + grid[4] * nx);
                double anchorY = grid[2] + line * (grid[3] * sin + grid[4] * ny);
                // Parameters are distances along (cos, sin) from the anchor. The two slab tests
                // narrow the infinite range to the part inside the rectangle and skip the line
                // when it misses.
                var interval = new ParameterRange { EntryParameter = double.NegativeInfinity, ExitParameter = double.PositiveInfinity };
                if (!SlabIntersection(anchorX, cos, rect.Left, rect.Right, ref interval) || !SlabIntersection(anchorY, sin, rect.Top, rect.Bottom, ref interval)) continue;
                // A grid with no dash values is a solid line, yielded as one clipped segment.
                if (grid.Length == 5)
                {
                    if (++emitted > MaxSegments) throw new InvalidOperationException(Messages.PatternTooManySegments());
                    yield return (new(anchorX + interval.EntryParameter * cos, anchorY + interval.EntryParameter * sin), new(anchorX + interval.ExitParameter * cos, anchorY + interval.ExitParameter * sin));
                    continue;
                }
                // The dash cycle repeats over every period that overlaps the clipped range.
                // Rounding outward may add a cycle whose pieces then clip to nothing.
                long firstDash = (long)Math.Floor(interval.EntryParameter / dashPeriod), lastDash = (long)Math.Ceiling(interval.ExitParameter / dashPeriod);
                if (lastDash - firstDash > 12_000) throw new InvalidOperationException(Messages.PatternTooManyDashes());
                for (long dash = firstDash; dash <= lastDash; dash++)
                {
                    double cursor = dash * dashPeriod;
                    // Точки нулевой длины рисуем минимальным видимым отрезком.
                    for (int token = 5; token < grid.Length; token++)
                    {
                        double span = Math.Abs(grid[token]);
                        // Non-negative values draw and negative values leave a gap; both advance
                        // the cursor by their absolute length. Example: dashes 0.5 and -0.25 give
                        // period 0.75, drawing [0, 0.5] and then moving on to 0.75.
                        if (grid[token] >= 0.0)
                        {
                            double start = Math.Max(interval.EntryParameter, cursor), end = Math.Min(interval.ExitParameter, cursor + Math.Max(span, 0.04));
                            if (end > start)
                            {
                                if (++emitted > MaxSegments) throw new InvalidOperationException(Messages.PatternTooManySegments());
                                yield return (new(anchorX + start * cos, anchorY + start * sin), new(anchorX + end * cos, anchorY + end * sin));
                            }
                        }
                        cursor += span;
                    }
                }
            }
        }

        // Clips the line against one axis-aligned slab. A direction near zero means the line runs
        // parallel to the slab, so the line is kept only if its coordinate lies within the bounds,
        // and the range is left unchanged. Otherwise the entry and exit parameters are intersected
        // with the range, which becomes empty when entry exceeds exit.
        static bool SlabIntersection(double a, double direction, double min, double max, ref ParameterRange interval)
        {
            const double eps = 1.0e-7;
            if (Math.Abs(direction) < 1e-12) return a >= min - eps && a <= max + eps;
            double t1 = (min - a) / direction, t2 = (max - a) / direction;
            interval.EntryParameter = Math.Max(interval.EntryParameter, Math.Min(t1, t2));
            interval.ExitParameter = Math.Min(interval.ExitParameter, Math.Max(t1, t2));
            return interval.EntryParameter <= interval.ExitParameter;
        }
    }

    /// <summary>
    /// Renders the background and the pattern's segments for a width by height tile into a
    /// DrawingBrush stretched to fill its target. Any cap exception from the enumerator propagates
    /// out, and no brush is returned.
    /// </summary>
    internal static DrawingBrush CreateHatchBrush(PatDefinition definition, double width, double height,
        Brush fill, Brush? strokeBrush = null)
    {
        var rect = new Rect(0, 0, width, height);
        var group = new DrawingGroup();
        using (DrawingContext context = group.Open())
        {
            context.PushClip(new RectangleGeometry(rect));
            context.DrawRectangle(fill, null, rect);
            // Line thickness scales with the larger side, so 1400 by 700 gives 2.0, but it never
            // drops below 0.08.
            var stroke = new Pen(strokeBrush ?? Brushes.DimGray, Math.Max(0.08, Math.Max(width, height) / 700.0));
            var geometry = new StreamGeometry();
            using (StreamGeometryContext stream = geometry.Open())
                foreach (var segment in EnumerateHatchSegments(definition, rect))
                {
                    // Pattern y grows upward, so it is flipped against the height to match WPF's
                    // downward y axis. Each segment is its own open, unfilled figure.
                    stream.BeginFigure(new(segment.Start.X, height - segment.Start.Y), false, false);
                    stream.LineTo(new(segment.End.X, height - segment.End.Y), true, false);
                }
            // Freezing makes the geometry, drawing and brush immutable, so they can be shared
            // across threads.
            geometry.Freeze();
            context.DrawGeometry(null, stroke, geometry);
            context.Pop();
        }
        group.Freeze();
        var brush = new DrawingBrush(group) { Stretch = Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Picks a tile size three times the largest of each grid's spacing and dash period, clamped to
    /// 1 through 20,000. Example: spacing 2 with dashes 0.5 and -0.25 gives max(2, 0.75) * 3 = 6. A
    /// definition with no grids makes Max throw.
    /// </summary>
    internal static double ComputeHatchScale(PatDefinition definition)
        => Math.Clamp(definition.Grids.Max(grid =>
               Math.Max(Math.Abs(grid[4]), grid.Length > 5 ? grid.Skip(5).Sum(Math.Abs) : Math.Abs(grid[4]))) * 3.0,
            1.0, 20_000.0);

    private struct ParameterRange
    {
        public double EntryParameter;
        public double ExitParameter;
    }
}

/// <summary>Физический адрес встроенных паттернов: эталоны выпуска и пользовательские расширения.</summary>
internal static class PatternLibrary
{
    /// <summary>
    /// Per-user pattern folder under local application data; it is recomputed on each access and
    /// may not exist yet.
    /// </summary>
    internal static string UserFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.WallsExchange(), Messages.ExchangeAssets(), Messages.DataFolderName());

    /// <summary>
    /// Collects definitions in a fixed order: embedded resources, then the two plug-in paths, then
    /// at most 512 matching files from the user folder. Failures reading plug-in or user files
    /// become warnings made of the file name, a separator and the message. Failures in embedded
    /// resources are not caught.
    /// </summary>
    internal static List<PatDefinition> LoadPatterns(string pluginFolder, List<string> warnings)
    {
        var all = new List<PatDefinition>();
        Assembly assembly = typeof(PatternLibrary).Assembly;
        foreach (string resource in assembly.GetManifestResourceNames().Where(name => name.EndsWith(Messages.PatExtension(), StringComparison.OrdinalIgnoreCase) && name.Contains(Messages.PatternResourceMarker())))
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
            all.AddRange(PatDefinition.Parse(reader.ReadToEnd(), Messages.WallsExchange()));
        }
        // Each combined path is handed to Scan, which reads it only if it exists as a file.
        foreach (string sub in new[] { Messages.PatternHatchsCanalization(), Messages.PatternHatchsDevelopmentCanalization() })
            Scan(Path.Combine(pluginFolder, Messages.PatternAssetsFolder(), sub), Messages.PatternHatchsCatalog());
        if (Directory.Exists(UserFolder))
            foreach (string file in Directory.EnumerateFiles(UserFolder, Messages.UserPatternSearchMask()).Take(512))
                Scan(file, Messages.PatternHatchsLocal());
        // Duplicates share source, target, name and exported text. GroupBy keeps the first, so
        // earlier sources win, and the result is sorted by source and then by name.
        return all.GroupBy(d => $"{d.Source}{Messages.PatternKeySeparator()}{d.Target}{Messages.PatternKeySeparator()}{d.Name}{Messages.PatternKeySeparator()}{d.Export()}").Select(g => g.First())
            .OrderBy(d => d.Source).ThenBy(d => d.Name).ToList();

        // A file that does not exist is skipped without a warning.
        void Scan(string file, string source)
        {
            try { if (File.Exists(file)) all.AddRange(PatDefinition.Parse(File.ReadAllText(file), source)); }
            catch (Exception ex) { warnings.Add($"{Path.GetFileName(file)}{Messages.WarningSeparator()}{ex.Message}"); }
        }
    }

    /// <summary>Новый импортированный паттерн сохраняется только с канонической SHA-привязкой.
    /// Имя файла не создаётся от Revit-имени: пользовательское имя остаётся данными внутри файла.</summary>
    internal static void SavePattern(PatDefinition definition)
    {
        // Validation runs before any folder or file is touched.
        definition.Validate();
        Directory.CreateDirectory(UserFolder);
        string text = definition.Export();
        // The name uses the first 16 upper-case hex digits of the SHA-256 of the UTF-8 export.
        // Identical text therefore always maps to the same file, and a repeated save writes
        // nothing.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).Substring(0, 16);
        string target = Path.Combine(UserFolder, $"{Messages.UserPatternPrefix()}{hash}{Messages.PatExtension()}");
        if (!File.Exists(target)) File.WriteAllText(target, text, System.Text.Encoding.UTF8);
    }
}
