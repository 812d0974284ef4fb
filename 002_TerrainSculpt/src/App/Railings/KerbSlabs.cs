/*
 * Builds a hidden floor under a railing, following a terrain profile in plan and bent to its
 * heights, and recognises or removes such floors. CreateKerbSlab offsets the profile's ground
 * points sideways into a closed outline. It creates the floor with the single-layer type from
 * GetKerbFloorType and tags it with the source element's UniqueId. It then raises the shape-edited
 * vertices to the profile's top heights and checks the result with MeasureFloorZ. HasRailingHost
 * and GetRailingHostFloor accept a floor only when its stored railing id leads back to a marked
 * railing hosted on it, and DeleteUnrailedFloors deletes tagged floors that no railing is hosted
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TerrainSculpt;

namespace App.Railings;

/// <summary>
/// Internal floor host for kerb railings. The grade strip is modelled as a shape-edited
/// floor whose surface follows the terrain profile, and the railings stay hosted on it.
/// </summary>
internal static class KerbSlabs
{
    internal const string Role = "kerb-grade-host";
    internal const string SourceRole = "kerb-grade-source";
    private const string TypeName = "TORNERA — kerb grade support (internal)";

    /// <summary>
    /// All checks must hold: a non-blank id is stored under KJ(), it resolves to a Railing, that
    /// railing's HostId is this floor, and the railing has a value under hw(). Any other element
    /// gives false.
    /// </summary>
    internal static bool HasRailingHost(Element element) =>
        element is Floor floor &&
        StorageSchema.ReadValue(floor, Localization.Messages.KJ()) is string railingId && !string.IsNullOrWhiteSpace(railingId) &&
        floor.Document.GetElement(railingId) is Railing railing &&
        railing.HostId == floor.Id &&
        StorageSchema.ReadValue(railing, Localization.Messages.hw()) is not null;

    internal static Floor GetRailingHostFloor(Document document, ElementId railingId)
    {
        // Gives null when the id is not a railing, its host is not a floor, or that floor fails
        // HasRailingHost.
        return document.GetElement(railingId) is Railing railing
            ? document.GetElement(railing.HostId) as Floor is Floor floor && HasRailingHost(floor) ? floor : null
            : null;
    }

    internal static void DeleteUnrailedFloors(Document document)
    {
        // Candidates have a non-blank KJ() value and a type carrying the same Ko()/KO() marker
        // that GetKerbFloorType looks for. ToList takes them all before any deletion. A floor is
        // kept if it passes HasRailingHost or if any railing at all is hosted on it.
        foreach (Floor floor in new FilteredElementCollector(document).OfClass(typeof(Floor)).Cast<Floor>()
                     .Where(candidate => !string.IsNullOrWhiteSpace(StorageSchema.ReadValue(candidate, Localization.Messages.KJ())) &&
                                         StorageSchema.ReadValue(document.GetElement(candidate.GetTypeId()), Localization.Messages.Ko()) == Localization.Messages.KO())
                     .ToList())
            if (!HasRailingHost(floor) &&
                !new FilteredElementCollector(document).OfClass(typeof(Railing)).Cast<Railing>()
                     .Any(railing => railing.HostId == floor.Id))
                document.Delete(floor.Id);
    }

    /// <summary>Finds or creates the internal floor type with a single structural layer.</summary>
    private static FloorType GetKerbFloorType(Document document)
    {
        // A marked type named Kn() is reused, so repeated calls share one type.
        FloorType type = new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<FloorType>()
            .FirstOrDefault(candidate => candidate.Name == Localization.Messages.Kn() && StorageSchema.ReadValue(candidate, Localization.Messages.Ko()) == Localization.Messages.KO());
        if (type is not null) return type;

        // Otherwise the first non-foundation floor type with a compound structure is copied, and
        // the call throws when there is none.
        FloorType source = new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<FloorType>()
                               .FirstOrDefault(candidate => !candidate.IsFoundationSlab && candidate.GetCompoundStructure() is not null)
                           ?? throw new ArgumentException(Localization.Messages.KN());
        // If an unmarked type already holds the name Kn(), the copy's name gets hm() plus six
        // characters of a new Guid formatted with aw(). Otherwise ar() is appended.
        type = (FloorType)source.Duplicate(Localization.Messages.Kn() + (new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<FloorType>()
                    .Any(candidate => candidate.Name == Localization.Messages.Kn()) ? Localization.Messages.hm() + Guid.NewGuid().ToString(Localization.Messages.aw()).Substring(0, 6) : Localization.Messages.ar()));
        CompoundStructure compound = source.GetCompoundStructure();
        // The copied structure is cut down to one structural layer of ToFeet(30) with no material.
        compound.SetLayers(new List<CompoundStructureLayer>
        {
            new(LandscapeBuilder.ToFeet(30d), MaterialFunctionAssignment.Structure, ElementId.InvalidElementId),
        });
        type.SetCompoundStructure(compound);
        StorageSchema.StoreValues(type, Localization.Messages.KO(), Localization.Messages.Ko());
        return type;
    }

    internal static Floor CreateKerbSlab(Document document, TerrainProfile plan, SlopeSettings settings, Element sourceElement)
    {
        List<XYZ> ground = plan.Ground;
        // Needs at least two ground points and exactly one top height per ground point. Stations
        // and Spans are indexed by the same point numbers.
        if (ground.Count < 2 || plan.Top.Length != ground.Count)
            throw new ArgumentException(Localization.Messages.KP());

        // Half the strip width, before conversion: |Offset| + max(Width, 125) + 150. For example,
        // Offset -200 and Width 100 give 200 + 125 + 150 = 475.
        double halfWidth = LandscapeBuilder.ToFeet(Math.Abs(settings.Offset) + Math.Max(settings.Width, 125d) + 150d);

        // Z × tangent points to the left of the span in plan, so this is the left normal at a
        // normalised curve parameter, scaled to halfWidth.
        XYZ OffsetPointAlongSpan(CurveSpan span, double parameter) =>
            XYZ.BasisZ.CrossProduct(span.Curve.ComputeDerivatives(parameter, true).BasisX).Normalize() * halfWidth;

        List<XYZ> left = Enumerable.Repeat(XYZ.Zero, ground.Count).ToList();
        List<XYZ> right = Enumerable.Repeat(XYZ.Zero, ground.Count).ToList();
        // The two end points use their own span's normal. Each shared point between spans gets a
        // mitred vector in the loop below.
        var bisectors = new Dictionary<int, XYZ> { [0] = OffsetPointAlongSpan(plan.Spans[0], 0d), [ground.Count - 1] = OffsetPointAlongSpan(plan.Spans[^1], 1d) };

        // Every shared support joins at its plan bisector.
        for (int i = 1; i < plan.Spans.Count; i++)
        {
            XYZ previous = OffsetPointAlongSpan(plan.Spans[i - 1], 1d).Normalize();
            XYZ next = OffsetPointAlongSpan(plan.Spans[i], 0d).Normalize();
            XYZ sum = previous + next;
            if (sum.GetLength() < 1e-06)
                throw new ArgumentException(Localization.Messages.Kp());
            sum = sum.Normalize();
            // scale is the cosine of half the turn, and dividing by it keeps both offset edges at
            // full halfWidth from their spans. A 90° turn gives scale ≈ 0.707 and a bisector ≈
            // 1.414 × halfWidth. Opposite normals, or a turn above about 157° (scale < 0.2),
            // throw.
            double scale = sum.DotProduct(previous);
            if (scale < 0.2) throw new ArgumentException(Localization.Messages.KQ());
            bisectors[plan.Spans[i].First] = sum * (halfWidth / scale);
        }

        foreach (CurveSpan span in plan.Spans)
        {
            // These corrections are the gap between the joint's mitred vector and this span's own
            // normal at each end. They are blended linearly along the span, so the offsets meet
            // exactly at the joints.
            XYZ startVector = bisectors[span.First] - OffsetPointAlongSpan(span, 0d);
            XYZ endVector = bisectors[span.Last] - OffsetPointAlongSpan(span, 1d);
            for (int index = span.First; index <= span.Last; index++)
            {
                // Station distance over curve length serves as both curve parameter and blend
                // weight. A station at 12 in a span starting at 10 with length 8 gives 0.25.
                double fraction = (plan.Stations[index] - plan.Stations[span.First]) / span.Curve.Length;
                XYZ sectional = OffsetPointAlongSpan(span, fraction) + (startVector * (1d - fraction)) + (endVector * fraction);
                XYZ planStation = Flatten(ground[index]);
                // The outline's two ends reach ToFeet(50) beyond the profile along the end
                // tangents.
                if (index == 0)
                {
                    planStation -= span.Curve.ComputeDerivatives(0d, true).BasisX.Normalize() * LandscapeBuilder.ToFeet(50d);
                }
                if (index == ground.Count - 1)
                {
                    planStation += span.Curve.ComputeDerivatives(1d, true).BasisX.Normalize() * LandscapeBuilder.ToFeet(50d);
                }
                left[index] = planStation + sectional;
                right[index] = planStation - sectional;
            }
        }

        // Left points in order, then right points reversed, give one closed outline. Ring index i
        // below ground.Count is station i, and any other index maps to station ring.Count − 1 − i.
        List<XYZ> ring = left.Concat(right.AsEnumerable().Reverse()).ToList();

        double[] top = (double[])plan.Top.Clone();
        double extension = LandscapeBuilder.ToFeet(50d);
        // The end heights are carried on along the end slopes by the same ToFeet(50) as the
        // outline. With tops 10 and 12 at stations 0 and 4, the start becomes 10 − 0.5 ×
        // extension.
        top[0] -= extension * (plan.Top[1] - plan.Top[0]) / (plan.Stations[1] - plan.Stations[0]);
        int last = top.Length - 1;
        top[last] += extension * (plan.Top[last] - plan.Top[last - 1]) / (plan.Stations[last] - plan.Stations[last - 1]);

        // Every outline edge, including the closing one, must exceed the short-curve tolerance,
        // since each becomes a Line below.
        for (int i = 0; i < ring.Count; i++)
            if (ring[i].DistanceTo(ring[(i + 1) % ring.Count]) <= document.Application.ShortCurveTolerance)
                throw new ArgumentException(Localization.Messages.Kq());

        // If the source has no level, the level nearest the lowest top height is used, and First
        // throws when the document has none.
        var level = document.GetElement(sourceElement.LevelId) as Level ??
                    new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => Math.Abs(l.Elevation - plan.Top.Min())).First();
        var loop = CurveLoop.Create(Enumerable.Range(0, ring.Count)
            .Select(index => (Curve)Line.CreateBound(ring[index], ring[(index + 1) % ring.Count])).ToList());
        // The floor starts flat at the lowest top height, so vertex offsets are measured from
        // baseZ.
        double baseZ = plan.Top.Min();
        var floor = Floor.Create(document, new List<CurveLoop> { loop }, GetKerbFloorType(document).Id, level.Id);
        floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(baseZ - level.Elevation);
        // The structural flag is cleared when writable, and the call throws if it stays set.
        if (floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL) is { } struc)
        {
            if (!struc.IsReadOnly) struc.Set(0);
            if (struc.AsInteger() != 0) throw new InvalidOperationException(Localization.Messages.KR());
        }

        // The source's UniqueId is stored under Kr() and also written to the comments after the
        // KS() prefix.
        StorageSchema.StoreValues(floor, sourceElement.UniqueId, Localization.Messages.Kr());
        floor.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Localization.Messages.KS() + sourceElement.UniqueId);
        document.Regenerate();

        SlabShapeEditor editor = floor.GetSlabShapeEditor();
        editor.Enable();
        document.Regenerate();
        // Only outline points with no shape vertex within ToFeet(0.1) in plan are added, at base
        // height.
        List<XYZ> splitPoints = ring.Where(point => !editor.SlabShapeVertices.Cast<SlabShapeVertex>()
                .Any(vertex => SlabPlanner.Distance2D(vertex.Position, point) < LandscapeBuilder.ToFeet(0.1)))
            .Select(point => new XYZ(point.X, point.Y, baseZ)).ToList();
        if (splitPoints.Count > 0)
        {
            editor.AddPoints(splitPoints);
            document.Regenerate();
        }

        foreach (SlabShapeVertex vertex in editor.SlabShapeVertices)
        {
            // Each vertex takes the height of its nearest outline point in plan. A vertex farther
            // than ToFeet(0.5) from every outline point throws.
            int source = -1; double best = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                double delta = SlabPlanner.Distance2D(vertex.Position, ring[i]);
                if (delta < best) { best = delta; source = i; }
            }
            if (source < 0 || best > LandscapeBuilder.ToFeet(.5)) throw new InvalidOperationException(Localization.Messages.Ks());
            int station = source < left.Count ? source : ring.Count - 1 - source;
            editor.ModifySubElement(vertex, top[station] - baseZ);
        }
        document.Regenerate();
        // At each interior station a split line joins the vertices nearest its left and right
        // points, creasing the surface across the strip. The vertex list is read afresh for each
        // split line.
        for (int index = 1; index < ground.Count - 1; index++)
        {
            IList<SlabShapeVertex> target = editor.SlabShapeVertices.Cast<SlabShapeVertex>().ToList();
            SlabShapeVertex from = target.OrderBy(vertex => SlabPlanner.Distance2D(vertex.Position, left[index])).First();
            SlabShapeVertex to = target.OrderBy(vertex => SlabPlanner.Distance2D(vertex.Position, right[index])).First();
            editor.AddSplitLine(from, to);
        }
        document.Regenerate();

        // Each ground point's measured surface must lie within ToFeet(0.75) of its target height,
        // or the call throws.
        for (int i = 0; i < ground.Count; i++)
            if (Math.Abs(MeasureFloorZ(floor, ground[i]) - plan.Top[i]) > LandscapeBuilder.ToFeet(.75))
                throw new InvalidOperationException(Localization.Messages.KT());
        return floor;
    }

    internal static double MeasureFloorZ(Floor floor, XYZ point)
    {
        // The top surface height is found by probing straight down through the floor.
        var values = new List<double>();
        var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        List<Solid> solids = SolidExtractor.CollectSolids(floor.get_Geometry(options));
        BoundingBoxXYZ bbox = floor.get_BoundingBox(null);
        // The probe runs from one foot below to one foot above the bounding box. Every hit
        // segment's end heights are collected, and the highest is returned. When no solid is hit,
        // the call throws.
        var probe = Line.CreateBound(new XYZ(point.X, point.Y, bbox.Min.Z - 1), new XYZ(point.X, point.Y, bbox.Max.Z + 1));
        foreach (Solid solid in solids)
        {
            using SolidCurveIntersection hits = solid.IntersectWithCurve(probe, new SolidCurveIntersectionOptions());
            for (int i = 0; i < hits.SegmentCount; i++)
            {
                Curve segment = hits.GetCurveSegment(i);
                values.Add(segment.GetEndPoint(0).Z);
                values.Add(segment.GetEndPoint(1).Z);
            }
        }
        return values.Count > 0 ? values.Max() : throw new ArgumentException(Localization.Messages.Kt());
    }

    /// <summary>Projects a point onto the horizontal plane.</summary>
    internal static XYZ Flatten(XYZ point) => new(point.X, point.Y, 0d);
}
