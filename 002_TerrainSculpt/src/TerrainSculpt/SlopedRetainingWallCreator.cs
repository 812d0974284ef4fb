/*
 * Keeps generated terrain solids (DirectShapes) tied to the retaining walls they come from,
 * rebuilds their geometry, and classifies which side of a wall an edge lies on. Each shape carries
 * two stored values: an anchor holding the UniqueId of the one wall it belongs to, written through
 * StorageSchema under a top or bottom token, and a JSON list of the UniqueIds of every wall built
 * in the same batch, kept in this file's own schema. CollectWallsByShapes widens a selection
 * through those lists, BuildWallSolids turns the walls' profile curves into solids grouped per
 * wall, and WriteWallShapes reuses or creates the anchored shapes and rewrites both values.
 * SyncWallLinks removes a set of walls from the lists held by shapes anchored elsewhere. EdgeUtils
 * works from edge face normals and the wall location curve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using App.Railings;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using TORNERA.Connector.Core;

namespace TerrainSculpt;

/// <summary>Links generated shapes to their source walls, builds their solids and synchronises them.</summary>
internal static class WallShapeSync
{
    /// <summary>
    /// Fixed GUID, so Schema.Lookup finds the same schema in every document and session.
    /// </summary>
    private static readonly Guid Id = new("a0c13710-4f64-45b9-988e-9b5f755b40fe");

    /// <summary>
    /// Returns the registered schema, or builds and registers it on first use; writes must go
    /// through here so that the schema exists.
    /// </summary>
    private static Schema GetSchema()
    {
        Schema? existing = Schema.Lookup(Id);
        if (existing != null) return existing;
        SchemaBuilder builder = new(Id);
        builder.SetSchemaName("TORNERA_LandscapeStudio_SlopedRetainingWall");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("SourceWallIds", typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Read-only counterpart: never registers the schema, and returns an empty list when the schema
    /// or the element's entity is absent.
    /// </summary>
    private static List<string> SourceIds(Element element)
    {
        Schema? schema = Schema.Lookup(Id);
        if (schema == null) return new();
        Entity entity = element.GetEntity(schema);
        return entity.IsValid()
            ? JsonSerializer.Deserialize<List<string>>(entity.Get<string>(schema.GetField("SourceWallIds"))) ?? new()
            : new();
    }

    /// <summary>
    /// Replaces the element's whole entity with a JSON array of distinct UniqueIds; an empty input
    /// stores an empty array. Like any Revit model change, it needs an open transaction.
    /// </summary>
    internal static void StoreWallIds(Element element, IEnumerable<Wall> walls)
    {
        Schema schema = GetSchema();
        Entity entity = new(schema);
        entity.Set(schema.GetField("SourceWallIds"), JsonSerializer.Serialize(walls.Select(wall => wall.UniqueId).Distinct().ToList()));
        element.SetEntity(entity);
    }

    /// <summary>
    /// Keeps only shapes that carry an anchor under the top or bottom token chosen by the flag.
    /// </summary>
    internal static List<DirectShape> GetDirectShapes(Document document, bool bottom) =>
        new FilteredElementCollector(document).OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(shape => StorageSchema.ReadValue(shape, bottom ? TorneRa.BottomRetainingWallOutputToken : TorneRa.TopRetainingWallOutputToken) != null)
            .ToList();

    /// <summary>
    /// Drops null or invalid walls, keeps the first wall per Id, then adds every wall listed on
    /// shapes anchored to a selected wall. This is a single pass: walls added here are not used to
    /// find further shapes. Example: selecting W1, whose shape lists [W1, W2], returns [W1, W2].
    /// </summary>
    internal static List<Wall> CollectWallsByShapes(Document document, IEnumerable<Wall> selection, bool bottom)
    {
        List<Wall> sources = selection.Where(wall => wall?.IsValidObject ?? false).GroupBy(wall => wall.Id).Select(group => group.First()).ToList();
        HashSet<string> knownSources = sources.Select(wall => wall.UniqueId).ToHashSet();
        // The null-forgiving read holds because GetDirectShapes kept only shapes with an anchor.
        IEnumerable<DirectShape> relevant = GetDirectShapes(document, bottom)
            .Where(shape => knownSources.Contains(StorageSchema.ReadValue(shape, bottom ? TorneRa.BottomRetainingWallOutputToken : TorneRa.TopRetainingWallOutputToken)!));
        foreach (DirectShape shape in relevant)
            foreach (string id in SourceIds(shape))
                if (document.GetElement(id) is Wall wall && sources.All(source => source.Id != wall.Id)) sources.Add(wall);
        return sources;
    }

    /// <summary>
    /// For shapes anchored outside the sources that still list a source wall, rewrites the list
    /// without the sources. Example: a shape anchored to W3 lists [W1, W2, W3] and the sources are
    /// {W1}, so it becomes [W2, W3]; ids that no longer resolve to a Wall are dropped as well.
    /// </summary>
    internal static void SyncWallLinks(Document document, List<Wall> sources, bool bottom)
    {
        HashSet<string> ids = sources.Select(wall => wall.UniqueId).ToHashSet();
        foreach (DirectShape retained in GetDirectShapes(document, bottom))
        {
            string anchor = StorageSchema.ReadValue(retained, bottom ? TorneRa.BottomRetainingWallOutputToken : TorneRa.TopRetainingWallOutputToken)!;
            if (ids.Contains(anchor)) continue;
            List<string> referencedIds = SourceIds(retained);
            if (referencedIds.Count > 0 && referencedIds.Any(ids.Contains))
                StoreWallIds(retained, referencedIds.Where(id => !ids.Contains(id)).Select(id => document.GetElement(id)).OfType<Wall>());
        }
    }

    internal static Dictionary<Wall, List<Solid>> BuildWallSolids(
        List<Wall> sources,
        DisplaySettings options,
        List<Curve> profile,
        Dictionary<Wall, List<Curve>>? sourceProfiles = null)
    {
        // A single wall without an override profile goes straight to WallBuilder and skips the
        // ownership checks.
        if (sources.Count == 1 && sourceProfiles == null)
            return new() { { sources[0], WallBuilder.BuildWallSolids(sources[0], options, profile) } };

        List<(int WallIndex, Curve Curve)> indexed = new();
        for (int index = 0; index < sources.Count; index++)
        {
            List<Curve> curves = sourceProfiles != null && sourceProfiles.TryGetValue(sources[index], out List<Curve>? overridden)
                ? overridden
                : WallBuilder.BuildWallCurves(sources[index], options.Bottom);
            foreach (Curve curve in curves) indexed.Add((index, curve));
        }
        // Distinct lets one wall repeat a curve, while the same curve key coming from two walls
        // gets two owners.
        Dictionary<string, List<int>> wallsByProfileCurve = indexed
            .GroupBy(item => CurveKey(item.Curve))
            .ToDictionary(group => group.Key, group => group.Select(item => item.WallIndex).Distinct().ToList());
        // Each profile curve must belong to exactly one wall, or the loops could not be split back
        // per wall.
        if (wallsByProfileCurve.Any(pair => pair.Value.Count != 1))
            throw new ArgumentException(Ls("SlopedRetainingWall.24.Word83cad4fda8053222"));
        // Faces from all walls are passed, so a loft segment can reach faces of the neighbouring
        // walls.
        List<Face> targetFaces = sources.SelectMany(wall => WallGeometry.GetHorizontalFaces(wall, options.Bottom)).ToList();
        Dictionary<Wall, List<Solid>> byWall = sources.ToDictionary(wall => wall, _ => new List<Solid>());
        foreach (List<Curve> contiguous in LandscapeBuilder.SplitIntoLoops(indexed.Select(item => item.Curve)))
        {
            // owners[0] is the only owner after the check above; a curve from SplitIntoLoops whose
            // key is unknown throws.
            List<int> wallIndices = contiguous.Select(curve => wallsByProfileCurve.TryGetValue(CurveKey(curve), out List<int>? owners)
                ? owners[0]
                : throw new ArgumentException(Localization.Messages.Li())).ToList();
            foreach ((int index, Solid solid) in LoftFactory.BuildLoftSegments(contiguous, wallIndices, options, profile, targetFaces))
                byWall[sources[index]].Add(solid);
        }
        // A wall left with no solid is an error, which also guarantees that item.Value[0] exists
        // in WriteWallShapes.
        if (byWall.Any(pair => pair.Value.Count == 0))
            throw new ArgumentException(Ls("SlopedRetainingWall.27.Wordbadd686d1b773e7"));
        return byWall;
    }

    internal static List<ElementId> WriteWallShapes(Document document, Dictionary<Wall, List<Solid>> byWall, DisplaySettings options, bool rebuildProfiles)
    {
        List<ElementId> synchronised = new();
        List<DirectShape> retained = GetDirectShapes(document, options.Bottom);
        List<Wall> walls = byWall.Keys.ToList();
        foreach (KeyValuePair<Wall, List<Solid>> item in byWall)
        {
            // The first shape anchored to this wall is reused, and any extra shapes anchored to it
            // are deleted.
            List<DirectShape> matches = retained.Where(shape =>
                StorageSchema.ReadValue(shape, options.Bottom ? TorneRa.BottomRetainingWallOutputToken : TorneRa.TopRetainingWallOutputToken) == item.Key.UniqueId).ToList();
            DirectShape shapeElement;
            if (matches.Count > 0)
            {
                shapeElement = matches[0];
                if (matches.Count > 1)
                {
                    List<DirectShape> extra = matches.Skip(1).ToList();
                    document.Delete(extra.Select(shape => shape.Id).ToList());
                    retained.RemoveAll(extra.Contains);
                }
            }
            else shapeElement = LandscapeBuilder.CreateDirectShape(document, item.Value[0], options.Bottom ? Ls("SlopedRetainingWall.28.Wordefb3c883f2683aa8") : Ls("SlopedRetainingWall.29.Word91b6c3ade57cbe51"), Guid.NewGuid().ToString(Ls("SlopedRetainingWall.30.Wordecd80502e5f3df35")));
            shapeElement.SetShape(item.Value.Cast<GeometryObject>().ToList());
            StorageSchema.StoreValues(shapeElement, item.Key.UniqueId, options.Bottom ? TorneRa.BottomRetainingWallOutputToken : TorneRa.TopRetainingWallOutputToken);
            // Every shape stores the full batch of walls, its own anchor included, which is the
            // list CollectWallsByShapes reads later.
            StoreWallIds(shapeElement, walls);
            synchronised.Add(shapeElement.Id);
            if (rebuildProfiles) SweepProfiles.RebuildProfile(document, item.Key, options);
        }
        return synchronised;
    }

    /// <summary>Stable geometric identity for a point.</summary>
    internal static string PointKey(XYZ point) => string.Join(Ls("SlopedRetainingWall.31.Word7915ecf3df2dc059"), new[] { point.X, point.Y, point.Z }.Select(value => Math.Round(value * 30480d).ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Orders the two endpoint keys so a reversed curve gets the same key, and appends the key of
    /// the normalized midpoint so an arc and a line between the same ends differ. Point keys scale
    /// each coordinate by 30480 and round, so 0.00001 and 0 give the same key.
    /// </summary>
    internal static string CurveKey(Curve curve)
    {
        string a = PointKey(curve.GetEndPoint(0));
        string b = PointKey(curve.GetEndPoint(1));
        return string.CompareOrdinal(a, b) < 0 ? $"{a}|{b}|{PointKey(curve.Evaluate(.5, true))}" : $"{b}|{a}|{PointKey(curve.Evaluate(.5, true))}";
    }
}

/// <summary>Classifies wall edges and finds the wall end nearest to a point on an edge.</summary>
internal static class EdgeUtils
{
    /// <summary>
    /// Samples each of the edge's two faces at the centre of its UV box. It returns true only if
    /// some face has normal Z below -0.05 and none has Z above 0.05; for example, Z values of -1
    /// and 0 give true, and 1 and -1 give false. Two near-vertical faces throw.
    /// </summary>
    internal static bool IsDownwardFacing(Edge edge)
    {
        bool topEvidence = false, bottomEvidence = false;
        for (int index = 0; index < 2; index++)
        {
            Face face = edge.GetFace(index);
            BoundingBoxUV box = face.GetBoundingBox();
            double zComponent = face.ComputeNormal((box.Min + box.Max) * .5).Z;
            topEvidence |= zComponent > .05;
            bottomEvidence |= zComponent < -.05;
        }
        if (!topEvidence && !bottomEvidence)
            throw new ArgumentException(Ls("SlopedRetainingWall.1.Worddcbc0acbf37a1226"));
        return bottomEvidence && !topEvidence;
    }

    /// <summary>
    /// Projects the point onto the edge, falling back to the point itself, drops it to the height
    /// of the wall curve's start, and projects it onto the wall curve. The end with the nearer
    /// parameter wins, and a tie goes to index 0. Example: parameters 0 to 10, value 4 gives 0,
    /// value 6 gives 1, value 5 gives 0.
    /// </summary>
    internal static int ClosestEndIndex(Wall wall, Edge edge, XYZ point)
    {
        LocationCurve? location = wall.Location as LocationCurve;
        if (location?.Curve == null) throw new ArgumentException(Ls("SlopedRetainingWall.2.Wordb9f38896151a190f"));
        Curve wallCurve = location.Curve;
        Curve edgeCurve = edge.AsCurve();
        XYZ target = point == null ? throw new ArgumentException(Ls("SlopedRetainingWall.3.Word000491fb13bfb32e")) : edgeCurve.Project(point)?.XYZPoint ?? point!;
        XYZ levelTarget = new(target.X, target.Y, wallCurve.GetEndPoint(0).Z);
        IntersectionResult? projection = wallCurve.Project(levelTarget);
        if (projection == null) throw new ArgumentException(Ls("SlopedRetainingWall.4.Word98cd5f771f87aff8"));
        double start = wallCurve.GetEndParameter(0), end = wallCurve.GetEndParameter(1), value = projection!.Parameter;
        return Math.Abs(value - start) <= Math.Abs(end - value) ? 0 : 1;
    }
}
