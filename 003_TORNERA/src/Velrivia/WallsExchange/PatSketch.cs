/*
 * Builds hatch families from edges drawn on a tile that is split into the same number of steps
 * each way, turns families into mortar-joint pairs and thins point strokes. Generate maps each
 * distinct grid edge to one repeating family, with a dash when the edge is shorter than its
 * repeat. WithJoints replaces families with two parallel copies, and both builders return a new
 * validated definition.
 */
namespace Velrivia.WallsExchange;
/// <summary>
/// In Generate, each coordinate is a grid index from 0 to the number of divisions.
/// </summary>
public readonly record struct SketchPoint(int X,int Y);
public readonly record struct SketchEdge(SketchPoint A,SketchPoint B);
public static class PatSketch
{
    public static PatDefinition WithJoints(PatDefinition source,double horizontal,double vertical,double inclined=0)
    {
        foreach(var v in new[]{horizontal,vertical,inclined})if(!double.IsFinite(v)||v<0||v>200)throw new InvalidOperationException("Joint widths must be 0–200 mm. Zero keeps a single sketch line.");
        source.Validate();var result=source.Copy();result.Grids.Clear();
        foreach(var grid in source.Grids)
        {
            // Official PAT dash vertices are real-world line coordinates. A visible
            // mortar gap must therefore be a second parallel hatch line, not a
            // dimensionless 50/50 PAT dash multiplied by the tile spacing.
            var angle=((grid[0]%180.0)+180.0)%180.0;
            // A normalised angle of 0 takes the horizontal width, 90 takes the vertical width and
            // any other angle takes the inclined width.
            var width=Math.Abs(angle)<0.0000001||Math.Abs(angle-180.0)<0.0000001?horizontal:Math.Abs(angle-90.0)<0.0000001?vertical:inclined;
            if(width==0){result.Grids.Add(grid.ToArray());continue;}
            // Metric PAT lines run in the opposite direction to a right-handed normal.
            var radians=grid[0]*Math.PI/180.0;
            // Each copy sits half the width from the centre line, so a width reaching the offset
            // would let a pair meet or cross its neighbours.
            if(width>=Math.Abs(grid[4]))throw new InvalidOperationException("Joint width must be smaller than the spacing between its repeated lines.");
            foreach(var dx in new[] {-0.5,0.5})
            {
                // Copies move half the width each way along the normal (-sin, cos), so angle 0
                // with width 10 moves y by -5 and +5.
                var moved=grid.ToArray();moved[1]-=Math.Sin(radians)*width*dx;moved[2]+=Math.Cos(radians)*width*dx;result.Grids.Add(moved);
            }
        }
        result.Validate();return result;
    }
    private static int Gcd(int a,int b){a=Math.Abs(a);b=Math.Abs(b);while(b!=0){(a,b)=(b,a%b);}return a;}
    public static PatDefinition Generate(string name,string target,double width,double height,int divisions,IEnumerable<SketchEdge> edges)
    {
        if(!double.IsFinite(width)||!double.IsFinite(height)||width<1||height<1||width>20000||height>20000||divisions<2||divisions>100)throw new InvalidOperationException("Use a 1–20000 mm tile and 2–100 grid divisions.");
        var result=new PatDefinition{Name=name,Target=target,Source="Sketch"};
        var seen=new HashSet<SketchEdge>();
        foreach(var e0 in edges)
        {
            var a=e0.A;var b=e0.B;
            // A hatch line is unsigned when repeated along its normal, so reversed
            // drag directions describe the same tile segment.
            if(a==b)continue;
            if(a.X<0||a.Y<0||b.X<0||b.Y<0||a.X>divisions||b.X>divisions||a.Y>divisions||b.Y>divisions)throw new InvalidOperationException("Sketch points must be inside the tile.");
            // Ordering the ends by X and then Y lets the set treat both drag directions as one
            // edge.
            if(a.X>b.X||a.X==b.X&&a.Y>b.Y)(a,b)=(b,a);
            if(!seen.Add(new(a,b)))continue;
            // g counts grid steps along the edge and (nx, ny) is its smallest whole step, so
            // (0,0)-(4,2) gives g 2 and step (2,1).
            int gx=b.X-a.X,gy=b.Y-a.Y,g=Gcd(gx,gy),nx=gx/g,ny=gy/g;
            int x=0,y=0;bool found=false;
            // Searches whole numbers x and y from -100 to 100 with nx*y - ny*x equal to 1, and
            // that tile offset supplies the shift between neighbouring lines.
            for(int u=-100;u<=100&&!found;u++)for(int v=-100;v<=100;v++)if(nx*v-ny*u==1){x=u;y=v;found=true;break;}
            if(!found)throw new InvalidOperationException("Cannot generate this grid direction.");
            // family is the distance after which the line repeats across whole tiles, so a 100 by
            // 100 tile with step (1,0) gives 100.
            var hx=nx*width;var hy=ny*height;var family=Math.Sqrt(hx*hx+hy*hy);
            // Keep the signed family offset before choosing the nearest representative.
            var wrapped=(x*width*hx+y*height*hy)/family;
            // Tile area divided by that repeat length gives the perpendicular spacing between
            // parallel lines.
            var spacing=width*height/family;
            // Reduces the shift to within half a repeat of zero, so in the 100 mm horizontal case,
            // where the search finds x -100 and y 1, the shift goes from -10000 to 0.
            wrapped-=Math.Round(wrapped/family)*family;
            // The dash is the edge's share of the repeat, so five steps of ten on a 100 mm tile
            // give a 50 dash and a 50 gap, written as -50.
            var segments=family*g/divisions;
            var gap=family-segments;
            var angle=Math.Atan2(hy,hx)*180.0/Math.PI;
            var originY=a.X*width/divisions;var originX=a.Y*height/divisions;
            // An edge spanning its full repeat leaves no gap and becomes a continuous five-value
            // family.
            result.Grids.Add(gap<1e-6?new[]{angle,originY,originX,wrapped,spacing}:new[]{angle,originY,originX,wrapped,spacing,segments,-gap});
        }
        result.Validate();return result;
    }
    public static List<SketchPoint> Simplify(IReadOnlyList<SketchPoint> points,double tolerance=1)
    {
        // With fewer than three points nothing can be removed, so only duplicates are dropped.
        if(points.Count<3)return points.Distinct().ToList();
        double maxDistance=0;int index=0;var start=points[0];var end=points[^1];
        double dx=end.X-start.X;double dy=end.Y-start.Y;var lengthSquared=dx*dx+dy*dy;
        for(int i=1;i<points.Count-1;i++)
        {
            var p=points[i];
            // The projection is clamped to the segment, and when both ends coincide each point is
            // measured from the start.
            var projection=lengthSquared==0?0:Math.Clamp(((p.X-start.X)*dx+(p.Y-start.Y)*dy)/lengthSquared,0,1);
            var d=Math.Sqrt(Math.Pow(p.X-start.X-projection*dx,2)+Math.Pow(p.Y-start.Y-projection*dy,2));
            if(d>maxDistance){maxDistance=d;index=i;}
        }
        if(maxDistance<=tolerance)return [start,end];
        // Splits at the farthest point and simplifies both halves, and the shared point is removed
        // from the left half so it appears once.
        var left=Simplify(points.Take(index+1).ToList(),tolerance);left.RemoveAt(left.Count-1);left.AddRange(Simplify(points.Skip(index).ToList(),tolerance));return left;
    }
}
