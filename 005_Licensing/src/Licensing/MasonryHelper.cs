/*
 * Stores masonry designs as JSON in extensible-storage entities on DataStorage elements. It turns
 * each design into geometry on a straight, vertical basic host wall. ComputeFrame measures the
 * wall and builds the local frame that every later step works in. BuildPieceSolid makes each piece
 * in that frame, and BuildCavitySolids gives the region the pieces are clipped to. RebuildCladding
 * runs that chain to create or reuse DirectShapes and then saves the design, while BuildMeshes
 * runs the same chain but returns WPF meshes. The design's Batch and the host wall's UniqueId are
 * the keys that FindDesign and LoadDesigns use to link shapes, walls and stored records.
 */
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Velrivia.WallsExchange;
using App.Revit;

namespace Licensing
{
    /// <summary>
    /// Static helpers with no state of their own: everything that persists lives in the document as
    /// DataStorage entities, wall types, materials and DirectShapes.
    /// </summary>
    internal static class MasonryHelper
    {
        // ── Entity storage on the model (a DataStorage element) ──
        // A model can hold many Masonry objects, so each stored object is its own
        // DataStorage carrying its JSON design in one Entity.

        internal const string AppId = "TORNERA.Masonry3D";
        /// <summary>
        /// Fixed schema id shared by Schema.Lookup and the SchemaBuilder, so every entity written
        /// and read uses one schema definition.
        /// </summary>
        private static readonly Guid SchemaId = new Guid(Resources.Messages.fk());

        // The storage schema, created on first use.
        internal static Schema GetOrCreateSchema()
        {
            // Look up first, so the builder runs only when no schema with this id is registered
            // yet.
            Schema schema = Schema.Lookup(SchemaId);
            if (schema != null)
            {
                return schema;
            }
            SchemaBuilder builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName(Resources.Messages.Ft());
            // The single string field holds the whole design as JSON, and LoadDesigns and
            // RebuildCladding read and write it by the same field name.
            builder.AddSimpleField(Resources.Messages.FU(), typeof(string));
            // Public access levels let any add-in read and write these entities, not only the one
            // that defined the schema.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            return builder.Finish();
        }

        // Every stored Masonry object in the model, with its storage element.
        internal static List<(DataStorage Storage, MasonryDesign Design)> LoadDesigns(Document document)
        {
            Schema schema = Schema.Lookup(SchemaId);
            List<(DataStorage Storage, MasonryDesign Design)> designs = new List<(DataStorage Storage, MasonryDesign Design)>();
            // No registered schema means nothing has been stored, so the caller gets an empty list
            // rather than an error.
            if (schema == null)
            {
                return designs;
            }
            foreach (DataStorage storage in new FilteredElementCollector(document).OfClass(typeof(DataStorage)).Cast<DataStorage>())
            {
                // DataStorage elements that carry other schemas return an invalid entity and are
                // skipped. Each valid one gives a design paired with its storage element, so a
                // caller can overwrite that element later.
                Entity entity = storage.GetEntity(schema);
                if (entity.IsValid())
                {
                    designs.Add((storage, JsonSerializer.Deserialize<MasonryDesign>(entity.Get<string>(schema.GetField(Resources.Messages.FU())))));
                }
            }
            return designs;
        }

        // The stored object owning an element: the cladding proxy (by batch) or
        // the masonry host wall (by unique id). Null if it is neither.
        internal static MasonryDesign FindDesign(Document document, Element element)
        {
            DirectShape shape = element as DirectShape;
            if (shape != null && shape.ApplicationId == Resources.Messages.Fu())
            {
                // A tuple search with no match yields the default (null, null), so .Design is null
                // when no stored design has this batch. Each call reloads and deserializes every
                // stored design.
                return LoadDesigns(document).FirstOrDefault<(DataStorage Storage, MasonryDesign Design)>((x) => x.Design.Batch == shape.ApplicationDataId).Design;
            }
            Wall host = element as Wall;
            if (host != null)
            {
                // A wall matches when RebuildCladding recorded its UniqueId as the design's
                // HostUniqueId.
                return LoadDesigns(document).FirstOrDefault<(DataStorage Storage, MasonryDesign Design)>((x) => x.Design.HostUniqueId == host.UniqueId).Design;
            }
            return null;
        }

        /// <summary>
        /// Revit's internal lengths are feet; this turns them into the millimetres the design uses,
        /// so 1.0 becomes 304.8.
        /// </summary>
        private static double ToMillimetres(double length)
        {
            return UnitUtils.ConvertFromInternalUnits(length, UnitTypeId.Millimeters);
        }

