/*
 * Turns a set of walls into one ordered open chain, then cuts each wall's bottom or top edge along
 * a line that runs from a start elevation to an end elevation over the whole chain length.
 * BuildPlan checks the walls and orders them into SculptParts with cumulative stations.
 * CreatePartSolids lofts the void solids from those stations. CreateFamilyInstances loads the
 * solids as a cutting family, places one instance per wall, verifies the result and commits
 * everything as one transaction group. CreateSolids runs the same path inside a group that is
 * always rolled back and returns copies of the resulting wall solids as a preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Railings;

namespace TerrainSculpt
{
    /// <summary>
    /// Sculpt solver for a chain of walls. Cuts the bottom or top edge of every wall so that it runs
    /// from a start elevation to an end elevation along the whole chain.
    /// </summary>
    internal static class WallPlanner
    {
        /// <summary>
        /// Rebuilds the plan against the given document: each part's wall is fetched again by
        /// WallId, and its path is cloned with the station kept, so later edits work on elements of
        /// this document. A missing wall or a non-wall element throws.
        /// </summary>
        private static SculptPlanData RemapPlan(Autodesk.Revit.DB.Document document, SculptPlanData plan)
        {
            if (plan == null) throw new ArgumentException(Localization.Messages.Hh());
            return new SculptPlanData
            {
                Length = plan.Length,
                Parts = plan.Parts.Select(part => new SculptPart(document.GetElement(part.WallId) as Autodesk.Revit.DB.Wall ?? throw new ArgumentException(Localization.Messages.LU()), part.Path.Clone(), part.Station)).ToList()
            };
        }

        /// <summary>
        /// Horizontal distance only: Z is dropped, so points at different heights above the same
        /// spot count as equal.
        /// </summary>
        private static double PlanarDistance(Autodesk.Revit.DB.XYZ first, Autodesk.Revit.DB.XYZ second) => new Autodesk.Revit.DB.XYZ(first.X - second.X, first.Y - second.Y, 0).GetLength();

        /// <summary>
        /// Validates walls (basic, straight or arc, touching only at their ends), builds the planar graph,
        /// requires a single open chain and returns it as one consecutive path.
        /// </summary>
        internal static SculptPlanData BuildPlan(IEnumerable<Autodesk.Revit.DB.Wall> walls)
        {
            // Drops null and invalid walls and keeps one wall per Id, so selecting a wall twice
            // does not add a duplicate edge to the graph.
            var validWalls = walls.Where(wall => wall?.IsValidObject == true).GroupBy(wall => wall.Id).Select(group => group.First()).ToList();
            if (validWalls.Count == 0) throw new ArgumentException(Localization.Messages.HI());

            var nodes = new List<Autodesk.Revit.DB.XYZ>();
            var ends = new List<(Autodesk.Revit.DB.Wall, Autodesk.Revit.DB.Curve, int, int)>();

            // Merges any endpoint lying within ToFeet(2) horizontally of an existing node into
            // that node. The first match in insertion order wins, so the index of a shared wall
            // end is shared as well.
            int AddNode(Autodesk.Revit.DB.XYZ point)
            {
                var index = nodes.FindIndex(node => PlanarDistance(node, point) < LandscapeBuilder.ToFeet(2));
                if (index >= 0) return index;
                nodes.Add(point);
                return nodes.Count - 1;
            }

            foreach (var wall in validWalls)
            {
                Autodesk.Revit.DB.LocationCurve location;
                // Only basic walls whose location is a straight line or an arc are accepted,
                // because the section and loft code relies on these curve kinds.
                if (wall.WallType.Kind != Autodesk.Revit.DB.WallKind.Basic ||
                    (location = wall.Location as Autodesk.Revit.DB.LocationCurve) == null ||
                    (!(location.Curve is Autodesk.Revit.DB.Line) && !(location.Curve is Autodesk.Revit.DB.Arc))) throw new ArgumentException(Localization.Messages.Hi());
                // Walls whose top or bottom is attached are rejected, because the height changes
                // made later would conflict with the attachment.
                if (wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_TOP_IS_ATTACHED)?.AsInteger() == 1 ||
                    wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_BOTTOM_IS_ATTACHED)?.AsInteger() == 1) throw new ArgumentException(Localization.Messages.HJ());

                var curve = location.Curve.Clone();
                var startNode = AddNode(curve.GetEndPoint(0));
                var endNode = AddNode(curve.GetEndPoint(1));
                // If both ends merge into the same node, the wall is too short or closes on
                // itself, and it would form a self-loop in the graph.
                if (startNode == endNode) throw new ArgumentException(Localization.Messages.Hj());
                ends.Add((wall, curve, startNode, endNode));
            }
            // Checks every pair of walls once. Walls may meet only at their ends. An overlapping
            // or contained pair throws, and so does any crossing that is not near an end of both
            // curves.
            for (var first = 0; first < ends.Count; first++) for (var second = first + 1; second < ends.Count; second++)
            {
                using var intersection = ends[first].Item2.Intersect(ends[second].Item2, Autodesk.Revit.DB.CurveIntersectResultOption.Detailed);
                if (intersection.Result == Autodesk.Revit.DB.SetComparisonResult.Disjoint) continue;
                var contained = intersection.Result is Autodesk.Revit.DB.SetComparisonResult.Subset or Autodesk.Revit.DB.SetComparisonResult.Superset or Autodesk.Revit.DB.SetComparisonResult.Equal;
                if (contained) throw new ArgumentException(Localization.Messages.HK());
                foreach (var hit in intersection.GetOverlaps())
                    if (!IsAtCurveEnd(ends[first].Item2, hit) || !IsAtCurveEnd(ends[second].Item2, hit)) throw new ArgumentException(Localization.Messages.Hk());
            }
            // Degree counts the walls touching each node. Above 2 means a branch. Exactly two
            // degree-1 nodes are required, which rules out a closed ring with no ends and two or
            // more separate chains.
            var degree = Enumerable.Range(0, nodes.Count).Select(node => ends.Count(end => end.Item3 == node || end.Item4 == node)).ToArray();
            if (degree.Any(count => count > 2)) throw new ArgumentException(Localization.Messages.HL());
            var deadEnds = Enumerable.Range(0, nodes.Count).Where(node => degree[node] == 1).ToList();
            if (deadEnds.Count != 2) throw new ArgumentException(Localization.Messages.Hl());

            var plan = new SculptPlanData();
            var current = deadEnds[0];
            var remaining = ends.ToList();
            // Walks from one dead end, taking any remaining wall that touches the current node. If
            // a wall was drawn the other way, its curve is reversed so every path runs forward. A
            // chain plus a detached ring still has two dead ends, but the walk then strands the
            // ring's walls and throws.
            while (remaining.Count > 0)
            {
                var index = remaining.FindIndex(end => end.Item3 == current || end.Item4 == current);
                if (index < 0) throw new ArgumentException(Localization.Messages.HM());
                var (wall, curve, startNode, endNode) = remaining[index]; remaining.RemoveAt(index);
                var reversed = endNode == current;
                var path = reversed ? curve.CreateReversed() : curve;
                // The station is the chain length before this part. For walls of 3 ft and 5 ft,
                // the stations are 0 and 3 and Length ends at 8.
                plan.Parts.Add(new SculptPart(wall, path, plan.Length)); plan.Length += path.Length;
                current = reversed ? startNode : endNode;
            }
            return plan;
        }

        internal static double GetPartElevation(SculptPart part, bool atEnd, bool bottom)
        {
            var curve = ((Autodesk.Revit.DB.LocationCurve)part.Wall.Location).Curve;
            // Finds which end of the wall's own location curve lies at the requested end of the
            // path. If the path runs opposite to the wall, the path start is nearer curve end 1,
            // so reversed is true and index 1 is queried.
            var reversed = PlanarDistance(curve.GetEndPoint(0), part.Path.GetEndPoint(atEnd ? 1 : 0)) >= PlanarDistance(curve.GetEndPoint(1), part.Path.GetEndPoint(atEnd ? 1 : 0));
            return bottom ? WallCutter.GetNearestBottomZ(part.Wall, reversed ? 1 : 0) : WallCutter.GetNearestTopZ(part.Wall, reversed ? 1 : 0);
        }

        /// <summary>
        /// Fills the state for the UI. The plan is rebuilt from the current walls, and the first
        /// and last elevations are read in feet and stored as millimetres (feet × 304.8) before the
        /// state is marked ready.
        /// </summary>
        internal static void ApplySculptPlan(SculptState state)
        {
            state.SculptPlan = BuildPlan(state.Walls);
            if (state.SculptReverse) state.SculptPlan = state.SculptPlan.Reversed();
            state.SculptFirstMm = GetPartElevation(state.SculptPlan.Parts[0], false, state.BottomEdge) * 304.8;
            state.SculptLastMm = GetPartElevation(state.SculptPlan.Parts[^1], true, state.BottomEdge) * 304.8;
            state.SculptReady = true;
        }

        /// <summary>Builds the sculpted wall geometry inside a transaction group that is rolled back and returns copies of the solids.</summary>
        internal static List<Autodesk.Revit.DB.Solid> CreateSolids(Autodesk.Revit.DB.Document document, SculptPlanData plan, double firstMm, double lastMm, bool cutOnly, bool bottom)
        {
            // Remapping and the finite check come before any model change. Walls with a sketch are
            // handed entirely to WallBuilder.BuildSolids.
            LicenceGuard.EnsureLicence();
            plan = RemapPlan(document, plan);
            if (!double.IsFinite(firstMm + lastMm)) throw new ArgumentException(Localization.Messages.Hm());
            if (plan.Parts.Any(part => part.Wall.SketchId != Autodesk.Revit.DB.ElementId.InvalidElementId))
                return global::App.Railings.WallBuilder.BuildSolids(document, plan, firstMm, lastMm, cutOnly, bottom);
            using var group = new Autodesk.Revit.DB.TransactionGroup(document, Localization.Messages.HN());
            group.Start();
            try
            {
                // The real placement runs inside the group. Solids are cloned before the finally
                // block rolls back, so the returned geometry does not depend on elements the
                // rollback removes.
                CreateFamilyInstances(document, plan, firstMm, lastMm, cutOnly, bottom);
                var geoms = plan.Parts.SelectMany(part => SolidExtractor.CollectSolids(document.GetElement(part.WallId).get_Geometry(new Autodesk.Revit.DB.Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine }))).Select(Autodesk.Revit.DB.SolidUtils.Clone).ToList();
                return geoms;
            }
            finally
            {
                group.RollBack();
            }
        }

        /// <summary>
        /// Builds a rectangle standing upright at the given normalized curve parameter,
        /// perpendicular to the curve's tangent. It is 2 × halfWidth wide and spans from lowZ to
        /// highZ. The point is flattened to Z = 0 first, so the curve's own height does not shift
        /// the rectangle.
        /// </summary>
        private static Autodesk.Revit.DB.CurveLoop CreateSectionLoop(Autodesk.Revit.DB.Curve curve, double parameter, double lowZ, double highZ, double halfWidth)
        {
            var point = curve.Evaluate(parameter, true);
            var tangent = curve.ComputeDerivatives(parameter, true).BasisX.Normalize();
            var side = Autodesk.Revit.DB.XYZ.BasisZ.CrossProduct(tangent).Normalize() * halfWidth;
            var flat = new Autodesk.Revit.DB.XYZ(point.X, point.Y, 0);
            var corners = new[] { flat - side + Autodesk.Revit.DB.XYZ.BasisZ * lowZ, flat + side + Autodesk.Revit.DB.XYZ.BasisZ * lowZ, flat + side + Autodesk.Revit.DB.XYZ.BasisZ * highZ, flat - side + Autodesk.Revit.DB.XYZ.BasisZ * highZ };
            var loop = new Autodesk.Revit.DB.CurveLoop();
            for (var index = 0; index < 4; index++)
                loop.Append(Autodesk.Revit.DB.Line.CreateBound(corners[index], corners[(index + 1) % 4]));
            return loop;
        }

        /// <summary>
        /// Makes the void solids for one part. Each segment is a loft between two section
        /// rectangles. Each rectangle reaches from the target edge elevation at its station to
        /// farZ, on the side of the wall that is cut away.
        /// </summary>
        internal static List<Autodesk.Revit.DB.Solid> CreatePartSolids(SculptPart part, double first, double last, double length, bool bottom)
        {
            var c = part.Path;
            var segments = 1;
            // An arc is split so that each chord stays close to the arc. A chord spanning angle θ
            // on radius R deviates by R(1 − cos(θ/2)), and keeping that within ToFeet(2) gives θ ≤
            // 2·acos(1 − tol/R). The fixed constant also caps the step. For a 1.0 rad arc where
            // that cap is the smaller step, 1.0 / 0.0873 rounds up to 12 segments. Lines stay as
            // one segment.
            if (c is Autodesk.Revit.DB.Arc arc)
            {
                var angle = c.Length / arc.Radius;
                var step = Math.Min(0.087266462599716475, 2 * Math.Acos(Math.Clamp(1 - LandscapeBuilder.ToFeet(2) / arc.Radius, -1, 1)));
                segments = Math.Max(1, (int)Math.Ceiling(angle / Math.Max(step, 0.00001)));
            }
            if (segments > 2000) throw new ArgumentException(Localization.Messages.Hn());
            var box = part.Wall.get_BoundingBox(null);
            // farZ lies ToFeet(1000) beyond both the wall's bounding box and the target range:
            // below them for a bottom cut, above them for a top cut. The void then clears all wall
            // material on that side.
            var farZ = bottom ? Math.Min(box.Min.Z, Math.Min(first, last)) - LandscapeBuilder.ToFeet(1000) : Math.Max(box.Max.Z, Math.Max(first, last)) + LandscapeBuilder.ToFeet(1000);
            var geoms = new List<Autodesk.Revit.DB.Solid>();
            for (var index = 0; index < segments; index++)
            {
                var startParameter = (double)index / segments; var endParameter = (double)(index + 1) / segments;
                var startZ = ElevationGrid.Interpolate(part.Station + c.Length * startParameter, length, first, last);
                var endZ = ElevationGrid.Interpolate(part.Station + c.Length * endParameter, length, first, last);
                // The rectangle is widened by ToFeet(100) on each side of the wall width, so the
                // void fully covers the wall's thickness.
                var startLoop = CreateSectionLoop(c, startParameter, startZ, farZ, part.Wall.Width / 2 + LandscapeBuilder.ToFeet(100));
                var endLoop = CreateSectionLoop(c, endParameter, endZ, farZ, part.Wall.Width / 2 + LandscapeBuilder.ToFeet(100));
                var solid = Autodesk.Revit.DB.GeometryCreationUtilities.CreateLoftGeometry([startLoop, endLoop], new Autodesk.Revit.DB.SolidOptions(Autodesk.Revit.DB.ElementId.InvalidElementId, Autodesk.Revit.DB.ElementId.InvalidElementId));
                // A segment with no volume, such as one whose edge elevation already meets farZ,
                // throws instead of producing an empty cut.
                if (solid.Volume <= 1E-09) throw new InvalidOperationException(Localization.Messages.HO());
                geoms.Add(solid);
            }
            return geoms;
        }

        /// <summary>
        /// Measures the actual edge height at a normalized path parameter. A vertical probe line,
        /// set 10 ft beyond the bounding box at each end, is intersected with every wall solid. The
        /// lowest hit gives the bottom and the highest gives the top.
        /// </summary>
        internal static double GetWallEdgeHeight(Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.Curve path, double parameter, bool bottom)
        {
            var point = path.Evaluate(parameter, true);
            // The probe is shifted sideways off the location line by the smaller of a tenth of the
            // wall width and ToFeet(5), so it passes through the wall body rather than along the
            // path itself.
            var offset = Autodesk.Revit.DB.XYZ.BasisZ.CrossProduct(path.ComputeDerivatives(parameter, true).BasisX).Normalize() * Math.Min(wall.Width * 0.1, LandscapeBuilder.ToFeet(5));
            point += offset;
            var box = wall.get_BoundingBox(null);
            var probe = Autodesk.Revit.DB.Line.CreateBound(new Autodesk.Revit.DB.XYZ(point.X, point.Y, box.Min.Z - 10), new Autodesk.Revit.DB.XYZ(point.X, point.Y, box.Max.Z + 10));
            var heights = new List<double>();
            foreach (var solid in SolidExtractor.CollectSolids(wall.get_Geometry(new Autodesk.Revit.DB.Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine })))
            {
                using var intersection = solid.IntersectWithCurve(probe, new Autodesk.Revit.DB.SolidCurveIntersectionOptions());
                for (var index = 0; index < intersection.SegmentCount; index++) { var segment = intersection.GetCurveSegment(index); heights.Add(segment.GetEndPoint(0).Z); heights.Add(segment.GetEndPoint(1).Z); }
            }
            if (heights.Count == 0) throw new InvalidOperationException(Localization.Messages.Ho());
            return bottom ? heights.Min() : heights.Max();
        }

        internal static void CreateFamilyInstances(Autodesk.Revit.DB.Document document, SculptPlanData plan, double firstMm, double lastMm, bool cutOnly, bool bottom)
        {
            LicenceGuard.EnsureLicence();
            if (plan == null || !double.IsFinite(firstMm + lastMm)) throw new ArgumentException(Localization.Messages.HP());
            plan = RemapPlan(document, plan);
            if (plan.Parts.Any(part => part.Wall.SketchId != Autodesk.Revit.DB.ElementId.InvalidElementId)) { global::App.Railings.WallBuilder.RebuildWalls(document, plan, firstMm, lastMm, cutOnly, bottom); return; }
            var first = LandscapeBuilder.ToFeet(firstMm); var last = LandscapeBuilder.ToFeet(lastMm);
            // Everything that can fail is computed before the transaction group starts: the
            // solids, both sweep profiles, and the void cuts from other instances. The cut list
            // keeps voids not tagged for this wall and edge, so they can be restored after the
            // heights change.
            var entries = plan.Parts.Select(part => (part: part, curve: ((Autodesk.Revit.DB.LocationCurve)part.Wall.Location).Curve.Clone(), solids: CreatePartSolids(part, first, last, plan.Length, bottom), profile: SweepProfiles.FindProfile(document, part.Wall, false), otherProfile: SweepProfiles.FindProfile(document, part.Wall, true), cuts: Autodesk.Revit.DB.InstanceVoidCutUtils.GetCuttingVoidInstances(part.Wall).Where(id => StorageSchema.ReadValue(document.GetElement(id), bottom ? Localization.Messages.HB() : Localization.Messages.Ha()) != part.Wall.UniqueId).ToList())).ToList();
            foreach (var entry in entries)
            {
                var part = entry.part;
                var station = ElevationGrid.Interpolate(part.Station, plan.Length, first, last);
                var stationEnd = ElevationGrid.Interpolate(part.Station + part.Path.Length, plan.Length, first, last);
                var currentZ = GetPartElevation(part, false, bottom);
                var currentZEnd = GetPartElevation(part, true, bottom);
                // With cutOnly the walls may only lose material. For a bottom cut, a target more
                // than ToFeet(.5) below the current bottom at either end of a part throws. A top
                // cut rejects targets that far above the current top.
                if (cutOnly && (bottom ? station < currentZ - LandscapeBuilder.ToFeet(.5) || stationEnd < currentZEnd - LandscapeBuilder.ToFeet(.5) : station > currentZ + LandscapeBuilder.ToFeet(.5) || stationEnd > currentZEnd + LandscapeBuilder.ToFeet(.5))) throw new ArgumentException(Localization.Messages.Hp());
                // For a bottom cut, the limit is the lower of the part's two top elevations. For a
                // top cut, it is the wall's base elevation. The target must stay ToFeet(100) clear
                // of this limit, so each wall keeps some height.
                var limitZ = bottom
                    ? Math.Min(GetPartElevation(part, false, false), GetPartElevation(part, true, false))
                    : ((Autodesk.Revit.DB.Level)document.GetElement(part.Wall.LevelId)).Elevation + (part.Wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
                if (bottom ? Math.Max(station, stationEnd) > limitZ - LandscapeBuilder.ToFeet(100) : Math.Min(station, stationEnd) < limitZ + LandscapeBuilder.ToFeet(100)) throw new ArgumentException(Localization.Messages.HQ());
            }

            using var group = new Autodesk.Revit.DB.TransactionGroup(document, Localization.Messages.Hq());
            group.Start();
            Autodesk.Revit.DB.Document? familyDocument = null;
            try
            {
                // The family template path is built from the common application data folder and
                // the application's version number, so each version needs its own template
                // installed.
                var templatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Localization.Messages.gU(), Localization.Messages.gu() + document.Application.VersionNumber, Localization.Messages.gV(), Localization.Messages.gv(), Localization.Messages.gW());
                if (!File.Exists(templatePath)) throw new FileNotFoundException(Localization.Messages.HR(), templatePath);
                familyDocument = document.Application.NewFamilyDocument(templatePath);
                using (var transaction = new Autodesk.Revit.DB.Transaction(familyDocument, Localization.Messages.Hr()))
                {
                    transaction.Start();
                    // The family must allow void cutting. Each solid becomes a free-form element
                    // flagged as cutting, and failing to set that flag throws, because a
                    // non-cutting solid would not remove wall material.
                    familyDocument.OwnerFamily.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS).Set(1);
                    foreach (var solid in entries.SelectMany(entry => entry.solids))
                    {
                        var parameter = Autodesk.Revit.DB.FreeFormElement.Create(familyDocument, solid).get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEMENT_IS_CUTTING);
                        if (parameter == null || parameter.IsReadOnly || !parameter.Set(1)) throw new InvalidOperationException(Localization.Messages.HS());
                    }
                    if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed) throw new InvalidOperationException(Localization.Messages.Hs());
                }
                var family = FamilyLoader.LoadRenamedFamily(familyDocument, document, Localization.Messages.gy());
                // The family document is closed and the variable cleared right after loading, so
                // the catch block does not close it a second time.
                familyDocument.Close(false); familyDocument = null;
                if (family == null) throw new InvalidOperationException(Localization.Messages.HT());
                using (var transaction = new Autodesk.Revit.DB.Transaction(document, Localization.Messages.Ht()))
                {
                    transaction.Start(); FailureHandling.Enable(transaction);
                    var ids = plan.Parts.Select(part => part.Wall.UniqueId).ToHashSet();
                    // Finds instances from earlier runs that are tagged with one of these walls
                    // under the key for this edge. Without cutOnly they are removed, so the new
                    // cut replaces the old one rather than adding to it.
                    var existing = new Autodesk.Revit.DB.FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.FamilyInstance)).Cast<Autodesk.Revit.DB.FamilyInstance>().Where(instance => ids.Contains(StorageSchema.ReadValue(instance, bottom ? Localization.Messages.HB() : Localization.Messages.Ha()))).Select(instance => instance.Id).ToList();
                    if (!cutOnly && existing.Count > 0) document.Delete(existing);
                    var symbol = (Autodesk.Revit.DB.FamilySymbol)document.GetElement(family.GetFamilySymbolIds().First());
                    if (!symbol.IsActive) symbol.Activate();
                    document.Regenerate();
                    foreach (var entry in entries)
                    {
                        var wall = entry.part.Wall;
                        if (!cutOnly)
                        {
                            var level = (Autodesk.Revit.DB.Level)document.GetElement(wall.LevelId);
                            var baseZ = level.Elevation + wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
                            // Extends the wall so the void has material to trim. For a bottom cut,
                            // the base drops to ToFeet(10) below the lowest target, and for an
                            // unconnected wall the height grows by the same amount so the top
                            // stays put. For a top cut, the wall becomes unconnected with its top
                            // ToFeet(10) above the highest target.
                            if (bottom)
                            {
                                var oldTop = baseZ + wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
                                var newBase = Math.Min(baseZ, Math.Min(first, last) - LandscapeBuilder.ToFeet(10));
                                wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_BASE_OFFSET).Set(newBase - level.Elevation);
                                if (wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId() == Autodesk.Revit.DB.ElementId.InvalidElementId)
                                    wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(oldTop - newBase);
                            }
                            else
                            {
                                wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_HEIGHT_TYPE).Set(Autodesk.Revit.DB.ElementId.InvalidElementId);
                                wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(Math.Max(first, last) - baseZ + LandscapeBuilder.ToFeet(10));
                            }
                        }
                        // Changing the heights can drop existing void cuts, so any that are
                        // missing are added back.
                        foreach (var cut in entry.cuts)
                        {
                            if (!Autodesk.Revit.DB.InstanceVoidCutUtils.GetCuttingVoidInstances(wall).Contains(cut))
                                Autodesk.Revit.DB.InstanceVoidCutUtils.AddInstanceVoidCut(document, wall, document.GetElement(cut));
                        }
                        // The instance is placed at the origin because the solids were built in
                        // model coordinates. It is tagged with the wall's UniqueId and edge key,
                        // which lets later runs find and replace it, and regenerated before the
                        // void cut is applied.
                        var instance = document.Create.NewFamilyInstance(Autodesk.Revit.DB.XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        StorageSchema.StoreValues(instance, wall.UniqueId, bottom ? Localization.Messages.HB() : Localization.Messages.Ha());
                        document.Regenerate();
                        Autodesk.Revit.DB.InstanceVoidCutUtils.AddInstanceVoidCut(document, wall, instance);
                    }
                    document.Regenerate();
                    // Verifies each wall after regeneration. All restored cuts must still be
                    // present. The location curve must not have moved by more than ToFeet(.1) at
                    // five parameters. The measured edge must be within ToFeet(1) of the target
                    // near both ends and at three inner points. The wall must keep positive
                    // volume. Any failure throws, which rolls back the whole group.
                    foreach (var entry in entries)
                    {
                        if (entry.cuts.Any(cut => !Autodesk.Revit.DB.InstanceVoidCutUtils.GetCuttingVoidInstances(entry.part.Wall).Contains(cut)))
                            throw new InvalidOperationException(Localization.Messages.HU());
                        var actual = ((Autodesk.Revit.DB.LocationCurve)entry.part.Wall.Location).Curve;
                        if (new[] { 0.0, 0.25, .5, .75, 1 }.Any(t => actual.Evaluate(t, true).DistanceTo(entry.curve.Evaluate(t, true)) > LandscapeBuilder.ToFeet(.1)))
                            throw new InvalidOperationException(Localization.Messages.Hu());
                        foreach (var t in new[] { .0001, .25, .5, .75, .9999 })
                        {
                            var expected = ElevationGrid.Interpolate(entry.part.Station + entry.part.Path.Length * t, plan.Length, first, last);
                            if (Math.Abs(GetWallEdgeHeight(entry.part.Wall, entry.part.Path, t, bottom) - expected) > LandscapeBuilder.ToFeet(1))
                                throw new InvalidOperationException(Localization.Messages.HV());
                        }
                        if (SolidExtractor.CollectSolids(entry.part.Wall.get_Geometry(new Autodesk.Revit.DB.Options())).Sum(solid => solid.Volume) <= 1E-09)
                            throw new InvalidOperationException(Localization.Messages.Hv());
                    }
                    RailingUpdater.ApplyHiding(document);
                    if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed) throw new InvalidOperationException(Localization.Messages.HW());
                }
                // Rebuilds sweep cuts for each wall's profiles. The handled set, keyed by profile
                // prefix plus wall UniqueId, stops a wall and profile kind from being processed
                // twice. It also marks walls that a created cut records as paired.
                var handled = new HashSet<string>();
                foreach (var entry in entries)
                {
                    foreach (var profile in new[] { entry.profile, entry.otherProfile })
                    {
                        if (profile == null) continue;
                        var prefix = profile.Bottom ? Localization.Messages.Ff() : Localization.Messages.FF();
                        if (!handled.Add(prefix + entry.part.Wall.UniqueId)) continue;
                        foreach (var id in WallBuilder.CreateWallCuts(document, new List<Autodesk.Revit.DB.Wall> { entry.part.Wall }, profile, true))
                        {
                            var pairedId = StorageSchema.ReadValue(document.GetElement(id), prefix);
                            if (pairedId != null) handled.Add(prefix + pairedId);
                        }
                    }
                }
                KerbOperations.ReattachRailings(document, plan.Parts.Select(part => part.Wall));
                // On success, the group's transactions merge into one undo step. Any exception
                // closes the family document if it is still open, rolls everything back and
                // rethrows.
                group.Assimilate();
            }
            catch { familyDocument?.Close(false); group.RollBack(); throw; }
        }

        /// <summary>
        /// Treats an intersection point as a wall end when it lies within ToFeet(2) horizontally of
        /// either curve endpoint, the same tolerance used to merge nodes.
        /// </summary>
        private static bool IsAtCurveEnd(Autodesk.Revit.DB.Curve curve, Autodesk.Revit.DB.CurveOverlapPoint hit)
            => PlanarDistance(hit.Point, curve.GetEndPoint(0)) < LandscapeBuilder.ToFeet(2) || PlanarDistance(hit.Point, curve.GetEndPoint(1)) < LandscapeBuilder.ToFeet(2);
    }
}
