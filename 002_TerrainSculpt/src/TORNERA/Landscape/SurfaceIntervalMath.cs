/*
 * Finds the part of a plan segment from A to B that lies inside a triangle, as a parameter range
 * from 0 at A to 1 at B. It also checks whether a set of such ranges covers the whole segment.
 */
namespace TORNERA.Landscape;

public static class SurfaceIntervalMath
{
    public static bool Triangle(double ax,double ay,double bx,double by,double x,double y,double ux,double uy,double vx,double vy,out double start,out double end)
    {
        double det=ux*vy-uy*vx;start=0;end=1;if(Math.Abs(det)<1e-12)return false;
        // Cramer's rule gives each endpoint's coordinates (p,q) along edges u and v; a point is
        // inside when p, q and 1-p-q are all non-negative.
        double p0=((ax-x)*vy-(ay-y)*vx)/det,q0=(ux*(ay-y)-uy*(ax-x))/det,p1=((bx-x)*vy-(by-y)*vx)/det,q1=(ux*(by-y)-uy*(bx-x))/det;
        double lo=0,hi=1;
        if(!Clip(p0,p1-p0,ref lo,ref hi)||!Clip(q0,q1-q0,ref lo,ref hi)||!Clip(1-p0-q0,-(p1-p0)-(q1-q0),ref lo,ref hi))return false;
        start=Math.Clamp(lo,0,1);end=Math.Clamp(hi,0,1);return end>=start;
    }
    public static bool Covers(IEnumerable<(double Start,double End)> intervals)
    {
        double covered=0;foreach(var interval in intervals.OrderBy(p=>p.Start)){if(interval.Start>covered+1e-9)return false;covered=Math.Max(covered,interval.End);if(covered>=1-1e-9)return true;}return false;
    }
    private static bool Clip(double c,double s,ref double lo,ref double hi)
    {
        // Keeps t where c+s*t>=0: positive s raises lo, negative s lowers hi.
        if(Math.Abs(s)<1e-14)return c>=-1e-10;double r=-c/s;if(s>0)lo=Math.Max(lo,r);else hi=Math.Min(hi,r);return lo<=hi+1e-10;
    }
}
