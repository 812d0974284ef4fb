/*
 * Collects a source document's walls into groups by type, leaving out stacked-wall members and
 * curtain panels, and copies single walls with their directly hosted openings into a host document
 * through a transform. After a copy, the one copied wall is identified and its type is optionally
 * switched. Its base and top offsets or unconnected height are then reapplied. Its curve, base and
 * top elevations are checked against the transformed source within 0.5 mm, and any mismatch
 * throws. Copies can carry a string in an extensible-storage entity under a fixed schema GUID, and
 * IndexWallsByTag reads those strings back into a lookup.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Color = Autodesk.Revit.DB.Color;

namespace App.Revit;

/// <summary>
/// GroupWallsByType fills only SourceType and Walls, so Selected starts false and TargetId starts
/// at zero until the caller sets them.
/// </summary>
internal sealed class WallTypeGroup
{
    /// <summary>
    /// Built again on every read from SourceType, so SourceType must be set before this is used.
    /// </summary>
    internal string Category => Resources.Messages.Dk() + SourceType.Kind.ToString();
    internal WallType SourceType = null!;
    internal List<Wall> Walls = null!;
    internal bool Selected;
    internal long TargetId;
}

/// <summary>
/// When a copied type's name already exists in the host, the host's type is kept, so a copied wall
/// can end up with the host's definition of that name; CopyWallWithTransform compares type
/// signatures afterwards to catch this.
/// </summary>
internal sealed class DuplicateTypeResolver : IDuplicateTypeNamesHandler
{
    public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
}

internal static class WallHelper
{
    private static readonly Guid SchemaId = new("8C7A9E21-41D8-4E3F-9E2B-3A7D58F2C4B9");
    /// <summary>
    /// Half a millimetre in internal feet, about 0.00164 ft; every position check in
    /// CopyWallWithTransform uses this limit.
    /// </summary>
    private static readonly double Tolerance = UnitUtils.ConvertToInternalUnits(0.5, UnitTypeId.Millimeters);

    /// <summary>
    /// Joins kind, family and name with "|"; Basic walls also get their width in millimetres,
    /// formatted with the invariant culture so the text does not change with the machine's locale.
    /// </summary>
    internal static string DescribeType(WallType type)
    {
        string value = type.Kind.ToString() + "|" + type.FamilyName + "|" + type.Name;
        return type.Kind == WallKind.Basic
            ? value + "|" + UnitUtils.ConvertFromInternalUnits(type.Width, UnitTypeId.Millimeters).ToString(Resources.Messages.EW(), System.Globalization.CultureInfo.InvariantCulture) + Resources.Messages.nj()
            : value;
    }

    /// <summary>
    /// Curtain panels can themselves be walls; gathering every grid's panel ids lets callers drop
    /// them from wall lists. Walls without a curtain grid add nothing.
    /// </summary>
    private static HashSet<long> PanelWallIds(IEnumerable<Wall> walls)
    {
        HashSet<long> ids = [];
        foreach (Wall wall in walls)
        {
            CurtainGrid grid = wall.CurtainGrid;
            if (grid != null)
                foreach (ElementId panelId in grid.GetPanelIds())
                    ids.Add(panelId.Value);
        }
        return ids;
    }

    /// <summary>
    /// Groups are keyed by type id, with walls ordered by id and groups ordered by kind, family and
    /// name, so the same model yields the same order on every run.
    /// </summary>
    internal static List<WallTypeGroup> GroupWallsByType(Document source)
    {
        List<Wall> walls = new FilteredElementCollector(source).OfClass(typeof(Wall)).Cast<Wall>().ToList();
        HashSet<long> panels = PanelWallIds(walls);
        return walls
            .Where(w => !w.IsStackedWallMember && !panels.Contains(w.Id.Value))
            .GroupBy(w => w.GetTypeId().Value)
            .Select(g => new WallTypeGroup
            {
                SourceType = (WallType)source.GetElement(g.First().GetTypeId()),
                Walls = g.OrderBy(w => w.Id.Value).ToList(),
            })
            .OrderBy(g => g.SourceType.Kind)
            .ThenBy(g => g.SourceType.FamilyName)
            .ThenBy(g => g.SourceType.Name)
            .ToList();
    }

    /// <summary>
    /// Reuses a schema already registered under the GUID; otherwise builds one with a single public
    /// string field, so repeated calls return the same schema.
    /// </summary>
    private static Schema FingerprintSchema()
    {
        Schema? existing = Schema.Lookup(SchemaId);
        if (existing != null) return existing;
        SchemaBuilder builder = new(SchemaId);
        builder.SetSchemaName("WallExchangeFingerprint");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("StructureJson", typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// A linked wall reached through two different link instances gives two different keys.
    /// </summary>
    internal static string BuildLinkKey(RevitLinkInstance link, Wall wall) => link.UniqueId + "|" + wall.UniqueId;

    /// <summary>
    /// With no schema registered, no wall can carry a tag, so the map comes back empty. Walls
    /// without a valid entity are skipped, walls storing the same string share one list, and
    /// ordinal comparison makes keys case-sensitive.
    /// </summary>
    internal static Dictionary<string, List<Wall>> IndexWallsByTag(Document host)
    {
        Dictionary<string, List<Wall>> map = new(StringComparer.Ordinal);
        Schema? schema = Schema.Lookup(SchemaId);
        if (schema == null) return map;

        foreach (Wall wall in new FilteredElementCollector(host).OfClass(typeof(Wall)).Cast<Wall>())
        {
            Entity entity = wall.GetEntity(schema);
            if (!entity.IsValid()) continue;
            string structureJson = entity.Get<string>(schema.GetField("StructureJson"));
            if (!map.TryGetValue(structureJson, out List<Wall>? walls)) map[structureJson] = walls = [];
            walls.Add(wall);
        }
        return map;
    }

    /// <summary>
    /// Goes through FingerprintSchema, so the first tag written registers the schema. A new entity
    /// replaces any earlier stored string on the wall.
    /// </summary>
    internal static void SetWallTag(Wall wall, string structureJson)
    {
        Schema schema = FingerprintSchema();
        Entity entity = new(schema);
        entity.Set("StructureJson", structureJson);
        wall.SetEntity(entity);
    }

    /// <summary>
    /// Moves the location curve vertically so its start sits at base level elevation plus base
    /// offset. Example: level at 3.0 ft, offset 0.5 ft, start Z 0 gives a shift of +3.5 ft. A wall
    /// with no resolvable level keeps its curve, and a wall not placed by a curve throws.
    /// </summary>
    private static Curve PositionedCurve(Wall wall)
    {
        if (wall.Location is not LocationCurve locationCurve || locationCurve.Curve is not { } original)
            throw new InvalidOperationException("Wall must use a normal location curve.");

        Curve curve = original;
        Level? baseLevel = WallLevel(wall);
        if (baseLevel != null)
        {
            double baseElevation = baseLevel.ProjectElevation + WallParameterDouble(wall, BuiltInParameter.WALL_BASE_OFFSET);
            curve = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, baseElevation - curve.GetEndPoint(0).Z)));
        }
        return curve;
    }

    /// <summary>
    /// Samples five normalized points; the forward pass pairs equal fractions, and the reverse pass
    /// pairs the source's end with the target's start. The smaller maximum is returned, so a copy
    /// drawn in the opposite direction still matches. Example: a 10 ft line against its reverse
    /// gives forward 10 ft and reverse 0.
    /// </summary>
    internal static double ComputeCurveDistance(Curve source, Curve target)
    {
        double forward = 0;
        double reverse = 0;
        foreach (double fraction in new[] { 0.0, 0.25, 0.5, 0.75, 1.0 })
        {
            forward = Math.Max(forward, source.Evaluate(fraction, true).DistanceTo(target.Evaluate(fraction, true)));
            reverse = Math.Max(reverse, source.Evaluate(1 - fraction, true).DistanceTo(target.Evaluate(fraction, true)));
        }
        return Math.Min(forward, reverse);
    }

    /// <summary>
    /// Prefers the level named by the base constraint and falls back to LevelId when the parameter
    /// is missing or does not resolve to a Level.
    /// </summary>
    private static Level? WallLevel(Wall wall)
    {
        Parameter? param = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
        return (param == null ? null : wall.Document.GetElement(param.AsElementId()) as Level) ?? wall.Document.GetElement(wall.LevelId) as Level;
    }

    /// <summary>
    /// A missing parameter reads as 0, so absent offsets add nothing to elevations.
    /// </summary>
    private static double WallParameterDouble(Wall wall, BuiltInParameter bip)
    {
        return wall.get_Parameter(bip)?.AsDouble() ?? 0;
    }

    /// <summary>
    /// With a top level, the result is that level's elevation plus the top offset. Otherwise it is
    /// base elevation plus base offset plus unconnected height, given only when the base level is
    /// known and the height is positive. Otherwise it is null, and callers skip the top check.
    /// </summary>
    private static double? WallTopElevation(Wall wall)
    {
        Parameter? constrained = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
        if (constrained?.AsElementId() is { } topId && wall.Document.GetElement(topId) is Level topLevel)
            return topLevel.ProjectElevation + WallParameterDouble(wall, BuiltInParameter.WALL_TOP_OFFSET);

        Level? baseLevel = WallLevel(wall);
        Parameter? unconnected = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        return baseLevel != null && unconnected?.AsDouble() is > 0
            ? baseLevel.ProjectElevation + WallParameterDouble(wall, BuiltInParameter.WALL_BASE_OFFSET) + unconnected.AsDouble()
            : null;
    }

    /// <summary>
    /// Missing or read-only parameters are left as they are, so a value that did not take is caught
    /// only by the later verification.
    /// </summary>
    private static void SetDoubleParameter(Wall wall, BuiltInParameter bip, double value)
    {
        Parameter? param = wall.get_Parameter(bip);
        if (param != null && !param.IsReadOnly) param.Set(value);
    }

    /// <summary>
    /// The base offset is set so that the target's base matches the source base moved through the
    /// transform. Example: source base at 10 ft, transform raising 2 ft, target level at 11 ft
    /// gives an offset of 1 ft. Top offsets are handled the same way when both walls have a top
    /// level. When neither has one, the unconnected height is copied unchanged. Mixed cases leave
    /// the top alone.
    /// </summary>
    private static void CopyWallExtents(Wall source, Wall target, Transform transform)
    {
        Level? sourceLevel = WallLevel(source);
        Level? targetLevel = WallLevel(target);
        if (sourceLevel != null && targetLevel != null)
        {
            double sourceElevation = sourceLevel.ProjectElevation + WallParameterDouble(source, BuiltInParameter.WALL_BASE_OFFSET);
            double targetElevation = transform.OfPoint(new XYZ(0, 0, sourceElevation)).Z;
            SetDoubleParameter(target, BuiltInParameter.WALL_BASE_OFFSET, targetElevation - targetLevel.ProjectElevation);
        }

        Parameter? sourceTopLevelParam = source.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
        Parameter? targetTopLevelParam = target.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
        Level? sourceTopLevel = (sourceTopLevelParam == null ? null : source.Document.GetElement(sourceTopLevelParam.AsElementId()) as Level);
        Level? targetTopLevel = (targetTopLevelParam == null ? null : target.Document.GetElement(targetTopLevelParam.AsElementId()) as Level);

        if (sourceTopLevel != null && targetTopLevel != null)
        {
            double sourceElevation = sourceTopLevel.ProjectElevation + WallParameterDouble(source, BuiltInParameter.WALL_TOP_OFFSET);
            double targetElevation = transform.OfPoint(new XYZ(0, 0, sourceElevation)).Z;
            SetDoubleParameter(target, BuiltInParameter.WALL_TOP_OFFSET, targetElevation - targetTopLevel.ProjectElevation);
        }
        else if (sourceTopLevel == null && targetTopLevel == null)
        {
            SetDoubleParameter(target, BuiltInParameter.WALL_USER_HEIGHT_PARAM, WallParameterDouble(source, BuiltInParameter.WALL_USER_HEIGHT_PARAM));
        }
    }

    /// <summary>
    /// A wall already of that type is returned unchanged, and an invalid type throws before
    /// anything changes. ChangeTypeId can return a new id; the wall is then reloaded, and a final
    /// type check throws if the assignment did not hold.
    /// </summary>
    internal static Wall ChangeWallType(Document host, Wall wall, WallType targetType)
    {
        if (wall.GetTypeId() == targetType.Id) return wall;
        if (!wall.IsValidType(targetType.Id))
            throw new InvalidOperationException("Source and target wall types are not type-compatible.");

        ElementId convertedId = wall.ChangeTypeId(targetType.Id);
        if (convertedId != ElementId.InvalidElementId) wall = host.GetElement(convertedId) as Wall;
        if (wall == null || wall.GetTypeId() != targetType.Id) throw new InvalidOperationException("The target wall type could not be assigned.");
        return wall;
    }

    /// <summary>
    /// Types without a compound structure compare by kind and name. Otherwise the family class,
    /// core layer range and each layer's function, width, material name and colour are included, so
    /// same-named types with different layers differ.
    /// </summary>
    private static string WallTypeSignature(WallType type)
    {
        CompoundStructure? structure = type.GetCompoundStructure();
        if (structure == null) return type.Kind.ToString() + "|" + type.Name;

        return type.Name + "|" +
               type.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_CLASS_NAME_PARAM)?.AsString() + "|" +
               structure.GetFirstCoreLayerIndex() + "|" + structure.GetLastCoreLayerIndex() + "|" +
               string.Join(";", structure.GetLayers().Select(l =>
               {
                   Material? material = type.Document.GetElement(l.MaterialId) as Material;
                   Color? color = material?.Color;
                   return l.Function + "," + l.Width.ToString(Resources.Messages.Hg(), System.Globalization.CultureInfo.InvariantCulture) +
                          "," + material?.Name + "," + color?.Red + "," + color?.Green + "," + color?.Blue;
               }));
    }

    internal static Wall CopyWallWithTransform(Document host, Wall wall, WallType? targetType, Transform transform)
    {
        // Both group checks throw before anything is copied into the host.
        if (wall.GroupId != ElementId.InvalidElementId) throw new InvalidOperationException("Walls inside groups are not supported.");

        // The snapshot and the expected curve come from the linked wall before copying, because
        // they are the reference for every check after it.
        WallSnapshot snapshot = WallSnapshot.Create(wall, transform);
        Curve targetCurve = PositionedCurve(wall).CreateTransformed(transform);
        ICollection<ElementId> copiedIds;
        using (CopyPasteOptions options = new())
        {
            options.SetDuplicateTypeNamesHandler(new DuplicateTypeResolver());
            HashSet<ElementId> ids = new() { wall.Id };
            foreach (ElementId hostedId in wall.FindInserts(true, false, false, false))
            {
                Element hosted = wall.Document.GetElement(hostedId);
                // Only inserts whose Host is this wall go along with it.
                bool directlyHostedOpening = hosted is FamilyInstance instance && instance.Host?.Id == wall.Id ||
                                             hosted is Opening opening && opening.Host?.Id == wall.Id;
                if (directlyHostedOpening)
                {
                    if (hosted.GroupId != ElementId.InvalidElementId)
                        throw new InvalidOperationException("Wall openings inside groups are not supported.");
                    ids.Add(hostedId);
                }
            }

            copiedIds = ElementTransformUtils.CopyElements(wall.Document, ids.ToList(), host, transform, options);
        }
        // Regenerates so the copied elements have current geometry before they are looked up.
        host.Regenerate();

        // A copy can return several walls, such as curtain panels and stacked members; filtering
        // must leave exactly one standalone wall, or the method throws.
        List<Wall> copiedWalls = copiedIds.Select(host.GetElement).OfType<Wall>().ToList();
        HashSet<long> panelIds = PanelWallIds(copiedWalls);
        List<Wall> sources = copiedWalls.Where(w =>
            !w.IsStackedWallMember && !panelIds.Contains(w.Id.Value) && w.Location is LocationCurve).ToList();
        if (sources.Count != 1) throw new InvalidOperationException("Copied wall could not be identified uniquely.");

        Wall source = sources[0];
        // The pin state is read from the linked wall. The copy is unpinned so that type and
        // parameter changes can be made.
        bool wasPinned = wall.Pinned;
        if (source.Pinned) source.Pinned = false;
        // Without a target type, the signatures must match, because a mismatch means the host's
        // same-named type replaced the copied one.
        if (targetType != null) source = ChangeWallType(host, source, targetType);
        else if (WallTypeSignature(wall.WallType) != WallTypeSignature(source.WallType))
            throw new InvalidOperationException("The wall type must be regenerated before matching.");
        CopyWallExtents(wall, source, transform);
        // Regenerates again so PositionedCurve and the offsets reflect the parameter changes.
        host.Regenerate();

        // Example: a copy 1 mm off returns about 0.0033 ft, which is above the 0.00164 ft limit
        // and throws with "1.00 mm".
        double offset = ComputeCurveDistance(PositionedCurve(source), targetCurve);
        if (offset > Tolerance)
            throw new InvalidOperationException("Wall alignment failed by " +
                UnitUtils.ConvertFromInternalUnits(offset, UnitTypeId.Millimeters).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " mm.");

        // Checks the base again, because SetDoubleParameter ignores read-only parameters without
        // error.
        Level? sourceLevel = WallLevel(wall);
        Level? targetLevel = WallLevel(source);
        if (sourceLevel != null && targetLevel != null)
        {
            double sourceBaseElevation = transform.OfPoint(new XYZ(0, 0, sourceLevel.ProjectElevation + WallParameterDouble(wall, BuiltInParameter.WALL_BASE_OFFSET))).Z;
            double targetBaseElevation = targetLevel.ProjectElevation + WallParameterDouble(source, BuiltInParameter.WALL_BASE_OFFSET);
            if (Math.Abs(sourceBaseElevation - targetBaseElevation) > Tolerance)
                throw new InvalidOperationException("Wall vertical position copy verification failed.");
        }

        // The top is checked only when both walls report one, so walls without a top constraint or
        // a positive height skip this check.
        double? sourceTop = WallTopElevation(wall);
        double? targetTop = WallTopElevation(source);
        if (sourceTop.HasValue && targetTop.HasValue && Math.Abs(transform.OfPoint(new XYZ(0, 0, sourceTop.Value)).Z - targetTop.Value) > Tolerance)
            throw new InvalidOperationException("Wall top constraint copy verification failed.");

        // The pin is restored only after every check passes; an exception on the way leaves the
        // copy unpinned.
        snapshot.CheckCompatibility(source);
        if (wasPinned) source.Pinned = true;
        return source;
    }
}
