/*
 * Trims reference curves to an offset range, builds a slope-limited ground profile on a floor or
 * toposolid, and creates one kerb slab with one hosted railing per curve loop. CreateRailings
 * validates everything and computes every loop's profiles before opening a transaction group. For
 * each loop it then commits the kerb slab, has TerrainSculpt create the railing on it, and in a
 * second transaction cross-links the two, reapplies hiding and checks hosting and geometry.
 * CreateSolids runs the same path inside a group it always rolls back, giving preview solids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TerrainSculpt;

namespace App.Railings;

internal static class RailingFactory
{
    /// <summary>
    /// Measures the start offset from the head of the oriented chain and the end offset back from
    /// its total length. Example in feet after ToFeet: curves of 10 and 6 with start 1 and end
    /// offset 2 give end 14, so the first curve keeps 1..10 and the second keeps its local 0..4.
    /// </summary>
    internal static List<Curve> TrimCurvesToRange(List<Curve> references, SlopeSettings settings)
    {
        var oriented = WallProfileTools.PrepareCurves(references, settings.Reverse);
        double start = LandscapeBuilder.ToFeet(settings.StartOffset), end = oriented.Sum(curve => curve.Length) - LandscapeBuilder.ToFeet(settings.EndOffset), cumulative = 0;
        // The sum is not finite if either bound is NaN or infinite; the end offset is checked
        // before conversion.
        if (!double.IsFinite(start + end) || start < 0 || settings.EndOffset < 0 || start >= end) throw new ArgumentException(Localization.Messages.RailingOffsetsInvalid());
        List<Curve> result = [];
        foreach (Curve curve in oriented)
        {
            // Curves wholly outside the range get a negative span here and fall through the length
            // test.
            double localStart = Math.Max(start, cumulative), localEnd = Math.Min(end, cumulative + curve.Length);
            // Pieces no longer than ToFeet(2) are dropped; each kept piece's length fraction is
            // mapped to a raw parameter on a clone.
            if (localEnd - localStart > LandscapeBuilder.ToFeet(2)) { var clone = curve.Clone(); clone.MakeBound(clone.ComputeRawParameter((localStart - cumulative) / curve.Length), clone.ComputeRawParameter((localEnd - cumulative) / curve.Length)); result.Add(clone); }
            cumulative += curve.Length;
        }
        return result.Count > 0 ? result : throw new ArgumentException(Localization.Messages.RailingRangeEmpty());
    }
    /// <summary>
    /// Both top and bottom are limited to the same slope range, with AboveMm 0 and BelowMm 200.
    /// </summary>
    internal static TerrainProfile BuildRailingProfile(Element host, List<Curve> references, SlopeSettings settings)
    {
        if (host is not (Floor or Toposolid)) throw new ArgumentException(Localization.Messages.HostMustBeFloorOrToposolid());
        if (!double.IsFinite(settings.MinimumSlope + settings.MaximumSlope + settings.DepartureMm) || settings.MinimumSlope > settings.MaximumSlope || settings.DepartureMm < 0) throw new ArgumentException(Localization.Messages.SlopeSettingsInvalid());
        return WallProfileTools.BuildGroundProfile(host, TrimCurvesToRange(references, settings), new WallOffsetSettings { AboveMm = 0, BelowMm = 200, Limited = true, TopMinimum = settings.MinimumSlope, TopMaximum = settings.MaximumSlope, BottomMinimum = settings.MinimumSlope, BottomMaximum = settings.MaximumSlope, DepartureMm = settings.DepartureMm });
    }
    /// <summary>
    /// Vertical is zeroed because the rise is applied to the kerb profile through RaiseProfile
    /// instead; fields not copied take their defaults.
    /// </summary>
    private static SlopeSettings UnrotatedForSweep(SlopeSettings settings) => new() { Kind = settings.Kind, Profile = settings.Profile, Width = settings.Width, Height = settings.Height, Offset = settings.Offset, Vertical = 0, Rotation = 0 };
    /// <summary>
    /// Only the top and bottom heights move; spans, ground and stations are passed through
    /// unchanged.
    /// </summary>
    private static TerrainProfile RaiseProfile(TerrainProfile profile, double vertical) => new() { Spans = profile.Spans, Ground = profile.Ground, Stations = profile.Stations, Top = profile.Top.Select(height => height + LandscapeBuilder.ToFeet(vertical)).ToArray(), Bottom = profile.Bottom.Select(height => height + LandscapeBuilder.ToFeet(vertical)).ToArray() };
    internal static List<Solid> CreateSolids(Document document, List<Curve> references, SlopeSettings settings, Element? host)
    {
        if (host is null) throw new ArgumentException(Localization.Messages.HostRequired());
        using TransactionGroup group = new(document, Localization.Messages.PreviewRailingsGroup());
        group.Start();
        // Solids are cloned because the elements that produced them vanish when the group rolls
        // back.
        try { return CreateRailings(document, references, settings, host.Id, ElementId.InvalidElementId).SelectMany(id => SolidExtractor.CollectSolids(document.GetElement(id).get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }))).Select(SolidUtils.Clone).ToList(); }
        finally { group.RollBack(); }
    }
    internal static List<ElementId> CreateRailings(Document document, List<Curve> references, SlopeSettings settings, ElementId hostId, ElementId cutterId)
    {
        // A floor that already hosts a railing is rejected as the source.
        LicenceGuard.EnsureLicence(); Element source = document.GetElement(hostId);
        if (source is not (Floor or Toposolid) || KerbSlabs.HasRailingHost(source)) throw new ArgumentException(Localization.Messages.SourceHostInvalid());
        // Between 1 and 50 loops are allowed, and a cutter needs exactly one.
        List<List<Curve>> groups = LandscapeBuilder.SplitIntoLoops(references); if (groups.Count == 0 || groups.Count > 50) throw new ArgumentException(Localization.Messages.ProfileLoopCountInvalid()); if (cutterId != ElementId.InvalidElementId && groups.Count != 1) throw new ArgumentException(Localization.Messages.CutterNeedsSingleLoop());
        // All trimming and profile checks run here, before the group starts, so bad offsets or
        // slopes throw without touching the model.
        var profiles = groups.Select(loop => (Raw: loop, Trimmed: TrimCurvesToRange(loop, settings), Ground: BuildRailingProfile(source, loop, settings))).ToList();
        List<ElementId> railings = [];
        using TransactionGroup group = new(document, Localization.Messages.CreateRailingsGroup());
        group.Start();
        try
        {
            foreach (var profile in profiles)
            {
                Floor kerb;
                // The slab is committed first so it exists as a host when the railing is created.
                using (Transaction hostTransaction = new(document, Localization.Messages.CreateKerbSlabTransaction())) { hostTransaction.Start(); FailureHandling.Enable(hostTransaction); kerb = KerbSlabs.CreateKerbSlab(document, RaiseProfile(profile.Ground, settings.Vertical), settings, source); if (hostTransaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Localization.Messages.KerbSlabCommitFailed()); }
                List<ElementId> created = TerrainSculpt.RailingFactory.CreateRailings(document, profile.Trimmed, UnrotatedForSweep(settings), kerb.Id, cutterId);
                // Exactly one railing is expected for the one trimmed loop.
                if (created.Count != 1 || document.GetElement(created[0]) is not Railing rail) throw new InvalidOperationException(Localization.Messages.RailingNotCreated());
                // The rail's UniqueId goes on the slab and the raw loop goes on the rail;
                // regeneration makes HostId and geometry current before the checks.
                using (Transaction installTransaction = new(document, Localization.Messages.AttachRailingTransaction())) { installTransaction.Start(); FailureHandling.Enable(installTransaction); StorageSchema.StoreValues(kerb, rail.UniqueId, Localization.Messages.RailingIdKey()); RailingStorage.WriteKerbData(rail, source, profile.Raw, settings); RailingUpdater.ApplyHiding(document); document.Regenerate(); if (rail.HostId != kerb.Id) throw new InvalidOperationException(Localization.Messages.RailingNotHosted()); if (!SolidExtractor.CollectSolids(rail.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })).Any(solid => solid.Volume > 1e-9)) throw new InvalidOperationException(Localization.Messages.RailingHasNoSolid()); if (installTransaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Localization.Messages.RailingCommitFailed()); }
                railings.Add(rail.Id);
            }
            // Assimilate merges every loop's transactions into one undo step.
            group.Assimilate(); return railings;
        }
        catch { group.RollBack(); throw; }
    }
}
