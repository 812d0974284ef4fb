/*
 * Rebuilds the one closed line loop of a wall's edit sketch so that it follows a new set of edges.
 * Every curve is projected into a flat frame of distance along the wall's straight location line
 * and elevation, and all checks run before anything is changed. Side lines are stretched to the
 * full new height at their station. Top and bottom lines are split at each new edge station and
 * set to the highest or lowest new height there. The first piece of each line reshapes the
 * existing sketch curve and any further pieces become new model curves, all inside one sketch edit
 * scope and one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace App.Railings;

internal static class WallSketchEditor
{
    /// <summary>
    /// Sketch curve id and its end points, read before any editing; every later step works from
    /// these stored points.
    /// </summary>
    private sealed record CurveEndpoints(ElementId Id, XYZ Start, XYZ End);

    /// <summary>
    /// Throws before any edit starts if the wall, its sketch or the new edges fail a check; the new
    /// edges must be lines lying in the profile's plane.
    /// </summary>
    internal static void ReshapeWallSketch(
        Document doc, Wall wall, List<Curve> newVerticalEdges)
    {
        if (wall.SketchId == ElementId.InvalidElementId || doc.GetElement(wall.SketchId) is not Sketch sketch)
        {
            throw new ArgumentException(Localization.Messages.WallHasNoSketch());
        }

        var profiles = sketch.Profile.Cast<CurveArray>().ToList();
        if (profiles.Count != 1
            || profiles[0].Cast<Curve>().Any(curve => curve is not Line)
            || newVerticalEdges.Any(curve => curve is not Line))
        {
            throw new ArgumentException(Localization.Messages.WallProfileNotSingleLineLoop());
        }

        // Ids of every element owned by the sketch, used for the ownership check below.
        var owned = sketch.GetAllElements().ToHashSet();

        // Every profile line must be a model curve owned by this sketch, each used only once.
        var segments = profiles[0].Cast<Curve>()
            .Select(curve => new CurveEndpoints(curve.Reference.ElementId, curve.GetEndPoint(0), curve.GetEndPoint(1)))
            .ToList();
        if (segments.Any(segment => !owned.Contains(segment.Id) || doc.GetElement(segment.Id) is not ModelCurve)
            || segments.Select(segment => segment.Id).Distinct().Count() != segments.Count)
        {
            throw new InvalidOperationException(Localization.Messages.WallProfileCurvesInvalid());
        }

        Curve locationCurve = ((LocationCurve)wall.Location).Curve;
        if (locationCurve is not Line)
        {
            throw new ArgumentException(Localization.Messages.WallNotStraight());
        }
        XYZ start = locationCurve.GetEndPoint(0);
        XYZ direction = (locationCurve.GetEndPoint(1) - start).Normalize();
        // Horizontal normal to the wall; side offsets are measured along it.
        XYZ side = XYZ.BasisZ.CrossProduct(direction).Normalize();
        // Tolerance for matching stations along the wall; the same value also decides whether a
        // line counts as vertical.
        double epsilon = LandscapeBuilder.ToFeet(0.01);
        // Offset of the profile plane from the location line, taken from the first segment's
        // start; MakePoint places every new point at this offset.
        double planeOffset = (segments[0].Start - start).DotProduct(side);

        // Distance along the wall from the location line's start; a point before the start gives a
        // negative value.
        double ProjectToDirection(XYZ point)
        {
            return (point - start).DotProduct(direction);
        }

        (double Min, double Max) GetSpanAt(List<((double X, double Z) Start, (double X, double Z) End)> lines, double alongX)
        {
            // Collects the heights of every line whose along-wall range covers alongX, within
            // epsilon. A vertical line adds both end heights; any other line adds its height
            // interpolated at alongX and clamped to the line. Example: lines (0,0)-(10,0) and
            // (0,3)-(10,5) at alongX 5 give heights 0 and 4, so the span is (0, 4).
            var heights = new List<double>();
            foreach (var line in lines)
            {
                if (alongX < Math.Min(line.Start.X, line.End.X) - epsilon
                    || alongX > Math.Max(line.Start.X, line.End.X) + epsilon)
                {
                    continue;
                }
                if (Math.Abs(line.End.X - line.Start.X) < epsilon)
                {
                    heights.Add(line.Start.Z);
                    heights.Add(line.End.Z);
                }
                else
                {
                    heights.Add(line.Start.Z + ((line.End.Z - line.Start.Z)
                        * Math.Clamp((alongX - line.Start.X) / (line.End.X - line.Start.X), 0d, 1d)));
                }
            }
            // Fewer than two heights means the station is outside the lines or is touched by only
            // one of them.
            if (heights.Count < 2)
            {
                throw new ArgumentException(Localization.Messages.WallProfileHeightNotFound());
            }
            return (heights.Min(), heights.Max());
        }

        // Maps a distance along the wall and an elevation back to a model point in the profile
        // plane.
        XYZ MakePoint(double alongX, double z)
        {
            return new XYZ(
                start.X + direction.X * alongX + side.X * planeOffset,
                start.Y + direction.Y * alongX + side.Y * planeOffset,
                z);
        }

        // Both profiles in the (along, Z) frame: the source comes from the current sketch, the new
        // one from the given edges.
        var sourceProfile = segments
            .Select(segment => (Start: (X: ProjectToDirection(segment.Start), Z: segment.Start.Z), End: (X: ProjectToDirection(segment.End), Z: segment.End.Z)))
            .ToList();
        var newProfile = newVerticalEdges
            .Select(curve => (Start: (X: ProjectToDirection(curve.GetEndPoint(0)), Z: curve.GetEndPoint(0).Z), End: (X: ProjectToDirection(curve.GetEndPoint(1)), Z: curve.GetEndPoint(1).Z)))
            .ToList();
        // Every end of the new edges must lie within ToFeet(0.1) of the profile plane's side
        // offset.
        if (newVerticalEdges.SelectMany(curve => new XYZ[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
            .Any(corner => Math.Abs((corner - start).DotProduct(side) - planeOffset) > LandscapeBuilder.ToFeet(0.1)))
        {
            throw new ArgumentException(Localization.Messages.WallResizeProfileNotParallel());
        }

        // The new edges must cover the same span along the wall as the current profile.
        var newStations = newProfile
            .SelectMany(line => new double[] { line.Start.X, line.End.X })
            .OrderBy(x => x)
            .ToList();
        double sourceMin = sourceProfile.Min(line => Math.Min(line.Start.X, line.End.X));
        double sourceMax = sourceProfile.Max(line => Math.Max(line.Start.X, line.End.X));
        // Only the outermost stations are compared; stations in between may fall anywhere.
        if (Math.Abs(newStations[0] - sourceMin) > LandscapeBuilder.ToFeet(0.1)
            || Math.Abs(newStations[^1] - sourceMax) > LandscapeBuilder.ToFeet(0.1))
        {
            throw new ArgumentException(Localization.Messages.WallResizeSpanMismatch());
        }

        // Height span of the new edges at a station: read directly at a new edge station, and
        // interpolated between the nearest new edge stations on either side otherwise.
        (double Min, double Max) GetNewSpanAt(double alongX)
        {
            if (newStations.Any(x => Math.Abs(x - alongX) <= epsilon)
                || !newStations.Any(x => x < alongX) || !newStations.Any(x => x > alongX))
            {
                return GetSpanAt(newProfile, alongX);
            }
            double before = newStations.Last(x => x < alongX);
            double after = newStations.First(x => x > alongX);
            var beforeSpan = GetSpanAt(newProfile, before);
            var afterSpan = GetSpanAt(newProfile, after);
            double t = (alongX - before) / (after - before);
            return (beforeSpan.Min + ((afterSpan.Min - beforeSpan.Min) * t), beforeSpan.Max + ((afterSpan.Max - beforeSpan.Max) * t));
        }

        var intermediateCurves = new List<(ElementId Id, List<Curve> YieldLines)>();
        foreach (CurveEndpoints segment in segments)
        {
            double startX = ProjectToDirection(segment.Start);
            double endX = ProjectToDirection(segment.End);
            var yieldLines = new List<Curve>();
            if (Math.Abs(endX - startX) < epsilon)
            {
                // Vertical side: stretch it over the full height of the new profile at this position.
                var span = GetSpanAt(newProfile, (startX + endX) * 0.5);
                // A side whose new height at its middle station is under ToFeet(100) is rejected.
                if (span.Max - span.Min < LandscapeBuilder.ToFeet(100d))
                {
                    throw new ArgumentException(Localization.Messages.WallResizeHeightTooSmall());
                }
                // Keeps the side's original direction so the loop stays head to tail: a side that
                // ran upward now runs from the lowest new height to the highest.
                bool rising = segment.Start.Z < segment.End.Z;
                yieldLines.Add(Line.CreateBound(
                    MakePoint(startX, rising ? span.Min : span.Max),
                    MakePoint(endX, rising ? span.Max : span.Min)));
            }
            else
            {
                // Top or bottom line: follow the upper or lower bound of the new profile.
                var sourceSpan = GetSpanAt(sourceProfile, (startX + endX) * 0.5);
                double oldZ = (segment.Start.Z + segment.End.Z) * 0.5;
                // The segment's mid-height is compared with the current profile's span at the same
                // station. A segment that matches both bounds, as when the span has no height, or
                // matches neither bound is rejected.
                bool isTop = Math.Abs(oldZ - sourceSpan.Max) < LandscapeBuilder.ToFeet(0.1);
                bool isBottom = Math.Abs(oldZ - sourceSpan.Min) < LandscapeBuilder.ToFeet(0.1);
                if (isTop == isBottom)
                {
                    throw new ArgumentException(Localization.Messages.WallResizeSegmentAmbiguous());
                }
                // Cuts are the segment's ends plus each new edge station strictly inside it.
                // Example: a segment from 0 to 10 with stations 0, 4 and 10 gives cuts 0, 4 and
                // 10, and so two pieces.
                var cuts = new List<double> { startX };
                cuts.AddRange(newStations.Where(x => x > Math.Min(startX, endX) + epsilon && x < Math.Max(startX, endX) - epsilon));
                cuts.Add(endX);
                var ordered = new List<double>();
                // Sorting and then dropping any cut within epsilon of the previous one prevents
                // zero-length pieces.
                foreach (double cut in cuts.OrderBy(x => x))
                {
                    if (ordered.Count == 0 || cut - ordered[^1] > epsilon)
                    {
                        ordered.Add(cut);
                    }
                }
                // Restores the original direction for a segment that runs toward the wall start.
                if (endX < startX)
                {
                    ordered.Reverse();
                }

                // Each piece joins the top or bottom new height at two consecutive cuts. Both end
                // spans must reach ToFeet(100), and the piece must be longer than the
                // application's short curve tolerance.
                for (int index = 1; index < ordered.Count; index++)
                {
                    var fromSpan = GetNewSpanAt(ordered[index - 1]);
                    var toSpan = GetNewSpanAt(ordered[index]);
                    if (Math.Min(fromSpan.Max - fromSpan.Min, toSpan.Max - toSpan.Min) < LandscapeBuilder.ToFeet(100d))
                    {
                        throw new ArgumentException(Localization.Messages.WallResizeHeightTooSmall());
                    }
                    XYZ resolutionStart = MakePoint(ordered[index - 1], isTop ? fromSpan.Max : fromSpan.Min);
                    XYZ resolutionEnd = MakePoint(ordered[index], isTop ? toSpan.Max : toSpan.Min);
                    if (resolutionStart.DistanceTo(resolutionEnd) <= doc.Application.ShortCurveTolerance)
                    {
                        throw new ArgumentException(Localization.Messages.WallResizeSegmentTooShort());
                    }
                    yieldLines.Add(Line.CreateBound(resolutionStart, resolutionEnd));
                }
            }
            intermediateCurves.Add((segment.Id, yieldLines));
        }

        // All sketch changes happen inside this edit scope, which is committed only after the
        // inner transaction commits.
        using var sketchScope = new SketchEditScope(doc, Localization.Messages.WallSketchScopeName());
        sketchScope.Start(sketch.Id);
        using (var transaction = new Transaction(doc, Localization.Messages.WallResizeTransactionName()))
        {
            transaction.Start();
            // Attaches TerrainSculpt.FailureHandling to this transaction before any curve is
            // changed.
            TerrainSculpt.FailureHandling.Enable(transaction);
            // The first piece of each segment reuses the existing curve element, so its id stays
            // the same; the true argument overrides the curve's joins.
            foreach (var intermediateCurve in intermediateCurves)
            {
                ((CurveElement)doc.GetElement(intermediateCurve.Id)).SetGeometryCurve(intermediateCurve.YieldLines[0], true);
            }
            // Remaining pieces become new model curves on the sketch plane, added only after every
            // existing curve has been reshaped.
            foreach (var intermediateCurve in intermediateCurves)
            {
                foreach (var yieldLine in intermediateCurve.YieldLines.Skip(1))
                {
                    doc.Create.NewModelCurve(yieldLine, sketch.SketchPlane);
                }
            }
            // Any status other than Committed raises an exception, so the sketch scope is never
            // committed.
            if (transaction.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException(Localization.Messages.WallResizeTransactionFailed());
            }
        }
        // The scope commit gets a new TerrainSculpt.FailureHandling instance as its failure
        // handler.
        sketchScope.Commit(new TerrainSculpt.FailureHandling());
    }
}
