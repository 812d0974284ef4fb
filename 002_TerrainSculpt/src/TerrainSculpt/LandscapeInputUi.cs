/*
 * Shows a modal pick dialog over a slab preview: each left click is snapped onto the slab's
 * surface and added to a path, and the path comes back as straight lines plus the host id.
 * GeometryConverter moves points between XYZ and the preview's vector type and builds the
 * upward-facing triangles that clicks are tested against. SlopeMath converts slopes between
 * percent and degrees and fits a height profile to targets within slope and tolerance limits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Railings;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TORNERA.Landscape;

namespace TerrainSculpt;

internal static class SlabPathPicker
{
    internal static (List<Curve> Boundary, ElementId Host) ShowPickDialog(UIDocument ui,Element hostElement)
    {
        var app=new UIApplication(ui.Document.Application);
        var frame=new ViewOverlay(app,Localization.Messages.Gm());
        var sampler=new TriangulatedSurface(hostElement);
        var triangles=GeometryConverter.TrianglesFromSolids(SolidExtractor.CollectSolids(hostElement.get_Geometry(new Options{DetailLevel=ViewDetailLevel.Fine})));
        var points=new List<XYZ>();var note=new TextBlock{Text=Localization.Messages.GN(),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)};frame.Panel.Children.Add(note);
        var finish=new Button{Content=Localization.Messages.Gn(),IsDefault=true,IsEnabled=false,Margin=new Thickness(0,5,0,5)};finish.Click+=(_,_)=>frame.Window.DialogResult=true;frame.Panel.Children.Add(finish);
        var cancel=new Button{Content=Localization.Messages.GO(),Margin=new Thickness(0,5,0,5)};frame.Panel.Children.Add(cancel);
        var undo=new Button{Content=Localization.Messages.Go(),Margin=new Thickness(0,5,0,5)};undo.Click+=(_,_)=>frame.Window.DialogResult=false;frame.Panel.Children.Add(undo);
        // This button drops the last picked point and redraws; the undo button closes the dialog
        // with a false result.
        cancel.Click+=(_,_)=>{if(points.Count>0)points.RemoveAt(points.Count-1);Repaint();};
        // Draws each leg as the path sampled along the surface, and enables finishing once two
        // points exist.
        void Repaint(){frame.ClearTagged(Localization.Messages.Lq());for(int i=1;i<points.Count;i++){var path=sampler.SampleLine(points[i-1],points[i]);for(int j=1;j<path.Count;j++)frame.DrawLine(GeometryConverter.ToVertex(path[j-1]),GeometryConverter.ToVertex(path[j]),System.Windows.Media.Brushes.DodgerBlue,Localization.Messages.Lq());}finish.IsEnabled=points.Count>=2;note.Text=points.Count+Localization.Messages.LR();}
        // A miss shows a message. A hit with no surface height, or one within the short-curve
        // tolerance of the previous point in plan, is ignored. Exception text goes to the note.
        frame.HitArea.MouseLeftButtonDown+=(_,e)=>{try{var hit=frame.PickElementAt(triangles,e.GetPosition(frame.Canvas));if(hit is not{}p){note.Text=Localization.Messages.Lr();return;}var snapped=sampler.ElevationAt(GeometryConverter.ToXYZ(p));if(snapped is not{} s)return;if(points.Count>0){if(SlabPlanner.Distance2D(points[^1],s)<=ui.Document.Application.ShortCurveTolerance)return;sampler.SampleLine(points[^1],s);}points.Add(s);Repaint();}catch(Exception ex){note.Text=ex.Message;}e.Handled=true;};
        // With two or more points, Enter or Escape finishes; with fewer, Escape closes with a
        // false result and Enter is swallowed.
        frame.Window.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Return||e.Key==Key.Escape){if(points.Count>=2)frame.Window.DialogResult=true;else if(e.Key==Key.Escape)frame.Window.DialogResult=false;e.Handled=true;}};
        Curve Segment(int i)=>Line.CreateBound(points[i-1],points[i]);
        // Consecutive points become lines, so three points give two lines; any result but true
        // gives an empty list and InvalidElementId.
        return frame.Window.ShowDialog()==true?(Enumerable.Range(1,points.Count-1).Select(Segment).ToList(),hostElement.Id):(new List<Curve>(),ElementId.InvalidElementId);
    }
}

internal static class GeometryConverter
{
    internal static MeshDeform.Vector3 ToVertex(XYZ p)=>new(p.X,p.Y,p.Z);
    internal static XYZ ToXYZ(MeshDeform.Vector3 p)=>new(p.X,p.Y,p.Z);
    internal static List<MeshDeform.Triangle> TrianglesFromSolids(IEnumerable<Solid> solids)
    {
        var result=new List<MeshDeform.Triangle>();
        // Faces whose normal at their UV box centre has Z below 0.05, such as walls and
        // undersides, are skipped.
        foreach(var solid in solids)foreach(Face face in solid.Faces){var box=face.GetBoundingBox();if(face.ComputeNormal((box.Min+box.Max)*.5).Z<.05)continue;var mesh=face.Triangulate();for(int i=0;i<mesh.NumTriangles;i++){var t=mesh.get_Triangle(i);result.Add(new(ToVertex(t.get_Vertex(0)),ToVertex(t.get_Vertex(1)),ToVertex(t.get_Vertex(2))));}}
        return result;
    }
    internal static List<MeshDeform.Triangle> ApplyHeights(IEnumerable<MeshDeform.Triangle> triangles,Dictionary<(long,long),double>heights)
    {
        // Vertices whose X,Y key is in heights take the stored Z; others stay unchanged.
        MeshDeform.Vector3 Lift(MeshDeform.Vector3 p)=>heights.TryGetValue(ElevationGrid.ToKey(p.X,p.Y),out var z)?p with{Z=z}:p;
        return triangles.Select(t=>new MeshDeform.Triangle(Lift(t.V0),Lift(t.V1),Lift(t.V2))).ToList();
    }
}

internal static class SlopeMath
{
    internal static double SlopeToDegrees(double percent)
    {
        if(!double.IsFinite(percent))throw new ArgumentException(Localization.Messages.GP());return Math.Atan(percent/100)*180/3.141592653589793;
    }
    internal static double DegreesToSlope(double angle)
    {
        // Angles of 89.5 degrees or more are rejected, since the tangent grows without bound; 45
        // degrees gives 100 percent.
        if(!double.IsFinite(angle)||Math.Abs(angle)>=89.5)throw new ArgumentException(Localization.Messages.Gp());return Math.Tan(angle*3.141592653589793/180)*100;
    }
    internal static double[] ComputeSmoothProfile(IReadOnlyList<double>st,IReadOnlyList<double>tg,double minimum,double maximum,double tolerance)
    {
        if(st.Count<2||st.Count!=tg.Count||!double.IsFinite(minimum+maximum+tolerance)||minimum>maximum||tolerance<0||st.Any(p=>!double.IsFinite(p))||tg.Any(p=>!double.IsFinite(p)))throw new ArgumentException(Localization.Messages.GQ());
        int n=st.Count;var lo=new double[n];var hi=new double[n];lo[0]=hi[0]=tg[0];
        // Forward pass: lo and hi keep each height within tolerance of its target and within reach
        // of the previous bounds at the minimum and maximum percent slope; an empty range throws.
        for(int i=1;i<n;i++){double distance=st[i]-st[i-1];if(distance<=0)throw new ArgumentException(Localization.Messages.Gq());lo[i]=Math.Max(tg[i]-tolerance,lo[i-1]+minimum/100*distance);hi[i]=Math.Min(tg[i]+tolerance,hi[i-1]+maximum/100*distance);if(lo[i]>hi[i]+1e-9)throw new ArgumentException(Localization.Messages.GR());if(lo[i]>hi[i])hi[i]=lo[i];}
        var result=new double[n];result[^1]=Math.Clamp(tg[^1],lo[^1],hi[^1]);
        // Backward pass clamps each target to its bounds and to what the next chosen height
        // allows. Example: stations 0,10, targets 0,5, slopes -10..10, tolerance 5 give lo[1]=0,
        // hi[1]=1, result [0,1].
        for(int i=n-2;i>=0;i--){double distance=st[i+1]-st[i],a=Math.Max(lo[i],result[i+1]-maximum/100*distance),b=Math.Min(hi[i],result[i+1]-minimum/100*distance);if(a>b&&a-b<1e-8)b=a;result[i]=Math.Clamp(tg[i],a,b);}
        return result;
    }
}
