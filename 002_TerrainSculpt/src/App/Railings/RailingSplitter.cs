/*
 * Splits one railing path segment at the point nearest a picked location and writes the longer
 * path back to the same railing. SplitRailingAt checks the pick and builds the new curve list
 * before touching the model. It then runs one transaction inside a transaction group. Type, host,
 * path count, element identity and the vertical extent from GetZRange are compared with values
 * captured earlier. Any mismatch or exception rolls back the whole group, including a transaction
 * that has already committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TerrainSculpt;

namespace App.Railings;

internal static class RailingSplitter
{
    /// <summary>
    /// Cast from a raw number; the value read from this parameter is carried across the SetPath
    /// call.
    /// </summary>
    private const BuiltInParameter PreservedParameter = (BuiltInParameter)(-1008621);

    /// <summary>
    /// Yields the triangulated face vertices of every solid with volume above 1e-9, descending
    /// recursively into geometry instances; vertices shared by faces repeat, which does not affect
    /// the min/max taken in GetZRange.
    /// </summary>
    private static IEnumerable<XYZ> GetVertices(GeometryElement geometry)
    {
        foreach (var geometryObject in geometry)
        {
            if (geometryObject is Solid solid && solid.Volume > 1e-9)
            {
                foreach (Face face in solid.Faces)
                {
                    foreach (var vertex in face.Triangulate().Vertices)
                        yield return vertex;
                }
            }
            else if (geometryObject is GeometryInstance instance)
            {
                foreach (var vertex in GetVertices(instance.GetInstanceGeometry()))
                    yield return vertex;
            }
        }
    }

    /// <summary>
    /// Reads geometry at fine detail level; an empty vertex list throws rather than returning an
    /// undefined range.
    /// </summary>
    private static (double MinZ, double MaxZ) GetZRange(Railing railing)
    {
        var vertices = GetVertices(railing.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })).ToList();
        if (vertices.Count == 0)
        {
            throw new InvalidOperationException(Localization.Messages.kb());
        }
        return (vertices.Min(vertex => vertex.Z), vertices.Max(vertex => vertex.Z));
    }

    internal static void SplitRailingAt(Document document, Railing railing, XYZ picked)
    {
        LicenceGuard.EnsureLicence();
        var path = railing.GetPath().ToList();
        if (path.Count == 0)
        {
            throw new ArgumentException(Localization.Messages.kC());
        }

        // Projects the pick onto every path curve, drops null projections and sorts by distance;
        // OrderBy is stable, so on equal distances the earlier path segment wins.
        var candidates = path
            .Select((curve, index) => (Curve: curve, Index: index, Projection: curve.Project(picked)))
            .Where(candidate => candidate.Projection != null)
            .OrderBy(candidate => candidate.Projection.Distance)
            .ToList();
        if (candidates.Count == 0)
        {
            throw new ArgumentException(Localization.Messages.kc());
        }

        var hit = candidates[0];
        var splitParameter = hit.Projection.Parameter;
        var normalized = hit.Curve.ComputeNormalizedParameter(splitParameter);
        // Rejects splits at or beyond either end and splits leaving a piece shorter than
        // ToFeet(2d): on a 10-unit curve, normalized 0.15 leaves 1.5 units at the near end, and
        // that is what gets compared with the minimum.
        if (normalized <= 0d || normalized >= 1d ||
            Math.Min(normalized, 1d - normalized) * hit.Curve.Length < LandscapeBuilder.ToFeet(2d))
        {
            throw new ArgumentException(Localization.Messages.kD());
        }

        // Clones leave the original path curve untouched until SetPath; each clone is bounded to
        // one side of the split parameter.
        var first = hit.Curve.Clone();
        var second = hit.Curve.Clone();
        first.MakeBound(first.GetEndParameter(0), splitParameter);
        second.MakeBound(splitParameter, second.GetEndParameter(1));

        var newCurves = new List<Curve>();
        // Replaces the hit curve in place with its two halves, so the order along the path is kept
        // and the list grows by one.
        for (var index = 0; index < path.Count; index++)
        {
            if (index == hit.Index)
            {
                newCurves.Add(first);
                newCurves.Add(second);
            }
            else
            {
                newCurves.Add(path[index]);
            }
        }

        // Built and validated before any transaction, so an invalid loop fails without opening
        // one.
        var newPath = CurveLoop.Create(newCurves);
        if (!Railing.IsValidPathForRailing(newPath))
        {
            throw new ArgumentException(Localization.Messages.kd());
        }

        // Measured before the group starts; a railing with no solid geometry throws here with
        // nothing to undo.
        var zRangeBefore = GetZRange(railing);
        var uniqueId = railing.UniqueId;
        using var group = new TransactionGroup(document, Localization.Messages.kE());
        group.Start();
        try
        {
            var hostId = railing.HostId;
            var typeId = railing.GetTypeId();
            // Null when the railing lacks the parameter, in which case no restore or comparison
            // happens.
            var preservedValue = railing.get_Parameter(PreservedParameter)?.AsDouble();
            using (var transaction = new Transaction(document, Localization.Messages.ke()))
            {
                transaction.Start();
                FailureHandling.Enable(transaction);
                railing.SetPath(newPath);
                if (preservedValue.HasValue)
                {
                    var parameter = railing.get_Parameter(PreservedParameter);
                    // A read-only parameter is accepted if it stayed within ToFeet(0.01) of the
                    // old value; otherwise the split is aborted.
                    if (parameter != null && !parameter.IsReadOnly)
                    {
                        parameter.Set(preservedValue.Value);
                    }
                    else if (parameter != null &&
                        Math.Abs(parameter.AsDouble() - preservedValue.Value) > LandscapeBuilder.ToFeet(0.01))
                    {
                        throw new InvalidOperationException(Localization.Messages.kF());
                    }
                }

                // Regeneration makes type, host and path reflect the edit before they are
                // compared.
                document.Regenerate();
                if (railing.GetTypeId() != typeId || railing.HostId != hostId)
                {
                    throw new InvalidOperationException(Localization.Messages.kf());
                }
                if (railing.GetPath().Count < newCurves.Count)
                {
                    throw new InvalidOperationException(Localization.Messages.kG());
                }
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException(Localization.Messages.kg());
                }

                // These checks run after commit; the group rollback in the catch still undoes the
                // committed transaction.
                var zRangeAfter = GetZRange(railing);
                if (railing.UniqueId != uniqueId ||
                    Math.Abs(zRangeAfter.MinZ - zRangeBefore.MinZ) > LandscapeBuilder.ToFeet(3d) ||
                    Math.Abs(zRangeAfter.MaxZ - zRangeBefore.MaxZ) > LandscapeBuilder.ToFeet(3d))
                {
                    throw new InvalidOperationException(Localization.Messages.kH());
                }
                // Merges the committed transaction into the group as one undo step.
                group.Assimilate();
            }
        }
        catch
        {
            // Any exception, including one from the post-commit checks, undoes everything done
            // inside the group before it is rethrown.
            group.RollBack();
            throw;
        }
    }
}
