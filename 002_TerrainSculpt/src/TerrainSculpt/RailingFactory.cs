/*
 * Turns chosen curves into kerb railings or into swept solids. CreateRailings checks the settings,
 * splits the curves into loops, trims each loop by the start and end offsets and flattens it to a
 * level. Then, inside one transaction group, it builds a profile family through CreateProfile,
 * duplicates a stripped railing type that carries a single rail with that profile, and creates or
 * updates one railing per loop. CreateSolids runs that whole path, keeps cloned geometry and rolls
 * the model back. SweepAlongCurves builds comparable solids directly, without touching the model.
 */
using App.Railings;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TerrainSculpt;

static class RailingFactory
{
    /// <summary>
    /// Builds real railings so their geometry can be read, then undoes them, so the document is
    /// left unchanged.
    /// </summary>
    internal static List<Solid> CreateSolids(Document document, List<Curve> curves, SlopeSettings settings, ElementId hostId)
    {
        using TransactionGroup group = new TransactionGroup(document, Localization.Messages.hj());
        group.Start();
        try
        {
            // A new railing is always created here (the update id is invalid), and each solid is
            // cloned before the group is rolled back below.
            return CreateRailings(document, curves, settings, hostId, ElementId.InvalidElementId).SelectMany(id => SolidExtractor.CollectSolids(document.GetElement(id).get_Geometry(new Options() { DetailLevel = ViewDetailLevel.Fine }))).Select(Autodesk.Revit.DB.SolidUtils.Clone).ToList();
        }
        finally
        {
            // Rolling back the outer group also discards the inner group that CreateRailings
            // assimilated, including the loaded profile family.
            group.RollBack();
        }
    }

    /// <summary>
    /// Sweeps the given profile along each loop in memory; unlike CreateRailings, the path keeps
    /// its own heights instead of being flattened to a level.
    /// </summary>
    internal static List<Solid> SweepAlongCurves(IEnumerable<Curve> curves, SlopeSettings settings, List<Curve> profile)
    {
        List<Solid> solids = new List<Solid>();

        // Rotation is given in degrees, so a value of 90 becomes π/2 radians about the vertical
        // axis.
        Transform rotation = Transform.CreateRotation(XYZ.BasisZ, settings.Rotation * Math.PI / 180);
        profile = profile.Select(curve => curve.CreateTransformed(rotation)).ToList();

        foreach (List<Curve> loop in LandscapeBuilder.SplitIntoLoops(curves))
        {
            // Reversing needs both steps: the curve order is flipped and each curve's direction is
            // flipped, so the path runs continuously from end to start.
            var path = settings.Reverse ? loop.AsEnumerable().Reverse().Select(curve => curve.CreateReversed()).ToList() : loop;

            double length = path.Sum(curve => curve.Length);
            double start = LandscapeBuilder.ToFeet(settings.StartOffset);
            double end = length - LandscapeBuilder.ToFeet(settings.EndOffset);
            double position = 0;

            // An empty result after trimming would leave nothing to sweep, so offsets that meet or
            // cross are rejected.
            if (start >= end)
            {
                throw new ArgumentException(Localization.Messages.hK());
            }

            List<Curve> trimmed = new List<Curve>();

            foreach (Curve curve in path)
            {
                // Worked example: two 10 ft curves with offsets of 3 ft and 2 ft give start 3 and
                // end 18. The first curve keeps 3 to 10; the second has position 10 and keeps 10
                // to 18.
                double from = Math.Max(start, position);
                double to = Math.Min(end, position + curve.Length);

                // Pieces no longer than ToFeet(2) are dropped rather than swept.
                if (to - from > LandscapeBuilder.ToFeet(2))
                {
                    Curve piece = curve.Clone();

                    // The fractions of the curve length are mapped to raw parameters; in the
                    // example, the second curve is bound from 0 to 0.8 of its length.
                    piece.MakeBound(piece.ComputeRawParameter((from - position) / curve.Length),
                                piece.ComputeRawParameter((to - position) / curve.Length));

                    trimmed.Add(piece);
                }

                position += curve.Length;
            }

            if (trimmed.Count != 0)
            {
                // The sweep frame is built at the start of the first trimmed piece: the tangent
                // becomes local Z, and the horizontal side vector and the resulting up vector
                // become local X and Y.
                Transform derivatives = trimmed[0].ComputeDerivatives(0, true);
                XYZ tangent = derivatives.BasisX.Normalize();
                XYZ side = XYZ.BasisZ.CrossProduct(tangent).Normalize();
                XYZ up = tangent.CrossProduct(side).Normalize();

                Transform frame = Transform.Identity;
                // The profile plane is moved sideways by Offset and up by Vertical.
                frame.Origin = derivatives.Origin + side * LandscapeBuilder.ToFeet(settings.Offset) + XYZ.BasisZ * LandscapeBuilder.ToFeet(settings.Vertical);
                frame.BasisX = side;
                frame.BasisY = up;
                frame.BasisZ = tangent;

                CurveLoop profileLoop = CurveLoop.Create(profile.Select(curve => curve.CreateTransformed(frame)).ToList());
                // The path is shifted by the same vector, so the profile plane still passes
                // through the path start, as the sweep requires.
                Transform translation = Transform.CreateTranslation(frame.Origin - derivatives.Origin);
                CurveLoop pathLoop = CurveLoop.Create(trimmed.Select(curve => curve.CreateTransformed(translation)).ToList());

                // The profile sits at parameter 0 of the first path curve, given here as that
                // curve's start parameter.
                solids.Add(GeometryCreationUtilities.CreateSweptGeometry(pathLoop, 0, trimmed[0].GetEndParameter(0), new[] { profileLoop }));
            }
        }

        return solids;
    }

