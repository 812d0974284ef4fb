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
    internal static string GetSideKey(bool bottom) => bottom ? Localization.Messages.Fl() : Localization.Messages.FL();

    /// <summary>
    /// Reuses the schema already registered under the GUID and builds it only when the lookup finds
    /// nothing, so every curve shares one schema.
    /// </summary>
    private static Schema GetSchema()
    {
        Schema schema = Schema.Lookup(SchemaGuid);
        if (schema != null)
        {
            return schema;
        }

        SchemaBuilder builder = new(SchemaGuid);
        builder.SetSchemaName(Localization.Messages.FM());
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(Localization.Messages.Fm(), typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// The profile id is stored as its raw long value so it survives JSON, and Chains records the
    /// loop count that ApplyProfile later compares against.
    /// </summary>
    private static void StoreSettings(ModelCurve curve, DisplaySettings settings, int chains)
    {
        Schema schema = GetSchema();
        Entity entity = new(schema);
        entity.Set(schema.GetField(Localization.Messages.Fm()), JsonSerializer.Serialize(new ProfileSettings { Kind = settings.Kind, Bottom = settings.Bottom, Profile = settings.Profile.Value, Width = settings.Width, Height = settings.Height, Offset = settings.Offset, Vertical = settings.Vertical, Chains = chains }));
        curve.SetEntity(entity);
    }

    /// <summary>
    /// Returns null both when the schema is not registered and when the curve carries no valid
    /// entity of it, so callers treat either as "not a profile curve".
    /// </summary>
    internal static ProfileSettings LoadSettings(ModelCurve curve)
    {
        Schema schema = Schema.Lookup(SchemaGuid);
        if (schema == null)
        {
            return null;
        }

        Entity entity = curve.GetEntity(schema);
        return !entity.IsValid() ? null : JsonSerializer.Deserialize<ProfileSettings>(entity.Get<string>(schema.GetField(Localization.Messages.Fm())));
    }

    internal static DisplaySettings FindProfile(Document document, Wall wall, bool bottom)
    {
        // The first matching curve that has settings wins, and its Chains value is dropped because
        // display settings have no such field.
        ProfileSettings stored = GetProfileCurves(document, wall, bottom).Select(LoadSettings).FirstOrDefault(settings => settings != null);
        return stored == null ? null : new DisplaySettings { Kind = stored.Kind, Bottom = stored.Bottom, Profile = new ElementId(stored.Profile), Width = stored.Width, Height = stored.Height, Offset = stored.Offset, Vertical = stored.Vertical };
    }

    /// <summary>
    /// Scans every curve element in the document; matching on the side key keeps a wall's top and
    /// bottom paths apart.
    /// </summary>
    internal static List<ModelCurve> GetProfileCurves(Document document, Wall wall, bool bottom) =>
        new FilteredElementCollector(document).OfClass(typeof(CurveElement)).OfType<ModelCurve>().Where(curve => StorageSchema.ReadValue(curve, GetSideKey(bottom)) == wall.UniqueId).ToList();

    internal static void RebuildProfile(Document document, Wall wall, DisplaySettings settings)
    {
        List<ModelCurve> oldCurves = GetProfileCurves(document, wall, settings.Bottom);
        // Plane ids are captured before the curves are deleted, because the curves can no longer
        // be asked for them afterwards.
        List<ElementId> planeIds = oldCurves.Select(curve => curve.SketchPlane?.Id)
            .Where(id => id != null).Distinct().ToList();
        if (oldCurves.Count > 0)
        {
            document.Delete(oldCurves.Select(curve => curve.Id).ToList());
        }

        foreach (ElementId id in planeIds)
        {
            // A plane is removed only if it is tagged for this wall and no remaining model curve
            // still sits on it.
            if (document.GetElement(id) is SketchPlane plane && StorageSchema.ReadValue(plane, Localization.Messages.FN()) == wall.UniqueId && !new FilteredElementCollector(document).OfClass(typeof(CurveElement)).OfType<ModelCurve>().Any(curve => curve.SketchPlane?.Id == id))
            {
                document.Delete(id);
            }
        }

        List<Curve> curves = WallBuilder.BuildWallCurves(wall, settings.Bottom);
        // Loop count of the freshly built curves, written onto each curve as Chains.
        int chains = LandscapeBuilder.SplitIntoLoops(curves).Count;
        foreach (Curve curve in curves)
        {
            Transform derivatives = curve.ComputeDerivatives(0, true);
            // For a line, tangent × Z gives a normal that makes the plane vertical and containing
            // the line; other curves use BasisZ of the derivative transform.
            XYZ normal = curve is Line ? derivatives.BasisX.CrossProduct(XYZ.BasisZ) : derivatives.BasisZ;
            // A vertical line has tangent (0,0,1), so tangent × Z is zero; any normal shorter than
            // 1e-8 falls back to the X axis.
            SketchPlane plane = SketchPlane.Create(document, Plane.CreateByNormalAndOrigin((normal.GetLength() < 1e-8 ? XYZ.BasisX : normal).Normalize(), derivatives.Origin));
            StorageSchema.StoreValues(plane, wall.UniqueId, Localization.Messages.FN());
            ModelCurve modelCurve = document.Create.NewModelCurve(curve, plane);
            StorageSchema.StoreValues(modelCurve, wall.UniqueId, GetSideKey(settings.Bottom));
            StoreSettings(modelCurve, settings, chains);
        }
    }

    internal static void ApplyProfile(Document document, ModelCurve curve)
    {
        ProfileSettings settings = LoadSettings(curve);
        if (settings == null)
        {
            return;
        }

        string wallId = StorageSchema.ReadValue(curve, GetSideKey(settings.Bottom));
        Wall wall = wallId == null
            ? throw new ArgumentException(Localization.Messages.Fn())
            : (document.GetElement(wallId) as Wall ?? throw new ArgumentException(Localization.Messages.Fn()));
        List<Curve> paths = GetProfileCurves(document, wall, settings.Bottom).Select(pathCurve => pathCurve.GeometryCurve).ToList();
        // Rejects the edit when no paths remain or they now split into a different number of loops
        // than were recorded at build time.
        if (paths.Count == 0 || LandscapeBuilder.SplitIntoLoops(paths).Count != settings.Chains)
        {
            throw new ArgumentException(Localization.Messages.FO());
        }

        List<Solid> solids = SolidExtractor.CollectSolids(wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
        // Keeps only faces whose normal at the centre of their UV box points down (bottom side) or
        // up (top side); |Z| ≤ 0.05 excludes near-vertical faces.
        List<Face> faces = solids.SelectMany(solid => solid.Faces.Cast<Face>()).Where(face => IsSweepFace(face, settings.Bottom)).ToList();
        foreach (Curve path in paths)
        {
            // Samples nine points at normalized parameters 0, 0.125, … 1; each one must lie near
            // some candidate face, or the whole path is rejected.
            for (int sample = 0; sample <= 8; sample++)
            {
                XYZ point = path.Evaluate(sample / 8d, true);
                if (!faces.Any(face => IsNearFace(face, point)))
                {
                    throw new ArgumentException(Localization.Messages.Fo());
                }
            }
        }

        DisplaySettings display = new() { Kind = settings.Kind, Bottom = settings.Bottom, Profile = new ElementId(settings.Profile), Width = settings.Width, Height = settings.Height, Offset = settings.Offset, Vertical = settings.Vertical };
        // An invalid profile id means the section is built from the stored dimensions; otherwise
        // its curves come from the profile element.
        List<Curve> section = display.Profile == ElementId.InvalidElementId ? WallBuilder.CreateSectionCurves(display) : LandscapeBuilder.ExtractProfileCurves(document, display.Profile);
        List<Wall> walls = WallShapeSync.CollectWallsByShapes(document, [wall], display.Bottom);
        // The edited wall uses the paths already validated above, while the other walls read their
        // own stored curves for the same side.
        Dictionary<Wall, List<Curve>> pathsByWall = walls.ToDictionary(w => w, other =>
            other.Id == wall.Id ? paths : GetProfileCurves(document, other, display.Bottom).Select(pathCurve => pathCurve.GeometryCurve).ToList());
        foreach (Wall other in walls)
        {
            // Walls with no stored paths fall back to curves built directly from the wall.
            if (pathsByWall[other].Count == 0)
            {
                pathsByWall[other] = WallBuilder.BuildWallCurves(other, display.Bottom);
            }
        }

        Dictionary<Wall, List<Solid>> solidsByWall = WallShapeSync.BuildWallSolids(walls, display, section, pathsByWall);
        WallShapeSync.WriteWallShapes(document, solidsByWall, display, false);
    }

    private static bool IsSweepFace(Face face, bool bottom)
    {
        BoundingBoxUV box = face.GetBoundingBox();
        double normalZ = face.ComputeNormal((box.Min + box.Max) * 0.5).Z;
        return bottom ? normalZ < -0.05 : normalZ > 0.05;
    }

    private static bool IsNearFace(Face face, XYZ point)
    {
        IntersectionResult projection = face.Project(point);
        // Project can return null; the projected point must also fall inside the face's bounds and
        // lie closer than ToFeet(0.5).
        return projection != null && face.IsInside(projection.UVPoint) && projection.Distance < LandscapeBuilder.ToFeet(0.5);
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
