/*
 * Lets the user pick a wall in the host model or in a loaded link, and keeps with it the transform
 * from the wall's own document into the project, plus the link's unique id. BuildWall reads the
 * source wall's outermost exposed face in the frame from MasonryHelper.ComputeFrame. It moves that
 * face's outline onto the new wall's plane and creates a profiled wall. CreateMasonryPieces
 * extrudes reveal solids from the faces that border openings in that exposed face.
 * CreateReturnWalls creates, updates or deletes the two end return walls, which are matched to
 * their parent through the stored designs' ParentBatch and ReturnSide.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Velrivia.WallsExchange;
using App.Revit;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Collections.Concurrent;

namespace Licensing;

using Resources;

/// <summary>
/// A picked wall with the transform that maps its document's coordinates into the project; for a
/// host wall the transform is identity and LinkUniqueId is Messages.z().
/// </summary>
sealed internal record class WallReference(Wall Wall, Transform ToProject, string LinkUniqueId)
{
    /// <summary>
    /// Used while picking with PointOnElement, where a reference can point into a link:
    /// AllowElement lets both walls and link instances through, and AllowReference then keeps only
    /// references that resolve to a wall.
    /// </summary>
    sealed class WallSelectionFilter(Document d) : ISelectionFilter
    {
        readonly Document doc = d;

        public bool AllowElement(Element e) => e is Wall || e is RevitLinkInstance;

        /// <summary>
        /// A link whose document is not loaded gives null from GetLinkDocument, so the ?. rejects
        /// its references instead of throwing.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p)
        {
            // Internal walls
            if (doc.GetElement(r.ElementId) is Wall)
                return true;

            // Walls inside linked models
            if (doc.GetElement(r.ElementId) is RevitLinkInstance li
                && li.GetLinkDocument()?.GetElement(r.LinkedElementId) is Wall)
                return true;

            return false;
        }
    }

    /// <summary>
    /// Blocks until the user picks a point; a pick that resolves to neither a host wall nor a
    /// linked wall throws InvalidOperationException.
    /// </summary>
    internal static WallReference PickWallReference(UIDocument uidoc)
    {
        var doc = uidoc.Document;

        Reference r = uidoc.Selection.PickObject(
            ObjectType.PointOnElement, new WallSelectionFilter(doc), Messages.KA());

        // For a linked wall, GetTotalTransform carries link coordinates into the host, and the
        // link's UniqueId later goes into design.SourceLinkUniqueId.
        Element oElement = doc.GetElement(r.ElementId);

        // Host wall
        if (oElement is Wall wall)
            return new WallReference(wall, Transform.Identity, Messages.z());

        // Wall inside a Revit link
        if (oElement is RevitLinkInstance li
            && li.GetLinkDocument()?.GetElement(r.LinkedElementId) is Wall lw)
        {
            // Link local -> host coordinates
            return new WallReference(lw, li.GetTotalTransform(), li.UniqueId);
        }

        throw new InvalidOperationException(Messages.Ka());
    }

    /// <summary>
    /// CreateReturnWalls uses this so the wall length is in millimetres, the same units as the
    /// design values it passes back through WallTypeBuilder.ToInternalLength.
    /// </summary>
    private static double Mm(double feet)
        => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

    // Finds the planar faces on the exterior side of the wall that lie in
    // its outermost plane.
    private static List<PlanarFace> ExportedExposedFaces(Wall wall, Transform frame)
    {
        // References are computed so the faces can be turned into stable strings in
        // CreateMasonryPieces.
        var solids = MasonryHelper.EnumerateSolids(wall.get_Geometry(new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            ComputeReferences = true
        }));

        // Keeps planar faces whose normal is within 1e-5 of exactly opposite frame.BasisY; OfType
        // drops curved faces.
        var exposed = solids.SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>()
            .Where(f => f.FaceNormal.DotProduct(frame.BasisY) < -0.99999)
            .ToList();

        if (exposed.Count == 0)
            throw new InvalidOperationException(Messages.KB());

        // The outermost plane has the smallest offset along BasisY; only faces within 0.2 of it
        // are kept, so faces set further back are dropped.
        var plane = exposed.Min(f => f.Origin.DotProduct(frame.BasisY));
        return exposed
            .Where(f => Math.Abs(f.Origin.DotProduct(frame.BasisY) - plane) < WallTypeBuilder.ToInternalLength(0.2))
            .ToList();
    }

    /// <summary>
    /// Shoelace formula over the tessellated points in the frame's X and Z. Example: the square
    /// (0,0),(1,0),(1,1),(0,1) gives terms 0,1,1,0, sum 2, area 1. A point repeated where one curve
    /// ends and the next begins adds a zero term, and the absolute value removes the effect of
    /// winding, so the result only ranks loops by size.
    /// </summary>
    private static double SignedArea(IEnumerable<Curve> curves, Transform frame)
    {
        var points = curves.SelectMany(c => c.Tessellate()).Select(frame.OfPoint).ToList();
        var sum = 0.0;
        for (var i = 0; i < points.Count; i++)
            sum += points[i].X * points[(i + 1) % points.Count].Z -
                points[(i + 1) % points.Count].X * points[i].Z;
        return Math.Abs(sum / 2);
    }
    /// <summary>
    /// Must run inside an open transaction, since it creates and deletes elements.
    /// </summary>
    internal Wall BuildWall(Document doc, MasonryDesign design)
    {
        // Only ReverseFace is copied into the frame settings; Width is then read from this same
        // object after ComputeFrame has used it.
        var settings = new MasonryDesign { ReverseFace = design.ReverseFace };
        var local = MasonryHelper.ComputeFrame(Wall, settings);
        // local is in the source wall's document; multiplying by ToProject gives the frame in
        // project coordinates, which is used for every point of the new wall.
        var frame = ToProject.Multiply(local);
        // The new wall is built from a vertical profile, so a transform that tilts the vertical or
        // mirrors the geometry is rejected.
        if (Math.Abs(frame.BasisZ.DotProduct(XYZ.BasisZ) - 1) > 1e-8 || ToProject.HasReflection)
            throw new InvalidOperationException(Messages.Kb());
        var width = settings.Width;
        // Thickness is LayerTotal when Mode equals Messages.bx(), otherwise Depth; the profile is
        // offset by half of it along BasisY.
        var thickness = design.Mode == Messages.bx() ? design.LayerTotal : design.Depth;

        // The endpoints stretch the span 0..width to -ExtendStart..width+ExtendEnd; for example,
        // width 3000, ExtendStart 100 and ExtendEnd 50 give x from -100 to 3050.
        var pa = frame.OfPoint(new XYZ(-WallTypeBuilder.ToInternalLength(design.ExtendStart), WallTypeBuilder.ToInternalLength(thickness / 2), 0));
        var pb = frame.OfPoint(new XYZ(WallTypeBuilder.ToInternalLength(width + design.ExtendEnd), WallTypeBuilder.ToInternalLength(thickness / 2), 0));
        // This temporary straight wall only supplies the type and level that CreateMasonryWall
        // assigns; it is deleted right after.
        var wall = MasonryHelper.CreateMasonryWall(doc, design, pa, pb);
        var type = wall.GetTypeId();
        var level = wall.LevelId;
        doc.Delete(wall.Id);

        // Faces are read in the source document's own frame, because the geometry comes from that
        // document; exactly one exposed face is accepted.
        var faces = ExportedExposedFaces(Wall, local);
        if (faces.Count != 1)
            throw new InvalidOperationException(Messages.KC());

        // The loop with the largest area gets the start and end extensions.
        var loops = faces[0].GetEdgesAsCurveLoops().ToList();
        var longest = Enumerable.Range(0, loops.Count)
            .OrderByDescending(i => SignedArea(loops[i], local.Inverse))
            .First();

        // Maps a source point into the new wall's plane: back to local coordinates, pushed outward
        // if it lies on an end of the largest loop, set to the half-thickness offset, then carried
        // into the project frame.
        XYZ Map(XYZ p, bool horizontal)
        {
            var point = local.Inverse.OfPoint(p);
            var x = point.X;
            if (horizontal)
            {
                // Points within 0.2 of x = 0 move back by ExtendStart, and points within 0.2 of x
                // = width move forward by ExtendEnd; all other points keep their x.
                if (Math.Abs(x) < WallTypeBuilder.ToInternalLength(0.2))
                    x -= WallTypeBuilder.ToInternalLength(design.ExtendStart);
                else if (Math.Abs(x - WallTypeBuilder.ToInternalLength(width)) < WallTypeBuilder.ToInternalLength(0.2))
                    x += WallTypeBuilder.ToInternalLength(design.ExtendEnd);
            }
            return frame.OfPoint(new XYZ(x, WallTypeBuilder.ToInternalLength(thickness / 2), point.Z));
        }

        var boundaries = new List<Curve>();
        for (var i = 0; i < loops.Count; i++)
            foreach (var c in loops[i])
            {
                var isLongest = i == longest;
                // Straight edges are rebuilt from mapped endpoints, which also flattens them onto
                // the wall plane.
                if (c is Line)
                {
                    boundaries.Add(Line.CreateBound(Map(c.GetEndPoint(0), isLongest), Map(c.GetEndPoint(1), isLongest)));
                    continue;
                }

                // Curved edges cannot be extended; they are only moved onto the wall axis.
                if (isLongest && (design.ExtendStart > 0 || design.ExtendEnd > 0))
                    throw new InvalidOperationException(Messages.Kc());
                boundaries.Add(c.CreateTransformed(ToProject)
                    .CreateTransformed(Transform.CreateTranslation(frame.BasisY * WallTypeBuilder.ToInternalLength(thickness / 2))));
            }

        // The profile uses frame.BasisY as the wall normal, and the type and level come from the
        // deleted temporary wall.
        var ret = Wall.Create(doc, boundaries, type, level, false, frame.BasisY);
        ret.CrossSection = WallCrossSection.SingleSlanted;
        // Joins are disallowed at both ends so Revit does not auto-join the new wall's ends to
        // neighbouring walls.
        WallUtils.DisallowWallJoinAtEnd(ret, 0);
        WallUtils.DisallowWallJoinAtEnd(ret, 1);
        // The caller's design object is updated here; for a host wall the link id stored is
        // Messages.z().
        design.SourceWallUniqueId = Wall.UniqueId;
        design.SourceLinkUniqueId = LinkUniqueId;
        doc.Regenerate();
        return ret;
    }

    // Builds reveal pieces along the edges of the openings in the exposed face.
    internal static List<(MasonryPiece Piece, Solid Solid)> CreateMasonryPieces(
        Document doc, Wall wall, Transform frame, MasonryDesign d, ElementId materialId)
    {
        var pieces = new List<(MasonryPiece, Solid)>();
        // An empty list comes back when OpeningReturns is off, or when no settings with Mode CB()
        // or CF() are found.
        if (!d.OpeningReturns) return pieces;
        var dataSettings = d;
        var front = 0.0;
        // When Mode equals Messages.bx(), the first layer whose settings Mode is CB() or CF()
        // supplies the data, and front becomes the summed thickness of the layers before it; for
        // example, layers of 20 and 30 ahead of it give front 50.
        if (d.Mode == Messages.bx())
        {
            dataSettings = null;
            foreach (var layer in d.Layers)
            {
                var settings = layer.Settings();
                if (settings.Mode == Messages.CB() || settings.Mode == Messages.CF()) { dataSettings = settings; break; }
                front += layer.Thickness;
            }
        }
        if (dataSettings == null || (dataSettings.Mode != Messages.CF() && dataSettings.Mode != Messages.CB())) return pieces;
        var faceThickness = dataSettings.Mode == Messages.CF()
            ? dataSettings.PanelThickness : dataSettings.SlatDepth;
        // Otherwise front is minus the sum of StandOff, Backing and the face thickness; for
        // example, 25 + 10 + 20 gives -55.
        front -= d.Mode == Messages.bx()
            ? 0 : dataSettings.StandOff + dataSettings.Backing + faceThickness;
        // back is Depth, capped by RevealDepth when that is positive; Depth 200 with RevealDepth
        // 120 gives 120, and with RevealDepth 0 gives 200.
        var back = d.RevealDepth > 0 ? Math.Min(d.Depth, d.RevealDepth) : d.Depth;
        double Export(double mm) => WallTypeBuilder.ToInternalLength(mm);
        // Moves a point only in depth: y near 0 goes to front, y near Depth goes to back, and
        // every other y, as well as X and Z, stays.
        XYZ Transform(XYZ p)
        {
            var q = frame.Inverse.OfPoint(p);
            var y = Math.Abs(q.Y) < Export(0.2) ? Export(front)
                : Math.Abs(q.Y - Export(d.Depth)) < Export(0.2) ? Export(back) : q.Y;
            return frame.OfPoint(new XYZ(q.X, y, q.Z));
        }
        // Holds the stable reference strings of reveal faces already extruded, so a face reached
        // through several opening edges gives one piece.
        var seen = new HashSet<string>();
        foreach (var face in ExportedExposedFaces(wall, frame))
        {
            var loops = face.EdgeLoops.Cast<EdgeArray>().ToList();
            // The loop with the largest area is taken as the outer boundary and skipped; the
            // remaining loops are openings.
            var exterior = Enumerable.Range(0, loops.Count).OrderByDescending(i =>
                SignedArea(loops[i].Cast<Edge>().Select(e => e.AsCurve()), frame.Inverse)).First();
            for (var li = 0; li < loops.Count; li++)
            {
                if (li == exterior) continue;
                foreach (Edge edge in loops[li])
                {
                    // Of the two faces that meet at an opening edge, the reveal face is the one
                    // that is not exposed; if face 0 faces against BasisY (dot below -0.99), face
                    // 1 is taken.
                    var selected = edge.GetFace(0) is PlanarFace p0
                        && p0.FaceNormal.DotProduct(frame.BasisY) < -0.99
                        ? edge.GetFace(1) : edge.GetFace(0);
                    if (selected is not PlanarFace rv)
                        throw new InvalidOperationException(Messages.KD());
                    var stable = rv.Reference.ConvertToStableRepresentation(doc);
                    if (!seen.Add(stable)) continue;
                    var loopsOut = new List<CurveLoop>();
                    foreach (var loop in rv.GetEdgesAsCurveLoops())
                    {
                        var cl = new CurveLoop();
                        foreach (var c in loop)
                        {
                            if (c is not Line) throw new InvalidOperationException(Messages.Kd());
                            cl.Append(Line.CreateBound(Transform(c.GetEndPoint(0)), Transform(c.GetEndPoint(1))));
                        }
                        loopsOut.Add(cl);
                    }
                    // Each reveal outline, moved to the front and back depths, is extruded along
                    // the face normal by the face thickness with the given material.
                    var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                        loopsOut, rv.FaceNormal, Export(faceThickness),
                        new SolidOptions(materialId, ElementId.InvalidElementId));
                    // back - front is the reveal's depth span; for example, 120 - (-55) = 175.
                    pieces.Add(new(new MasonryPiece(0, 0, faceThickness, back - front,
                        false, false, false, 0, faceThickness, Messages.KE(), Messages.z(), 0,
                        null, Messages.z(), Messages.z(), 0, Messages.z()),
                        solid));
                }
            }
        }
        return pieces;
    }

    // Creates or updates the return walls at the start and end of the wall,
    // and removes those that are no longer wanted together with their bodies.
    internal static List<Wall> CreateReturnWalls(Document doc, Wall wall, MasonryDesign design)
    {
        // The loop makes two passes: side "0" places a return of length ReturnStart at distance 0
        // along the wall, and side "1" places one of length ReturnEnd at the wall's full length.
        var result = new List<Wall>();
        var local = MasonryHelper.ComputeFrame(wall, new MasonryDesign { ReverseFace = design.ReverseFace });
        var length = Mm(((LocationCurve)wall.Location).Curve.Length);
        var index = 0;
        foreach (var (reqLength, alongStart) in new[] { (design.ReturnStart, 0.0), (design.ReturnEnd, length) })
        {
            var side = (index++).ToString();
            // An earlier return is found by this design's Batch as ParentBatch together with the
            // side; when none matches, the default tuple leaves Item2 null.
            var previous = MasonryHelper.LoadDesigns(doc)
                .FirstOrDefault(e => e.Item2.ParentBatch == design.Batch && e.Item2.ReturnSide == side);
            var previousReturn = previous.Item2 == null ? null
                : doc.GetElement(previous.Item2.HostUniqueId) as Wall;

            // A zero or negative length removes the return, together with its display bodies
            // tagged with its Batch, its wall if that still exists, and its stored data element.
            if (reqLength <= 0)
            {
                if (previous.Item2 != null)
                {
                    var displayBodies = new FilteredElementCollector(doc)
                        .OfClass(typeof(DirectShape)).Cast<DirectShape>()
                        .Where(ds => ds.ApplicationId == Messages.Fu() && ds.ApplicationDataId == previous.Item2.Batch)
                        .Select(ds => ds.Id).ToList();
                    if (displayBodies.Count > 0) doc.Delete(displayBodies);
                    if (previousReturn != null) doc.Delete(previousReturn.Id);
                    doc.Delete(previous.Item1.Id);   // remove the whole data row
                }
                continue;
            }

            // The JSON round trip gives an independent copy, so the edits below leave the parent
            // design untouched.
            var s = System.Text.Json.JsonSerializer.Deserialize<MasonryDesign>(
                System.Text.Json.JsonSerializer.Serialize(design))!;
            // Reusing the earlier Batch and HostUniqueId keeps the stored data tied to the same
            // return; a new return gets Messages.z() for both.
            s.Batch = previous.Item2?.Batch ?? Messages.z();
            s.HostUniqueId = previous.Item2?.HostUniqueId ?? Messages.z();
            s.ParentBatch = design.Batch;
            s.ReturnSide = side;
            // Returns, extensions and opening returns are cleared so the return wall gets no
            // returns or reveals of its own.
            s.ReturnStart = s.ReturnEnd = 0;
            s.ExtendStart = s.ExtendEnd = 0;
            s.OpeningReturns = false;
            s.Name = design.Name + Messages.Ke();
            // The return starts at Depth/2 along BasisY at its end of the wall and runs the
            // requested length along BasisY.
            var start = local.OfPoint(new XYZ(WallTypeBuilder.ToInternalLength(alongStart), WallTypeBuilder.ToInternalLength(design.Depth / 2), 0));
            var end = start + local.BasisY * WallTypeBuilder.ToInternalLength(reqLength);
            var previousWall = previousReturn;
            // A new wall is created when there is no earlier return, or when its stored
            // HostUniqueId no longer resolves to a wall.
            if (previousWall == null)
                previousWall = MasonryHelper.CreateMasonryWall(doc, s, start, end);
            else
            {
                // An existing return is moved only when an endpoint is off by more than 0.1, and
                // its height is rewritten only when it differs by more than 0.1 and the parameter
                // is writable.
                if (previousWall.Location is LocationCurve lc
                    && (lc.Curve.GetEndPoint(0).DistanceTo(start) > WallTypeBuilder.ToInternalLength(0.1)
                        || lc.Curve.GetEndPoint(1).DistanceTo(end) > WallTypeBuilder.ToInternalLength(0.1)))
                    lc.Curve = Line.CreateBound(start, end);
                var height = previousWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (height != null && !height.IsReadOnly
                    && Math.Abs(height.AsDouble() - WallTypeBuilder.ToInternalLength(design.Height)) > WallTypeBuilder.ToInternalLength(0.1))
                    height.Set(WallTypeBuilder.ToInternalLength(design.Height));
                // Regeneration comes first so ApplyWallThickness sees the updated curve and
                // height.
                doc.Regenerate();
                MasonryHelper.ApplyWallThickness(doc, previousWall, s);
            }
            MasonryHelper.RebuildCladding(doc, previousWall, s);
            result.Add(previousWall);
        }
        return result;
    }
}
