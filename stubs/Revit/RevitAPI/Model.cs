/*
 * Stand-in for the Revit API's building elements: walls, floors and toposolids with their shape
 * editors, railings and their types, families and their symbols, model curves and sketches,
 * parameters, collectors, updaters and the utilities that join and cut elements. Each keeps what
 * is set on it so that a command's result can be read back; walls and floors give their solids
 * as plain extrusions.
 */
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        OST_GenericModel = -2000151, OST_Walls = -2000011, OST_Floors = -2000032, OST_StairsRailing = -2000126, OST_Lines = -2000051, OST_Toposolid = -2000180,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1, ALL_MODEL_INSTANCE_COMMENTS = -1010106, ELEMENT_IS_CUTTING = -1013401, FAMILY_ALLOW_CUT_WITH_VOIDS = -1013403,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001529, FLOOR_PARAM_IS_STRUCTURAL = -1001527, STAIRS_RAILING_HEIGHT_OFFSET = -1008550,
        WALL_BASE_OFFSET = -1001108, WALL_BOTTOM_IS_ATTACHED = -1001111, WALL_HEIGHT_TYPE = -1001107, WALL_TOP_IS_ATTACHED = -1001110,
        WALL_TOP_OFFSET = -1001105, WALL_USER_HEIGHT_PARAM = -1001300, ALL_MODEL_MARK = -1001203, ALL_MODEL_TYPE_COMMENTS = -1010105,
        FIRE_RATING = -1001013, SYMBOL_FAMILY_CLASS_NAME_PARAM = -1002050, VIEW_PHASE = -1012101, WALL_BASE_CONSTRAINT = -1001106,
        WALL_REVEAL_PROFILE_PARAM = -1001314, WALL_SWEEP_CUTS_WALL_PARAM = -1001316, WALL_SWEEP_PROFILE_PARAM = -1001312,
    }

    public class Category
    {
        internal Category(BuiltInCategory id) { Id = new ElementId((long)id); Name = id.ToString(); }
        public static Category GetCategory(Document document, BuiltInCategory id) => new(id);
        public Category Parent => null;
        public CategoryType CategoryType => CategoryType.Model;
        public ElementId Id { get; }
        public string Name { get; }
    }

    /// <summary>A value stored on an element under a built-in parameter; it is made the first time it is asked for.</summary>
    public class Parameter
    {
        private object value;
        public bool IsReadOnly { get; internal set; }
        public StorageType StorageType { get; internal set; } = StorageType.Double;
        public Definition Definition { get; internal set; }
        public bool HasValue => value != null;
        public double AsDouble() => value is double d ? d : value is int i ? i : 0;
        public int AsInteger() => value is int i ? i : value is double d ? (int)d : 0;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;
        public string AsString() => value as string;
        public bool Set(double newValue) => Store(newValue);
        public bool Set(int newValue) => Store(newValue);
        public bool Set(ElementId newValue) => Store(newValue);
        public bool Set(string newValue) => Store(newValue);
        /// <summary>
        /// Revit refuses parameter changes outside an open transaction. Store does not check the
        /// document, so values can be set at any time here.
        /// </summary>
        private bool Store(object newValue) { if (IsReadOnly) return false; value = newValue; return true; }
    }

    public partial class Element
    {
        internal readonly Dictionary<BuiltInParameter, Parameter> parameters = [];
        internal readonly List<ElementId> cuttingVoids = [];
        internal ElementId typeId = ElementId.InvalidElementId;
        public Category Category { get; set; }
        internal readonly Dictionary<string, Parameter> named = [];
        internal readonly Dictionary<Guid, Parameter> shared = [];
        public IList<Parameter> GetParameters(string name) => named.TryGetValue(name, out var found) ? [found] : [];
        /// <summary>A shared parameter's value, made the first time when the document binds its definition.</summary>
        public Parameter get_Parameter(Guid guid) =>
            shared.TryGetValue(guid, out var found) ? found : Document.bindings.Definitions.Any(d => d.GUID == guid) ? shared[guid] = new Parameter { StorageType = StorageType.String } : null;
        public static ChangeType GetChangeTypeGeometry() => new();
        public bool Pinned { get; set; }
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public virtual Location Location { get; internal set; }
        /// <summary>
        /// Revit returns null for a built-in parameter the element does not have. This stub makes
        /// an empty, writable double parameter on the first request, so every element appears to
        /// have every built-in parameter.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameter) => parameters.TryGetValue(parameter, out var found) ? found : parameters[parameter] = new Parameter();
        public ElementId GetTypeId() => typeId;
        public ElementId ChangeTypeId(ElementId typeId) { Document.Changed(this); this.typeId = typeId; return typeId; }
        public bool CanBeHidden(View view) => true;
        public bool IsHidden(View view) => view.hidden.Contains(Id);
        /// <summary>
        /// The reference is ignored and the element's first geometry object is returned, whereas
        /// Revit gives the object that the reference points to.
        /// </summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => get_Geometry(new Options()).FirstOrDefault();
        public static ChangeType GetChangeTypeAny() => new();
        public static ChangeType GetChangeTypeElementAddition() => new() { Added = true };
        public static ChangeType GetChangeTypeElementDeletion() => new() { Deleted = true };
        internal static GeometryElement Geometry(params GeometryObject[] objects) { var result = new GeometryElement(); result.objects.AddRange(objects.Where(o => o != null)); return result; }
    }

    public partial class ElementType
    {
        /// <summary>A copy of the type under a new name, added to the same document.</summary>
        public virtual ElementType Duplicate(string name)
        {
            // Revit throws when another type already has the name. No such check is made here, so
            // two types can share a name.
            var copy = (ElementType)MemberwiseClone();
            copy.Name = name;
            return Document.AddElement(copy);
        }
    }

    /// <summary>What a trigger fires on: an element added, deleted, or else changed.</summary>
    public class ChangeType { internal bool Added, Deleted; }

    public abstract class Location { }

    public class LocationCurve : Location
    {
        private readonly Dictionary<int, JoinType> joins = [];
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        public JoinType get_JoinType(int end) => joins.TryGetValue(end, out var type) ? type : JoinType.Abut;
        public void set_JoinType(int end, JoinType type) => joins[end] = type;
        /// <summary>
        /// Always an empty array here, whereas Revit lists the elements joined at that end.
        /// </summary>
        public ElementArray get_ElementsAtJoin(int end) => new();
    }

    public class ElementArray : ItemArray<Element> { }

    public enum JoinType { Abut, Miter, SquareOff }
    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

    public class WallType : HostObjAttributes
    {
        /// <summary>
        /// Revit gives the wall family's name, such as Basic Wall. This stub gives the bare kind
        /// name, such as Basic.
        /// </summary>
        public string FamilyName => Kind.ToString();
        public WallKind Kind { get; set; } = WallKind.Basic;
        public double Width { get; set; } = 0.5;
    }

    public class Wall : HostObject
    {
        public bool Flipped { get; set; }
        /// <summary>
        /// Always false here, whereas Revit answers true for walls that are members of a stacked
        /// wall.
        /// </summary>
        public bool IsStackedWallMember => false;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public WallCrossSection CrossSection { get; set; }
        public CurtainGrid CurtainGrid => WallType?.Kind == WallKind.Curtain ? new CurtainGrid() : null;
        public bool IsValidType(ElementId typeId) => Document.GetElement(typeId) is WallType type && type.Kind == WallType.Kind;
        /// <summary>
        /// No attachments are kept, so this is always empty, unlike Revit.
        /// </summary>
        public ICollection<ElementId> GetAttachmentIds(AttachmentLocation location) => [];
        /// <summary>The openings and instances hosted by or cutting the wall.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.Where(e => e is Opening o && o.Host == this || e is FamilyInstance f && f.Host == this).Select(e => e.Id).ToList();

        /// <summary>The exterior side: to the left of the location line's direction, or the right when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var curve = ((LocationCurve)Location).Curve;
                var normal = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).CrossProduct(XYZ.BasisZ).Normalize();
                return Flipped ? normal.Negate() : normal;
            }
        }
        internal readonly bool[] joinAllowed = [true, true];
        internal List<Curve> profile;
        public Wall() { Category = new(BuiltInCategory.OST_Walls); }
        public ElementId SketchId { get; internal set; } = ElementId.InvalidElementId;
        public WallType WallType => Document.GetElement(typeId) as WallType;
        public double Width => WallType?.Width ?? 0.5;
        private double Height => get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
        private double BaseOffset => get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
        private double Base => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + BaseOffset;

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            // The flip and structural arguments are not applied here: Flipped stays false and no
            // structural usage is set. Revit builds the wall flipped or structural as asked.
            var wall = document.AddElement(new Wall { LevelId = levelId, typeId = wallTypeId, Location = new LocationCurve(curve) });
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(height);
            wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(offset);
            return wall;
        }

        /// <summary>A wall standing on the lowest curve of a closed elevation profile, as high as the profile.</summary>
        public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural, XYZ normal)
        {
            // Revit builds the wall with this exact elevation profile. This stub stands a straight
            // wall on the level, between the profile's two extreme points along the wall, and only
            // keeps the curves. The height is the profile's Z range and the base offset is its
            // lowest Z: a profile from Z 2 to 12 on a level at 0 gives height 10 and offset 2.
            var points = profile.SelectMany(c => c.Tessellate()).ToList();
            double low = points.Min(p => p.Z), high = points.Max(p => p.Z);
            var along = normal.CrossProduct(XYZ.BasisZ).Normalize();
            var ends = points.OrderBy(p => p.DotProduct(along)).ToList();
            XYZ first = ends[0], last = ends[ends.Count - 1];
            var level = (document.GetElement(levelId) as Level)?.Elevation ?? 0;
            var wall = Create(document, Line.CreateBound(new XYZ(first.X, first.Y, level), new XYZ(last.X, last.Y, level)), wallTypeId, levelId, high - low, low - level, false, structural);
            wall.profile = profile.ToList();
            return wall;
        }

        /// <summary>Gives the wall an elevation sketch: its rectangle, made of model lines.</summary>
        public Sketch CreateProfileSketch()
        {
            var curve = ((LocationCurve)Location).Curve;
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1), up = XYZ.BasisZ * Height, down = XYZ.BasisZ * (Base - a.Z);
            var normal = (b - a).CrossProduct(XYZ.BasisZ).Normalize();
            var sketch = Document.AddElement(new Sketch { SketchPlane = SketchPlane.Create(Document, Plane.CreateByNormalAndOrigin(normal, a)) });
            var corners = new[] { a + down, b + down, b + down + up, a + down + up };
            var loop = new CurveArray();
            for (int i = 0; i < 4; i++)
            {
                var line = Line.CreateBound(corners[i], corners[(i + 1) % 4]);
                loop.Append(line);
                sketch.owned.Add(Document.AddElement(new ModelCurve(line, sketch.SketchPlane)).Id);
            }
            sketch.Profile.Append(loop);
            SketchId = sketch.Id;
            return sketch;
        }

        public override GeometryElement get_Geometry(Options options)
        {
            var curve = ((LocationCurve)Location).Curve;
            var points = curve.Tessellate().Select(p => new XYZ(p.X, p.Y, Base)).ToList();
            if (points.Count < 2) return Geometry();
            // One sideways vector, taken from the chord between the wall's ends, shifts every
            // point. An arc wall's faces are therefore the arc moved sideways, not concentric arcs
            // as in Revit.
            var side = (points[points.Count - 1] - points[0]).CrossProduct(XYZ.BasisZ).Normalize() * (Width / 2);
            var loop = new CurveLoop();
            var outline = points.Select(p => p + side).Concat(Enumerable.Reverse(points).Select(p => p - side)).ToList();
            for (int i = 0; i < outline.Count; i++) loop.Append(Line.CreateBound(outline[i], outline[(i + 1) % outline.Count]));
            return Geometry(Height > 0 ? GeometryCreationUtilities.CreateExtrusionGeometry([loop], XYZ.BasisZ, Height) : null);
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoxOf(get_Geometry(new Options()));

        internal static BoundingBoxXYZ BoxOf(GeometryElement geometry)
        {
            var points = geometry.OfType<Solid>().SelectMany(s => s.faces.SelectMany(f => f.points)).ToList();
            return points.Count == 0 ? null : new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }
    }

    public static class WallUtils
    {
        public static void AllowWallJoinAtEnd(Wall wall, int end) => wall.joinAllowed[end] = true;
        public static void DisallowWallJoinAtEnd(Wall wall, int end) => wall.joinAllowed[end] = false;
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => wall.joinAllowed[end];
    }

    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public class CompoundStructure
    {
        internal List<CompoundStructureLayer> layers = [];
        internal (int Exterior, int Interior) shells;
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new() { layers = layers.ToList() };
        public IList<CompoundStructureLayer> GetLayers() => layers.ToList();
        public int StructuralMaterialIndex { get; set; }
        public void SetNumberOfShellLayers(ShellLayerType side, int count) { if (side == ShellLayerType.Exterior) shells.Exterior = count; else shells.Interior = count; }
        public int GetFirstCoreLayerIndex() => shells.Exterior;
        public int GetLastCoreLayerIndex() => layers.Count - 1 - shells.Interior;
        public void SetLayers(IList<CompoundStructureLayer> newLayers) => layers = newLayers.ToList();
        public double GetWidth() => layers.Sum(layer => layer.Width);
    }

    public class FloorType : HostObjAttributes
    {
        public FloorType() { structure = new() { layers = { new(1, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId) } }; }
        public bool IsFoundationSlab { get; set; }
    }

    /// <summary>A slab over a closed boundary whose top can be shaped by its editor's points.</summary>
    public class Floor : HostObject
    {
        internal List<XYZ> boundary;
        internal SlabShapeEditor editor;
        public Floor() { Category = new(BuiltInCategory.OST_Floors); }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            // Only the first loop becomes the boundary, whereas Revit cuts further loops out of
            // the floor as openings.
            var floor = document.AddElement(new Floor { LevelId = levelId, typeId = floorTypeId, boundary = GeometryCreationUtilities.Polygon(profile[0]) });
            floor.editor = new SlabShapeEditor(floor);
            return floor;
        }

        public SlabShapeEditor GetSlabShapeEditor() => editor;
        internal double Top => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble();
        internal double Thickness => (Document.GetElement(typeId) as FloorType)?.GetCompoundStructure().GetWidth() ?? 1;

        /// <summary>The slab as an extrusion below its top; a shaped top is lifted point by point.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var bottom = boundary.Select(p => new XYZ(p.X, p.Y, Top - Thickness)).ToList();
            // Revit's shaped top is a triangulated surface through its points. Here each boundary
            // corner takes the offset of the nearest shaping point, which is that corner's own
            // point. Interior points added through the editor therefore leave this geometry
            // unchanged.
            var top = boundary.Select(p => new XYZ(p.X, p.Y, Top + editor.OffsetAt(p))).ToList();
            return Geometry(GeometryCreationUtilities.Join([bottom, top]));
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) => Wall.BoxOf(get_Geometry(new Options()));
    }

    public class Toposolid : Floor
    {
        public Toposolid() { Category = new(BuiltInCategory.OST_Toposolid); }
    }

    public enum SlabShapeVertexType { Invalid, Corner, Edge, Interior }
    public enum SlabShapeCreaseType { Invalid, Boundary, UserDrawn }

    public class SlabShapeVertex
    {
        internal XYZ plan;
        internal double offset;
        internal SlabShapeEditor editor;
        public XYZ Position => new(plan.X, plan.Y, editor.floor.Top + offset);
        public SlabShapeVertexType VertexType { get; internal set; }
        public bool IsSetAsInputPoint { get; internal set; }
    }

    public class SlabShapeCrease
    {
        public SlabShapeVertexArray EndPoints { get; } = new();
        public SlabShapeCreaseType CreaseType { get; internal set; }
    }

    public class SlabShapeVertexArray : ItemArray<SlabShapeVertex> { }

    public class SlabShapeCreaseArray : ItemArray<SlabShapeCrease> { }

    /// <summary>The points and split lines that shape a slab's top; the boundary corners are its first points.</summary>
    public class SlabShapeEditor
    {
        internal readonly Floor floor;
        private readonly SlabShapeVertexArray vertices = new();
        private readonly SlabShapeCreaseArray creases = new();

        internal SlabShapeEditor(Floor floor)
        {
            this.floor = floor;
            foreach (var p in floor.boundary) vertices.items.Add(new SlabShapeVertex { plan = p, editor = this, VertexType = SlabShapeVertexType.Corner });
            for (int i = 0; i < vertices.Size; i++) creases.items.Add(Crease(vertices.items[i], vertices.items[(i + 1) % vertices.Size], SlabShapeCreaseType.Boundary));
        }

        public bool IsEnabled { get; private set; }
        public void Enable() { floor.Document.CheckModifiable(); IsEnabled = true; }
        public SlabShapeVertexArray SlabShapeVertices => vertices;
        public SlabShapeCreaseArray SlabShapeCreases => creases;

        private static SlabShapeCrease Crease(SlabShapeVertex a, SlabShapeVertex b, SlabShapeCreaseType type)
        {
            var crease = new SlabShapeCrease { CreaseType = type };
            crease.EndPoints.items.AddRange([a, b]);
            return crease;
        }

        /// <summary>A point at the given plan position and elevation; an existing point there is moved instead.</summary>
        public SlabShapeVertex AddPoint(XYZ location)
        {
            floor.Document.CheckModifiable();
            IsEnabled = true;
            var vertex = vertices.FirstOrDefault(v => Math.Abs(v.plan.X - location.X) < 1e-6 && Math.Abs(v.plan.Y - location.Y) < 1e-6);
            if (vertex == null)
            {
                vertices.items.Add(vertex = new SlabShapeVertex { plan = location, editor = this, VertexType = SlabShapeVertexType.Interior });
                var added = vertex;
                floor.Document.Record(() => vertices.items.Remove(added));
            }
            var old = vertex.offset;
            floor.Document.Record(() => vertex.offset = old);
            vertex.offset = location.Z - floor.Top;
            vertex.IsSetAsInputPoint = true;
            return vertex;
        }

        public void AddPoints(IList<XYZ> locations) { foreach (var location in locations) AddPoint(location); }

        public SlabShapeCreaseArray AddSplitLine(SlabShapeVertex startVertex, SlabShapeVertex endVertex)
        {
            floor.Document.CheckModifiable();
            var crease = Crease(startVertex, endVertex, SlabShapeCreaseType.UserDrawn);
            creases.items.Add(crease);
            floor.Document.Record(() => creases.items.Remove(crease));
            var result = new SlabShapeCreaseArray();
            result.items.Add(crease);
            return result;
        }

        public SlabShapeCreaseArray AddSplitLine(XYZ start, XYZ end) => AddSplitLine(AddPoint(start), AddPoint(end));

        public void ModifySubElement(SlabShapeVertex vertex, double offset)
        {
            floor.Document.CheckModifiable();
            IsEnabled = true;
            var old = vertex.offset;
            floor.Document.Record(() => vertex.offset = old);
            vertex.offset = offset;
        }

        /// <summary>The offset of the top at a plan point: the offset of the nearest shaping point.</summary>
        internal double OffsetAt(XYZ point) =>
            vertices.Size == 0 ? 0 : vertices.OrderBy(v => Math.Pow(v.plan.X - point.X, 2) + Math.Pow(v.plan.Y - point.Y, 2)).First().offset;
    }

    public enum CurveElementType { Invalid, ModelCurve, DetailCurve, SymbolicCurve, ReferenceLine, RoomSeparation, AreaBoundary, SpaceSeparation }

    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
        public void SetGeometryCurve(Curve curve, bool overrideJoins) { var old = GeometryCurve; Document.Record(() => GeometryCurve = old); GeometryCurve = curve; }
        public CurveElementType CurveElementType { get; internal set; } = CurveElementType.ModelCurve;
        public SketchPlane SketchPlane { get; internal set; }
        public override GeometryElement get_Geometry(Options options) => Geometry(GeometryCurve);
    }

    public class ModelCurve : CurveElement
    {
        internal ModelCurve(Curve curve, SketchPlane plane) { GeometryCurve = curve; SketchPlane = plane; Category = new(BuiltInCategory.OST_Lines); }
        public bool IsReferenceLine { get; set; }
    }

    public class DetailCurve : CurveElement
    {
        internal DetailCurve(Curve curve) { GeometryCurve = curve; CurveElementType = CurveElementType.DetailCurve; }
    }

    public class SketchPlane : Element
    {
        private Plane plane;
        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane { plane = plane });
        public Plane GetPlane() => plane;
    }

    public class Sketch : Element
    {
        internal readonly List<ElementId> owned = [];
        public CurveArrArray Profile { get; } = new();
        public SketchPlane SketchPlane { get; internal set; }
        public IList<ElementId> GetAllElements() => owned.Where(id => Document.GetElement(id) != null).ToList();
    }

    /// <summary>Edits a sketch inside its own transaction; the sketch's model lines become its profile again on commit.</summary>
    public class SketchEditScope : IDisposable
    {
        private readonly Document document;
        private Transaction transaction;
        private Sketch sketch;
        public SketchEditScope(Document document, string name) { this.document = document; Name = name; }
        public string Name { get; }

        public void Start(ElementId sketchId)
        {
            sketch = document.GetElement(sketchId) as Sketch ?? throw new Exceptions.ArgumentException("The id is not a sketch.");
            // In Revit the caller opens its own transactions inside the scope. This stub opens one
            // itself at Start and commits it in Commit.
            transaction = new Transaction(document, Name);
            transaction.Start();
        }

        public void Commit(IFailuresPreprocessor preprocessor)
        {
            // The model lines drawn on the sketch's plane during the scope become part of the sketch.
            foreach (var curve in document.Elements.OfType<ModelCurve>().Where(c => c.SketchPlane == sketch.SketchPlane && !sketch.owned.Contains(c.Id))) sketch.owned.Add(curve.Id);
            // The preprocessor is not used, whereas Revit passes the commit's failures to it.
            var loop = new CurveArray();
            foreach (var id in sketch.GetAllElements()) if (document.GetElement(id) is ModelCurve curve) loop.Append(curve.GeometryCurve);
            sketch.Profile.items.Clear();
            sketch.Profile.Append(loop);
            transaction.Commit();
        }

        public void Cancel() => transaction?.RollBack();
        public void Dispose() => transaction?.Dispose();
    }

    public class CurveArray : ItemArray<Curve>
    {
        public void Append(Curve curve) => items.Add(curve);
    }

    public class CurveArrArray : ItemArray<CurveArray>
    {
        public void Append(CurveArray curves) => items.Add(curves);
    }

    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, CurveDrivenStructural, Adaptive }

    public class Family : Element
    {
        internal int placementPoints;
        internal readonly List<ElementId> symbols = [];
        internal Document source;
        public Category FamilyCategory { get; set; }
        public FamilyPlacementType FamilyPlacementType { get; internal set; } = FamilyPlacementType.OneLevelBased;
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(symbols);
    }

    public class FamilySymbol : ElementType
    {
        internal GeometryElement geometry = new();
        public Family Family { get; internal set; }
        public string FamilyName => Family?.Name ?? "";
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
    }

    public class FamilyInstance : Element
    {
        internal readonly List<ElementId> placementPoints = [];
        public bool Flipped { get; internal set; }
        public Element Host { get; internal set; }
        public FamilySymbol Symbol { get; internal set; }
        public XYZ Point { get; internal set; }
        /// <summary>
        /// Only a translation to Point is applied. Revit's instance transform also carries the
        /// instance's rotation and flips.
        /// </summary>
        public override GeometryElement get_Geometry(Options options) => Geometry(new GeometryInstance(Symbol.geometry, Transform.CreateTranslation(Point)));
    }

    public class FamilyType
    {
        internal FamilyType(string name) { Name = name; }
        public string Name { get; }
    }

    public class FamilyTypeSet : ItemArray<FamilyType>
    {
        internal FamilyTypeSet(List<FamilyType> types) { items.AddRange(types); }
    }

    public class FamilyManager
    {
        internal readonly List<FamilyType> types = [];
        public FamilyTypeSet Types => new(types);
        public FamilyType CurrentType { get; set; }
        public FamilyType NewType(string typeName) { var type = new FamilyType(typeName); types.Add(type); return CurrentType = type; }
    }

    /// <summary>A form in a family document; cutting ones become voids of the family's instances.</summary>
    public class FreeFormElement : Element
    {
        internal Solid solid;
        /// <summary>
        /// Revit allows this only in a family document; the document kind is not checked here.
        /// </summary>
        public static FreeFormElement Create(Document document, Solid geometry) => document.AddElement(new FreeFormElement { solid = SolidUtils.Clone(geometry) });
        public override GeometryElement get_Geometry(Options options) => Geometry(solid);
    }

    public class Extrusion : Element
    {
        internal Solid solid;
        public override GeometryElement get_Geometry(Options options) => Geometry(solid);
    }

    public class DirectShape : Element
    {
        private readonly List<GeometryObject> shape = [];
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";
        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.AddElement(new DirectShape { Category = new((BuiltInCategory)categoryId.Value) });
        public void SetShape(IList<GeometryObject> geometry) { shape.Clear(); shape.AddRange(geometry); }
        public void SetShape(ShapeBuilder builder) => SetShape(builder.objects);
        private readonly Dictionary<string, XYZ> points = [];
        /// <summary>
        /// Only the six categories listed in BuiltInCategory count as valid here, whereas Revit
        /// accepts many more categories.
        /// </summary>
        public static bool IsValidCategoryId(ElementId categoryId, Document document) => Enum.IsDefined(typeof(BuiltInCategory), categoryId.Value);
        public bool IsValidShape(IList<GeometryObject> shape) => shape.All(o => o is Solid solid ? solid.Volume > 0 : o is Curve or Mesh);
        public void AddReferencePoint(XYZ point, DirectShapeReferenceOptions options) => points[options.Name] = point;
        public void RemoveReferenceObject(string name) => points.Remove(name);
        public override GeometryElement get_Geometry(Options options) => Geometry(shape.ToArray());
    }

    public class DirectShapeReferenceOptions : IDisposable
    {
        public string Name { get; set; } = "";
        public void Dispose() { }
    }

    public abstract class ShapeBuilder
    {
        internal readonly List<GeometryObject> objects = [];
    }

    public class WireframeBuilder : ShapeBuilder
    {
        public void AddCurve(Curve curve) => objects.Add(curve);
    }

    public static class InstanceVoidCutUtils
    {
        public static bool CanBeCutWithVoid(Element element) => element is Wall or Floor or FamilyInstance;
        public static bool IsVoidInstanceCuttingElement(Element element) => element is FamilyInstance instance && instance.Document.Elements.Any(e => e.cuttingVoids.Contains(instance.Id));
        public static ICollection<ElementId> GetElementsBeingCut(Element cuttingInstance) => cuttingInstance.Document.Elements.Where(e => e.cuttingVoids.Contains(cuttingInstance.Id)).Select(e => e.Id).ToList();
        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) => element.cuttingVoids.Where(id => element.Document.GetElement(id) != null).ToList();

        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            document.CheckModifiable();
            if (!CanBeCutWithVoid(element)) throw new Exceptions.ArgumentException("The element cannot be cut with a void.");
            if (!element.cuttingVoids.Contains(cuttingInstance.Id)) element.cuttingVoids.Add(cuttingInstance.Id);
        }
    }

    public static class JoinGeometryUtils
    {
        /// <summary>
        /// No joins are kept, so this is always empty here, unlike Revit.
        /// </summary>
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => [];
        public static void UnjoinGeometry(Document document, Element first, Element second) => document.CheckModifiable();
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        internal override bool Passes(Element element) => type.IsInstanceOfType(element);
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter first, second;
        public LogicalOrFilter(ElementFilter first, ElementFilter second) { this.first = first; this.second = second; }
        internal override bool Passes(Element element) => first.Passes(element) || second.Passes(element);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;
        /// <summary>
        /// Revit throws when a collector with no filter applied is enumerated. This stub instead
        /// yields every element.
        /// </summary>
        public FilteredElementCollector(Document document) { elements = document.Elements.ToList(); }
        public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WhereElementIsElementType() { elements = elements.Where(e => e is ElementType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { elements = elements.Where(e => e is not ElementType); return this; }
        public ElementId FirstElementId() => elements.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => elements.Count();
        public IList<Element> ToElements() => elements.ToList();
        public ICollection<ElementId> ToElementIds() => elements.Select(e => e.Id).ToList();
        public FilteredElementCollector WherePasses(ElementFilter filter) { elements = elements.Where(filter.Passes); return this; }
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ViewType { Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule, DraftingView, Legend, Report, Walkthrough, Rendering }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class View : Element
    {
        internal readonly HashSet<ElementId> hidden = [];
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = [];
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public SketchPlane SketchPlane { get; set; }
        public Level GenLevel { get; set; }
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public int Scale { get; set; } = 100;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public void HideElements(ICollection<ElementId> ids) { Document.CheckModifiable(); hidden.UnionWith(ids); }
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) => overrides[id] = settings;
    }

    public class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
        public BoundingBoxXYZ SectionBox { get; private set; }
        public ViewOrientation3D Orientation { get; private set; }
        /// <summary>
        /// Orientation stays null here until SetOrientation is called, whereas Revit gives a new
        /// isometric view a default orientation.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => document.AddElement(new View3D { typeId = viewFamilyTypeId });
        public void SetSectionBox(BoundingBoxXYZ box) { SectionBox = box; IsSectionBoxActive = true; }
        public void SetOrientation(ViewOrientation3D orientation) => Orientation = orientation;
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings settings) => overrides[categoryId] = settings;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public int ProjectionLineWeight { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public int CutLineWeight { get; private set; }
        public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = weight; return this; }
    }

    /// <summary>The project base point or survey point of a document, at the internal origin unless moved.</summary>
    public class BasePoint : Element
    {
        public bool IsShared { get; private set; }
        public XYZ Position { get; set; } = XYZ.Zero;
        public static BasePoint GetProjectBasePoint(Document document) => Find(document, false);
        public static BasePoint GetSurveyPoint(Document document) => Find(document, true);
        private static BasePoint Find(Document document, bool shared) =>
            document.Elements.OfType<BasePoint>().FirstOrDefault(p => p.IsShared == shared) ?? document.basePoints[shared ? 1 : 0] ?? (document.basePoints[shared ? 1 : 0] = new BasePoint { IsShared = shared, Document = document });
    }
}
