/*
 * Holds a named hatch pattern as a list of numeric line families and converts it to and from PAT
 * text. Parse turns text into definitions with lengths in millimetres, and Export writes one back
 * under a millimetre header, so lengths keep their values. Validate runs on entry and exit of
 * Transform, Export and Parse. Each family array holds an angle in degrees, origin x, origin y,
 * shift along the line and offset between lines, then optional dash and gap lengths.
 */
using System.Globalization;
using System.Text;
namespace Velrivia.WallsExchange;
public sealed class PatDefinition
{
    public string Name {get;set;}="Sketch";
    public string Target {get;set;}="Model"; // Model or Drafting
    public string Source {get;set;}="Sketch";
    public List<double[]> Grids {get;set;}=new();
    public void Validate()
    {
        // Commas, asterisks and newlines are refused because Export writes the name after an
        // asterisk on its own line, and Parse cuts a header name at the first comma.
        if(string.IsNullOrWhiteSpace(Name)||Name.Length>180||Name.IndexOfAny([',','\r','\n','*'])>=0)throw new InvalidOperationException("Use a pattern name without commas, asterisks or newlines (maximum 180 characters).");
        if(Target!="Model"&&Target!="Drafting")throw new InvalidOperationException("Choose Model or Drafting.");
        if(Grids==null||Grids.Count==0||Grids.Count>512)throw new InvalidOperationException("A pattern needs 1–512 line families. Simplify the sketch if necessary.");
        foreach(var g in Grids)
        {
            // Index 4 is the offset between repeated lines, and zero is refused there.
            if(g==null||g.Length<5||g.Length>128||g.Any(x=>!double.IsFinite(x)||Math.Abs(x)>1000000000.0)||Math.Abs(g[4])<0.00001)throw new InvalidOperationException("Invalid PAT family: finite numbers and a nonzero offset are required.");
            // Negative values are gaps, so at least one dash of zero or more is needed, and the
            // dash values must not all be zero.
            if(g.Length>5&&(g.Skip(5).Sum(Math.Abs)<=0.00001||!g.Skip(5).Any(x=>x>=0)))throw new InvalidOperationException("A dashed family needs a visible dash and a positive repeat length.");
        }
    }
    public PatDefinition Copy()=>new(){Name=Name,Target=Target,Source=Source,Grids=Grids.Select(x=>x.ToArray()).ToList()};
    public PatDefinition Transform(double scale,double degrees)
    {
        Validate();
        if(!double.IsFinite(scale)||scale<0.01||scale>100.0||!double.IsFinite(degrees))throw new InvalidOperationException("Pattern scale must be 0.01–100 and rotation must be finite.");
        var p=Copy();
        var radians=degrees*Math.PI/180.0;
        var cos=Math.Cos(radians);
        var sin=Math.Sin(radians);
        foreach(var grid in p.Grids)
        {
            var dx=grid[1];
            var dy=grid[2];
            // The angle wraps into 0–360 even for negative input: 350 plus 20 gives 10, and -30
            // gives 330.
            grid[0]=((grid[0]+degrees)%360.0+360.0)%360.0;
            // Shift, offset and dashes lie along or across the line, so they are only scaled and
            // not rotated.
            for(int i=1;i<grid.Length;i++)grid[i]*=scale;
            // The origin is rotated about zero from the saved unscaled values, which replaces the
            // scaled copies the loop wrote.
            grid[1]=(dx*cos-dy*sin)*scale;
            grid[2]=(dx*sin+dy*cos)*scale;
        }
        // A second check catches values that scaling pushed out of range, such as an offset shrunk
        // below the minimum.
        p.Validate();
        return p;
    }
    public string Export()
    {
        Validate();
        var b=new StringBuilder("; TORNERA PAT Studio\r\n;%VERSION=3.0\r\n;%UNITS=MM\r\n*").Append(Name).Append("\r\n;%TYPE=").Append(Target.ToUpperInvariant()).Append("\r\n");
        // G17 with the invariant culture keeps full double precision and a dot decimal separator,
        // so commas only separate fields.
        foreach(var g in Grids)b.AppendLine(string.Join(",",g.Select(x=>x.ToString("G17",CultureInfo.InvariantCulture))));
        return b.AppendLine().ToString();
    }
    public static List<PatDefinition> Parse(string text,string source="Imported")
    {
        // Official format: header, family angle,x,y,delta[,dash,gap...]; coordinates are mm here.
        if(text==null||text.Length>4*1024*1024)throw new InvalidOperationException("PAT files must be smaller than 4 MB.");
        var result=new List<PatDefinition>(); PatDefinition cur=null;
        // Lengths are treated as inches when no units line comes before the first header.
        var unit=25.4; var line=0;
        foreach(var raw in text.Split('\n')){
            line++;
            var s=raw.Trim().TrimStart('\uFEFF');
            if(s.Length>=4096)throw new InvalidOperationException($"PAT line {line} exceeds 4095 characters.");
            if(s.StartsWith(";%UNITS=",StringComparison.OrdinalIgnoreCase))
            {
                // Units are only valid before the first pattern.
                if(cur!=null)throw new InvalidOperationException("Declare units before the first pattern.");
                var u=s.Substring(8).Trim();unit=u.Equals("MM",StringComparison.OrdinalIgnoreCase)?1:u.Equals("INCH",StringComparison.OrdinalIgnoreCase)?25.4:throw new InvalidOperationException("PAT units must be MM or INCH.");
                continue;
            }
            if(s.StartsWith(";%TYPE=",StringComparison.OrdinalIgnoreCase)){
                // TYPE belongs to the current definition. If one file contains multiple
                // patterns, silently applying the last TYPE to every pattern is wrong.
                if(cur==null)throw new InvalidOperationException("TYPE directive must follow a pattern header.");
                var t=s.Substring(7).Trim();
                cur.Target=t.Equals("MODEL",StringComparison.OrdinalIgnoreCase)?"Model":t.Equals("DRAFTING",StringComparison.OrdinalIgnoreCase)?"Drafting":throw new InvalidOperationException("Unknown PAT target.");
                continue;
            }
            if(s.Length==0||s.StartsWith(';'))continue;
            if(s.StartsWith('*')){
                // Bound the work accepted before allocating more definitions.
                if(result.Count>=512)throw new InvalidOperationException("Maximum 512 patterns per file.");
                // Each header starts a Drafting pattern until a TYPE line follows, and any text
                // after the first comma is dropped.
                cur=new(){Name=s[1..].Split(',')[0].Trim(),Target="Drafting",Source=source};result.Add(cur);continue;
            }
            if(cur==null)throw new InvalidOperationException($"Missing PAT header on line {line}.");
            // Text after a semicolon is a trailing comment and is ignored.
            var parts=s.Split(';')[0].Split(',');var values=new double[parts.Length];
            for(int i=0;i<values.Length;i++){
                if(!double.TryParse(parts[i].Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out values[i]))throw new InvalidOperationException($"Invalid PAT number on line {line}.");
                // Index 0 is the angle and stays in degrees, while every other value becomes
                // millimetres, so 1 in an inch file becomes 25.4.
                if(i>0)values[i]*=unit;
            }
            cur.Grids.Add(values);
        }
        if(result.Count==0)throw new InvalidOperationException("No PAT definitions found.");
        foreach(var x in result)x.Validate();
        // A name may appear once as Model and once as Drafting, and only a repeat of both together
        // is refused.
        if(result.GroupBy(x=>(x.Name,x.Target)).Any(g=>g.Count()>1))throw new InvalidOperationException("Duplicate names in the PAT file.");
        return result;
    }
}
