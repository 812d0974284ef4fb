/*
 * Holds the add-in's geometry maths and two licence entry points. LandscapeMath weights brush
 * strokes with a smoothstep falloff, outlines a section profile as points, and blends a height
 * toward a sloped line inside a corridor. LicenceCommand passes Revit's main window to OnlineProductLicence.Show, and
 * CentreStatus reports licence state as JSON after trying each licence source in turn.
 */
using System.Text.Json;
using System.Windows.Forms;
using TerrainSculpt;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TORNERA.Shared;
using static Localization.Messages;

namespace TORNERA.Landscape;

public readonly record struct SectionPoint(double X, double Y);

public static class LandscapeMath
{
  public static double BrushWeight(double distance, double radius)
  {
    // Testing the sum rejects NaN or infinity in either argument with one check.
    if(!double.IsFinite(distance+radius)||distance<0||radius<=0) throw new ArgumentException(fJ());
    if(distance<1e-6) return 1;
    if(distance>=radius) return 0;
    // Smoothstep of one minus the relative distance; distance 1 with radius 4 gives t 0.75 and
    // weight 0.84375.
    var t=1-distance/radius;return t*t*(3-2*t);
  }

  /// <summary>
  /// Starts with the base from -width/2 to width/2 at zero, then adds the top from the right edge
  /// to the left; the first point is not repeated to close the outline.
  /// </summary>
  public static List<SectionPoint> Section(string kind, double width, double height)
  {
    if(!double.IsFinite(width)||!double.IsFinite(height)||width<=0||height<=0) throw new ArgumentException(fj());
    var points=new List<SectionPoint>{new(-width/2,0),new(width/2,0)};
    if(kind==DW())
    {
      points.Add(new(width/2,height*.55));
      points.Add(new(width*.24,height));
      points.Add(new(-width/2,height));
    }
    else if(kind==DX())
    {
      // The cut is 45% of the smaller dimension, so width 2 and height 1 give cut 0.45 and a
      // top-right edge from (1,0.55) to (0.55,1).
      var cut=Math.Min(width*.45,height*.45);
      points.Add(new(width/2,height-cut));points.Add(new(width/2-cut,height));points.Add(new(-width/2,height));
    }
    else if(kind==Dw())
    {
      var roll=Math.Min(width*.25,height*.25);
      points.Add(new(width/2,height-roll));
      // Twelve steps of 7.5 degrees trace a quarter circle of radius roll, ending at
      // (width/2-roll, height) directly above the arc centre.
      for(var i=1;i<=12;i++)
      {
        var angle=i*Math.PI/24;points.Add(new(width/2-roll+roll*Math.Cos(angle),
          height-roll+roll*Math.Sin(angle)));
      }
      points.Add(new(-width/2,height));
    }
    else{points.Add(new(width/2,height));points.Add(new(-width/2,height));}
    return points;
  }

  public static double Blend(double x, double y, double oldZ, double ax, double ay, double az,
    double bx, double by, double bz, double corridor, bool smooth)
  {
    var dx=bx-ax;var dy=by-ay;var lengthSquared=dx*dx+dy*dy;
    if(lengthSquared<1e-10) throw new ArgumentException(fK());
    // t is the projection of (x,y) onto the segment from a to b, 0 at a and 1 at b, and points
    // past either end keep oldZ.
    var t=((x-ax)*dx+(y-ay)*dy)/lengthSquared;
    if(t<0||t>1) return oldZ;
    // Perpendicular distance to the line, taken from the 2D cross product divided by the segment
    // length.
    var distance=Math.Abs((x-ax)*dy-(y-ay)*dx)/Math.Sqrt(lengthSquared);
    if(distance>corridor) return oldZ;
    var curve=smooth?t*t*(3-2*t):t;
    var z=az+(bz-az)*curve;
    // Cosine falloff from 1 on the line to 0 at the corridor edge, and corridor 0 gives full
    // weight to points on the line. For example, t 0.5 with smooth gives curve 0.5, and a distance
    // of half the corridor gives captured 0.5, so the result lies halfway between oldZ and the
    // line's midpoint height.
    var captured=corridor>0?(1+Math.Cos(Math.PI*distance/corridor))/2:1;
    return oldZ+(z-oldZ)*captured;
  }
}

[Transaction(TransactionMode.Manual)]
public sealed class LicenceCommand: IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
  {
    // The main window handle is wrapped in IWin32Window, the Windows Forms window-handle
    // interface, before it is passed to OnlineProductLicence.Show.
    OnlineProductLicence.Show(aa(),new WindowHandleWrapper(data.Application.MainWindowHandle));
    return Result.Succeeded;
  }
  private sealed class WindowHandleWrapper(IntPtr handle): IWin32Window
  {
    public IntPtr Handle{get;}=handle;
  }
}

public static class CentreStatus
{
  public static string GetStatusJson()
  {
    // Tries the suite licence, then the online product licence, then an online activation request, stopping at the first
    // that succeeds.
    var checkedOnline=false;var expires=default(DateTimeOffset);string error;
    try{checkedOnline=SuiteLicence.TryRead(aa(),out expires,out error);}catch(Exception exception){error=exception.Message;}
    if(!checkedOnline) checkedOnline=OnlineProductLicence.CheckExisting(aa(),out expires,out error);
    if(!checkedOnline)
    {
      try
      {
        var licence=LicenceActivator.PostActivation(i(),aa(),LicenceActivator.ComputeMachineKey(aa()));
        checkedOnline=LicenceActivator.IsLicenceActive(licence,DateTimeOffset.UtcNow,out error);
        expires=DateTimeOffset.FromUnixTimeSeconds(licence.GetProperty(f()).GetInt64());
        // A live online licence returns its own JSON shape here, while an exception inside this
        // block sets the fl() message and falls through to the generic output.
        if(checkedOnline)
          return JsonSerializer.Serialize(new{status=fk(),remaining=OnlineProductLicence.Remaining(expires),access=fL(),detail=error});
      }
      catch{error=fl();}
    }
    using var buffer=new MemoryStream();
    // The writer is disposed before the buffer is read, which flushes its bytes into buffer.
    using(var json=new Utf8JsonWriter(buffer))
    {
      json.WriteStartObject();
      // Each of the four properties picks its value from checkedOnline; without a success the
      // expiry property gets ad() and the last error text is kept.
      json.WriteString(i(),checkedOnline?aD():aF());
      json.WriteString(fM(),checkedOnline?OnlineProductLicence.Remaining(expires):ad());
      json.WriteString(fm(),checkedOnline?af():aF());
      json.WriteString(fN(),error);
      json.WriteEndObject();
    }
    return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
  }
}
