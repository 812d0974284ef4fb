/*
 * Regrades walls along a plan so their top or bottom follows a line between two heights. Walls
 * that carry an edit sketch are handled here: their single straight-edged profile loop is
 * projected onto the part's straight path and rebuilt as a new outline. Walls without a sketch are
 * passed to WallPlanner. GetDrafts does all reading before any transaction starts, so recorded
 * edge heights, join permissions, void cuts and cap profiles come from the untouched walls.
 * BuildSolids builds temporary walls inside a transaction group that is always rolled back.
 * RebuildWalls edits the real sketches, restores joins and caps, and assimilates everything into
 * one undo step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TerrainSculpt;

namespace App.Railings;

internal static class WallBuilder
{
    /// <summary>
    /// Fractions of a part's path length at which edge heights are recorded before the change and
    /// compared after it; 0 and 1 are not sampled.
    /// </summary>
    private static readonly double[] Samples = [0.1, 0.25, 0.5, 0.75, 0.9];

    /// <summary>
    /// Builds the replacement outline for one sketched wall, with first, last and total in feet;
    /// total is the whole plan length, so the grade is interpolated across the plan rather than
    /// just this part. Throws ArgumentException for a curved path, a wall without a sketch, a
    /// profile that is not one loop of lines, or a loop reaching past either end of the path by
    /// more than the tolerance.
    /// </summary>
    private static WallPart GetDraft(
        Document document,
        SculptPart part,
        double first,
        double last,
        double total,
        bool cutOnly,
        bool bottom)
    {
        var wall = part.Wall;
        if (part.Path is not Line)
            throw new ArgumentException(Localization.Messages.SplitPathMustBeStraight());
        var wallSketch = document.GetElement(wall.SketchId) as Sketch ??
                         throw new ArgumentException(Localization.Messages.SplitWallMustHaveSketch());
        var loops = wallSketch.Profile.Cast<CurveArray>().ToList();
        if (loops.Count != 1 || loops[0].Cast<Curve>().Any(curve => curve is not Line))
            throw new ArgumentException(Localization.Messages.SplitFeatureRequiresSingleStraightLoop());
        var origin = part.Path.GetEndPoint(0);
        var direction = (part.Path.GetEndPoint(1) - origin).Normalize();
        // Each loop vertex becomes (distance along the path from its start, elevation); taking
        // each curve's start point gives every vertex once because the loop is closed.
        var polygon = loops[0].Cast<Curve>()
            .Select(curve => curve.GetEndPoint(0))
            .Select(point => ((point - origin).DotProduct(direction), point.Z))
            .ToList();
        // One tolerance serves the span check, edge matching in Section and the merging of nearby
        // stations.
        var tolerance = LandscapeBuilder.ToFeet(0.1);
        var length = part.Path.Length;
        if (polygon.Min(p => p.Item1) < -tolerance ||
            polygon.Max(p => p.Item1) > length + tolerance)
            throw new ArgumentException(Localization.Messages.SplitFeatureMustSpanGradingPath());
        // Grade height at a distance local from this part's start; adding the part's station puts
        // all parts on the same line from first to last over total.
        double Station(double local) => ElevationGrid.Interpolate(
            part.Station + local,
            total,
            first,
            last);
        (double, double) Section(double along)
        {
            // Section returns (lowest, highest) profile elevation at a distance along. Every edge
            // whose along-range contains it within tolerance adds its interpolated Z, and a
            // vertical edge adds both ends. For example, edge (2, 0)-(6, 4) at along 3 gives
            // factor 0.25 and Z 1. Fewer than two hits means the distance is off the profile.
            var crossings = new List<double>();
            for (var index = 0; index < polygon.Count; index++)
            {
                var point = polygon[index];
                var next = polygon[(index + 1) % polygon.Count];
                if (along < Math.Min(point.Item1, next.Item1) - tolerance ||
                    along > Math.Max(point.Item1, next.Item1) + tolerance)
                    continue;
                if (Math.Abs(next.Item1 - point.Item1) < 1E-9)
                {
                    crossings.Add(point.Item2);
                    crossings.Add(next.Item2);
                    continue;
                }
                var factor = Math.Clamp((along - point.Item1) /
                    (next.Item1 - point.Item1), 0.0, 1.0);
                crossings.Add(point.Item2 + (next.Item2 - point.Item2) * factor);
            }
            if (crossings.Count < 2)
                throw new InvalidOperationException(Localization.Messages.SplitSurfaceDidNotCoverPath());
            return (crossings.Min(), crossings.Max());
        }
        // Despite the element name TOP, this reads the first tuple item, the along distance, and
        // clamps it into 0..length, so vertices slightly past an end become end stations.
        double Clamp((double TOP, double Bottom) point) => Math.Clamp(point.TOP, 0, length);
        var stations = polygon.Select(Clamp).Append(0).Append(length);
        var rows = stations.OrderBy(station => station).ToList();
        // Sorted stations within tolerance of the last kept one are dropped; with a tolerance of
        // 0.1, the values 0, 0.02, 3, 3.05, 10 keep 0, 3, 10.
        var snapped = new List<double>();
        foreach (var row in rows)
        {
            if (snapped.Count == 0 || row - snapped[^1] > tolerance)
                snapped.Add(row);
        }
        // Merging can keep a vertex just short of length in place of length itself, so both ends
        // are reset to exactly 0 and length.
        snapped[0] = 0;
        snapped[^1] = length;
        // At each interval midpoint exactly two edges must cross, using strict bounds so vertices
        // and vertical edges are skipped. This means the profile between stations is one band with
        // a single bottom and top; a notch or hole gives four crossings and is rejected.
        for (var index = 1; index < snapped.Count; index++)
        {
            var middle = (snapped[index - 1] + snapped[index]) * 0.5;
            var crossings = new List<double>();
            for (var edge = 0; edge < polygon.Count; edge++)
            {
                var from = polygon[edge];
                var to = polygon[(edge + 1) % polygon.Count];
                if (middle <= Math.Min(from.Item1, to.Item1) ||
                    middle >= Math.Max(from.Item1, to.Item1))
                    continue;
                crossings.Add(from.Item2 +
                    (to.Item2 - from.Item2) * (middle - from.Item1) / (to.Item1 - from.Item1));
            }
            if (crossings.Count != 2)
                throw new ArgumentException(Localization.Messages.SplitSampleMustCrossFeature());
        }
        // In cut-only mode a station is added wherever the edited edge crosses the grade inside an
        // interval, found by linear interpolation of the differences. Left 0 and right 10 with
        // differences 2 and -3 give 0 + 10·2/5 = 4. Without this station, clipping only at the
        // existing stations would miss the kink where edge and grade meet.
        if (cutOnly)
        {
            var inserted = new List<double>();
            for (var index = 1; index < snapped.Count; index++)
            {
                var left = snapped[index - 1];
                var right = snapped[index];
                var leftPoint = Section(left);
                var rightPoint = Section(right);
                var leftDelta = (bottom ? leftPoint.Item1 : leftPoint.Item2) - Station(left);
                var rightDelta = (bottom ? rightPoint.Item1 : rightPoint.Item2) - Station(right);
                if (leftDelta * rightDelta < 0)
                    inserted.Add(left +
                        (right - left) * leftDelta / (leftDelta - rightDelta));
            }
            snapped = snapped.Concat(inserted).OrderBy(station => station).ToList();
        }
        var top = new double[snapped.Count];
        var bottomValues = new double[snapped.Count];
        // The edited edge becomes the grade, or in cut-only mode is only lowered (top) or raised
        // (bottom) toward it; the other edge keeps the section value. The remaining height must be
        // at least ToFeet(100) at every station.
        for (var index = 0; index < snapped.Count; index++)
        {
            var point = Section(snapped[index]);
            var station = Station(snapped[index]);
            top[index] = bottom ? point.Item2 :
                cutOnly ? Math.Min(point.Item2, station) : station;
            bottomValues[index] = !bottom ? point.Item1 :
                cutOnly ? Math.Max(point.Item1, station) : station;
            if (top[index] - bottomValues[index] < LandscapeBuilder.ToFeet(100))
                throw new ArgumentException(Localization.Messages.SplitWedgeMustBeThickAtAllSamples());
        }
        var feature = new TerrainProfile { Stations = snapped, Top = top, Bottom = bottomValues };
        var region = new CurveSpan(part.Path, 0, snapped.Count - 1);
        // Void cuts to keep on the result. In cut-only mode this is all of them; otherwise it is
        // every instance except one whose stored value under the edited edge's feature name equals
        // this wall's UniqueId.
        var retained = InstanceVoidCutUtils.GetCuttingVoidInstances(wall)
            .Where(id => cutOnly || StorageSchema.ReadValue(document.GetElement(id), bottom ?
                Localization.Messages.BottomFeatureInstanceName() :
                Localization.Messages.TopFeatureInstanceName()) != wall.UniqueId)
            .ToList();
        var verticalEnds = WallProfileTools.BuildSpanOutline(document, feature, region);
        // Edge heights, join permissions and cap profiles are read here, before any transaction
        // touches the wall, so later checks and restores compare against the original state.
        return new WallPart(
            part,
            verticalEnds,
            retained,
            Samples.Select(along => WallPlanner.GetWallEdgeHeight(wall, part.Path, along, false)).ToArray(),
            Samples.Select(along => WallPlanner.GetWallEdgeHeight(wall, part.Path, along, true)).ToArray(),
            WallUtils.IsWallJoinAllowedAtEnd(wall, 0),
            WallUtils.IsWallJoinAllowedAtEnd(wall, 1),
            SweepProfiles.FindProfile(document, wall, false),
            SweepProfiles.FindProfile(document, wall, true));
    }

    /// <summary>
    /// Keeps only parts whose wall has no edit sketch, for WallPlanner; Length is copied so those
    /// parts are still graded over the whole plan.
    /// </summary>
    private static SculptPlanData Active(SculptPlanData plan) => new()
    {
        Length = plan.Length,
        Parts = plan.Parts.Where(part => part.Wall.SketchId == ElementId.InvalidElementId)
            .ToList()
    };

    /// <summary>
    /// Drafts every sketched part in plan order. A failing part throws before any transaction
    /// starts, and list indices line up with the walls BuildSolids creates.
    /// </summary>
    private static List<WallPart> GetDrafts(
        Document document,
        SculptPlanData plan,
        double first,
        double last,
        bool cutOnly,
        bool bottom) => plan.Parts.Where(part => part.Wall.SketchId != ElementId.InvalidElementId)
        .Select(part => GetDraft(document, part, first, last, plan.Length, cutOnly, bottom)).ToList();

    /// <summary>
    /// Throws unless, at every sample, the edited edge is within ToFeet(1) of its target and the
    /// opposite edge within ToFeet(1) of its recorded original. In cut-only mode the target is the
    /// original clipped by the grade: a top edge originally at 5 expects 3 under a grade of 3, but
    /// stays at 5 under a grade of 7.
    /// </summary>
    private static void AssertWallMatchesDraft(
        WallPart draft,
        Wall wall,
        double first,
        double last,
        double total,
        bool cutOnly,
        bool bottom)
    {
        foreach (var (along, index) in Samples.Select((value, index) => (value, index)))
        {
            // Samples are fractions, so the station is the part's start plus that fraction of its
            // length.
            var expected = ElevationGrid.Interpolate(
                draft.Part.Station + draft.Part.Path.Length * along,
                total,
                first,
                last);
            var outside = bottom ? draft.OriginalBottom[index] : draft.OriginalTop[index];
            var profileExpected = cutOnly ? bottom ?
                Math.Max(outside, expected) : Math.Min(outside, expected) : expected;
            var actualEdge = WallPlanner.GetWallEdgeHeight(wall, draft.Part.Path, along, bottom);
            var oppositeEdge = WallPlanner.GetWallEdgeHeight(wall, draft.Part.Path, along, !bottom);
            if (Math.Abs(actualEdge - profileExpected) > LandscapeBuilder.ToFeet(1) ||
                Math.Abs(oppositeEdge - (bottom ? draft.OriginalTop :
                draft.OriginalBottom)[index]) > LandscapeBuilder.ToFeet(1))
                throw new InvalidOperationException(Localization.Messages.SplitWallProfileNotAccepted());
        }
    }

    private static void ReshapeSketch(
        Document document,
        Wall wall,
        List<Curve> corners)
    {
        WallSketchEditor.ReshapeWallSketch(document, wall, corners);
    }

    /// <summary>
    /// Everything captured from one sketched part before editing: new outline curves, void cuts to
    /// keep, original top and bottom heights at Samples, end join permissions, and the sweep
    /// profiles for top and bottom caps.
    /// </summary>
    private sealed record WallPart(
        SculptPart Part,
        List<Curve> Curves,
        List<ElementId> Retained,
        double[] OriginalTop,
        double[] OriginalBottom,
        bool Join0,
        bool Join1,
        TerrainSculpt.DisplaySettings TopCap,
        TerrainSculpt.DisplaySettings BottomCap);

    /// <summary>
    /// Previews the result and leaves the document unchanged, because the finally block rolls the
    /// group back whether this returns or throws. First and last go to the drafts in feet but to
    /// WallPlanner.CreateSolids unconverted.
    /// </summary>
    internal static List<Solid> BuildSolids(
        Document document,
        SculptPlanData plan,
        double first,
        double last,
        bool cutOnly,
        bool bottom)
    {
        var firstFeet = LandscapeBuilder.ToFeet(first);
        var lastFeet = LandscapeBuilder.ToFeet(last);
        var drafts = GetDrafts(
            document,
            plan,
            firstFeet,
            lastFeet,
            cutOnly,
            bottom);
        var original = Active(plan);
        using var group = new TransactionGroup(document, Localization.Messages.SplitProposalGroup());
        group.Start();
        try
        {
            var walls = new List<Wall>();
            using (var transaction = new Transaction(document, Localization.Messages.SplitWallsTransaction()))
            {
                transaction.Start();
                FailureHandling.Enable(transaction);
                foreach (var draft in drafts)
                {
                    var wall = draft.Part.Wall;
                    // Horizontal vector perpendicular to the path, passed as the new wall's
                    // profile normal.
                    var normal = (draft.Part.Path.GetEndPoint(1) - draft.Part.Path.GetEndPoint(0))
                        .Normalize().CrossProduct(XYZ.BasisZ);
                    // A separate wall is created from the draft outline, and the original wall is
                    // left as it was.
                    var newWall = Wall.Create(
                        document,
                        draft.Curves,
                        wall.GetTypeId(),
                        wall.LevelId,
                        false,
                        normal);
                    // The base offset puts the wall's base at the outline's lowest point relative
                    // to its level elevation.
                    var lowest = draft.Curves.Min(curve => Math.Min(
                        curve.GetEndPoint(0).Z,
                        curve.GetEndPoint(1).Z));
                    newWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)
                        .Set(lowest - ((Level)document.GetElement(wall.LevelId)).Elevation);
                    // Joins are blocked at both ends so neighbours do not join to the temporary
                    // wall.
                    WallUtils.DisallowWallJoinAtEnd(newWall, 0);
                    WallUtils.DisallowWallJoinAtEnd(newWall, 1);
                    walls.Add(newWall);
                }
                // Regeneration gives the new walls geometry before they are unjoined and void cuts
                // are added.
                document.Regenerate();
                WallProfileTools.UnjoinWalls(document, walls);
                // walls[index] was created from drafts[index], so each draft's kept void cuts go
                // onto its own new wall.
                for (var index = 0; index < drafts.Count; index++)
                    foreach (var id in drafts[index].Retained)
                        InstanceVoidCutUtils.AddInstanceVoidCut(
                            document,
                            walls[index],
                            document.GetElement(id));
                document.Regenerate();
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException(Localization.Messages.SplitWallSplitFailed());
            }
            var results = new List<Solid>();
            for (var index = 0; index < drafts.Count; index++)
            {
                AssertWallMatchesDraft(
                    drafts[index],
                    walls[index],
                    firstFeet,
                    lastFeet,
                    plan.Length,
                    cutOnly,
                    bottom);
                // Solids are cloned so they stay usable after the group rollback removes the
                // walls.
                results.AddRange(SolidExtractor.CollectSolids(walls[index].get_Geometry(
                    new Options { DetailLevel = ViewDetailLevel.Fine }))
                    .Select(SolidUtils.Clone));
            }
            // Solids for unsketched parts are also built inside the group and discarded with it.
            if (original.Parts.Count > 0)
                results.AddRange(WallPlanner.CreateSolids(
                    document,
                    original,
                    first,
                    last,
                    cutOnly,
                    bottom));
            return results;
        }
        finally
        {
            group.RollBack();
        }
    }

    /// <summary>
    /// Commits the change to the real walls. Drafts are built first, while joins, void cuts and
    /// edge heights are still untouched. The order is: prepare (block joins, delete unkept void
    /// cuts, unjoin), reshape sketches, verify, create WallPlanner instances, restore end joins,
    /// then recreate caps. Any exception rolls the whole group back.
    /// </summary>
    internal static void RebuildWalls(
        Document document,
        SculptPlanData plan,
        double first,
        double last,
        bool cutOnly,
        bool bottom)
    {
        var d = document;
        var firstFeet = LandscapeBuilder.ToFeet(first);
        var lastFeet = LandscapeBuilder.ToFeet(last);
        var drafts = GetDrafts(d, plan, firstFeet, lastFeet, cutOnly, bottom);
        var original = Active(plan);
        using TransactionGroup group = new(d, Localization.Messages.SplitAcceptedTransaction());
        group.Start();
        try
        {
            using (var transaction = new Transaction(d, Localization.Messages.SplitPrepareWallsTransaction()))
            {
                transaction.Start();
                FailureHandling.Enable(transaction);
                foreach (var draft in drafts)
                {
                    WallUtils.DisallowWallJoinAtEnd(draft.Part.Wall, 0);
                    WallUtils.DisallowWallJoinAtEnd(draft.Part.Wall, 1);
                    // Despite its name, this list holds the cutting instances not in the draft's
                    // kept list, and those are deleted.
                    var retained = InstanceVoidCutUtils.GetCuttingVoidInstances(draft.Part.Wall).Where(
                        id => !draft.Retained.Contains(id)).ToList();
                    if (retained.Count > 0)
                        d.Delete(retained);
                }
                WallProfileTools.UnjoinWalls(
                    d,
                    plan.Parts.Select(part => part.Wall).ToList());
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException(Localization.Messages.SplitPrepareWallsFailed());
            }
            // Sketches are reshaped only after the preparation transaction has committed.
            foreach (var draft in drafts)
                ReshapeSketch(
                    d,
                    (Wall)d.GetElement(draft.Part.WallId),
                    draft.Curves);
            // Verification runs after every sketch is reshaped; a mismatch throws and the catch
            // undoes all steps.
            foreach (var draft in drafts)
                AssertWallMatchesDraft(
                    draft,
                    (Wall)d.GetElement(draft.Part.WallId),
                    firstFeet,
                    lastFeet,
                    plan.Length,
                    cutOnly,
                    bottom);
            if (original.Parts.Count > 0)
                WallPlanner.CreateFamilyInstances(d, original, first, last, cutOnly, bottom);
            using (var transaction = new Transaction(d, Localization.Messages.SplitEdgeJoinsTransaction()))
            {
                transaction.Start();
                FailureHandling.Enable(transaction);
                foreach (var draft in drafts)
                {
                    var wall = (Wall)d.GetElement(draft.Part.WallId);
                    // Joins are re-allowed only at ends that allowed them when the draft was
                    // taken.
                    if (draft.Join0)
                        WallUtils.AllowWallJoinAtEnd(wall, 0);
                    if (draft.Join1)
                        WallUtils.AllowWallJoinAtEnd(wall, 1);
                }
                WallProfileTools.UnjoinWalls(
                    d,
                    plan.Parts.Select(part => (Wall)d.GetElement(part.Wall.Id)).ToList());
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException(Localization.Messages.SplitNewEdgeJoinsFailed());
            }
            // Cap cuts are recreated from the recorded sweep profiles, skipping any side whose
            // lookup returned null.
            foreach (var draft in drafts)
                foreach (var cap in new[] { draft.TopCap, draft.BottomCap })
                    if (cap != null)
                        TerrainSculpt.WallBuilder.CreateWallCuts(
                            d,
                            [(Wall)d.GetElement(draft.Part.WallId)],
                            cap,
                            true);
            // Merges the transactions into one undo step.
            group.Assimilate();
        }
        catch
        {
            // Any failure undoes every committed transaction in the group before rethrowing.
            group.RollBack();
            throw;
        }
    }
}
