/*
 * Keeps wall profile settings as a JSON string in an extensible-storage entity on each path curve,
 * and tags each curve with its wall's unique id under a top- or bottom-side key. RebuildProfile
 * replaces a wall's path curves for one side with fresh curves derived from the wall, each on its
 * own sketch plane, and stamps every new curve with the settings and the number of loops they
 * form. ApplyProfile reads those settings back from an edited curve and checks that the wall's
 * current paths still form that many loops and lie on the matching faces. It then regenerates the
 * shapes of that wall and the walls collected with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using App.Railings;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace TerrainSculpt;

/// <summary>Stores wall profile settings on path curves and rebuilds the wall shapes from them.</summary>
internal static class SweepProfiles
{
    private static readonly Guid SchemaGuid = new(Localization.Messages.FP());
    internal static string GetSideKey(bool aa) => aa ? Localization.Messages.Fl() : Localization.Messages.FL();

    /// <summary>
    /// Reuses the schema already registered under the GUID and builds it only when the lookup finds
    /// nothing, so every curve shares one schema.
    /// </summary>
    private static Schema GetSchema()
    {
        Schema ab = Schema.Lookup(SchemaGuid);
        if (ab != null)
        {
            return ab;
        }

        SchemaBuilder ab2 = new(SchemaGuid);
        ab2.SetSchemaName(Localization.Messages.FM());
        ab2.SetReadAccessLevel(AccessLevel.Public);
        ab2.SetWriteAccessLevel(AccessLevel.Public);
        ab2.AddSimpleField(Localization.Messages.Fm(), typeof(string));
        return ab2.Finish();
    }

    /// <summary>
    /// The profile id is stored as its raw long value so it survives JSON, and Chains records the
    /// loop count that ApplyProfile later compares against.
    /// </summary>
    private static void StoreSettings(ModelCurve aa, DisplaySettings ab, int ac)
    {
        Schema ad = GetSchema();
        Entity ae = new(ad);
        ae.Set(ad.GetField(Localization.Messages.Fm()), JsonSerializer.Serialize(new ProfileSettings { Kind = ab.Kind, Bottom = ab.Bottom, Profile = ab.Profile.Value, Width = ab.Width, Height = ab.Height, Offset = ab.Offset, Vertical = ab.Vertical, Chains = ac }));
        aa.SetEntity(ae);
    }

    /// <summary>
    /// Returns null both when the schema is not registered and when the curve carries no valid
    /// entity of it, so callers treat either as "not a profile curve".
    /// </summary>
    internal static ProfileSettings LoadSettings(ModelCurve aa)
    {
        Schema ab = Schema.Lookup(SchemaGuid);
        if (ab == null)
        {
            return null;
        }

        Entity ac = aa.GetEntity(ab);
        return !ac.IsValid() ? null : JsonSerializer.Deserialize<ProfileSettings>(ac.Get<string>(ab.GetField(Localization.Messages.Fm())));
    }

    internal static DisplaySettings FindProfile(Document aa, Wall ab, bool ac)
    {
        // The first matching curve that has settings wins, and its Chains value is dropped because
        // display settings have no such field.
        ProfileSettings ad = GetProfileCurves(aa, ab, ac).Select(LoadSettings).FirstOrDefault(aa => aa != null);
        return ad == null ? null : new DisplaySettings { Kind = ad.Kind, Bottom = ad.Bottom, Profile = new ElementId(ad.Profile), Width = ad.Width, Height = ad.Height, Offset = ad.Offset, Vertical = ad.Vertical };
    }

    /// <summary>
    /// Scans every curve element in the document; matching on the side key keeps a wall's top and
    /// bottom paths apart.
    /// </summary>
    internal static List<ModelCurve> GetProfileCurves(Document aa, Wall ab, bool ac) =>
        new FilteredElementCollector(aa).OfClass(typeof(CurveElement)).OfType<ModelCurve>().Where(aa => StorageSchema.ReadValue(aa, GetSideKey(ac)) == ab.UniqueId).ToList();

    internal static void RebuildProfile(Document aa, Wall ab, DisplaySettings ac)
    {
        List<ModelCurve> ad = GetProfileCurves(aa, ab, ac.Bottom);
        // Plane ids are captured before the curves are deleted, because the curves can no longer
        // be asked for them afterwards.
        List<ElementId> ae = ad.Select(aa => aa.SketchPlane?.Id)
            .Where(aa => aa != null).Distinct().ToList();
        if (ad.Count > 0)
        {
            aa.Delete(ad.Select(aa => aa.Id).ToList());
        }

        foreach (ElementId id in ae)
        {
            // A plane is removed only if it is tagged for this wall and no remaining model curve
            // still sits on it.
            if (aa.GetElement(id) is SketchPlane ah && StorageSchema.ReadValue(ah, Localization.Messages.FN()) == ab.UniqueId && !new FilteredElementCollector(aa).OfClass(typeof(CurveElement)).OfType<ModelCurve>().Any(aa => aa.SketchPlane?.Id == id))
            {
                aa.Delete(id);
            }
        }

        List<Curve> ae2 = WallBuilder.BuildWallCurves(ab, ac.Bottom);
        // Loop count of the freshly built curves, written onto each curve as Chains.
        int ah2 = LandscapeBuilder.SplitIntoLoops(ae2).Count;
        foreach (Curve aj in ae2)
        {
            Transform ak = aj.ComputeDerivatives(0, true);
            // For a line, tangent × Z gives a normal that makes the plane vertical and containing
            // the line; other curves use BasisZ of the derivative transform.
            XYZ al = aj is Line ? ak.BasisX.CrossProduct(XYZ.BasisZ) : ak.BasisZ;
            // A vertical line has tangent (0,0,1), so tangent × Z is zero; any normal shorter than
            // 1e-8 falls back to the X axis.
            SketchPlane am = SketchPlane.Create(aa, Plane.CreateByNormalAndOrigin((al.GetLength() < 1e-8 ? XYZ.BasisX : al).Normalize(), ak.Origin));
            StorageSchema.StoreValues(am, ab.UniqueId, Localization.Messages.FN());
            ModelCurve ax = aa.Create.NewModelCurve(aj, am);
            StorageSchema.StoreValues(ax, ab.UniqueId, GetSideKey(ac.Bottom));
            StoreSettings(ax, ac, ah2);
        }
    }

    internal static void ApplyProfile(Document aa, ModelCurve ab)
    {
        ProfileSettings settings = LoadSettings(ab);
        if (settings == null)
        {
            return;
        }

        string ad = StorageSchema.ReadValue(ab, GetSideKey(settings.Bottom));
        Wall wall = ad == null
            ? throw new ArgumentException(Localization.Messages.Fn())
            : (aa.GetElement(ad) as Wall ?? throw new ArgumentException(Localization.Messages.Fn()));
        List<Curve> paths = GetProfileCurves(aa, wall, settings.Bottom).Select(aa => aa.GeometryCurve).ToList();
        // Rejects the edit when no paths remain or they now split into a different number of loops
        // than were recorded at build time.
        if (paths.Count == 0 || LandscapeBuilder.SplitIntoLoops(paths).Count != settings.Chains)
        {
            throw new ArgumentException(Localization.Messages.FO());
        }

        List<Solid> av = SolidExtractor.CollectSolids(wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        // Keeps only faces whose normal at the centre of their UV box points down (bottom side) or
        // up (top side); |Z| ≤ 0.05 excludes near-vertical faces.
        List<Face> ae = av.SelectMany(aa => aa.Faces.Cast<Face>()).Where(aa => IsSweepFace(aa, settings.Bottom)).ToList();
        foreach (Curve al in paths)
        {
            // Samples nine points at normalized parameters 0, 0.125, … 1; each one must lie near
            // some candidate face, or the whole path is rejected.
            for (int am = 0; am <= 8; am++)
            {
                XYZ an = al.Evaluate(am / 8d, true);
                if (!ae.Any(aa => IsNearFace(aa, an)))
                {
                    throw new ArgumentException(Localization.Messages.Fo());
                }
            }
        }

        DisplaySettings o = new() { Kind = settings.Kind, Bottom = settings.Bottom, Profile = new ElementId(settings.Profile), Width = settings.Width, Height = settings.Height, Offset = settings.Offset, Vertical = settings.Vertical };
        // An invalid profile id means the section is built from the stored dimensions; otherwise
        // its curves come from the profile element.
        List<Curve> af = o.Profile == ElementId.InvalidElementId ? WallBuilder.CreateSectionCurves(o) : LandscapeBuilder.ExtractProfileCurves(aa, o.Profile);
        List<Wall> ag = WallShapeSync.CollectWallsByShapes(aa, [wall], o.Bottom);
        // The edited wall uses the paths already validated above, while the other walls read their
        // own stored curves for the same side.
        Dictionary<Wall, List<Curve>> ah = ag.ToDictionary(w => w, a =>
            a.Id == wall.Id ? paths : GetProfileCurves(aa, a, o.Bottom).Select(b => b.GeometryCurve).ToList());
        foreach (Wall ap in ag)
        {
            // Walls with no stored paths fall back to curves built directly from the wall.
            if (ah[ap].Count == 0)
            {
                ah[ap] = WallBuilder.BuildWallCurves(ap, o.Bottom);
            }
        }

        Dictionary<Wall, List<Solid>> ai = WallShapeSync.BuildWallSolids(ag, o, af, ah);
        WallShapeSync.WriteWallShapes(aa, ai, o, false);
    }

    private static bool IsSweepFace(Face aa, bool bottom)
    {
        BoundingBoxUV ab = aa.GetBoundingBox();
        double ac = aa.ComputeNormal((ab.Min + ab.Max) * 0.5).Z;
        return bottom ? ac < -0.05 : ac > 0.05;
    }

    private static bool IsNearFace(Face aa, XYZ ab)
    {
        IntersectionResult ac = aa.Project(ab);
        // Project can return null; the projected point must also fall inside the face's bounds and
        // lie closer than ToFeet(0.5).
        return ac != null && aa.IsInside(ac.UVPoint) && ac.Distance < LandscapeBuilder.ToFeet(0.5);
    }


    /// <summary>
    /// JSON payload kept on each path curve; Profile holds an element id value and Chains the loop
    /// count at build time.
    /// </summary>
    internal sealed class ProfileSettings
    {
        public string Kind { get; set; }

        public bool Bottom { get; set; }

        public long Profile { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Offset { get; set; }

        public double Vertical { get; set; }

        public int Chains { get; set; }
    }
}