        // Give the host wall the design's total layer thickness through a
        // single-layer wall type named after the design, when the design asks
        // for it and the widths differ.
        internal static void ApplyWallThickness(Document document, Wall wall, MasonryDesign design)
        {
            // Returns early unless the design's Mode equals this resource value and ResizeHost is
            // set.
            if (design.Mode != Resources.Messages.bx() || !design.ResizeHost)
            {
                return;
            }
            double total = design.LayerTotal;
            // Widths within half a millimetre count as equal: a 249.7 mm wall for a 250 mm layer
            // total is left alone, but a 240 mm wall is retyped. RebuildCladding applies the same
            // 0.5 mm check between LayerTotal and the measured Depth, so running this first lets
            // that check pass.
            if (Math.Abs((ToMillimetres(wall.Width) - total)) < 0.5)
            {
                return;
            }
            // The name encodes the design name and the total with invariant formatting, so the
            // same design and thickness find the same type again instead of duplicating it.
            string name = (Resources.Messages.BT() + design.Name + Resources.Messages.FV() + total.ToString(Resources.Messages.eT(), CultureInfo.InvariantCulture) + Resources.Messages.Fv());
            WallType wallType = new FilteredElementCollector(document).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault<WallType>((y) => y.Name == name);
            if (wallType == null)
            {
                // Duplicating the wall's current type keeps its other properties; the copy gets
                // one structural layer of the full total thickness in a shared material.
                wallType = (WallType)wall.WallType.Duplicate(name);
                Material material = GetOrCreateMaterial(document, Resources.Messages.FW(), Resources.Messages.Fw(), 100);
                wallType.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
                {
                    new CompoundStructureLayer(WallTypeBuilder.ToInternalLength(total), MaterialFunctionAssignment.Structure, material.Id)
                }));
            }
            wall.ChangeTypeId(wallType.Id);
            // Regenerates so that ComputeFrame's geometry and bounding-box reads see the new width
            // within the same transaction.
            document.Regenerate();
        }

        // The wall's local frame: origin at the start of its outer face at the
        // bottom, X along the wall, Y across it. Also writes the wall's size into
        // the design.
        internal static Transform ComputeFrame(Wall wall, MasonryDesign design)
        {
            Line line = null;
            // Only basic walls are accepted, and their location must be a straight Line. Stacked
            // and curtain walls, curved locations and sloped lines throw below.
            if (wall.WallType.Kind == WallKind.Basic)
            {
                LocationCurve location = wall.Location as LocationCurve;
                if (location != null)
                {
                    line = (location.Curve as Line);
                }
            }
            if (line == null || Math.Abs(line.Direction.Z) > 1E-08)
            {
                throw new InvalidOperationException(Resources.Messages.FX());
            }
            if (wall.CrossSection != WallCrossSection.Vertical)
            {
                throw new InvalidOperationException(Resources.Messages.Fx());
            }
            // The bounding box gives the overall height, from its lowest to its highest Z.
            BoundingBoxXYZ box = wall.get_BoundingBox(null);
            if (box == null)
            {
                throw new InvalidOperationException(Resources.Messages.FY());
            }
            // The normal is Z × direction, the direction turned 90° left in plan, so a wall drawn
            // along +X gets the normal +Y. ReverseFace flips the direction, which flips the normal
            // too and makes the opposite face the working face.
            XYZ direction = (design.ReverseFace ? (-line.Direction) : line.Direction);
            XYZ normal = XYZ.BasisZ.CrossProduct(direction);
            // These sizes are first estimates from the location line and the wall width; the width
            // is refined below from the actual face.
            design.Width = ToMillimetres(line.Length);
            design.Height = ToMillimetres(box.Max.Z - box.Min.Z);
            design.Depth = ToMillimetres(wall.Width);
            // Starts at the line's start point (its end when reversed) and steps half the wall
            // width against the normal. For the line (0,0)–(10,0) with width 0.3, the origin is
            // (0,-0.15). Reversed, the start is (10,0) and the normal is -Y, giving (10,0.15).
            XYZ origin = line.GetEndPoint((design.ReverseFace ? 1 : 0)) - normal * wall.Width / 2.0;
            IEnumerable<Solid> solids = EnumerateSolids(wall.get_Geometry(new Autodesk.Revit.DB.Options
            {
                DetailLevel = ViewDetailLevel.Fine
            }));
            // Candidate outer faces are planar faces whose normal points opposite the frame's Y
            // axis, within about 0.26°.
            List<PlanarFace> faces = solids.SelectMany((s) => s.Faces.Cast<Face>()).OfType<PlanarFace>().Where((f) => f.FaceNormal.DotProduct(normal) < -0.99999).ToList<PlanarFace>();
            if (faces.Count > 0)
            {
                // The outermost candidate, with the smallest projection on the normal, defines the
                // face plane, and the origin is moved onto it. Any offset of the real face from
                // the half-width estimate is therefore corrected.
                double plane = faces.Min((f) => f.Origin.DotProduct(normal));
                origin += normal * (plane - origin.DotProduct(normal));
                // Edge points of every face lying within 0.2 mm of that plane give the real extent
                // along the wall, which can differ from the location line where walls join. The
                // origin slides to the smallest extent, and Width becomes max minus min.
                List<XYZ> points = faces.Where((f) => Math.Abs(f.Origin.DotProduct(normal) - plane) < WallTypeBuilder.ToInternalLength(0.2)).SelectMany((f) => f.GetEdgesAsCurveLoops()).SelectMany((c) => c).SelectMany((c) => c.Tessellate()).ToList<XYZ>();
                if (points.Count > 0)
                {
                    double min = points.Min((q) => q.DotProduct(direction));
                    double max = points.Max((q) => q.DotProduct(direction));
                    origin += direction * (min - origin.DotProduct(direction));
                    design.Width = ToMillimetres(max - min);
                }
            }
            // Z comes from the bottom of the bounding box rather than from the line, so the frame
            // sits at the wall's actual base.
            origin = new XYZ(origin.X, origin.Y, box.Min.Z);
            // The frame maps local (along the wall, into the wall, up) coordinates to the model. Y
            // points from the working face into the wall, and every piece and cavity solid uses
            // this frame.
            Transform frame = Transform.Identity;
            frame.Origin = origin;
            frame.BasisX = direction;
            frame.BasisY = normal;
            frame.BasisZ = XYZ.BasisZ;
            return frame;
        }

        // Create a host wall for the design between two points at the same
        // height: a single-layer basic wall of the design's depth and height on
        // the nearest level, tagged in its comments.
        internal static Wall CreateMasonryWall(Document document, MasonryDesign design, XYZ start, XYZ end)
        {
            // The ends may differ in height by at most 1 mm, because the wall is built on one
            // straight level line.
            if (Math.Abs((start.Z - end.Z)) > WallTypeBuilder.ToInternalLength(1.0))
            {
                throw new InvalidOperationException(Resources.Messages.Fy());
            }
            // Picks the level nearest the start point's height. With start Z at 3.2 ft and levels
            // at 0 and 3.0, it picks the level at 3.0, and the base offset below becomes 0.2.
            Level level = (from l in new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                           orderby Math.Abs((l.Elevation - start.Z))
                           select l).FirstOrDefault<Level>();
            if (level == null)
            {
                throw new InvalidOperationException(Resources.Messages.FZ());
            }
            // The first basic type found serves only as a template to duplicate.
            WallType baseType = (from t in new FilteredElementCollector(document).OfClass(typeof(WallType)).Cast<WallType>()
                                 where t.Kind == WallKind.Basic
                                 select t).FirstOrDefault<WallType>();
            if (baseType == null)
            {
                throw new InvalidOperationException(Resources.Messages.Fz());
            }
            // Any '/' in the design name becomes '-'. The name also encodes the depth, so walls of
            // the same design and depth share one type.
            string name = ((Resources.Messages.fA() + design.Name.Replace('/', '-')) + Resources.Messages.FV() + design.Depth.ToString(Resources.Messages.eT(), CultureInfo.InvariantCulture) + Resources.Messages.Fv());
            WallType wallType = new FilteredElementCollector(document).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault<WallType>((t) => t.Name == name);
            if (wallType == null)
            {
                wallType = (WallType)baseType.Duplicate(name);
                Material material = GetOrCreateMaterial(document, Resources.Messages.FW(), Resources.Messages.Fw(), 100);
                CompoundStructure structure = CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
                {
                    new CompoundStructureLayer(WallTypeBuilder.ToInternalLength(design.Depth), MaterialFunctionAssignment.Structure, material.Id)
                });
                wallType.SetCompoundStructure(structure);
            }
            // The base offset (start Z minus level elevation) keeps the wall at the picked height;
            // the height is the design's, converted from millimetres.
            Wall wall = Wall.Create(document, Line.CreateBound(start, end), wallType.Id, level.Id, WallTypeBuilder.ToInternalLength(design.Height), start.Z - level.Elevation, false, false);
            // A vertical cross section is what ComputeFrame requires of a host wall.
            wall.CrossSection = WallCrossSection.Vertical;
            Parameter comments = wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (comments != null)
            {
                comments.Set(Resources.Messages.fa());
            }
            // Regenerates so the new wall's geometry can be read by ComputeFrame and
            // BuildCavitySolids in the same transaction.
            document.Regenerate();
            return wall;
        }

        // A shared flat material of the given colour, created on demand and
        // found again by its name and colour.
        private static Material GetOrCreateMaterial(Document document, string name, string rgb, int transparency = 0)
        {
            // Looks up by the full name (name, separator and colour string), so each colour gets
            // its own material and repeat calls reuse it. Colour and transparency are applied only
            // when the material is created.
            Material existing = new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault<Material>((m) => m.Name == name + Resources.Messages.fB() + rgb);
            if (existing != null)
            {
                return existing;
            }
            Material material = (Material)document.GetElement(Material.Create(document, name + Resources.Messages.fB() + rgb));
            // Reads the colour string as hex from characters 1–6, skipping the first. For example,
            // "#C08040" gives red 192, green 128 and blue 64.
            material.Color = new Autodesk.Revit.DB.Color(Convert.ToByte(rgb.Substring(1, 2), 16), Convert.ToByte(rgb.Substring(3, 2), 16), Convert.ToByte(rgb.Substring(5, 2), 16));
            material.Transparency = transparency;
            // Shading then uses the Color set above rather than a render appearance.
            material.UseRenderAppearanceForShading = false;
            return material;
        }

        // Flatten a geometry element's solids, descending into instances.
        internal static IEnumerable<Solid> EnumerateSolids(GeometryElement geometry)
        {
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                // Solids with volume at or below 1E-09 are dropped, so empty solids never reach
                // the boolean operations that consume this sequence.
                if (solid != null && solid.Volume > 1E-09)
                {
                    yield return solid;
                }
                else
                {
                    // Instance geometry is read in model coordinates and searched recursively, so
                    // nested instances are flattened too.
                    GeometryInstance instance = item as GeometryInstance;
                    if (instance != null)
                    {
                        foreach (Solid nested in EnumerateSolids(instance.GetInstanceGeometry()))
                        {
                            yield return nested;
                        }
                    }
                }
            }
        }

        // The wall's own solids plus extrusions outward from both outer faces,
        // deep enough to hold every layer in front of the wall.
        private static List<Solid> BuildCavitySolids(Wall wall, Transform frame, MasonryDesign design)
        {
            List<Solid> solids = EnumerateSolids(wall.get_Geometry(new Autodesk.Revit.DB.Options
            {
                DetailLevel = ViewDetailLevel.Fine
            })).ToList<Solid>();
            // A wall with no solid geometry has nothing to clip against, so it is rejected.
            if (solids.Count == 0)
            {
                throw new InvalidOperationException(Resources.Messages.fb());
            }
            List<Solid> cavity = new List<Solid>(solids);
            // The extrusion depth in millimetres covers every layer in front of the wall plus 30
            // mm, with at least 30 mm. For example, stand-off 20, backing 50, slat 0 and panel 12
            // give 20 + 50 + 12 + 30 = 112 mm.
            double depth = Math.Max(30.0, design.StandOff + design.Backing + Math.Max(design.SlatDepth, design.PanelThickness) + 30.0);
            // Both sides are extended, so pieces lying in front of either face are kept.
            XYZ[] normals = new XYZ[]
            {
                -frame.BasisY,
                frame.BasisY
            };
            for (int i = 0; i < normals.Length; i++)
            {
                XYZ normal = normals[i];
                // Faces pointing along this side's direction within about 0.26° are candidates.
                // Only those within 0.2 mm of the outermost plane are extruded, so recessed faces
                // do not start extrusions inside the wall.
                List<PlanarFace> faces = (from f in solids.SelectMany((s) => s.Faces.Cast<Face>()).OfType<PlanarFace>()
                                          where f.FaceNormal.DotProduct(normal) > 0.99999
                                          select f).ToList<PlanarFace>();
                if (faces.Count == 0)
                {
                    throw new InvalidOperationException(Resources.Messages.fC());
                }
                double plane = faces.Max((f) => f.Origin.DotProduct(normal));
                foreach (PlanarFace face in from f in faces
                                            where Math.Abs(f.Origin.DotProduct(normal) - plane) < WallTypeBuilder.ToInternalLength(0.2)
                                            select f)
                {
                    // Each face's edge loops are extruded outward. The returned list holds the
                    // wall's own solids plus these extrusions, and callers intersect each piece
                    // with each list entry separately.
                    cavity.Add(GeometryCreationUtilities.CreateExtrusionGeometry(face.GetEdgesAsCurveLoops().ToList<CurveLoop>(), normal, WallTypeBuilder.ToInternalLength(depth)));
                }
            }
            return cavity;
        }

        // One masonry piece as a solid in the wall's local frame. A brick is a
        // box; a mortar joint extrudes its joint profile, with arcs where the
        // profile is curved.
        internal static Solid BuildPieceSolid(Document document, MasonryDesign design, MasonryPiece piece, ElementId materialId)
        {
            List<ProfileEdge> edges;
            if (!piece.Mortar)
            {
                edges = new List<ProfileEdge>();
                edges.Add(new ProfileEdge(new ProfilePoint(0.0, 0.0), new ProfilePoint(piece.Width, 0.0), null));
                edges.Add(new ProfileEdge(new ProfilePoint(piece.Width, 0.0), new ProfilePoint(piece.Width, (piece.Thickness > 0.0) ? piece.Thickness : design.Depth), null));
                edges.Add(new ProfileEdge(new ProfilePoint(piece.Width, (piece.Thickness > 0.0) ? piece.Thickness : design.Depth), new ProfilePoint(0.0, (piece.Thickness > 0.0) ? piece.Thickness : design.Depth), null));
                edges.Add(new ProfileEdge(new ProfilePoint(0.0, (piece.Thickness > 0.0) ? piece.Thickness : design.Depth), new ProfilePoint(0.0, 0.0), null));
            }
            else
            {
                // Uses the piece's own profile, or else the design's bed profile for horizontal
                // joints and its perpend profile for vertical ones.
                string profile = string.IsNullOrEmpty(piece.Profile) ? (piece.Horizontal ? design.BedProfile : design.PerpendProfile) : piece.Profile;
                double span = piece.Horizontal ? piece.Height : piece.Width;
                // The recess is capped at half the joint span: a 10 mm joint asking for an 8 mm
                // recess gets 5 mm.
                double recess = Math.Min((piece.Recess > 0.0) ? piece.Recess : (piece.Horizontal ? design.BedDepth : design.PerpendDepth), ((piece.Horizontal ? piece.Height : piece.Width) / 2.0));
                double thickness = (piece.Thickness > 0.0) ? piece.Thickness : design.Depth;
                // A null TwoFaces falls back to the design's BothFaces setting.
                bool? two = piece.TwoFaces;
                edges = JointProfile.Outline(profile, span, recess, thickness, (two != null) ? two.GetValueOrDefault() : design.BothFaces);
            }
            CurveLoop loop = new CurveLoop();
            foreach (ProfileEdge edge in edges)
            {
                XYZ start = ToLocal(edge.Start);
                XYZ end = ToLocal(edge.End);
                // An edge shorter than the application's short-curve tolerance cannot become a
                // curve, so the piece is rejected with an error.
                if (start.DistanceTo(end) < document.Application.ShortCurveTolerance)
                {
                    throw new InvalidOperationException(Resources.Messages.fc());
                }
                // Edges with a mid point become arcs through start, mid and end; the other edges
                // become straight lines.
                ProfilePoint? mid = edge.Mid;
                Curve curve;
                if (!mid.HasValue)
                {
                    curve = Line.CreateBound(start, end);
                }
                else
                {
                    curve = Arc.Create(start, end, ToLocal(mid.Value));
                }
                loop.Append(curve);
            }
            // Bed joints (horizontal mortar) lie in the Y–Z plane and run along X for the piece's
            // Width. Bricks and perpends lie in X–Y and rise along Z for the piece's Height.
            XYZ extrusion = piece.Mortar && piece.Horizontal ? XYZ.BasisX : XYZ.BasisZ;
            double depth = WallTypeBuilder.ToInternalLength(piece.Mortar && piece.Horizontal ? piece.Width : piece.Height);
            List<CurveLoop> loops = new List<CurveLoop>();
            loops.Add(loop);
            // The solid carries the material id so its faces render in that material. It stays in
            // the wall's local frame until the caller transforms it.
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, extrusion, depth, new SolidOptions(materialId, ElementId.InvalidElementId));

            // A profile point in millimetres, placed at the piece's position in
            // the wall's local frame and converted to internal units.
            XYZ ToLocal(ProfilePoint point)
            {
                // Converts a millimetre profile point into local internal units. Bricks and
                // perpends map Across to X at the piece's Z, while bed joints map Across to Z at
                // the piece's X. Depth is added to piece.Y in both cases.
                if (!piece.Mortar || !piece.Horizontal)
                {
                    return new XYZ(WallTypeBuilder.ToInternalLength(piece.X + point.Across), WallTypeBuilder.ToInternalLength(point.Depth + piece.Y), WallTypeBuilder.ToInternalLength(piece.Z));
                }
                return new XYZ(WallTypeBuilder.ToInternalLength(piece.X), WallTypeBuilder.ToInternalLength(point.Depth + piece.Y), WallTypeBuilder.ToInternalLength(piece.Z + point.Across));
            }
        }

        // Build the design's pieces on its host wall as direct shapes, one per
        // piece, cut to the wall's cavity. Re-running reuses or replaces the
        // shapes of the same batch. The design is stored on the model and a
        // summary is returned.
        internal static string RebuildCladding(Document document, Wall wall, MasonryDesign design)
        {
            // ComputeFrame runs first because it writes the measured width, height and depth into
            // the design before the design is validated, laid out and stored.
            Transform frame = ComputeFrame(wall, design);
            design.Validate();
            List<MasonryPiece> layout = design.Layout();
            // The batch is created once and kept in the design. It tags every shape and finds the
            // storage record again on later runs.
            if (string.IsNullOrEmpty(design.Batch))
            {
                design.Batch = Guid.NewGuid().ToString(Resources.Messages.aF());
            }
            design.HostUniqueId = wall.UniqueId;
            // Every category is checked before any material or shape is created, so an invalid
            // category leaves no partial output.
            foreach (long categoryId in (new long[]
            {
                design.BrickCategory,
                design.MortarCategory
            }).Concat(from p in layout
                      where p.Category != 0L
                      select p.Category).Distinct<long>())
            {
                if (!DirectShape.IsValidCategoryId(new ElementId(categoryId), document))
                {
                    throw new InvalidOperationException(Resources.Messages.fD());
                }
            }
            Material brickMaterial = GetOrCreateMaterial(document, (Resources.Messages.au() + ((design.Mode == Resources.Messages.CK()) ? Resources.Messages.cA() : design.CladdingMaterial)), design.BrickColour, 0);
            Material mortarMaterial = GetOrCreateMaterial(document, (design.Mode == Resources.Messages.CK()) ? (Resources.Messages.au() + design.JointMaterial) : Resources.Messages.fd(), design.MortarColour, 0);
            // In this mode the layers must fill the wall's measured depth within 0.5 mm, which
            // ApplyWallThickness arranges when run beforehand.
            if (design.Mode == Resources.Messages.bx() && Math.Abs((design.LayerTotal - design.Depth)) > 0.5)
            {
                throw new InvalidOperationException(Resources.Messages.fE());
            }
            List<Solid> cavity = BuildCavitySolids(wall, frame, design);
            // Shapes from an earlier run of this batch, in collector order, are reused by position
            // in the new piece list.
            List<DirectShape> existing = new FilteredElementCollector(document).OfClass(typeof(DirectShape)).Cast<DirectShape>().Where((x) => x.ApplicationId == Resources.Messages.Fu() && x.ApplicationDataId == design.Batch).ToList<DirectShape>();
            List<(MasonryPiece, List<GeometryObject>, double)> pieces = new List<(MasonryPiece, List<GeometryObject>, double)>();
            double mortarVolume = 0.0;
            int cutCount = 0;
            foreach (MasonryPiece piece in layout)
            {
                // A piece with its own colour gets its own material. Otherwise mortar, and pieces
                // with this label, use the mortar material, and everything else uses the brick
                // material.
                Solid solid = SolidUtils.CreateTransformed(BuildPieceSolid(document, design, piece, string.IsNullOrEmpty(piece.Colour) ? ((piece.Mortar || piece.Label == Resources.Messages.eW()) ? mortarMaterial.Id : brickMaterial.Id) : GetOrCreateMaterial(document, (Resources.Messages.au() + piece.Material), piece.Colour, 0).Id), frame);
                List<GeometryObject> parts = new List<GeometryObject>();
                double volume = 0.0;
                // Each piece is intersected with each cavity solid, and the parts and their
                // volumes are summed.
                foreach (Solid cavitySolid in cavity)
                {
                    Solid part = BooleanOperationsUtils.ExecuteBooleanOperation(solid, cavitySolid, BooleanOperationsType.Intersect);
                    if (part.Volume > 1E-09)
                    {
                        parts.Add(part);
                        volume += part.Volume;
                    }
                }
                // Pieces wholly outside the cavity are dropped, so the list indexes stay compact
                // and no shape is made for them.
                if (parts.Count != 0)
                {
                    // A piece counts as cut when clipping removed more than 1E-08 cubic feet or
                    // when it is flagged Cut. For example, a 0.05 ft³ brick left with 0.04 ft³
                    // counts.
                    if ((volume < solid.Volume - 1E-08 || piece.Cut))
                    {
                        cutCount++;
                    }
                    if (piece.Mortar)
                    {
                        mortarVolume += volume;
                    }
                    pieces.Add((piece, parts, volume));
                }
            }
            // Pieces from WallReference are added whole, with their full volume, and do not affect
            // cutCount or mortarVolume.
            foreach ((MasonryPiece, Solid) extra in WallReference.CreateMasonryPieces(document, wall, frame, design, brickMaterial.Id))
            {
                pieces.Add((extra.Item1, new List<GeometryObject>
                {
                    extra.Item2
                }, extra.Item2.Volume));
            }
            for (int index = 0; index < pieces.Count; index++)
            {
                (MasonryPiece, List<GeometryObject>, double) entry = pieces[index];
                ElementId category = new ElementId((entry.Item1.Category != 0L) ? entry.Item1.Category : ((entry.Item1.Mortar || entry.Item1.Label == Resources.Messages.eW()) ? design.MortarCategory : design.BrickCategory));
                // An old shape is reused only when its category matches; otherwise a new shape is
                // created and the old one at that position is deleted.
                DirectShape shape = ((index < existing.Count) && existing[index].Category.Id == category) ? existing[index] : DirectShape.CreateElement(document, category);
                if (index < existing.Count && shape != existing[index])
                {
                    document.Delete(existing[index].Id);
                }
                shape.ApplicationId = Resources.Messages.Fu();
                shape.ApplicationDataId = design.Batch;
                // The name joins design name, layer, kind or label and the 1-based index.
                shape.Name = design.Name + Resources.Messages.fe() + entry.Item1.Layer + Resources.Messages.fe() + (entry.Item1.Mortar ? Resources.Messages.ez() : ((entry.Item1.Label.Length > 0) ? entry.Item1.Label : Resources.Messages.bY())) + Resources.Messages.fe() + (index + 1);
                shape.SetShape(entry.Item2);
                // Reference points named with this prefix and 1 to 4 are removed first, so a
                // re-run on a reused shape starts without its old points.
                for (int reference = 1; reference <= 4; reference++)
                {
                    shape.RemoveReferenceObject(Resources.Messages.fF() + reference);
                }
                if (design.ConnectionPoints)
                {
                    int pointCount = 0;
                    // Connection points come in local millimetres and are moved into the model by
                    // the frame. Only points within 0.1 mm of a face of the clipped shape are
                    // kept, and they are numbered 1, 2, … in the order they are kept.
                    List<ValueTuple<double, double, double>> list = CladdingConnections.Points(entry.Item1, design.FixingEdgeDistance);
                    foreach (var tuple in list)
                    {
                        XYZ point = frame.OfPoint(new XYZ(WallTypeBuilder.ToInternalLength(tuple.Item1), WallTypeBuilder.ToInternalLength(tuple.Item2), WallTypeBuilder.ToInternalLength(tuple.Item3)));
                        if (entry.Item2.OfType<Solid>().SelectMany((s) => s.Faces.Cast<Face>()).Any((f) => f.Project(point) != null && f.Project(point).Distance < WallTypeBuilder.ToInternalLength(0.1)))
                        {
                            DirectShapeReferenceOptions options = new DirectShapeReferenceOptions();
                            options.Name = Resources.Messages.fF() + (++pointCount);
                            // The options object is disposed once the point has been added.
                            using (options)
                            {
                                shape.AddReferencePoint(point, options);
                            }
                        }
                    }
                }
                Parameter parameter = shape.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (parameter != null)
                {
                    // The mark combines the first eight characters of the batch with the piece's
                    // 1-based index.
                    parameter.Set(design.Batch.Substring(0, 8) + Resources.Messages.ff() + (index + 1));
                }
                Parameter comment = shape.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comment != null)
                {
                    // The comments record the batch, the host wall's id and the design mode on
                    // every shape.
                    comment.Set(string.Concat(new string[]
                    {
                        Resources.Messages.fG(),
                        design.Batch,
                        Resources.Messages.fg(),
                        wall.Id.Value.ToString(),
                        Resources.Messages.fH(),
                        design.Mode
                    }));
                }
            }
            // Old shapes beyond the new piece count are deleted, so a smaller layout leaves no
            // leftovers.
            for (int index = pieces.Count; index < existing.Count; index++)
            {
                document.Delete(existing[index].Id);
            }
            // One storage element per batch: the existing record is overwritten, and a new one is
            // created only on the first run.
            DataStorage dataStorage = LoadDesigns(document).FirstOrDefault<(DataStorage Storage, MasonryDesign Design)>((x) => x.Design.Batch == design.Batch).Storage;
            if (dataStorage == null)
            {
                dataStorage = DataStorage.Create(document);
            }
            Schema schema = GetOrCreateSchema();
            Entity entity = new Entity(schema);
            // The stored JSON includes the Batch, the HostUniqueId and the measured size written
            // during this run.
            entity.Set<string>(schema.GetField(Resources.Messages.FU()), JsonSerializer.Serialize(design));
            dataStorage.SetEntity(entity);
            // The brick count includes the WallReference pieces.
            int brickCount = pieces.Count((p) => !p.Item1.Mortar && p.Item1.Label != Resources.Messages.eW());
            // Mortar volume is in cubic feet and is converted to cubic metres by 0.3048³, so 1 ft³
            // becomes about 0.0283 m³.
            return string.Concat(new string[]
            {
                Resources.Messages.fh(),
                brickCount.ToString(),
                Resources.Messages.fI(),
                cutCount.ToString(),
                Resources.Messages.fi(),
                (mortarVolume * Math.Pow(0.3048, 3.0)).ToString(Resources.Messages.fJ()),
                Resources.Messages.fj()
            });
        }

        // Triangle meshes of the design's pieces on a wall, in wall-local
        // millimetres, each with its colour, for a preview that creates no
        // model elements.
        internal static List<(System.Windows.Media.Media3D.MeshGeometry3D Mesh, string Colour)> BuildMeshes(Document document, Wall wall, MasonryDesign design)
        {
            // ComputeFrame also writes the wall's measured size into the design here. Its inverse
            // maps model points back to the wall-local frame.
            Transform transform = ComputeFrame(wall, design);
            Transform inv = transform.Inverse;
            List<Solid> cavity = BuildCavitySolids(wall, transform, design);
            List<MasonryPiece> layout = design.Layout();
            // More than 1800 pieces are rejected before any boolean work starts.
            if (layout.Count > 1800)
            {
                throw new InvalidOperationException(Resources.Messages.fK());
            }
            List<ValueTuple<System.Windows.Media.Media3D.MeshGeometry3D, string>> grouped = new List<ValueTuple<System.Windows.Media.Media3D.MeshGeometry3D, string>>();
            // Each piece becomes one mesh, cut against the same cavity solids as
            // the model's shapes.
            foreach (MasonryPiece p in layout)
            {
                // No material is needed, because only the shape is meshed.
                Solid loose = SolidUtils.CreateTransformed(BuildPieceSolid(document, design, p, ElementId.InvalidElementId), transform);
                System.Windows.Media.Media3D.MeshGeometry3D mesh = new System.Windows.Media.Media3D.MeshGeometry3D();
                foreach (Solid part in cavity)
                {
                    Solid cut = BooleanOperationsUtils.ExecuteBooleanOperation(loose, part, BooleanOperationsType.Intersect);
                    if (cut.Volume < 1E-09) continue;
                    // Every triangle vertex is added as a new position with no sharing, so the
                    // positions count is three times the number of triangles.
                    foreach (object obj in cut.Faces)
                    {
                        Face face = (Face)obj;
                        Mesh tri = face.Triangulate();
                        for (int j = 0; j < tri.NumTriangles; j++)
                        {
                            MeshTriangle t = tri.get_Triangle(j);
                            for (int k = 0; k < 3; k++)
                            {
                                // Vertices go back into the local frame in millimetres, so the
                                // frame origin becomes (0,0,0) and the preview matches the
                                // design's own coordinates.
                                XYZ v = inv.OfPoint(t.get_Vertex(k));
                                mesh.TriangleIndices.Add(mesh.Positions.Count);
                                mesh.Positions.Add(new System.Windows.Media.Media3D.Point3D(ToMillimetres(v.X), ToMillimetres(v.Y), ToMillimetres(v.Z)));
                            }
                        }
                    }
                }
                if (mesh.Positions.Count > 0)
                {
                    // Freezing makes the mesh read-only and usable from other threads.
                    mesh.Freeze();
                    // The colour follows the same choice as the materials in RebuildCladding: the
                    // piece's own colour, then mortar, then brick.
                    grouped.Add(new ValueTuple<System.Windows.Media.Media3D.MeshGeometry3D, string>(mesh, string.IsNullOrEmpty(p.Colour) ? (p.Mortar || p.Label == Resources.Messages.eW() ? design.MortarColour : design.BrickColour) : p.Colour));
                }
            }
            return grouped;
        }
    }
}
