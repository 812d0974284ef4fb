/*
 * Adds grid points to a slab's shape. Grid nodes near existing vertices are skipped, and inner
 * node heights are pulled toward nearby vertex heights. The points are then added in a transaction
 * and each is checked. The preview runs this in a transaction group, copies the solids and rolls
 * back.
 */
using App.Railings;
using Autodesk.Revit.DB;

namespace TerrainSculpt;

internal static class SlabGridSampler
{
    internal static List<XYZ> SampleSlabPoints(Element fixture,SurfaceToolSettings opt)
    {
        // Subdivision below 100 mm, strength outside 0..100, or non-finite values are rejected.
        if(fixture==null)throw new ArgumentException(Localization.Messages.Gr());if(!double.IsFinite(opt.SubdivisionMm+opt.Strength)||opt.SubdivisionMm<100||opt.Strength<0||opt.Strength>100)throw new ArgumentException(Localization.Messages.GS());
        var edit=BrushHelpers.GetShapeEditor(fixture);var vertices=BrushHelpers.GetVertices(edit).Select(v=>v.Position).ToList();if(vertices.Count>5000)throw new ArgumentException(Localization.Messages.Gs());
        var grid=SlabPlanner.BuildPlan(fixture,new GridOptions{StepX=opt.SubdivisionMm,StepY=opt.SubdivisionMm});var links=edit.SlabShapeCreases.Cast<SlabShapeCrease>().Where(c=>c.CreaseType==SlabShapeCreaseType.UserDrawn).Select(c=>c.EndPoints.Cast<SlabShapeVertex>().Select(v=>v.Position).ToList()).Where(l=>l.Count==2).ToList();
        // With a saved plan, creases whose two ends both lie near one of its links are dropped.
        var control=SlabPlanner.ReadSettings(fixture)==null?null:SlabPlanner.LoadPlan(fixture);if(control!=null)links=links.Where(l=>!control.Links.Any(e=>Line.CreateBound(control.Nodes[e.Item1].Point,control.Nodes[e.Item2].Point).Distance(l[0])<LandscapeBuilder.ToFeet(.5)&&Line.CreateBound(control.Nodes[e.Item1].Point,control.Nodes[e.Item2].Point).Distance(l[1])<LandscapeBuilder.ToFeet(.5))).ToList();
        // Perimeter nodes and nodes within one subdivision of a kept crease keep grid height.
        // Others move by Strength percent toward an inverse-cube weighted average of the 16
        // nearest vertices, with distance floored at ToFeet(1). Example: Z 0, average 2, strength
        // 50 gives 1.
        var result=new List<XYZ>();foreach(var node in grid.Nodes){var p=node.Point;if(vertices.Any(v=>SlabPlanner.Distance2D(v,p)<LandscapeBuilder.ToFeet(.5)))continue;bool out2=node.Perimeter||links.Any(l=>Line.CreateBound(l[0],l[1]).Distance(p)<LandscapeBuilder.ToFeet(opt.SubdivisionMm));double z=p.Z;if(!out2&&opt.Strength>0){var neighbours=vertices.OrderBy(v=>SlabPlanner.Distance2D(v,p)).Take(16).ToList();double w=0,sum=0;foreach(var v in neighbours){double d=SlabPlanner.Distance2D(v,p);double ww=1/Math.Pow(Math.Max(d,LandscapeBuilder.ToFeet(1)),3);w+=ww;sum+=ww*v.Z;}if(w>0)z=p.Z+(sum/w-p.Z)*opt.Strength/100;}
        result.Add(new XYZ(p.X,p.Y,z));}return result;
    }
    internal static int ApplySlabShape(Document doc,Element fixture,SurfaceToolSettings opt)
    {
        // No points means no transaction and a count of 0.
        LicenceGuard.EnsureLicence();var points=SampleSlabPoints(fixture,opt);if(points.Count==0)return 0;
        using var tr=new Transaction(doc,Localization.Messages.GT());tr.Start();FailureHandling.Enable(tr);
        // Regenerate refreshes the vertices so each point can be matched within ToFeet(.5) in plan
        // and height; a miss throws before Commit.
        var edit=BrushHelpers.GetShapeEditor(fixture);if(!edit.IsEnabled)edit.Enable();foreach(var p in points)edit.AddPoint(p);doc.Regenerate();
        var vertices=BrushHelpers.GetVertices(edit);foreach(var p in points)if(!vertices.Any(q=>SlabPlanner.Distance2D(q.Position,p)<LandscapeBuilder.ToFeet(.5)&&Math.Abs(q.Position.Z-p.Z)<LandscapeBuilder.ToFeet(.5)))throw new InvalidOperationException(Localization.Messages.Gt());
        SlabPlanner.UpdateModelCurves(doc,fixture);if(tr.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException(Localization.Messages.GU());return points.Count;
    }
    internal static List<Solid> GetSlabSolidsPreview(Document doc,Element fixture,SurfaceToolSettings opt)
    {
        using var preview=new TransactionGroup(doc,Localization.Messages.Gu());preview.Start();
        // Clones keep the previewed shape after RollBack, which runs in finally even when
        // ApplySlabShape throws.
        try{ApplySlabShape(doc,fixture,opt);var solids=SolidExtractor.CollectSolids(fixture.get_Geometry(new Options{DetailLevel=ViewDetailLevel.Fine}));return solids.Select(SolidUtils.Clone).ToList();}
        finally{preview.RollBack();}
    }
}