    /// <summary>
    /// Returns a rail profile family symbol id. It reuses the chosen profile when there is no
    /// rotation; otherwise it builds a new profile family and loads it into the document.
    /// </summary>
    static ElementId CreateProfile(Document document, SlopeSettings settings)
    {
        if (settings.Profile != ElementId.InvalidElementId && Math.Abs(settings.Rotation) < 0.00000001)
        {
            return settings.Profile;
        }

        // With no chosen profile, kinds that start with the wall-section prefix are drawn by
        // WallBuilder, with the first eight characters removed from the kind. Other kinds come
        // from SectionToCurves, and a chosen profile has its curves extracted.
        var profile = settings.Profile == ElementId.InvalidElementId ?

        settings.Kind.StartsWith(Localization.Messages.eS()) ? WallBuilder.CreateSectionCurves(new DisplaySettings
        {
            Kind = settings.Kind.Substring(8),
            Width = settings.Width,
            Height = settings.Height,
        })
        : LandscapeBuilder.SectionToCurves(settings) : LandscapeBuilder.ExtractProfileCurves(document, settings.Profile);

        // The 1e-8 tolerance matches the reuse check above, so a rotated copy is made only when
        // the reuse check failed because of rotation.
        if (Math.Abs(settings.Rotation) > 0.00000001)
        {
            Transform rotation = Transform.CreateRotation(XYZ.BasisZ, settings.Rotation * Math.PI / 180);
            profile = profile.Select(curve => curve.CreateTransformed(rotation)).ToList();
        }

        var familyDocument = document.Application.NewFamilyDocument(Localization.Messages.hk());

        try
        {
            using (Transaction transaction = new Transaction(familyDocument, Localization.Messages.hL()))
            {
                transaction.Start();

                // Detail curves need a view that looks along Z. If no such view exists, the error
                // lists every view's name and type to help diagnose the template.
                View view = new FilteredElementCollector(familyDocument).OfClass(typeof(View)).Cast<View>().Where(candidate => !candidate.IsTemplate && (candidate.ViewType == ViewType.FloorPlan || candidate.ViewType == ViewType.CeilingPlan || candidate.ViewType == ViewType.Elevation || candidate.ViewType == ViewType.Section || candidate.ViewType == ViewType.DraftingView) && Math.Abs(candidate.ViewDirection.Normalize().DotProduct(XYZ.BasisZ)) > 0.99999).ToList().FirstOrDefault() ?? throw new ArgumentException(Localization.Messages.hl() + string.Join(Localization.Messages.aA(), new FilteredElementCollector(familyDocument).OfClass(typeof(View)).Cast<View>().Select(candidate => candidate.Name + Localization.Messages.cv() + candidate.ViewType.ToString())));

                foreach (Curve curve in profile)
                {
                    // A null result means the curve could not be placed, and it aborts the whole
                    // profile.
                    if (familyDocument.FamilyCreate.NewDetailCurve(view, curve) == null)
                    {
                        throw new InvalidOperationException(Localization.Messages.hM());
                    }
                }

                // The type name combines kind, width and height.
                familyDocument.FamilyManager.NewType(settings.Kind + Localization.Messages.hm() + settings.Width.ToString() + Localization.Messages.hN() + settings.Height.ToString());

                transaction.Commit();
            }

            // The family is loaded under a unique name, and its first symbol is used as the rail
            // profile.
            return FamilyLoader.LoadRenamedFamily(familyDocument, document, Localization.Messages.hn()).GetFamilySymbolIds().First();
        }
        finally
        {
            // The family document is always closed without saving, even when loading fails.
            familyDocument.Close(false);
        }
    }

