/*
 * Holds a hatch pattern as a name, a model or drafting target, a source label and numeric line
 * arrays, and converts it to and from pattern-file text. Parse reads text into definitions,
 * Transform returns a scaled and rotated copy, and Export writes one back out. Each of the three
 * runs Validate, so all of them enforce the same limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Velrivia.WallsExchange;

public sealed class PatDefinition
{
    public string Name { get; set; } = "Created in Velrivia";
    public string Target { get; set; } = PatTypes.Model;
    public string Source { get; set; } = "Created in Velrivia";
    public List<double[]> Grids { get; set; } = new();

    public void Validate()
    {
        // Export writes the name after an asterisk on the header line, and Parse cuts the name at
        // the first comma, so commas, asterisks and line breaks are rejected.
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 180 || Name.IndexOfAny(new[] { ',', '\r', '\n', '*' }) >= 0)
            throw new InvalidOperationException("Pattern name is not valid.");
        if (Target is not (PatTypes.Model or PatTypes.Drafting))
            throw new InvalidOperationException("Unsupported pattern type.");
        if (Grids == null || Grids.Count == 0 || Grids.Count > 512)
            throw new InvalidOperationException("Pattern must contain between 1 and 512 lines.");
        foreach (var grid in Grids)
        {
            // Each line needs the five leading values, at most 128 values in all, every value
            // finite, and a nonzero repeat spacing at index 4.
            if (grid == null || grid.Length is < 5 or > 128 || grid.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1e9) ||
                Math.Abs(grid[4]) < 0.00001)
                throw new InvalidOperationException("Pattern contains an invalid hatch line.");
            // Dash values from index 5 on must not sum to zero in absolute value and need at least
            // one nonnegative entry.
            if (grid.Length > 5 && (grid.Skip(5).Sum(Math.Abs) <= 0.00001 || !grid.Skip(5).Any(v => v >= 0)))
                throw new InvalidOperationException("Pattern contains an invalid dash definition.");
        }
    }

    /// <summary>
    /// Each line gets a new array, so changes to the copy never reach this definition.
    /// </summary>
    public PatDefinition Copy() => new() { Name = Name, Target = Target, Source = Source, Grids = Grids.Select(g => g.ToArray()).ToList() };
    public PatDefinition Transform(double scale, double degrees)
    {
        Validate();
        if (!double.IsFinite(scale) || scale < 0.01 || scale > 100 || !double.IsFinite(degrees)) throw new InvalidOperationException("Pattern transform values are invalid.");
        var result = Copy();
        var rad = degrees * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        foreach (var grid in result.Grids)
        {
            var x = grid[1];
            var y = grid[2];
            // Wraps the angle into 0..360 even for negative sums: 30 plus -90 gives (-60 % 360 +
            // 360) % 360 = 300.
            grid[0] = ((grid[0] + degrees) % 360 + 360) % 360;
            // Scales every value after the angle; indexes 1 and 2 are then recomputed from the
            // saved originals, so the origin is rotated about (0,0) and scaled once.
            for (var i = 1; i < grid.Length; i++) grid[i] *= scale;
            grid[1] = (x * cos - y * sin) * scale;
            grid[2] = (x * sin + y * cos) * scale;
        }
        result.Validate();
        return result;
    }

    public string Export()
    {
        Validate();
        var sb = new StringBuilder("#VELRIVIA .pat\n#UNITS MM\n");
        sb.Append('*').Append(Name).Append(", ").Append(Target.ToUpperInvariant()).Append('\n');
        sb.Append("#TYPE ").Append(Target == PatTypes.Model ? "MODEL" : "DRAFT").Append('\n');
        // Invariant culture keeps a locale's decimal comma from splitting a value.
        foreach (var g in Grids) sb.AppendLine(string.Join(",", g.Select(v => v.ToString("0.#####", CultureInfo.InvariantCulture))));
        return sb.AppendLine().ToString();
    }

    /// <summary>
    /// Reads line by line with a running current pattern: an asterisk line starts one, and number
    /// lines add to it. Validation and the duplicate name/type check run only after the whole text
    /// is read, so one bad pattern rejects the whole file.
    /// </summary>
    public static List<PatDefinition> Parse(string text, string source = "Imported")
    {
        if (text == null || text.Length > 4 * 1024 * 1024) throw new InvalidOperationException("Pattern content is too large.");
        var result = new List<PatDefinition>();
        PatDefinition current = null;
        // Values after the angle are multiplied by this factor; it stays 25.4 unless a #UNITS line
        // selects mm.
        var factor = 25.4;
        var lineNumber = 0;
        foreach (var rawLine in text.Split('\n'))
        {
            lineNumber++;
            // Trim drops the carriage return left by Windows line endings, and a leading byte
            // order mark is also removed.
            var line = rawLine.Trim().TrimStart('\uFEFF');
            if (line.Length >= 4096) throw new InvalidOperationException($"Pattern line {lineNumber} is too long.");
            if (line.StartsWith("#UNITS", StringComparison.OrdinalIgnoreCase))
            {
                if (current != null) throw new InvalidOperationException("#UNITS must appear before pattern data.");
                var units = line[6..].Trim();
                factor = units.Equals("mm", StringComparison.OrdinalIgnoreCase) ? 1.0 :
                    units.Equals("ft", StringComparison.OrdinalIgnoreCase) ? 25.4 :
                    throw new InvalidOperationException("Pattern units must be mm or ft.");
                continue;
            }
            if (line.StartsWith("#TYPE", StringComparison.OrdinalIgnoreCase))
            {
                if (current == null) throw new InvalidOperationException("#TYPE requires an active pattern.");
                var typeName = line[5..].Trim();
                current.Target = typeName.Equals("MODEL", StringComparison.OrdinalIgnoreCase) ? PatTypes.Model :
                    typeName.Equals("DRAFT", StringComparison.OrdinalIgnoreCase) ? PatTypes.Drafting :
                    throw new InvalidOperationException("Pattern type must be MODEL or DRAFT.");
                continue;
            }
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('*'))
            {
                if (result.Count >= 512) throw new InvalidOperationException("Pattern file contains more than 512 patterns.");
                // A new pattern counts as drafting until a #TYPE line follows it.
                current = new PatDefinition { Name = line[1..].Split(',')[0].Trim(), Target = PatTypes.Drafting, Source = source };
                result.Add(current);
                continue;
            }
            if (current == null) throw new InvalidOperationException($"Pattern line {lineNumber} appears before the first pattern definition.");
            var parts = line.Split(';')[0].Split(',');
            var values = new double[parts.Length];
            for (var i = 0; i < values.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) throw new InvalidOperationException($"Pattern line {lineNumber} contains invalid numbers.");
                // With the default factor an offset of 2 becomes 50.8, while the angle at index 0
                // is left as is.
                if (i > 0) values[i] *= factor;
            }
            current.Grids.Add(values);
        }
        if (result.Count == 0) throw new InvalidOperationException("No valid pattern definitions were found.");
        foreach (var pat in result) pat.Validate();
        if (result.GroupBy(p => (p.Name, p.Target)).Any(g => g.Count() > 1)) throw new InvalidOperationException("Duplicate pattern name/type pairs were found.");
        return result;
    }
}
