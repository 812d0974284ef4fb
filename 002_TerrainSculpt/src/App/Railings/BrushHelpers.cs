/*
 * Computes target heights for the vertices of a Toposolid or Floor shape editor and writes them
 * into the model. ComputeBrushChanges produces either a falloff brush around one control point or
 * a one- or two-point grade. CollectHeightChanges lays those changes over the heights already held
 * in settings.Pending. That merged list feeds three callers: ApplyPendingHeights only stores it,
 * CommitBrushEdits writes, verifies and commits it, and PreviewSolids runs the commit inside a
 * transaction group it rolls back and returns cloned solids. Vertices are matched between reads by
 * planar keys rather than by object, because the vertex list is fetched again after every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TORNERA.Landscape;

namespace App.Railings;

/// <summary>
/// Brush sculpting of Toposolid and Floor surfaces through their SlabShapeEditor.
/// </summary>
internal static class BrushHelpers
{
    /// <summary>
    /// Returns the solids the surface would have after the brush edit. The edit is applied
    /// inside a transaction group that is always rolled back, so nothing persists.
    /// </summary>
    internal static List<Solid> PreviewSolids(Document document, Element surface, XYZ start, XYZ end, SurfaceToolSettings settings)
    {
        // With pending heights present, a preview goes ahead even without control points, since
        // the pending heights alone can change the surface.
        if (settings.Pending.Count == 0)
        {
            if (settings.BrushEdit ? (settings.BrushControl2 ? end : start) == null : start == null || (settings.TwoPoints && end == null))
            {
                return TerrainSculpt.SolidExtractor.CollectSolids(surface.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
            }
        }
        // When nothing would change, the current geometry is returned and no transaction group is
        // opened.
        if (CollectHeightChanges(surface, start, end, settings).Count == 0)
        {
            return TerrainSculpt.SolidExtractor.CollectSolids(surface.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        }
        // Rolling back the group also undoes the transaction that CommitBrushEdits commits inside
        // it.
        using (TransactionGroup transactionGroup = new TransactionGroup(document, Localization.Messages.BrushPreviewName))
        {
            transactionGroup.Start();
            try
            {
                // autosave is false so the pending set is kept and model curves are not touched
                // while previewing.
                CommitBrushEdits(document, surface, start, end, settings, autosave: false);
                List<Solid> solids = TerrainSculpt.SolidExtractor.CollectSolids(surface.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Fine
                }));
                // The solids are cloned so they outlive the rollback below.
                return solids.Select((Solid solid) => SolidUtils.Clone(solid)).ToList();
            }
            finally
            {
                // This runs on exceptions too, so a failed commit or verification leaves the model
                // unchanged and the exception still propagates to the caller.
                transactionGroup.RollBack();
            }
        }
    }

    /// <summary>
    /// Returns the SlabShapeEditor of a Toposolid or Floor. Any other element is rejected
    /// as an argument fault.
    /// </summary>
    internal static SlabShapeEditor GetShapeEditor(Element surface)
    {
        // Toposolid is tried before Floor; an element that is neither throws.
        Toposolid? toposolid = surface as Toposolid;
        if (toposolid == null)
        {
            Floor? floor = surface as Floor;
            if (floor == null)
            {
                throw new ArgumentException(Localization.Messages.UnsupportedSurface);
            }
            return floor.GetSlabShapeEditor();
        }
        return toposolid.GetSlabShapeEditor();
    }

    /// <summary>
    /// Materialises the editor's vertices.
    /// </summary>
    internal static List<SlabShapeVertex> GetVertices(SlabShapeEditor editor)
    {
        // The editor's collection is copied into a list so callers can sort it and enumerate it
        // more than once.
        return editor.SlabShapeVertices.Cast<SlabShapeVertex>().ToList();
    }

    /// <summary>
    /// Enables the surface's shape editor inside a transaction and regenerates.
    /// An already-enabled editor is left untouched.
    /// </summary>
    internal static void EnableShapeEditing(Document document, Element surface)
    {
        // The licence check runs before any transaction is opened, so a failure leaves nothing
        // open.
        TerrainSculpt.LicenceGuard.EnsureLicence();
        using Transaction transaction = new Transaction(document, Localization.Messages.EnableSurfaceName);
        transaction.Start();
        // The failure handler is installed before the editor is touched so it covers the Enable
        // call.
        TerrainSculpt.FailureHandling.Enable(transaction);
        SlabShapeEditor slabShapeEditor = GetShapeEditor(surface);
        if (!slabShapeEditor.IsEnabled)
        {
            slabShapeEditor.Enable();
        }
        // Regeneration runs even when the editor was already enabled.
        document.Regenerate();
        transaction.Commit();
    }

    /// <summary>
    /// The editor vertex nearest in plan to the picked point. A vertex farther than
    /// <paramref name="maxDistance" /> from the pick is rejected.
    /// </summary>
    internal static XYZ FindNearestVertex(Element surface, XYZ picked, double maxDistance)
    {
        List<SlabShapeVertex> list = GetVertices(GetShapeEditor(surface));
        if (list.Count == 0)
        {
            throw new ArgumentException(Localization.Messages.NoSurfaceVertices);
        }
        // OrderBy is stable, so when two vertices are equally near, the earlier one in editor
        // order wins.
        XYZ position = list.OrderBy((SlabShapeVertex v) => PlanarDistance(v.Position, picked)).First().Position;
        // Example: a nearest vertex 0.8 away with maxDistance 0.5 is rejected rather than snapped
        // to.
        if (PlanarDistance(position, picked) > maxDistance)
        {
            throw new ArgumentException(Localization.Messages.PickTooFar);
        }
        return position;
    }

    /// <summary>
    /// Weight of a vertex at planar distance <paramref name="distance" /> from the brush
    /// centre over the brush radius <paramref name="radius" />.
    /// </summary>
    internal static double ComputeBrushWeight(double distance, double radius)
    {
        return TORNERA.Landscape.LandscapeMath.BrushWeight(distance, radius);
    }

    /// <summary>
    /// Brush falloff: the vertex nearest the anchor is moved to the target elevation and,
    /// when neighbours are enabled, the vertices within the brush radius follow by their weight.
    /// Heights are read from the pending set first, else from the live vertex.
    /// </summary>
    internal static List<(XYZ Position, double DesiredZ)> ComputeFalloffOffsets(Element surface, XYZ anchor, double elevationMm, SurfaceToolSettings settings)
    {
        List<(XYZ, double)> result = new List<(XYZ, double)>();
        if (anchor == null)
        {
            return result;
        }
        // Rejects a NaN or infinite elevation or radius, a sum of the two that overflows, and a
        // radius of zero or below.
        if (!double.IsFinite(elevationMm + settings.BrushRadiusMm) || settings.BrushRadiusMm <= 0.0)
        {
            throw new ArgumentException(Localization.Messages.InvalidBrushRadius);
        }
        // A height already staged in settings.Pending takes precedence, so repeated strokes build
        // on each other before anything is committed.
        double SampleHeight(XYZ point)
        {
            if (!settings.Pending.TryGet(point.X, point.Y, out double pendingZ))
            {
                return point.Z;
            }
            return pendingZ;
        }
        List<SlabShapeVertex> vertices = GetVertices(GetShapeEditor(surface));
        // The anchor snaps to its nearest vertex in plan, and that vertex becomes the brush
        // centre. An editor with no vertices makes First throw.
        XYZ centre = vertices.OrderBy((SlabShapeVertex v) => PlanarDistance(v.Position, anchor)).First().Position;
        // Example: a target of 3.0 ft over a centre at 2.0 ft gives a delta of 1.0, so a neighbour
        // at 1.8 ft with weight 0.5 is sent to 2.3 ft.
        double delta = LandscapeBuilder.ToFeet(elevationMm) - SampleHeight(centre);
        foreach (SlabShapeVertex vertex in vertices)
        {
            double distance = PlanarDistance(vertex.Position, centre);
            // The centre itself measures zero distance; the 1E-06 tolerance absorbs rounding in
            // the coordinates.
            bool isCentre = distance < 1E-06;
            // The centre is always moved. Other vertices move only when BrushNeighbours is on, and
            // boundary vertices are skipped when PreserveBoundary is on.
            if (isCentre || (settings.BrushNeighbours && (!settings.PreserveBoundary || vertex.VertexType == SlabShapeVertexType.Interior)))
            {
                double weight = isCentre ? 1.0 : ComputeBrushWeight(distance, LandscapeBuilder.ToFeet(settings.BrushRadiusMm));
                // A delta close to zero, meaning the centre already sits at the target, yields an
                // empty result, even for the centre.
                if (weight > 0.0 && Math.Abs(delta) > 1E-07)
                {
                    result.Add((vertex.Position, SampleHeight(vertex.Position) + delta * weight));
                }
            }
        }
        return result;
    }

    private static double PlanarDistance(XYZ first, XYZ second)
    {
        // Z is ignored: (0,0,5) and (3,4,0) are 5 apart.
        return Math.Sqrt(Math.Pow(first.X - second.X, 2.0) + Math.Pow(first.Y - second.Y, 2.0));
    }

    /// <summary>
    /// Stores the brush changes in the pending set without touching the model.
    /// </summary>
    internal static void ApplyPendingHeights(Element surface, XYZ start, XYZ end, SurfaceToolSettings settings)
    {
        // Each change overwrites any pending height at the same X,Y. Pending entries that the
        // merge carried over unchanged are written back with the same value.
        foreach (var (position, desiredZ) in CollectHeightChanges(surface, start, end, settings))
        {
            settings.Pending.Set(position.X, position.Y, desiredZ);
        }
    }

    /// <summary>
    /// The pending heights of the live vertices overlaid by the current brush changes
    /// (the brush change wins).
    /// </summary>
    internal static List<(XYZ Position, double DesiredZ)> CollectHeightChanges(Element surface, XYZ start, XYZ end, SurfaceToolSettings settings)
    {
        // Keyed by planar location, so a pending entry and a brush change at the same X,Y collapse
        // into one entry.
        Dictionary<(long, long), (XYZ, double)> dictionary = new Dictionary<(long, long), (XYZ, double)>();
        foreach (SlabShapeVertex item in GetVertices(GetShapeEditor(surface)))
        {
            // Only pending heights at locations of current vertices are carried over; any other
            // entries are ignored here.
            if (settings.Pending.TryGet(item.Position.X, item.Position.Y, out var value))
            {
                dictionary[TerrainSculpt.ElevationGrid.ToKey(item.Position.X, item.Position.Y)] = (item.Position, value);
            }
        }
        foreach (var item2 in ComputeBrushChanges(surface, start, end, settings))
        {
            // Written second, so the brush value replaces the pending one at the same key.
            dictionary[TerrainSculpt.ElevationGrid.ToKey(item2.Position.X, item2.Position.Y)] = item2;
        }
        return dictionary.Values.ToList();
    }

    internal static List<(XYZ Position, double DesiredZ)> ComputeBrushChanges(Element surface, XYZ start, XYZ end, SurfaceToolSettings settings)
    {
        if (settings.BrushEdit)
        {
            // BrushControl2 selects the end point and EndMm as the brush control instead of the
            // start point and StartMm.
            return ComputeFalloffOffsets(surface, settings.BrushControl2 ? end : start, settings.BrushControl2 ? settings.EndMm : settings.StartMm, settings);
        }
        // A missing start point, or a missing end point in two-point mode, yields no changes.
        if (settings.BrushEdit ? ((settings.BrushControl2 ? end : start) == null) : (start == null || (settings.TwoPoints && end == null)))
        {
            return new List<(XYZ, double)>();
        }
        List<(XYZ, SlabShapeVertexType)> source = GetVertices(GetShapeEditor(surface)).Select((SlabShapeVertex v) => (v.Position, v.VertexType)).ToList();
        double startZ = LandscapeBuilder.ToFeet(settings.StartMm);
        double endZ = LandscapeBuilder.ToFeet(settings.EndMm);
        List<(XYZ, double)> list = new List<(XYZ, double)>();
        foreach (var item in source)
        {
            // Marks the vertex that coincides in plan with the start point; the next line does the
            // same for the end point in two-point mode.
            bool num = PlanarDistance(item.Item1, start) < 1E-06;
            bool flag2 = settings.TwoPoints && PlanarDistance(item.Item1, end) < 1E-06;
            // Control-point vertices are always included. Other boundary vertices are skipped when
            // PreserveBoundary is on.
            if (num || flag2 || !settings.PreserveBoundary || item.Item2 == SlabShapeVertexType.Interior)
            {
                double value = item.Item1.Z;
                if (num)
                {
                    value = startZ;
                }
                else if (flag2)
                {
                    value = endZ;
                }
                else if (settings.TwoPoints)
                {
                    // Between the two control points, the height comes from LandscapeMath.Blend.
                    // It gets the vertex, both points with their target heights, the corridor
                    // width passed through ToFeet, and the Smooth flag.
                    value = LandscapeMath.Blend(item.Item1.X, item.Item1.Y, item.Item1.Z, start.X, start.Y, startZ, end.X, end.Y, endZ, LandscapeBuilder.ToFeet(settings.CorridorMm), settings.Smooth);
                }
                // Only real changes are listed. With one control point, every vertex except the
                // start keeps its own Z, so only the start vertex changes.
                if (Math.Abs(value - item.Item1.Z) > 1E-07)
                {
                    list.Add((item.Item1, value));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Applies the collected height changes to the surface in one transaction, verifies every
    /// resulting vertex height, and commits. With <paramref name="autosave" />, the model curves
    /// are updated before the commit and the pending set is cleared after it.
    /// Returns the number of changed locations.
    /// </summary>
    /// <exception cref="ArgumentException">Bad arguments or too many vertices.</exception>
    /// <exception cref="InvalidOperationException">Verification or commit failure.</exception>
    internal static int CommitBrushEdits(Document document, Element surface, XYZ start, XYZ end, SurfaceToolSettings settings, bool autosave = true)
    {
        TerrainSculpt.LicenceGuard.EnsureLicence();
        // Control points are required only when nothing is pending, because pending heights alone
        // are a valid edit.
        if (settings.Pending.Count == 0)
        {
            if (settings.BrushEdit ? ((settings.BrushControl2 ? end : start) == null) : (start == null || (settings.TwoPoints && end == null)))
            {
                throw new ArgumentException(Localization.Messages.MissingControlPoints);
            }
        }
        // CorridorMm must be positive even for brush edits.
        if (settings.CorridorMm <= 0.0 || !double.IsFinite(settings.StartMm) || !double.IsFinite(settings.EndMm))
        {
            throw new ArgumentException(Localization.Messages.InvalidSculptSettings);
        }
        SlabShapeEditor slabShapeEditor = GetShapeEditor(surface);
        List<(XYZ, SlabShapeVertexType)> original = (from v in GetVertices(slabShapeEditor)
                                                     select (v.Position, v.VertexType)).ToList();
        // The vertex limit is checked before any transaction is opened.
        if (original.Count > 20000)
        {
            throw new ArgumentException(Localization.Messages.TooManyVertices);
        }
        List<(XYZ Position, double DesiredZ)> preview = CollectHeightChanges(surface, start, end, settings);
        if (preview.Count == 0)
        {
            // Nothing to change returns 0 without opening a transaction.
            return 0;
        }
        using (Transaction transaction = new Transaction(document, Localization.Messages.SculptTransactionName))
        {
            transaction.Start();
            TerrainSculpt.FailureHandling.Enable(transaction);
            double zero;
            using (SubTransaction subTransaction = new SubTransaction(document))
            {
                subTransaction.Start();
                // Probe: one vertex at offset zero reveals the surface's base level; rolled back.
                SlabShapeVertex anchor = GetVertices(GetShapeEditor(surface)).First();
                GetShapeEditor(surface).ModifySubElement(anchor, 0.0);
                document.Regenerate();
                // The probed vertex is found again by planar distance to the first original
                // vertex, because regeneration replaces the vertex objects.
                zero = GetVertices(GetShapeEditor(surface)).OrderBy((SlabShapeVertex v) => PlanarDistance(v.Position, original[0].Item1)).First()
                    .Position.Z;
                subTransaction.RollBack();
            }
            // Vertices that share a grid key keep the first one found.
            Dictionary<(long, long), SlabShapeVertex> locationVertex = GetVertices(GetShapeEditor(surface))
                .GroupBy((SlabShapeVertex v) => ToGridKey(v.Position))
                .ToDictionary((g) => g.Key, (g) => g.First());
            foreach (var (position, desiredZ) in preview)
            {
                // If a change has no vertex at its planar key, the exception aborts and discards
                // the whole transaction.
                if (!locationVertex.TryGetValue(ToGridKey(position), out var value))
                {
                    throw new InvalidOperationException(Localization.Messages.VertexNotFound);
                }
                // Offsets are relative to the probed base level. Example: a base of 10.0 ft and a
                // desired 12.5 ft give an offset of 2.5.
                GetShapeEditor(surface).ModifySubElement(value, desiredZ - zero);
            }
            // Regeneration is needed before reading back the final positions.
            document.Regenerate();
            Dictionary<(long, long), XYZ> locationFinal = GetVertices(GetShapeEditor(surface))
                .GroupBy((SlabShapeVertex v) => ToGridKey(v.Position))
                .ToDictionary((g) => g.Key, (g) => g.First().Position);
            foreach (var (position2, num) in preview)
            {
                if (!locationFinal.TryGetValue(ToGridKey(position2), out var value2))
                {
                    throw new InvalidOperationException(Localization.Messages.VertexMissingAfterEdit);
                }
                // Each written vertex must land within 0.5, passed through ToFeet, of its target,
                // or the whole edit is abandoned.
                if (Math.Abs(value2.Z - num) > LandscapeBuilder.ToFeet(0.5))
                {
                    throw new InvalidOperationException(Localization.Messages.HeightVerificationFailed);
                }
            }
            if (autosave)
            {
                // Model curves are updated inside the same transaction, so they commit or fail
                // together with the edit.
                TerrainSculpt.SlabPlanner.UpdateModelCurves(document, surface);
            }
            // If the transaction does not commit, an exception is thrown before the pending set is
            // cleared, so staged heights survive.
            if (transaction.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException(Localization.Messages.CommitFailed);
            }
            if (autosave)
            {
                // Only a committed edit retires its pending state.
                settings.Pending.Clear();
            }
            return preview.Count;
        }
    }

    /// <summary>
    /// Planar location key of a point (in feet, rounded to 1/30480).
    /// </summary>
    internal static (long X, long Y) ToGridKey(XYZ point)
    {
        // Keys count 1/30480 ft steps in X and Y. Example: X = 1.0 ft gives 30480. Math.Round
        // rounds exact midpoints to the even value.
        return (
            X: (long)Math.Round(point.X * 30480.0),
            Y: (long)Math.Round(point.Y * 30480.0));
    }
}