    /// <summary>
    /// Creates railings for each loop or, when updateId is valid, rebuilds that one railing. It
    /// returns the ids, or throws and rolls back every change.
    /// </summary>
    internal static List<ElementId> CreateRailings(Document document, List<Curve> curves, SlopeSettings settings, ElementId hostId, ElementId updateId)
    {
        LicenceGuard.EnsureLicence();

        // Input is rejected before any model change: no curves, non-finite distances or negative
        // trim offsets.
        if (curves.Count == 0)
        {
            throw new ArgumentException(Localization.Messages.hO());
        }
        else if (!double.IsFinite(settings.Offset + settings.Vertical + settings.StartOffset + settings.EndOffset) || settings.StartOffset < 0 || settings.EndOffset < 0)
        {
            throw new ArgumentException(Localization.Messages.ho());
        }

        // A floor that hosts the railing being updated is shared by no other railing; otherwise
        // the update is refused, because that floor may be deleted further down.
        Floor previousGradeHost = KerbSlabs.GetRailingHostFloor(document, updateId);

        if (previousGradeHost != null && new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Architecture.Railing)).Cast<Autodesk.Revit.DB.Architecture.Railing>().Any(railing => railing.HostId == previousGradeHost.Id && railing.Id != updateId))
        {
            throw new ArgumentException(Localization.Messages.hP());
        }

        List<List<Curve>> loops = LandscapeBuilder.SplitIntoLoops(curves);

        // An update replaces one railing's path, so it accepts exactly one loop.
        if (updateId != ElementId.InvalidElementId && loops.Count != 1)
        {
            throw new ArgumentException(Localization.Messages.hp());
        }

        Element host = document.GetElement(hostId);

        // An invalid hostId means the railing has no host; a valid id that resolves to nothing is
        // an error.
        if (hostId != ElementId.InvalidElementId && host == null)
        {
            throw new ArgumentException(Localization.Messages.hQ());
        }

        // The railing's level is the host's level, or otherwise the level whose elevation is
        // nearest to the start of the first curve.
        Level level = host != null && document.GetElement(host.LevelId) is Level hostLevel ? hostLevel : new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(candidate => Math.Abs(candidate.Elevation - curves[0].GetEndPoint(0).Z)).First();
        List<CurveLoop> paths = new List<CurveLoop>();
        // The original height of each loop is kept so an unhosted railing can be lifted back to it
        // after its path is flattened.
        List<double> baseHeights = new List<double>();

        foreach (List<Curve> loop in loops)
        {
            var path = settings.Reverse ? loop.AsEnumerable().Reverse().Select(curve => curve.CreateReversed()).ToList() : loop;

            double length = path.Sum(curve => curve.Length);
            double start = LandscapeBuilder.ToFeet(settings.StartOffset);
            double end = length - LandscapeBuilder.ToFeet(settings.EndOffset);

            // Same trimming as in SweepAlongCurves, but pieces at or below Revit's short-curve
            // tolerance are the only ones dropped.
            if (end <= start)
            {
                throw new ArgumentException(Localization.Messages.hK());
            }

            CurveLoop trimmed = new CurveLoop();
            double position = 0;

            foreach (Curve curve in path)
            {
                double from = Math.Max(start, position);
                double to = Math.Min(end, position + curve.Length);

                if (to - from > document.Application.ShortCurveTolerance)
                {
                    Curve piece = curve.Clone();
                    double startParameter = curve.ComputeRawParameter((from - position) / curve.Length);
                    double endParameter = curve.ComputeRawParameter((to - position) / curve.Length);
                    piece.MakeBound(startParameter, endParameter);

                    if (piece is Line)
                    {
                        XYZ first = piece.GetEndPoint(0);
                        XYZ second = piece.GetEndPoint(1);

                        // A line with almost no plan length would vanish once flattened, so it is
                        // refused.
                        if (SlabPlanner.Distance2D(first, second) <= document.Application.ShortCurveTolerance)
                        {
                            throw new ArgumentException(Localization.Messages.hq());
                        }
                        else if (host == null && Math.Abs(first.Z - second.Z) > LandscapeBuilder.ToFeet(0.5))
                        {
                            // Without a host, a line may slope by at most ToFeet(0.5), because the
                            // flattening below would discard the slope.
                            throw new ArgumentException(Localization.Messages.hR());
                        }

                        // Railing paths are placed at the level elevation, and height is restored
                        // later through the height offset.
                        piece = Line.CreateBound(new XYZ(first.X, first.Y, level.Elevation), new XYZ(second.X, second.Y, level.Elevation));
                    }
                    else if (piece is Arc arc)
                    {
                        // Only arcs lying in a horizontal plane are accepted; they are moved down
                        // to the level by their start point's height.
                        if (Math.Abs(arc.Normal.DotProduct(XYZ.BasisZ)) < 0.999999)
                        {
                            throw new ArgumentException(Localization.Messages.hr());
                        }

                        piece = piece.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ * (level.Elevation - piece.GetEndPoint(0).Z)));
                    }
                    else
                    {
                        // Curves other than lines and arcs are refused.
                        throw new ArgumentException(Localization.Messages.hS());
                    }

                    trimmed.Append(piece);
                }

                position += curve.Length;
            }

            // A loop whose pieces were all too short gives no path.
            if (!trimmed.Any())
            {
                throw new ArgumentException(Localization.Messages.hs());
            }

            paths.Add(trimmed);
            baseHeights.Add(loop[0].GetEndPoint(0).Z);
        }

        using TransactionGroup group = new TransactionGroup(document, Localization.Messages.hT());
        group.Start();
        try
        {
            // The profile family is loaded inside the group but before the railing transaction, so
            // a later failure also removes it.
            ElementId profileId = CreateProfile(document, settings);

            using Transaction transaction = new Transaction(document, Localization.Messages.ht());
            _ = transaction.Start();

            FailureHandling.Enable(transaction);
            Autodesk.Revit.DB.Architecture.RailingType sourceType = new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Architecture.RailingType)).Cast<Autodesk.Revit.DB.Architecture.RailingType>().FirstOrDefault() ?? throw new ArgumentException(Localization.Messages.hU());
            // The first railing type in the document is duplicated under a unique name made from
            // eight GUID characters, so existing types are never edited.
            Autodesk.Revit.DB.Architecture.RailingType railingType = (Autodesk.Revit.DB.Architecture.RailingType)sourceType.Duplicate(Localization.Messages.hu() + Guid.NewGuid().ToString(Localization.Messages.aw()).Substring(0, 8));
            railingType.TopRailType = ElementId.InvalidElementId;
            railingType.PrimaryHandrailType = ElementId.InvalidElementId;
            railingType.SecondaryHandrailType = ElementId.InvalidElementId;
            Autodesk.Revit.DB.Architecture.NonContinuousRailStructure railStructure = railingType.RailStructure;

            // Rails are removed from the last index down, so the remaining indices stay valid.
            for (int index = railStructure.GetNonContinuousRailCount() - 1; index >= 0; index--)
            {
                railStructure.RemoveNonContinuousRail(index);
            }

            // The single kerb rail sits at height 0 with the lateral Offset, and it carries the
            // profile only if Revit accepts that profile.
            Autodesk.Revit.DB.Architecture.NonContinuousRailInfo rail = railStructure.AddNonContinuousRail(Localization.Messages.hV(), 0, LandscapeBuilder.ToFeet(settings.Offset));

            if (!rail.IsValidNonContinuousRailProfile(profileId))
            {
                throw new ArgumentException(Localization.Messages.hv());
            }
            rail.ProfileId = profileId;

            Autodesk.Revit.DB.Architecture.BalusterPattern balusterPattern = railingType.BalusterPlacement.BalusterPattern;

            // All balusters and posts are removed so that only the swept rail remains.
            for (int index = balusterPattern.GetBalusterCount() - 1; index >= 0; index--)
            {
                balusterPattern.RemoveBaluster(index);
            }

            Autodesk.Revit.DB.Architecture.PostPattern postPattern = railingType.BalusterPlacement.PostPattern;
            postPattern.CornerPostCondition = Autodesk.Revit.DB.Architecture.BreakCornerCondition.Never;
            postPattern.StartPost.BalusterFamilyId = ElementId.InvalidElementId;
            postPattern.EndPost.BalusterFamilyId = ElementId.InvalidElementId;
            postPattern.CornerPost.BalusterFamilyId = ElementId.InvalidElementId;

            List<ElementId> railings = new List<ElementId>();

            foreach (CurveLoop path in paths)
            {
                Autodesk.Revit.DB.Architecture.Railing railing;

                if (updateId != ElementId.InvalidElementId)
                {
                    railing = document.GetElement(updateId) as Autodesk.Revit.DB.Architecture.Railing ?? throw new ArgumentException(Localization.Messages.hW());

                    // Only railings that carry this tool's stored marker may be updated.
                    if (StorageSchema.ReadValue(railing, Localization.Messages.hw()) == null)
                    {
                        throw new ArgumentException(Localization.Messages.hX());
                    }

                    railing.ChangeTypeId(railingType.Id);
                    railing.SetPath(path);
                }
                else
                {
                    railing = Autodesk.Revit.DB.Architecture.Railing.Create(document, path, railingType.Id, level.Id);
                }

                // Hosting must be allowed by the element, and regeneration applies the host before
                // the height is set.
                if (host != null)
                {
                    if (!railing.RailingCanBeHostedByElement(host.Id))
                    {
                        throw new ArgumentException(Localization.Messages.hx());
                    }

                    railing.HostId = host.Id;
                    document.Regenerate();
                }

                // For an unhosted railing, the offset adds back the height lost by flattening:
                // with curves at Z 12, a level at 10 and Vertical 0, the offset is 2.
                _ = railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET)?.Set(LandscapeBuilder.ToFeet(settings.Vertical) + (host == null ? baseHeights[railings.Count] - level.Elevation : 0));
                // The railing's own UniqueId is stored as the marker that the update check above
                // looks for.
                StorageSchema.StoreValues(railing, railing.UniqueId, Localization.Messages.hw());
                RailingStorage.ClearKerbData(railing);

                railings.Add(railing.Id);
            }

            // The old host floor is deleted when the railing moved to another host or lost its
            // host.
            if (previousGradeHost != null && previousGradeHost.Id != hostId)
            {
                _ = document.Delete(previousGradeHost.Id);
            }

            document.Regenerate();

            if (transaction.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException(Localization.Messages.hY());
            }

            // On success, the group's transactions merge into one undo step; on any failure, the
            // catch undoes all of them, including the profile family.
            group.Assimilate();

            return railings;
        }
        catch
        {
            group.RollBack();
            throw;
        }
    }
}
