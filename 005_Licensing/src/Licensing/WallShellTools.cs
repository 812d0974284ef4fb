/*
 * Stores a wall's joint-pattern design as JSON in an extensible-storage entity on the wall, and
 * tags each generated shell element with the host wall's UniqueId in the same schema.
 * CreateWallSweeps validates the wall, lays out joints from the design, deletes earlier shells,
 * then creates wall sweeps or reveals and brick-shaped void instances cut into the wall. The
 * sweeps and reveals use types from GetOrCreateHostType. Profile families are generated from
 * templates by LoadOrCreateFamilySymbol and found again by a hashed family name, so
 * CreateShellTypes must load them before CreateWallSweeps looks them up. Geometry helpers convert
 * wall lengths to millimetres and map distances along the wall curve to curve parameters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System;
using Resources;
using Velrivia.WallsExchange;
using App.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Licensing;

/// <summary>
/// Shells de mur: disseny desat amb ExtensibleStorage, families de perfil generades i WallSweep.
/// </summary>
internal static class WallShellTools
{
    /// <summary>
    /// Identifies the schema in every lookup below; GetOrCreateSchema registers it on first write.
    /// </summary>
    private static readonly Guid SchemaId = new(Messages.Ht());

    /// <summary>
    /// Returns the registered schema if present, so the same Guid is never built twice. Otherwise
    /// it builds the schema with two string fields: the first holds design JSON and the second
    /// holds a host wall UniqueId, as WriteEntity fills them.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        if (Schema.Lookup(SchemaId) is { } existing)
        {
            return existing;
        }

        SchemaBuilder builder = new(SchemaId);
        builder.SetSchemaName(Messages.HC());
        builder.AddSimpleField(Messages.Hc(), typeof(string));
        builder.AddSimpleField(Messages.HD(), typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Reads the first field's JSON and deserializes it. Returns null when the element is null, the
    /// schema was never registered, the element has no entity, or the field is empty.
    /// </summary>
    internal static NativeShellDesign? FindHostWall(Element? element)
    {
        if (element == null)
        {
            return null;
        }

        // Lookup rather than GetOrCreateSchema keeps this read path from registering the schema.
        Schema? schema = Schema.Lookup(SchemaId);
        if (schema == null)
        {
            return null;
        }

        Entity entity = element.GetEntity(schema);
        if (!entity.IsValid())
        {
            return null;
        }

        string? json = entity.Get<string>(schema.GetField(Messages.Hc()));
        return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<NativeShellDesign>(json);
    }

    /// <summary>
    /// Resolves the wall a shell belongs to. A wall is its own host; any other element is followed
    /// through the UniqueId in the second field. Returns null when there is no entity or the id
    /// does not resolve to a wall.
    /// </summary>
    internal static Wall? GetHostWall(Element? element)
    {
        if (element is Wall directWall)
        {
            return directWall;
        }

        Schema? schema = Schema.Lookup(SchemaId);
        if (element == null || schema == null)
        {
            return null;
        }

        Entity entity = element.GetEntity(schema);
        if (!entity.IsValid())
        {
            return null;
        }

        return element.Document.GetElement(entity.Get<string>(schema.GetField(Messages.HD()))) as Wall;
    }

    /// <summary>
    /// Writes a fresh entity, replacing any earlier entity of this schema on the element. Shells
    /// get Messages.z() in place of design JSON, while the wall receives the serialized design
    /// together with its own UniqueId.
    /// </summary>
    private static void WriteEntity(Element element, Wall wall, NativeShellDesign? design = null)
    {
        Schema schema = GetOrCreateSchema();
        Entity entity = new(schema);
        entity.Set(schema.GetField(Messages.Hc()), design == null ? Messages.z() : JsonSerializer.Serialize(design));
        entity.Set(schema.GetField(Messages.HD()), wall.UniqueId);
        element.SetEntity(entity);
    }

    /// <summary>IDs de shells amb Host apuntant al wall amb ExtensibleStorageFilter ràpid.</summary>
    internal static List<ElementId> FindSweepIds(Wall wall)
    {
        // With no registered schema no entity was ever written, so the wall can have no shells.
        Schema schema = Schema.Lookup(SchemaId);
        if (schema == null)
        {
            return [];
        }

        // The wall itself is excluded because WriteEntity also stores the wall's own UniqueId on
        // it. What remains is each non-type element tagged for this wall, sweeps and void
        // instances alike.
        return [.. new FilteredElementCollector(wall.Document)
            .WherePasses(new ExtensibleStorageFilter(SchemaId))
            .WhereElementIsNotElementType()
            .ToElements()
            .Where(e => e.Id != wall.Id && e.GetEntity(schema).Get<string>(schema.GetField(Messages.HD())) == wall.UniqueId)
            .Select(static e => e.Id)];
    }

    // ==================================================================
    // 1. Geometria del mur
    // ==================================================================

    internal static double ToMillimeters(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters);

    /// <summary>
    /// Level elevation plus base offset, in internal units; a missing offset parameter counts as
    /// zero. This is the datum for joint heights.
    /// </summary>
    internal static double GetBaseElevation(Wall wall) => ((Level)wall.Document.GetElement(wall.LevelId)).Elevation + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);

    /// <summary>
    /// Rejects non-basic walls and walls without a location curve. Returns the curve length plus
    /// the bounding box bottom and top measured from the base elevation, all in millimetres.
    /// Example: with level 0, base offset 0 and a box from 0 to 9.8425 ft, Bottom is 0 and Height
    /// is about 3000.
    /// </summary>
    internal static (double Length, double Bottom, double Height) GetWallDimensions(Wall wall)
    {
        if (wall.WallType.Kind != WallKind.Basic || wall.Location is not LocationCurve { } curve)
        {
            throw new InvalidOperationException(Messages.Hd());
        }

        BoundingBoxXYZ bbox = wall.get_BoundingBox(null) ?? throw new InvalidOperationException(Messages.HE());
        return (ToMillimeters(curve.Curve.Length), ToMillimeters(bbox.Min.Z - GetBaseElevation(wall)), ToMillimeters(bbox.Max.Z - GetBaseElevation(wall)));
    }

    /// <summary>
    /// Fingerprints the wall's type id, width, flip state, cross-section and vertical extent, plus
    /// three points of its location curve (both ends and the normalized midpoint), as one
    /// invariant-culture string. Moving, retyping, flipping or resizing the wall changes the
    /// result. The casts rely on the located wall that GetWallDimensions has already checked in
    /// CreateWallSweeps.
    /// </summary>
    internal static string ComputeWallStamp(Wall wall)
    {
        Curve curve = ((LocationCurve)wall.Location).Curve;
        BoundingBoxXYZ bbox = wall.get_BoundingBox(null);
        List<double> numbers = [wall.GetTypeId().Value, wall.Width, wall.Flipped ? 1 : 0, (int)wall.CrossSection, bbox.Min.Z, bbox.Max.Z];
        foreach (XYZ p in new XYZ[] { curve.GetEndPoint(0), curve.Evaluate(0.5, true), curve.GetEndPoint(1) })
        {
            numbers.AddRange([p.X, p.Y, p.Z]);
        }

        return string.Join(Messages.He(), numbers.Select(static n => n.ToString(Messages.oQ(), CultureInfo.InvariantCulture)));
    }

    // ==================================================================
    // 2. Families: profil generat de NativeShellDesign, caché per DNA.
    // ==================================================================

    internal static string ComputeKey(NativeShellDesign design, string suffix) =>
        Messages.HF() + suffix + Messages.Hf()
        + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Messages.HG() + design.Profile + Messages.He() + design.Width.ToString(Messages.Hg(), CultureInfo.InvariantCulture) + Messages.He()
            + design.Depth.ToString(Messages.Hg(), CultureInfo.InvariantCulture) + Messages.He() + (design.PitchZ - design.Width + 0.2).ToString(Messages.Hg(), CultureInfo.InvariantCulture))))[..12];

    /// <summary>
    /// Maps a profile coordinate, with x across the joint width and z in depth, to sketch
    /// coordinates and centres x. Horizontal maps (x, z) to (z, x - w/2); vertical maps it to (x -
    /// w/2, -z). Example with w = 10: (0, 3) becomes (3, -5, 0) horizontally and (-5, -3, 0)
    /// vertically.
    /// </summary>
    private static XYZ ToProfilePoint(double x, double z, ref (bool Horizontal, double Width, List<Curve> Curves) state)
    {
        return state.Horizontal ? new(z, x - state.Width / 2, 0) : new(x - state.Width / 2, -z, 0);
    }

    /// <summary>
    /// Skips segments shorter than 1e-8, which Line.CreateBound would reject. In the horizontal
    /// case with the top at z = 0, b coincides with c and d with a, so those two edges drop out.
    /// </summary>
    private static void AddLine(XYZ a, XYZ b, ref (bool Horizontal, double Width, List<Curve> Curves) state)
    {
        if (a.DistanceTo(b) > 1e-8)
        {
            state.Curves.Add(Line.CreateBound(a, b));
        }
    }

    /// <summary>
    /// Builds a closed loop: bottom edge a-b, side b-c, a top from c back to d, and side d-a. A
    /// Messages.gZ() profile places c and d at full depth with a straight top. Messages.eK() arcs
    /// from c to d through the mid-width point at depth, and Messages.Fr() reaches that point with
    /// two straight lines. Any other profile closes with the straight line c-d.
    /// </summary>
    internal static List<Curve> BuildProfileCurves(NativeShellDesign design, bool horizontal)
    {
        (bool Horizontal, double Width, List<Curve> Curves) state = (horizontal, WallTypeBuilder.ToInternalLength(design.Width), new());
        double depth = WallTypeBuilder.ToInternalLength(design.Depth);
        // Vertical profiles extend 2 converted units to negative z, which ToProfilePoint maps to
        // positive Y; horizontal profiles start at z = 0.
        double extraZ = state.Horizontal ? 0 : WallTypeBuilder.ToInternalLength(2d);
        XYZ a = ToProfilePoint(0, -extraZ, ref state);
        XYZ b = ToProfilePoint(state.Width, -extraZ, ref state);
        XYZ c = ToProfilePoint(state.Width, design.Profile == Messages.gZ() ? depth : 0, ref state);
        XYZ d = ToProfilePoint(0, design.Profile == Messages.gZ() ? depth : 0, ref state);
        AddLine(a, b, ref state);
        AddLine(b, c, ref state);
        if (design.Profile == Messages.eK())
        {
            state.Curves.Add(Arc.Create(c, d, ToProfilePoint(state.Width / 2, depth, ref state)));
        }
        else if (design.Profile == Messages.Fr())
        {
            XYZ bv = ToProfilePoint(state.Width / 2, depth, ref state);
            AddLine(c, bv, ref state);
            AddLine(bv, d, ref state);
        }
        else
        {
            AddLine(c, d, ref state);
        }

        AddLine(d, a, ref state);
        return state.Curves;
    }

    /// <summary>
    /// Returns the loaded symbol whose family name equals ComputeKey(design, variant). That key is
    /// a prefix, the variant, and the first 12 hex digits of a SHA-256 over profile, width, depth
    /// and PitchZ - Width + 0.2, so designs agreeing in those values share one family. Otherwise it
    /// generates the family from a template under common application data, saves it, loads it and
    /// returns its first symbol.
    /// </summary>
    internal static FamilySymbol LoadOrCreateFamilySymbol(Document project, NativeShellDesign design, string variant)
    {
        string key = ComputeKey(design, variant);
        if (new FilteredElementCollector(project).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == key) is { } cached)
        {
            return cached;
        }

        // The variant picks both template and geometry. Messages.HH() gives a solid extrusion,
        // Messages.Hh() a plain rectangle of detail curves, and other variants the
        // BuildProfileCurves outline.
        bool vertical = variant == Messages.HH();
        bool fullRectangular = variant == Messages.Hh();
        string template = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Messages.HI(),
            vertical ? Messages.Hj() : fullRectangular ? Messages.HJ() : Messages.Hi());
        if (!File.Exists(template))
        {
            throw new InvalidOperationException(Messages.HK() + template);
        }

        // The family document is closed unsaved in finally, even when generation throws; on
        // success SaveAs has already written it to disk.
        Document family = project.Application.NewFamilyDocument(template);
        try
        {
            using (Transaction tx = new(family, Messages.Hk()))
            {
                tx.Start();
                family.FamilyManager.NewType(Messages.aC());
                if (vertical)
                {
                    // Sets the owner family's allow-cut-with-voids parameter before the extrusion
                    // is added.
                    family.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS).Set(1);
                    CurveArray loop = new();
                    foreach (Curve curve in BuildProfileCurves(design, false))
                    {
                        loop.Append(curve);
                    }

                    CurveArrArray loops = new();
                    loops.Append(loop);
                    SketchPlane plane = SketchPlane.Create(family, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                    // Extrudes the vertical profile along +Z from the XY plane by PitchZ - Width +
                    // 0.2, converted. The same expression is hashed into the key, so a different
                    // extrusion length gives a different family. Example: PitchZ 75 and Width 10
                    // give 65.2.
                    family.FamilyCreate.NewExtrusion(false, loops, plane, WallTypeBuilder.ToInternalLength(design.PitchZ - design.Width + 0.2));
                }
                else
                {
                    // Sweep and reveal profiles are drawn as detail curves in the first
                    // non-template plan view, falling back to the active view.
                    View target = new FilteredElementCollector(family).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(v => !v.IsTemplate) ?? family.ActiveView;
                    IEnumerable<Curve> curves;
                    if (fullRectangular)
                    {
                        // The rectangle spans depth along X with the width centred on Y, matching
                        // the horizontal ToProfilePoint layout. Index + 1 mod 4 wraps so that the
                        // fourth edge closes the loop.
                        double halfWidth = WallTypeBuilder.ToInternalLength(design.Width / 2), depth = WallTypeBuilder.ToInternalLength(design.Depth);
                        XYZ[] pts = new XYZ[] { new(0, -halfWidth, 0), new(depth, -halfWidth, 0), new(depth, halfWidth, 0), new(0, halfWidth, 0) };
                        curves = Enumerable.Range(0, 4).Select(index => (Curve)Line.CreateBound(pts[index], pts[(index + 1) % 4]));
                    }
                    else
                    {
                        curves = BuildProfileCurves(design, true);
                        if (variant == Messages.HL())
                        {
                            // Reflects across the plane x = 0, negating X, so this variant's
                            // profile reaches into negative depth.
                            Transform reflection = Transform.CreateReflection(Plane.CreateByNormalAndOrigin(XYZ.BasisX, XYZ.Zero));
                            curves = curves.Select(curve => curve.CreateTransformed(reflection)).ToList();
                        }
                    }

                    foreach (Curve curve in curves)
                    {
                        family.FamilyCreate.NewDetailCurve(target, curve);
                    }
                }

                tx.Commit();
            }

            // Saved into a per-user library folder keyed by application version.
            // OverwriteExistingFile replaces any earlier file with the same key.
            string libraryDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.aC(),
                Messages.Hl(), Messages.HM(), Messages.Hm() + project.Application.VersionNumber);
            Directory.CreateDirectory(libraryDir);
            string path = Path.Combine(libraryDir, key + Messages.HN());
            family.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
            Family inserted = family.LoadFamily(project);
            // Returns the first symbol of the family just loaded.
            return (FamilySymbol)project.GetElement(inserted.GetFamilySymbolIds().First());
        }
        finally
        {
            family.Close(false);
        }
    }

    /// <summary>
    /// Validates the design and loads the profile families that CreateWallSweeps looks up. The
    /// Messages.gX() pattern needs none and Messages.gv() needs the rectangular one. Other patterns
    /// need the Messages.Hn() profile and the mirrored Messages.HL() profile. The brick extrusion
    /// is added when Brick is set.
    /// </summary>
    internal static void CreateShellTypes(Document project, NativeShellDesign design)
    {
        design.Validate();
        if (design.Pattern == Messages.gX())
        {
            return;
        }

        if (design.Pattern == Messages.gv())
        {
            LoadOrCreateFamilySymbol(project, design, Messages.Hh());
        }
        else
        {
            LoadOrCreateFamilySymbol(project, design, Messages.Hn());
            LoadOrCreateFamilySymbol(project, design, Messages.HL());
        }

        if (design.Brick)
        {
            LoadOrCreateFamilySymbol(project, design, Messages.HH());
        }
    }

    /// <summary>
    /// Finds or makes the sweep or reveal type named by the same key as its profile family, then
    /// points its profile parameter at that family's symbol. The name match also requires the
    /// profile parameter, so an unrelated type with the same name is not reused. First throws if
    /// CreateShellTypes has not loaded the symbol.
    /// </summary>
    private static ElementId GetOrCreateHostType(Document project, NativeShellDesign design, bool fullRectangular = false)
    {
        string name = ComputeKey(design, design.Pattern == Messages.gv() ? Messages.Hh() : fullRectangular ? Messages.HL() : Messages.Hn());
        BuiltInParameter profileParameter = design.Pattern == Messages.gv() ? BuiltInParameter.WALL_SWEEP_PROFILE_PARAM : BuiltInParameter.WALL_REVEAL_PROFILE_PARAM;
        if (new FilteredElementCollector(project).WhereElementIsElementType().Cast<ElementType>().FirstOrDefault(t => t.Name == name && t.get_Parameter(profileParameter) != null) is { } cached)
        {
            return cached.Id;
        }

        // New types are duplicated from the document's default sweep or reveal type and inherit
        // its other settings.
        ElementType source = project.GetElement(project.GetDefaultElementTypeId(design.Pattern == Messages.gv() ? ElementTypeGroup.WallSweepType : ElementTypeGroup.RevealType)) as ElementType
            ?? throw new InvalidOperationException(Messages.HO());
        ElementType duplicate = source.Duplicate(name);
        FamilySymbol profile = new FilteredElementCollector(project).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .First(s => s.FamilyName == name);
        (duplicate.get_Parameter(profileParameter) ?? throw new InvalidOperationException(Messages.Ho())).Set(profile.Id);
        // Turns on wall cutting only where the duplicated type exposes a writable parameter for
        // it.
        Parameter? composite = duplicate.get_Parameter(BuiltInParameter.WALL_SWEEP_CUTS_WALL_PARAM);
        if (composite != null && !composite.IsReadOnly)
        {
            composite.Set(1);
        }

        return duplicate.Id;
    }

    // ==================================================================
    // 3. Creació del shell sobre el mur
    // ==================================================================

    /// <summary>Punt de la corba del mur a la distància donada, tangent normalitzada i paràmetre de la corba.</summary>
    internal static (XYZ Point, XYZ Tangent, double Parameter) GetPointAtDistance(Wall wall, double x)
    {
        // x is a distance in millimetres from the curve start, turned into a fraction of the curve
        // length and clamped to [0, 1]. For lines and arcs the parameter is linear in length, so
        // the fraction maps directly to a parameter.
        Curve curve = ((LocationCurve)wall.Location).Curve;
        double start = curve.GetEndParameter(0), finish = curve.GetEndParameter(1);
        double normalized = Math.Clamp(x / ToMillimeters(curve.Length), 0, 1);
        if (curve is not Line and not Arc)
        {
            // Other curves are sampled at 257 normalized parameters and the chord lengths
            // accumulated, which gives an arc-length table for turning distance into a parameter.
            XYZ[] samples = Enumerable.Range(0, 257).Select(i => curve.Evaluate(i / 256d, true)).ToArray();
            double total = 0; double[] lengths = new double[257];
            for (int i = 1; i < 257; i++)
            {
                lengths[i] = total += samples[i].DistanceTo(samples[i - 1]);
            }

            double target = normalized * total;
            // When the target is not found exactly, BinarySearch returns the complement of the
            // first larger entry. Clamping to [1, 256] keeps both index - 1 and index valid.
            // Example: total 10, target 5, lengths[127] = 4.9 and lengths[128] = 5.1 give index
            // 128 and normalized (127 + 0.5) / 256.
            int index = Array.BinarySearch(lengths, target);
            if (index < 0)
            {
                index = ~index;
            }

            index = Math.Clamp(index, 1, 256);
            // Max(1e-12, ...) avoids dividing by zero on a zero-length sample segment.
            normalized = (index - 1 + (target - lengths[index - 1]) / Math.Max(1e-12, lengths[index] - lengths[index - 1])) / 256;
        }

        double parameter = start + (finish - start) * normalized;
        // Returns the point, the unit first-derivative direction and the raw parameter.
        return (curve.Evaluate(parameter, false), curve.ComputeDerivatives(parameter, false).BasisX.Normalize(), parameter);
    }

    /// <summary>
    /// Vertical joints are placed at distance joint.X along the wall and horizontal ones at joint.Z
    /// above the base. The Messages.gv() pattern yields non-cutting sweeps and every other pattern
    /// yields cutting reveals.
    /// </summary>
    private static WallSweepInfo CreateSweepInfo(Wall wall, NativeShellDesign design, NativeJoint joint)
    {
        return new WallSweepInfo(design.Pattern == Messages.gv() ? WallSweepType.Sweep : WallSweepType.Reveal, joint.Vertical)
        {
            Id = -1,
            WallSide = design.Interior ? WallSide.Interior : WallSide.Exterior,
            DistanceMeasuredFrom = DistanceMeasuredFrom.Base,
            Distance = joint.Vertical ? WallTypeBuilder.ToInternalLength(joint.X) : WallTypeBuilder.ToInternalLength(joint.Z),
            IsCutByInserts = true,
            CutsWall = design.Pattern != Messages.gv(),
            DefaultSetback = 0
        };
    }

    /// <summary>Crea el shell complet del DNA sobre el mur destí.</summary>
    internal static List<ElementId> CreateWallSweeps(Wall wall, NativeShellDesign design)
    {
        // Replaces the wall's shells with those laid out from the design and returns the ids of
        // the created elements. Rejected are walls that disallow sweeps, non-vertical
        // cross-sections, reveal depths not below the wall width, and walls for which
        // MasonryHelper.FindDesign returns a design. Needs an open transaction, as the
        // SubTransaction below requires one.
        Document document = wall.Document;
        design.Validate();
        (double length, double bottom, double height) = GetWallDimensions(wall);
        if (design.Pattern != Messages.gX() && !WallSweep.WallAllowsWallSweep(wall))
        {
            throw new InvalidOperationException(Messages.HP());
        }

        if (design.Pattern != Messages.gX() && wall.CrossSection != WallCrossSection.Vertical)
        {
            throw new InvalidOperationException(Messages.Hp());
        }

        if (design.Pattern != Messages.gX() && design.Pattern != Messages.gv() && WallTypeBuilder.ToInternalLength(design.Depth) >= wall.Width)
        {
            throw new InvalidOperationException(Messages.HQ());
        }

        if (MasonryHelper.FindDesign(document, wall) != null)
        {
            throw new InvalidOperationException(Messages.Hq());
        }

        // Deleting the earlier shells means a rerun replaces the shells instead of stacking new
        // ones on top.
        List<NativeJoint> joints = design.Layout(length, bottom, height);
        List<ElementId> existing = FindSweepIds(wall);
        if (existing.Count > 0)
        {
            _ = document.Delete(existing);
        }

        // Regenerating after the deletion makes originalVolume measure the wall without previous
        // cuts. This baseline and the later checks all use fine detail geometry.
        document.Regenerate();
        double originalVolume = MasonryHelper.EnumerateSolids(wall.get_Geometry(new Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine })).Sum(s => s.Volume);
        // Tests whether a sweep of the given type really removes volume. The sweep lives in a
        // subtransaction that finally always rolls back, and any exception counts as failure.
        bool TryJointSweep(ElementId hostId, NativeJoint joint)
        {
            using SubTransaction tx = new(document);
            tx.Start();
            try
            {
                _ = WallSweep.Create(wall, hostId, CreateSweepInfo(wall, design, joint));
                document.Regenerate();
                return MasonryHelper.EnumerateSolids(wall.get_Geometry(new Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine }))
                    .Sum(s => s.Volume) < originalVolume - 1e-10;
            }
            catch { return false; }
            finally { tx.RollBack(); }
        }

        List<ElementId> materialised = [];
        ElementId hostType = joints.Count == 0 ? ElementId.InvalidElementId : GetOrCreateHostType(document, design);
        // For cutting patterns, up to 10 non-void joints are tried. If the profile type cuts at a
        // joint it is kept; if only the rectangular type cuts there, hostType switches to it. If
        // no joint succeeds, hostType stays unchanged.
        if (joints.Any(j => !j.Void) && design.Pattern != Messages.gv())
        {
            ElementId rectangularHost = GetOrCreateHostType(document, design, true);
            foreach (NativeJoint joint in joints.Where(j => !j.Void).Take(10))
            {
                if (TryJointSweep(hostType, joint))
                {
                    break;
                }

                if (TryJointSweep(rectangularHost, joint))
                {
                    hostType = rectangularHost;
                    break;
                }
            }
        }
        // The brick extrusion must already be loaded by CreateShellTypes; First throws otherwise.
        FamilySymbol? brick = design.Brick
            ? new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .First(s => s.FamilyName == ComputeKey(design, Messages.HH()))
            : null;
        double baseOffset = GetBaseElevation(wall);
        foreach (NativeJoint joint in joints)
        {
            Element created;
            if (joint.Void)
            {
                (XYZ point, XYZ tangent, _) = GetPointAtDistance(wall, joint.X);
                // Outward is the horizontal face normal taken from the curve tangent. It is
                // flipped when the same construction at the curve start disagrees with
                // wall.Orientation, and flipped again for interior designs.
                XYZ outward = tangent.CrossProduct(XYZ.BasisZ).Normalize();
                if (GetPointAtDistance(wall, 0).Tangent.CrossProduct(XYZ.BasisZ).Normalize().DotProduct(wall.Orientation) < 0)
                {
                    outward = -outward;
                }

                if (design.Interior)
                {
                    outward = -outward;
                }

                // The target starts half a wall width out from the location line. It then snaps to
                // the nearest face that faces outward within about 26 degrees (dot above 0.9),
                // provided that face is under 1000 converted units away.
                List<Face> faces = MasonryHelper.EnumerateSolids(wall.get_Geometry(new Options())).SelectMany(s => s.Faces.Cast<Face>()).ToList();
                XYZ at = point + outward * (wall.Width / 2);
                IntersectionResult? Intersection(Face face)
                {
                    // A face whose projection throws is treated as no match, so one bad face does
                    // not abort the layout.
                    try { IntersectionResult? match = face.Project(at); return match != null && face.ComputeNormal(match.UVPoint).DotProduct(outward) > 0.9 ? match : null; } catch { return null; }
                }
                List<IntersectionResult> candidates = faces.Select(Intersection).Where(i => i != null)
                    .OrderBy(i => i!.Distance).ToList()!;
                if (candidates.Count > 0 && candidates[0].Distance < WallTypeBuilder.ToInternalLength(1000d))
                {
                    at = candidates[0].XYZPoint;
                }

                // Height becomes joint.Z above base elevation, so the face supplies only the
                // horizontal position.
                at = new XYZ(at.X, at.Y, baseOffset + WallTypeBuilder.ToInternalLength(joint.Z));
                // A symbol must be active before NewFamilyInstance can place it; the regenerate
                // applies the activation.
                if (!brick!.IsActive)
                {
                    brick.Activate();
                    document.Regenerate();
                }

                FamilyInstance instance = document.Create.NewFamilyInstance(at, brick, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                // Turns the instance about a vertical axis so that its local +Y points along
                // outward. For outward (1, 0, 0) the angle is Atan2(-1, 0) = -pi/2, which rotates
                // +Y onto +X.
                double degrees = Math.Atan2(-outward.X, outward.Y);
                _ = ElementTransformUtils.RotateElement(document, instance.Id, Line.CreateBound(at, at + XYZ.BasisZ), degrees);
                document.Regenerate();
                try
                {
                    // A failed cut is rethrown with the joint's X and Z in the message and the
                    // original exception as its inner exception.
                    InstanceVoidCutUtils.AddInstanceVoidCut(document, wall, instance);
                }
                catch (Exception exception)
                {
                    throw new InvalidOperationException(Messages.HR() + joint.X.ToString(Messages.Hr(), CultureInfo.InvariantCulture) + Messages.HS() + joint.Z.ToString(Messages.Hr(), CultureInfo.InvariantCulture) + Messages.Hs() + exception.Message, exception);
                }

                created = instance;
            }
            else
            {
                created = WallSweep.Create(wall, hostType, CreateSweepInfo(wall, design, joint));
            }

            // Each created element is tagged with the wall's UniqueId so FindSweepIds finds it on
            // the next run.
            WriteEntity(created, wall);
            materialised.Add(created.Id);
        }

        document.Regenerate();
        // For cutting patterns the wall must end with less volume than the baseline; otherwise the
        // operation throws.
        if (joints.Count > 0 && design.Pattern != Messages.gv())
        {
            IEnumerable<Solid> current = MasonryHelper.EnumerateSolids(wall.get_Geometry(new Options { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine }));
            if (current.Sum(s => s.Volume) >= originalVolume - 1e-10)
            {
                throw new InvalidOperationException(Messages.HT());
            }
        }

        // The wall receives the design, stamped with host id and wall fingerprint and with its
        // error cleared, only after each joint has been created.
        design.HostId = wall.UniqueId;
        design.Stamp = ComputeWallStamp(wall);
        design.LastError = Messages.z();
        WriteEntity(wall, wall, design);
        return materialised;
    }
}
