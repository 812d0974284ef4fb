/*
 * Holds hatch patterns as line families of numbers and converts them between PAT text and objects.
 * Parse reads headers, directives and data lines, multiplying every value except the angle by the
 * file's unit factor, so stored lengths are in millimetres. It then validates each pattern and
 * rejects duplicate pairs of name and target. Transform and Export validate first; Transform edits
 * a deep copy and validates the result again, and Export writes millimetre units.
 */
using System.Text;

namespace Velrivia.WallsExchange;

/// <summary>AutoCAD hatch pattern: each grid is angle, origin X/Y and offset X/Y, then signed dash values; at most 128 numbers per grid.</summary>
public sealed class PatDefinition
{
    public string Name { get; set; } = "Sketch";
    public string Target { get; set; } = "Model";
    public string Source { get; set; } = "Sketch";
    public List<double[]> Grids { get; set; } = [];
    public void Validate()
    {
        // A comma or asterisk would not survive a round trip: Parse treats a leading asterisk as a
        // header and keeps only the text before the first comma as the name.
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 180 || Name.IndexOfAny(new[] { ',', '\r', '\n', '*' }) >= 0)
            throw new InvalidOperationException("Use a pattern name without commas, asterisks or newlines (maximum 180 characters).");
        if (Target is not ("Model" or "Drafting")) throw new InvalidOperationException("Choose Model or Drafting.");
        if (Grids is null || Grids.Count == 0 || Grids.Count > 512)
            throw new InvalidOperationException("A pattern needs 1–512 line families. Simplify the sketch if necessary.");
        foreach (var family in Grids)
        {
            // Each family needs the five base values, with no value beyond one billion in
            // magnitude. Index 4, the offset Y, must be at least 0.00001 in magnitude.
            if (family is null || family.Length < 5 || family.Length > 128 ||
                family.Any(value => !double.IsFinite(value) || Math.Abs(value) > 1_000_000_000) ||
                Math.Abs(family[4]) < 0.00001)
                throw new InvalidOperationException("Invalid PAT family: finite numbers and a nonzero offset are required.");
            // Dash values follow index 4. They must not all be near zero, and at least one must be
            // zero or positive. So 0,0,0,0,1,-2 fails, while 0,0,0,0,1,2,-1 passes.
            if (family.Length > 5 && (family.Skip(5).Sum(Math.Abs) <= 0.00001 || !family.Skip(5).Any(value => value >= 0)))
                throw new InvalidOperationException("A dashed family needs a visible dash and a positive repeat length.");
        }
    }
    /// <summary>
    /// Copies each array, so Transform's edits leave the source pattern untouched.
    /// </summary>
    public PatDefinition Copy() => new() { Name = Name, Target = Target, Source = Source, Grids = Grids.Select(x => x.ToArray()).ToList() };

    /// <summary>Returns a finite linear transform of the selected hatch. Scale 1 and rotation 0 preserve the pattern exactly.</summary>
    public PatDefinition Transform(double scale, double degrees)
    {
        Validate();
        if (!double.IsFinite(scale) || scale is < 0.01 || scale > 100 || !double.IsFinite(degrees)) throw new InvalidOperationException("Pattern scale must be 0.01–100 and rotation must be finite.");
        var pattern = Copy();
        double radians = degrees * Math.PI / 180;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        foreach (var grid in pattern.Grids)
        {
            double x = grid[1], y = grid[2];
            // The angle is shifted by the rotation and normalised into 0 to 360: 350 plus 30 gives
            // 20, and -10 plus 0 gives 350.
            grid[0] = ((grid[0] + degrees) % 360 + 360) % 360;
            // Every value after the angle is scaled, including offsets and dashes. The origin
            // entries are then overwritten from the saved x and y.
            for (int value = 1; value < grid.Length; value++) grid[value] *= scale;
            // The origin is rotated about zero and then scaled; offsets and dashes are only
            // scaled. An origin of (10, 0) with 90 degrees and scale 2 becomes about (0, 20).
            grid[1] = (x * cos - y * sin) * scale;
            grid[2] = (x * sin + y * cos) * scale;
        }
        // Revalidation catches values that scaling pushes out of range. For example, an offset of
        // 0.0005 at scale 0.01 becomes 0.000005, below the 0.00001 minimum.
        pattern.Validate();
        return pattern;
    }

    public string Export()
    {
        Validate();
        var text = new StringBuilder("; TORNERA PAT Studio\r\n;%VERSION=3.0\r\n;%UNITS=MM\r\n");
        text.Append('*').Append(Name).Append("\r\n;%TYPE=").Append(Target.ToUpperInvariant()).Append("\r\n");
        // G17 writes enough digits to read each double back exactly, and the invariant culture
        // keeps a period as the decimal mark, since commas separate fields.
        foreach (var grid in Grids) text.AppendLine(string.Join(",", grid.Select(x => x.ToString("G17", System.Globalization.CultureInfo.InvariantCulture))));
        return text.AppendLine().ToString();
    }
    public static List<PatDefinition> Parse(string text, string source = "Imported")
    {
        // The limit counts characters: 4,194,304 is 4 × 1024 × 1024.
        if (text is null || text.Length > 4_194_304) throw new InvalidOperationException("PAT files must be smaller than 4 MB.");
        // Without a UNITS directive, values are read as inches and multiplied by 25.4.
        var result = new List<PatDefinition>(); PatDefinition? current = null; double unitScale = 25.4; int line = 0;
        foreach (var raw in text.Split('\n'))
        {
            line++;
            // Trim removes the carriage return left over from splitting CRLF text on line feeds.
            var item = raw.Trim().TrimStart('\uFEFF');
            if (item.Length >= 4096) throw new InvalidOperationException($"PAT line {line} exceeds 4095 characters.");
            if (item.StartsWith(";%UNITS=", StringComparison.OrdinalIgnoreCase))
            {
                // Units must come before the first header, because values already read for earlier
                // patterns would keep the old factor.
                if (current is not null) throw new InvalidOperationException("Declare units before the first pattern.");
                var units = item[8..].Trim();
                unitScale = units.Equals("MM", StringComparison.OrdinalIgnoreCase) ? 1 :
                    units.Equals("INCH", StringComparison.OrdinalIgnoreCase) ? 25.4 : throw new InvalidOperationException("PAT units must be MM or INCH.");
                continue;
            }
            // TYPE sets the target of the most recent header only; headers without it keep the
            // Drafting default.
            if (item.StartsWith(";%TYPE=", StringComparison.OrdinalIgnoreCase)) { if (current is null) throw new InvalidOperationException("TYPE directive must follow a pattern header."); var type = item[7..].Trim(); current.Target = type.Equals("MODEL", StringComparison.OrdinalIgnoreCase) ? "Model" : type.Equals("DRAFTING", StringComparison.OrdinalIgnoreCase) ? "Drafting" : throw new InvalidOperationException("Unknown PAT target."); continue; }
            if (item.Length == 0 || item[0] == ';') continue;
            if (item[0] == '*')
            {
                if (result.Count >= 512) throw new InvalidOperationException("Maximum 512 patterns per file.");
                current = new PatDefinition { Name = item[1..].Split(',')[0].Trim(), Target = "Drafting", Source = source }; result.Add(current); continue;
            }
            if (current is null) throw new InvalidOperationException($"Missing PAT header on line {line}.");
            // Text after a semicolon on a data line is dropped as a comment.
            var fields = item.Split(';')[0].Split(',');
            var values = new double[fields.Length];
            // With INCH units, 45,0,0,0,0.125 is stored as 45, 0, 0, 0, 3.175; index 0 is an angle
            // and stays unscaled.
            for (int i = 0; i < values.Length; i++) { if (!double.TryParse(fields[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i])) throw new InvalidOperationException($"Invalid PAT number on line {line}."); if (i > 0) values[i] *= unitScale; }
            current.Grids.Add(values);
        }
        if (result.Count == 0) throw new InvalidOperationException("No PAT definitions found.");
        // Validation runs only after the whole file is read, so one bad pattern rejects the entire
        // file.
        foreach (var pattern in result) pattern.Validate();
        // Duplicates are exact, case-sensitive pairs of name and target, so the same name may
        // appear once as Model and once as Drafting.
        if (result.GroupBy(x => (x.Name, x.Target)).Any(g => g.Count() > 1)) throw new InvalidOperationException("Duplicate names in the PAT file.");
        return result;
    }
}
/// <summary>
/// Integer sketch coordinates. As record structs, points and edges compare by value.
/// </summary>
public readonly record struct SketchPoint(int X, int Y);
public readonly record struct SketchEdge(SketchPoint A, SketchPoint B);
