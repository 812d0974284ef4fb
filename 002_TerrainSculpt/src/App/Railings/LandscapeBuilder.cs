/*
 * Turns user picks and settings into Revit elements. Section profiles come either from a profile
 * family opened in the family editor or from an analytic polygon. They are repeated as straight
 * extrusion segments along chained curves and stored as tagged DirectShapes, together with model
 * curves that carry a run id. Railings are created from one duplicated, reconfigured railing type
 * per call, and each wall gets a railing plus optional capping solids. Earlier output is found
 * again through the run id or the wall UniqueId and deleted before new elements are made, so
 * repeating a call replaces elements instead of stacking them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TORNERA.Landscape;
using System;
using System.Collections.Generic;
using System.Linq;
using TerrainSculpt;

namespace App.Railings
{
    /// <summary>
    /// Everything that writes to the Revit document: profile capture from families,
    /// section extrusion creation and wall railing creation.
    /// </summary>
    internal static class LandscapeBuilder
    {
        internal const string AppId = "TORNERA.LandscapeStudio"; // applicationdataid tagging: structured identity

        /// <summary>
        /// Every length setting handled below is in millimetres and passes through here, for
        /// example 1000 mm gives about 3.281 ft.
        /// </summary>
        internal static double ToFeet(double mm) => mm / 304.8;                                           // mm -> feet (Revit internal unit)

        // ---------- section profile sources ----------
        /// <summary>Profile families loaded in the document itself (no file IO).</summary>
        internal static List<ElementLabel> GetEdgingOptions(Document document) => (from FamilySymbol symbol in
            new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            where (symbol.Category?.Id.Value ?? 0) == -2003000 orderby symbol.FamilyName, symbol.Name
            select new ElementLabel(symbol.Id, symbol.FamilyName + Localization.Messages.kw() + symbol.Name)).ToList();

        /// <summary>
        /// Opens the family editor for the symbol, activates its type, collects its bound
        /// non-reference curves as one closed loop and closes the family without saving.
        /// </summary>
        internal static List<Curve> ExtractProfileCurves(Document document, ElementId symbolId)
        {
            // Only a FamilySymbol id is accepted; any other element or a missing id throws before
            // a family document is opened.
            FamilySymbol symbol = document.GetElement(symbolId) as FamilySymbol;
            if (symbol == null) throw new ArgumentException(Localization.Messages.ji());
            // The family document opened here is closed without saving in the finally block, so it
            // is discarded on success and on every exception.
            Document family = document.EditFamily(symbol.Family);
            try
            {
                using (Transaction transaction = new Transaction(family, Localization.Messages.jJ()))
                {
                    transaction.Start();
                    // Selecting the family type whose name matches the picked symbol, then
                    // regenerating, lets type-driven sketch dimensions take that type's values
                    // before the curves are read.
                    FailureHandling.Enable(transaction);
                    foreach (FamilyType type in family.FamilyManager.Types)
                    {
                        if (type.Name == symbol.Name) { family.FamilyManager.CurrentType = type; break; }
                    }
                    family.Regenerate();
                    transaction.Commit();
                }
                // Only bound sketch curves count; room separation lines and reference lines are
                // dropped. Each curve is copied through an identity transform so the list holds
                // new Curve objects rather than the family elements' own geometry.
                List<Curve> curves = (from element in new FilteredElementCollector(family).OfClass(typeof(CurveElement)).Cast<CurveElement>()
                                 where element.GeometryCurve.IsBound && element.CurveElementType != CurveElementType.RoomSeparation
                                       && !(element is ModelCurve modelCurve && modelCurve.IsReferenceLine)
                                 select element.GeometryCurve.CreateTransformed(Transform.Identity)).ToList();
                // A closed profile needs at least three curves; fewer throws before chaining.
                if (curves.Count < 3) throw new InvalidOperationException(Localization.Messages.jj());
                return ChainCurves(curves);
            }
            finally { family.Close(false); }
        }

        /// <summary>Reorder an arbitrary set of open curves into one consecutive closed loop (orientation kept).</summary>
        internal static List<Curve> ChainCurves(List<Curve> curves)
        {
            // Works on a copy, so the caller's list is left untouched. The first curve fixes the
            // starting direction of the loop.
            List<Curve> remaining = new List<Curve>(curves);
            List<Curve> chain = new List<Curve> { remaining[0] };
            remaining.RemoveAt(0);
            while (remaining.Count > 0)
            {
                XYZ end = chain[chain.Count - 1].GetEndPoint(1);
                // Matching uses the Revit API's default IsAlmostEqualTo tolerance, not the 0.5 mm
                // IsNearPoint tolerance used for picked edges.
                int index = remaining.FindIndex(candidate => candidate.GetEndPoint(0).IsAlmostEqualTo(end) || candidate.GetEndPoint(1).IsAlmostEqualTo(end)); // reversed curve is fine in a loop
                if (index < 0) throw new ArgumentException(Localization.Messages.jK());
                Curve next = remaining[index];
                // A curve that touches the chain with its end point is reversed, so every curve
                // starts where the previous one ended.
                if (!next.GetEndPoint(0).IsAlmostEqualTo(end)) next = next.CreateReversed();
                chain.Add(next);
                remaining.RemoveAt(index);
            }
            // After all curves are placed, the last end must meet the first start; an open chain
            // throws even when every curve was connected.
            if (!chain[chain.Count - 1].GetEndPoint(1).IsAlmostEqualTo(chain[0].GetEndPoint(0))) throw new ArgumentException(Localization.Messages.jk());
            return chain;
        }

        /// <summary>Analytic closed section profile in the local XY plane.</summary>
        internal static List<Curve> SectionToCurves(SlopeSettings settings)
        {
            // Width and height are converted from millimetres before the section points are built,
            // so the curves are in feet in the local XY plane at z = 0.
            List<SectionPoint> points = LandscapeMath.Section(settings.Kind, ToFeet(settings.Width), ToFeet(settings.Height));
            // For four points this yields edges 0-1, 1-2, 2-3 and 3-0, closing the polygon.
            return (from i in Enumerable.Range(0, points.Count) // closed loop: use a guarded index, never points[points.Count] (out of range -> array index error)
                    select (Curve)Line.CreateBound(new XYZ(points[i].X, points[i].Y, 0.0), new XYZ(points[(i + 1) % points.Count].X, points[(i + 1) % points.Count].Y, 0.0))).ToList();
        }

        // ---------- creation ----------
        /// <summary>Sweep one section polygon along a straight segment (single extrusion solid, start cap at the segment start plane).</summary>
        internal static Solid CreateRotatedExtrusion(List<Curve> profile, XYZ start, XYZ end, double degrees)
        {
            // run spans from start to end; its length later becomes the extrusion distance and
            // direction is the sweep direction.
            XYZ run = end - start; XYZ direction = run.Normalize();
            // Z cross direction is a horizontal vector perpendicular to the run. For a run along
            // +X it is (0, 1, 0), which becomes the profile's local X axis.
            XYZ side = XYZ.BasisZ.CrossProduct(direction);
            if (side.GetLength() < 1e-6) throw new ArgumentException(Localization.Messages.jL()); // rail vertical: no stable x axis
            side = side.Normalize();
            XYZ up = XYZ.BasisZ; // inclined rail direction: profile local +Z stays world +Z (no corkscrew, deterministic)
            // The rotation is in degrees. At 0 the profile X maps to the horizontal side axis and Y to world
            // up; at 90 the profile X maps to up and Y to minus the side axis.
            double angle = degrees * Math.PI / 180.0;
            Transform transform = Transform.Identity;       // profile plane (plumb, facing the rail) * rotation about the rail
            transform.Origin = start;
            transform.BasisX = side * Math.Cos(angle) + up * Math.Sin(angle);
            transform.BasisY = -side * Math.Sin(angle) + up * Math.Cos(angle);
            transform.BasisZ = transform.BasisX.CrossProduct(transform.BasisY).Normalize();
            // Every profile curve is moved into the rotated plane at the start point before
            // extruding, so the solid starts exactly at start.
            CurveLoop loop = new CurveLoop();
            foreach (Curve curve in profile) loop.Append(curve.CreateTransformed(transform));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new CurveLoop[] { loop }, direction, run.GetLength());
        }

        /// <summary>Repeat the section polygon in segments along connected curve chains, honouring every length/joint/offset/rotation knob.</summary>
        internal static List<Solid> CreateRailSolids(IEnumerable<Curve> curves, SlopeSettings settings, List<Curve> profile, Face face = null)
        {
            // Settings are in millimetres. A segment must be at least 20 mm, the joint must be
            // non-negative and shorter than the segment, and the start and end offsets must be
            // non-negative. Anything else throws before any geometry is built.
            if (settings.Length < 20.0 || settings.Joint < 0.0 || settings.Joint >= settings.Length || Math.Abs(settings.Offset) > 100000.0 || !double.IsFinite(settings.Rotation) || settings.StartOffset < 0.0 || settings.EndOffset < 0.0) throw new ArgumentException(Localization.Messages.jl());
            List<Solid> solids = new List<Solid>();
            foreach (List<Curve> chain in SplitIntoLoops(curves))
            {
                // Reversing a chain reverses both the curve order and each curve, so the distances
                // below are measured from the other end.
                List<Curve> path = settings.Reverse ? chain.AsEnumerable().Reverse().Select(curve => curve.CreateReversed()).ToList() : chain;
                // The offset is applied per curve in the XY plane with its sign inverted. Curves
                // of one chain are offset separately, so corners may overlap or gap.
                if (Math.Abs(settings.Offset) > 1e-8) path = path.Select(curve => curve.CreateOffset(-ToFeet(settings.Offset), XYZ.BasisZ)).ToList();
                // endDistance is the distance along the chain where the last segment must end, and
                // startDistance is where the first one starts.
                double endDistance = path.Sum(curve => curve.Length) - ToFeet(settings.EndOffset);
                double startDistance = ToFeet(settings.StartOffset);
                if (endDistance <= startDistance) throw new ArgumentException(Localization.Messages.jM());
                // Example: a 5000 mm chain with no offsets, Length 1000 and Joint 10 gives a 1010
                // mm pitch and ceil(4.95) = 5 segments. The last starts at 4040 mm and is clipped
                // to 960 mm.
                int count = (int)Math.Ceiling((endDistance - startDistance) / ToFeet(settings.Length + settings.Joint));
                if (count > 10000) throw new ArgumentException(Localization.Messages.jm());
                for (int i = 0; i < count; i++)
                {
                    double from = startDistance + i * ToFeet(settings.Length + settings.Joint);
                    double to = Math.Min(from + ToFeet(settings.Length), endDistance);
                    double position = 0.0;
                    // Each segment [from, to] is intersected with each curve's span [position,
                    // position + length]. A segment crossing a corner therefore yields one solid
                    // per curve it touches.
                    foreach (Curve curve in path)
                    {
                        double clipFrom = Math.Max(from, position);
                        double clipTo = Math.Min(to, position + curve.Length);
                        if (clipTo - clipFrom >= ToFeet(2.0)) // skip micro fragments from offset overlaps and spacing rounding
                        {
                            // Normalized parameters turn the clipped distances into end points.
                            // The solid is a straight extrusion between them, so on an arc it
                            // follows the chord.
                            XYZ start = curve.Evaluate((clipFrom - position) / curve.Length, true);
                            XYZ end = curve.Evaluate((clipTo - position) / curve.Length, true);
                            if (face != null) { start = ProjectOntoFace(face, start); end = ProjectOntoFace(face, end); } // project onto the hosting wall face before Vertical
                            start += XYZ.BasisZ * ToFeet(settings.Vertical);
                            end += XYZ.BasisZ * ToFeet(settings.Vertical);
                            // The section is placed with the same rotation on every piece, and the
                            // count is capped so a tiny pitch cannot create an unbounded number of
                            // solids.
                            solids.Add(CreateRotatedExtrusion(profile, start, end, settings.Rotation));
                            if (solids.Count > 10000) throw new ArgumentException(Localization.Messages.jN());
                        }
                        position += curve.Length;
                    }
                }
            }
            return solids;
        }

        /// <summary>Group disconnected picks into consecutive, orientable chains; curves are reversed where needed and branch points are rejected.</summary>
        internal static List<List<Curve>> SplitIntoLoops(IEnumerable<Curve> curves)
        {
            // Ends are matched with IsNearPoint (0.5 mm). Each endpoint also counts itself, so
            // more than two matches means three or more curve ends meet at one spot.
            List<Curve> remaining = curves.ToList();
            List<List<Curve>> loops = new List<List<Curve>>();
            var ends = remaining.SelectMany(curve => new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) }).ToList();
            if (ends.Any(point => ends.Count(other => IsNearPoint(point, other)) > 2)) throw new ArgumentException(Localization.Messages.jn()); // branch point: only polyline chains and their closed loop
            while (remaining.Count > 0)
            {
                // Each chain is seeded from the first unused curve and grown at either end. After
                // every attachment the scan restarts, because the chain's ends have moved.
                List<Curve> chain = new List<Curve>() { remaining[0] };
                remaining.RemoveAt(0);
                bool attached;
                do
                {
                    attached = false;
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        Curve curve = remaining[i];
                        if (IsNearPoint(chain[chain.Count - 1].GetEndPoint(1), curve.GetEndPoint(0))) chain.Add(curve);
                        else if (IsNearPoint(chain[chain.Count - 1].GetEndPoint(1), curve.GetEndPoint(1))) chain.Add(curve.CreateReversed());
                        else if (IsNearPoint(chain[0].GetEndPoint(0), curve.GetEndPoint(1))) chain.Insert(0, curve);
                        else if (IsNearPoint(chain[0].GetEndPoint(0), curve.GetEndPoint(0))) chain.Insert(0, curve.CreateReversed());
                        else continue;
                        remaining.RemoveAt(i);
                        attached = true;
                        break;
                    }
                } while (attached);
                // A chain ends when no remaining curve touches either end. Each connected
                // component becomes one list, so disconnected picks give separate runs.
                loops.Add(chain);
            }
            return loops;
        }

        internal static XYZ ProjectOntoFace(Face face, XYZ point)
        {
            Line line = Line.CreateBound(new XYZ(point.X, point.Y, point.Z - 10000.0), new XYZ(point.X, point.Y, point.Z + 10000.0));
            face.Intersect(line, out IntersectionResultArray hits);
            if (hits == null || hits.Size == 0) throw new InvalidOperationException(Localization.Messages.jO());
            return hits.Cast<IntersectionResult>().Select(hit => hit.XYZPoint).OrderBy(hit => Math.Abs(hit.Z - point.Z)).First();
        }

        /// <summary>
        /// ApplicationDataId dataId is the lookup key: a run id from CreateEdging or a wall UniqueId
        /// from CreateRailings. Both methods later find and delete earlier shapes by it.
        /// </summary>
        internal static DirectShape CreateDirectShape(Document document, Solid solid, string name, string dataId)
        {
            DirectShape shape = DirectShape.CreateElement(document, new ElementId(BuiltInCategory.OST_GenericModel));
            shape.ApplicationId = Localization.Messages.fC(); shape.ApplicationDataId = dataId; shape.Name = name;
            shape.SetShape(new GeometryObject[] { solid });
            return shape;
        }

        internal static ModelCurve CreateModelCurve(Document document, Curve curve, string run)
        {
            XYZ normal;
            // A sketch plane must contain the curve. Arcs use their own normal. Lines use
            // direction cross Z, or cross X when nearly vertical, so a line along +X gets normal
            // (0, -1, 0), a vertical plane through it.
            if (curve is Arc arc) normal = arc.Normal; else { XYZ direction = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize(); normal = direction.CrossProduct(Math.Abs(direction.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).Normalize(); }
            SketchPlane plane = SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(normal, curve.GetEndPoint(0)));
            ModelCurve modelCurve = document.Create.NewModelCurve(curve, plane);
            // The run id goes both into the Comments parameter and into stored schema data, and
            // later calls read the schema value.
            modelCurve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Localization.Messages.jo() + run);
            StorageSchema.StoreValues(modelCurve, run, Localization.Messages.jP());
            return modelCurve;
        }

        /// <summary>
        /// Create the segmented section solids of one run, tagged with the run id; solids already tagged with that run are replaced.
        /// </summary>
        internal static List<ElementId> CreateEdging(Document document, List<Curve> curves, SlopeSettings settings, List<Curve> profile, Face face, List<ModelCurve> picked)
        {
            // Solids are built before the transaction starts, so invalid settings or geometry
            // throw without touching the document.
            List<Solid> solids = CreateRailSolids(curves, settings, profile, face);
            if (solids.Count == 0) throw new ArgumentException(Localization.Messages.jp());
            // The run id comes from the first picked model curve that already stores one;
            // otherwise a new Guid string is made.
            string run = picked?.Select(curve => StorageSchema.ReadValue(curve, Localization.Messages.jP())).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id)) ?? Guid.NewGuid().ToString(Localization.Messages.aw());
            List<ElementId> ids = new List<ElementId>();
            using (Transaction transaction = new Transaction(document, Localization.Messages.jQ()))
            {
                transaction.Start();
                FailureHandling.Enable(transaction);
                if (picked?.Count > 0)
                {
                    // Picked base curves from different runs throw. Because this happens inside
                    // the using block, the uncommitted transaction is rolled back when disposed.
                    if (picked.Select(curve => StorageSchema.ReadValue(curve, Localization.Messages.jP())).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Count() > 1) throw new ArgumentException(Localization.Messages.jq());
                    // All picked curves are restamped with the run id, and every DirectShape
                    // already tagged with it is deleted, so a rerun replaces that run's solids.
                    foreach (ModelCurve modelCurve in picked) StorageSchema.StoreValues(modelCurve, run, Localization.Messages.jP());
                    List<ElementId> oldShapes = new FilteredElementCollector(document).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                        .Where(shape => shape.ApplicationId == Localization.Messages.fC() && shape.ApplicationDataId == run).Select(shape => shape.Id).ToList();
                    if (oldShapes.Count > 0) document.Delete(oldShapes);
                }
                foreach (Solid solid in solids) ids.Add(CreateDirectShape(document, solid, Localization.Messages.jR() + settings.Kind, run).Id); // arrayed run mullion = one solid instance
                // Without picked model curves, the raw curves become new model curves tagged with
                // this run, so picking them later resolves to the same run id.
                if (picked == null || picked.Count == 0) { foreach (Curve curve in curves) CreateModelCurve(document, curve, run); } // fallback base made from picked curves
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Localization.Messages.jr());
                return ids;
            }
        }

        /// <summary>
        /// One railing per selected wall from one duplicated railing type, in a single transaction. Railings and capping solids previously made for a wall are replaced.
        /// </summary>
        internal static List<ElementId> CreateRailings(Document document, List<Wall> walls, RailingSettings settings, List<Curve> capProfile)
        {
            // Every check below runs before the transaction, so bad input throws with the document
            // unchanged.
            LicenceGuard.EnsureLicence();
            if (walls.Count == 0) throw new ArgumentException(Localization.Messages.jS());
            RailingType baseType = document.GetElement(settings.BaseType) as RailingType;
            if (baseType == null) throw new ArgumentException(Localization.Messages.js());
            if (!double.IsFinite(settings.Height + settings.PostSpacing + settings.PathOffset + settings.BaseOffset) || settings.Height <= 0 || settings.PostSpacing < 20) throw new ArgumentException(Localization.Messages.jT());
            using (Transaction transaction = new Transaction(document, Localization.Messages.jt()))
            {
                transaction.Start();
                FailureHandling.Enable(transaction);
                // One copy of the base type, named with a timestamp, is shared by all walls in
                // this call. The base type itself is never edited.
                RailingType type = (RailingType)baseType.Duplicate(Localization.Messages.jU() + DateTime.Now.ToString(Localization.Messages.ju()));
                type.TopRailHeight = ToFeet(settings.Height);
                // This parameter is set to the same height only when present and writable; a
                // missing parameter is skipped silently.
                Parameter heightParameter = type.get_Parameter((BuiltInParameter)(-1008602));
                if (heightParameter != null && !heightParameter.IsReadOnly) heightParameter.Set(ToFeet(settings.Height));
                if (settings.TopRail != ElementId.InvalidElementId) type.TopRailType = settings.TopRail;
                if (settings.Handrail != ElementId.InvalidElementId) { type.PrimaryHandrailType = settings.Handrail; type.get_Parameter((BuiltInParameter)(-1150331))?.Set(ToFeet(settings.Height)); }
                // The profile is applied to a copy of whatever top rail type is assigned at this
                // point, including one just chosen through TopRail, so the two settings combine.
                if (settings.TopProfile != ElementId.InvalidElementId)
                {
                    ContinuousRailType baseRail = document.GetElement(type.TopRailType) as ContinuousRailType;
                    if (baseRail == null) throw new ArgumentException(Localization.Messages.jV());
                    ContinuousRailType railType = (ContinuousRailType)baseRail.Duplicate(Localization.Messages.jv() + Guid.NewGuid().ToString(Localization.Messages.aw()).Substring(0, 8)); railType.ProfileId = settings.TopProfile; type.TopRailType = railType.Id;
                }
                if (settings.HandProfile != ElementId.InvalidElementId)
                {
                    ContinuousRailType baseRail = document.GetElement(type.PrimaryHandrailType) as ContinuousRailType;
                    if (baseRail == null) throw new ArgumentException(Localization.Messages.jW());
                    ContinuousRailType railType = (ContinuousRailType)baseRail.Duplicate(Localization.Messages.jw() + Guid.NewGuid().ToString(Localization.Messages.aw()).Substring(0, 8)); railType.ProfileId = settings.HandProfile; type.PrimaryHandrailType = railType.Id;
                }
                // Non continuous rails: clear what the duplicated type had, then add the user's list (enabled only, Name + Height + Offset + per-rail profile).
                NonContinuousRailStructure structure = type.RailStructure;
                // Rails are removed from the highest index down, so removing one never shifts an
                // index still to be visited.
                for (int index = structure.GetNonContinuousRailCount() - 1; index >= 0; index--) structure.RemoveNonContinuousRail(index);
                foreach (RailSpec spec in settings.Rails.Where(rail => rail.Enabled))
                {
                    // Each enabled rail must sit between 0 and the railing height in millimetres;
                    // one outside that range aborts the whole call.
                    if (spec.Height < 0 || spec.Height > settings.Height) throw new ArgumentException(Localization.Messages.jX());
                    NonContinuousRailInfo info = structure.AddNonContinuousRail(spec.Name, ToFeet(spec.Height), ToFeet(spec.Offset));
                    if (spec.Profile != null && spec.Profile.Id != ElementId.InvalidElementId)
                    {
                        if (!info.IsValidNonContinuousRailProfile(spec.Profile.Id)) throw new ArgumentException(Localization.Messages.jx() + spec.Name);
                        info.ProfileId = spec.Profile.Id;
                    }
                }
                BalusterPattern pattern = type.BalusterPlacement.BalusterPattern;
                for (int index = 0; index < pattern.GetBalusterCount(); index++)
                {
                    BalusterInfo baluster = pattern.GetBaluster(index);
                    if (settings.Baluster != ElementId.InvalidElementId) baluster.BalusterFamilyId = settings.Baluster; // only if a balusterable family was chosen
                    // Every baluster in the pattern gets the post spacing as its distance from the
                    // previous one. The family is replaced only when one was chosen.
                    baluster.DistanceFromPreviousOrSpace = ToFeet(settings.PostSpacing);
                }
                List<ElementId> ids = new List<ElementId>();
                foreach (Wall wall in walls)
                {
                    // A railing and capping solids made for this wall earlier are found by the
                    // wall's UniqueId and deleted first, so rerunning on a wall replaces its
                    // railing.
                    var oldRailings = new FilteredElementCollector(document).OfClass(typeof(Railing)).Cast<Railing>().Where(e => StorageSchema.ReadValue(e, Localization.Messages.KA()) == wall.UniqueId).Select(e => e.Id).ToList();
                    var oldShapes = new FilteredElementCollector(document).OfClass(typeof(DirectShape)).Cast<DirectShape>().Where(e => e.ApplicationId == Localization.Messages.fC() && e.ApplicationDataId == wall.UniqueId).Select(e => e.Id).ToList();
                    if (oldRailings.Count > 0) document.Delete(oldRailings);
                    if (oldShapes.Count > 0) document.Delete(oldShapes);
                    if (wall.Location is not LocationCurve location || (location.Curve is not Line && location.Curve is not Arc)) throw new ArgumentException(Localization.Messages.jY());
                    Curve path = location.Curve; Level level = document.GetElement(wall.LevelId) as Level ?? throw new ArgumentException(Localization.Messages.jy());
                    // The wall line must be level within 1 mm over its tessellation. The path is
                    // then moved so its start lies at the level elevation.
                    var points = path.Tessellate(); if (points.Max(point => point.Z) - points.Min(point => point.Z) > ToFeet(1.0)) throw new ArgumentException(Localization.Messages.jZ());
                    path = path.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ * (level.Elevation - path.GetEndPoint(0).Z)));
                    if (Math.Abs(settings.PathOffset) > 1e-8) path = path.CreateOffset(-ToFeet(settings.PathOffset), XYZ.BasisZ);
                    CurveLoop loop = new CurveLoop(); loop.Append(path);
                    // Each railing follows a single-curve loop: the wall's location line or arc,
                    // shifted by the path offset.
                    Railing railing = Railing.Create(document, loop, type.Id, level.Id);
                    railing.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Localization.Messages.jz() + wall.UniqueId); StorageSchema.StoreValues(railing, wall.UniqueId, Localization.Messages.KA());
                    double topZ = wall.get_BoundingBox(null).Max.Z; // top of the wall, used by the capping run
                    // This writable instance parameter is required and receives the base offset,
                    // but only after hosting and a regenerate.
                    Parameter offsetParameter = railing.get_Parameter((BuiltInParameter)(-1008621));
                    if (offsetParameter == null || offsetParameter.IsReadOnly) throw new InvalidOperationException(Localization.Messages.Ka());
                    if (!railing.RailingCanBeHostedByElement(wall.Id)) throw new ArgumentException(Localization.Messages.KB());
                    railing.HostId = wall.Id; // native host: join geometry updates with wall drops
                    document.Regenerate();
                    offsetParameter.Set(ToFeet(settings.BaseOffset));
                    ids.Add(railing.Id);
                    if (settings.Capping)
                    {
                        List<Curve> section = capProfile ?? SectionToCurves(new SlopeSettings { Kind = Localization.Messages.EP(), Width = settings.CapWidth, Height = settings.CapHeight }); // picked capping profile, else the analytic one
                        // Capping follows the wall's own location curve, without the path offset,
                        // raised to the top of the wall's bounding box. A line tessellates to one
                        // chord and an arc to several, and each chord gets one straight extrusion.
                        IList<XYZ> topPoints = location.Curve.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ * (topZ - location.Curve.GetEndPoint(0).Z))).Tessellate(); // capping runs along the top of the wall
                        for (int index = 0; index < topPoints.Count - 1; index++)
                            ids.Add(CreateDirectShape(document, CreateRotatedExtrusion(section, topPoints[index], topPoints[index + 1], 0), Localization.Messages.FH(), wall.UniqueId).Id);
                    }
                }
                // Any exception before Commit leaves the transaction uncommitted, so the disposed
                // transaction rolls back every wall's changes, not only the failing one.
                document.Regenerate();
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Localization.Messages.Kb());
                return ids;
            }
        }

        /// <summary>
        /// The tolerance is 0.5 mm in internal feet. SplitIntoLoops uses it both for chaining and
        /// for detecting branch points.
        /// </summary>
        internal static bool IsNearPoint(XYZ first, XYZ second) => first.DistanceTo(second) < ToFeet(0.5);
    }
}
