/*
 * Stand-in for the Revit API members that the walls exchange and masonry add-in (005_Licensing)
 * calls: materials and their appearance assets, fill patterns, units, shared parameters, wall
 * sweeps, adaptive components, copying between documents, linked models, shape builders, views
 * and image export. Each keeps what is set on it; the builders give the plain polyhedra of
 * Solids.cs. Image export, linking and opening files are Revit's own and are not done here.
 */
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates the Revit API types the walls exchange and masonry add-in uses. Each object keeps
    /// whatever is set on it, and created elements are added to the document. Material.Create here
    /// accepts any name. Revit's throws when the name is already in use by another material.
    /// </summary>
    public class Material : Element
    {
        public static ElementId Create(Document document, string name) => document.AddElement(new Material { Name = name }).Id;
        public Color Color { get; set; } = new(128, 128, 128);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public bool UseRenderAppearanceForShading { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId CutBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; set; } = new(0, 0, 0);
        public Color SurfaceBackgroundPatternColor { get; set; } = new(0, 0, 0);
        public Color CutForegroundPatternColor { get; set; } = new(0, 0, 0);
        public Color CutBackgroundPatternColor { get; set; } = new(0, 0, 0);
    }

    public class AppearanceAssetElement : Element
    {
        private Visual.Asset asset;
        public static AppearanceAssetElement Create(Document document, string name, Visual.Asset asset) => document.AddElement(new AppearanceAssetElement { Name = name, asset = asset });
        public Visual.Asset GetRenderingAsset() => asset;
        internal void SetRenderingAsset(Visual.Asset value) => asset = value;
    }

    public enum FillPatternTarget { Drafting, Model }
    public enum FillPatternHostOrientation { ToView, ToHost, AsText }

    /// <summary>One family of parallel hatch lines: angle, origin, shift along and offset between lines, and dash segments.</summary>
    public class FillGrid
    {
        private List<double> segments = [];
        public FillGrid() { }
        public FillGrid(double angle, double offset) { Angle = angle; Offset = offset; }
        public double Angle { get; set; }
        public UV Origin { get; set; } = new(0, 0);
        public double Shift { get; set; }
        public double Offset { get; set; }
        public IList<double> GetSegments() => segments.ToList();
        public void SetSegments(IList<double> values) => segments = values.ToList();
    }

    public class FillPattern : IDisposable
    {
        private List<FillGrid> grids = [];
        public FillPattern() { }
        /// <summary>
        /// The orientation argument is ignored and not stored. Revit's FillPattern keeps it as its
        /// host orientation.
        /// </summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation) { Name = name; Target = target; }
        /// <summary>A simple hatch: one grid of lines at the angle, the spacing apart.</summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation, double angle, double spacing) : this(name, target, orientation) { grids.Add(new FillGrid(angle, spacing)); }
        public string Name { get; set; } = "";
        public FillPatternTarget Target { get; set; }
        public bool IsSolidFill => grids.Count == 0;
        public IList<FillGrid> GetFillGrids() => grids.ToList();
        public void SetFillGrids(IList<FillGrid> values) => grids = values.ToList();
        public void Dispose() { }
    }

    public class FillPatternElement : Element
    {
        private FillPattern pattern;
        public static FillPatternElement Create(Document document, FillPattern pattern) => document.AddElement(new FillPatternElement { Name = pattern.Name, pattern = pattern });
        /// <summary>
        /// The copy always gets ToHost orientation, whatever the pattern was built with. Revit
        /// returns the stored pattern's own orientation.
        /// </summary>
        public FillPattern GetFillPattern() { var copy = new FillPattern(pattern.Name, pattern.Target, FillPatternHostOrientation.ToHost); copy.SetFillGrids(pattern.GetFillGrids()); return copy; }
    }

    /// <summary>A unit of measure, named by its id.</summary>
    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters");
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length");
        public static class String
        {
            public static ForgeTypeId Text { get; } = new("autodesk.spec.string:text");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new("autodesk.parameter.group:identityData");
    }

    /// <summary>Internal lengths are feet.</summary>
    public static class UnitUtils
    {
        /// <summary>
        /// Every unit other than millimetres is treated as feet, with a factor of 1. Revit converts
        /// each unit by its own factor, so inches or metres would come out differently there.
        /// </summary>
        private static double Factor(ForgeTypeId unit) => unit.Equals(UnitTypeId.Millimeters) ? 304.8 : 1;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * Factor(unit);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / Factor(unit);
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum ElementTypeGroup { WallType, FloorType, WallSweepType, RevealType }
    public enum WallCrossSection { Vertical, SingleSlanted, Tapered }
    public enum AttachmentLocation { Top, Base }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
    public enum WallSweepType { Sweep, Reveal }
    public enum WallSide { Exterior, Interior }
    public enum DistanceMeasuredFrom { Base, Top }

    public class WallSweepInfo
    {
        public WallSweepInfo(WallSweepType type, bool vertical) { WallSweepType = type; IsVertical = vertical; }
        public WallSweepType WallSweepType { get; }
        public bool IsVertical { get; }
        public int Id { get; set; } = -1;
        public double WallOffset { get; set; }
        public bool CutsWall { get; set; }
        public bool IsCutByInserts { get; set; }
        public double Distance { get; set; }
        public double DefaultSetback { get; set; }
        public WallSide WallSide { get; set; }
        public DistanceMeasuredFrom DistanceMeasuredFrom { get; set; }
    }

    /// <summary>A sweep or reveal along a wall, of a profile type, kept with its settings.</summary>
    public class WallSweep : Element
    {
        private WallSweepInfo info;
        public ElementId HostId { get; private set; }
        public static bool WallAllowsWallSweep(Wall wall) => wall.WallType?.Kind == WallKind.Basic;
        public static WallSweep Create(Wall wall, ElementId wallSweepType, WallSweepInfo info) =>
            wall.Document.AddElement(new WallSweep { HostId = wall.Id, typeId = wallSweepType, info = info, LevelId = wall.LevelId });
        public WallSweepInfo GetWallSweepInfo() => info;
    }

    public enum AdaptivePointType { PlacementPoint, ShapeHandlePoint, ReferencePoint }

    public class ReferencePoint : Element
    {
        public XYZ Position { get; set; }
        internal AdaptivePointType? adaptive;
        internal int placementNumber;
    }

    public class ReferencePointArray : ItemArray<ReferencePoint>
    {
        public void Append(ReferencePoint point) => items.Add(point);
    }

    public class ReferenceArray : ItemArray<Reference>
    {
        public void Append(Reference reference) => items.Add(reference);
    }

    public class CurveByPoints : CurveElement { }

    public class Form : Element
    {
        internal Solid solid;
        public override GeometryElement get_Geometry(Options options) => Geometry(solid);
    }

    public static class AdaptiveComponentFamilyUtils
    {
        public static void MakeAdaptivePoint(Document family, ElementId pointId, AdaptivePointType type) => ((ReferencePoint)family.GetElement(pointId)).adaptive = type;
        public static void SetPlacementNumber(Document family, ElementId pointId, int number) => ((ReferencePoint)family.GetElement(pointId)).placementNumber = number;
        public static int GetNumberOfPlacementPoints(Family family) => family.placementPoints;
    }

    /// <summary>An adaptive component's instance carries one reference point for each of its family's placement points.</summary>
    public static class AdaptiveComponentInstanceUtils
    {
        public static bool IsAdaptiveFamilySymbol(FamilySymbol symbol) => symbol.Family?.placementPoints > 0;
        public static bool IsAdaptiveComponentInstance(FamilyInstance instance) => instance.placementPoints.Count > 0;

        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol symbol)
        {
            var instance = document.Create.NewFamilyInstance(XYZ.Zero, symbol, Structure.StructuralType.NonStructural);
            for (int i = 0; i < symbol.Family.placementPoints; i++) instance.placementPoints.Add(document.AddElement(new ReferencePoint { Position = XYZ.Zero }).Id);
            return instance;
        }

        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance instance) => instance.placementPoints.ToList();
        public static void SetInstanceFlipped(FamilyInstance instance, bool flipped) => instance.Flipped = flipped;
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public class Frame
    {
        public Frame(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
    }

    public class Opening : Element
    {
        public Element Host { get; internal set; }
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public class ProjectInfo : Element { }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, Section, Elevation, Drafting }

    public class ViewPlan : View { }

    public class ViewSection : View
    {
        /// <summary>
        /// The section box is ignored, so the view has no extent or orientation. Revit positions
        /// and sizes the section from that box.
        /// </summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) =>
            document.AddElement(new ViewSection { typeId = viewFamilyTypeId, ViewType = ViewType.Section });
    }

    public class ViewOrientation3D
    {
        internal readonly XYZ eye, up, forward;
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { eye = eyePosition; up = upDirection; forward = forwardDirection; }
    }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Realistic }
    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }

    public class ImageExportOptions
    {
        internal IList<ElementId> views = [];
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public int PixelSize { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public void SetViewsAndSheets(IList<ElementId> ids) => views = ids.ToList();
    }

    public class CopyPasteOptions : IDisposable
    {
        public IDuplicateTypeNamesHandler Handler { get; private set; }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
        public void Dispose() { }
    }

    public static class ElementTransformUtils
    {
        /// <summary>Copies of the elements, moved by the transform, added to the target document.</summary>
        public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document target, Transform transform, CopyPasteOptions options)
        {
            target.CheckModifiable();
            // The options and their duplicate-type-names handler are never consulted. Revit calls
            // the handler when copied types clash with names in the target.
            return ids.Select(id => target.Copy(source.GetElement(id), transform)).ToList();
        }

        public static void MoveElement(Document document, ElementId id, XYZ translation) => document.Move(document.GetElement(id), Transform.CreateTranslation(translation));

        public static bool RotateElement(Document document, ElementId id, Line axis, double angle)
        {
            var p = axis.GetEndPoint(0);
            var turn = Transform.CreateRotation(axis.Direction, angle);
            document.Move(document.GetElement(id), Transform.CreateTranslation(p).Multiply(turn).Multiply(Transform.CreateTranslation(-p)));
            return true;
        }
    }

    public class LinkLoadResult
    {
        public ElementId ElementId { get; internal set; }
    }

    /// <summary>A linked model, read from the documents saved in this session under the path.</summary>
    public class RevitLinkType : ElementType
    {
        internal Document linked;

        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            // Only documents saved earlier in this session under the same path can be linked; a
            // path to a file on disk throws. Revit loads the model from the file.
            var linked = Document.saved.TryGetValue(path.Path, out var saved) ? saved : throw new Exceptions.ArgumentException("The model cannot be found.");
            return new() { ElementId = document.AddElement(new RevitLinkType { Name = Path.GetFileNameWithoutExtension(path.Path), linked = linked }).Id };
        }
    }

    public class RevitLinkInstance : Element
    {
        internal Transform transform = Transform.Identity;
        public static RevitLinkInstance Create(Document document, ElementId typeId) => document.AddElement(new RevitLinkInstance { typeId = typeId });
        public Document GetLinkDocument() => (Document.GetElement(typeId) as RevitLinkType)?.linked;
        public Transform GetTotalTransform() => transform;
    }

    public class RevitLinkOptions
    {
        /// <summary>
        /// The relative flag is dropped. Revit records whether the link path is relative or
        /// absolute.
        /// </summary>
        public RevitLinkOptions(bool relative) { }
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new(path);
    }

    public class Definition
    {
        internal Definition(string name, ForgeTypeId dataType, Guid guid) { Name = name; DataType = dataType; GUID = guid; }
        public string Name { get; }
        public ForgeTypeId DataType { get; }
        public Guid GUID { get; }
        public ForgeTypeId GetDataType() => DataType;
    }

    public class ExternalDefinitionCreationOptions : IDisposable
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        public string Name { get; }
        public ForgeTypeId DataType { get; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = "";
        public void Dispose() { }
    }

    public class Definitions : ItemArray<Definition>
    {
        public Definition Create(ExternalDefinitionCreationOptions options) { var definition = new Definition(options.Name, options.DataType, options.GUID); items.Add(definition); return definition; }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new();
    }

    public class DefinitionGroups : ItemArray<DefinitionGroup>
    {
        public DefinitionGroup Create(string name) { var group = new DefinitionGroup(name); items.Add(group); return group; }
    }

    /// <summary>The shared parameter file, kept in memory for the session under its file name.</summary>
    public class DefinitionFile
    {
        internal static readonly Dictionary<string, DefinitionFile> files = [];
        public DefinitionGroups Groups { get; } = new();
    }

    public class CategorySet : ItemArray<Category>
    {
        public bool Insert(Category category) { if (items.Any(c => c.Id == category.Id)) return false; items.Add(category); return true; }
        public bool Contains(Category category) => items.Any(c => c.Id == category.Id);
    }

    public class Binding { }

    public class InstanceBinding : Binding
    {
        public InstanceBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }

    /// <summary>Which parameter definitions are bound to which categories in a document.</summary>
    public class BindingMap
    {
        private readonly Dictionary<Definition, Binding> bindings = [];
        public Binding this[Definition definition] => definition != null && bindings.TryGetValue(definition, out var binding) ? binding : null;
        /// <summary>
        /// The group argument is ignored. Revit places the bound parameter under that group.
        /// </summary>
        public bool Insert(Definition definition, Binding binding, ForgeTypeId group) { if (bindings.ContainsKey(definition)) return false; bindings[definition] = binding; return true; }
        public DefinitionBindingMapIterator ForwardIterator() => new(bindings.ToList());
        internal IEnumerable<Definition> Definitions => bindings.Keys;
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> items;
        private int index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { this.items = items; }
        public bool MoveNext() => ++index < items.Count;
        public Definition Key => items[index].Key;
        public object Current => items[index].Value;
    }

    public class SharedParameterElement : Element
    {
        internal Guid guid;
        public Definition GetDefinition() => Document.bindings.Definitions.First(d => d.GUID == guid);
        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.bindings.Definitions.Any(d => d.GUID == guid) ? new SharedParameterElement { guid = guid, Document = document } : null;
    }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) => document.AddElement(new DataStorage());
    }

    public interface IDuplicateTypeNamesHandler { DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args); }
    public enum DuplicateTypeAction { Abort, UseDestinationTypes }
    public class DuplicateTypeNamesHandlerArgs { }
    public enum ShellLayerType { Exterior, Interior }

    public class PlanarFace : Face
    {
        internal PlanarFace(List<XYZ> polygon) : base(polygon) { }
        public XYZ FaceNormal => ComputeNormal(new UV(0, 0));
        public XYZ Origin => points[0];
    }

    public class CylindricalFace : Face
    {
        internal CylindricalFace(List<XYZ> polygon) : base(polygon) { }
    }

    /// <summary>The types of walls and floors, which hold a compound structure.</summary>
    public class HostObjAttributes : ElementType
    {
        private protected CompoundStructure structure = new() { layers = { new(0.5, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId) } };
        public CompoundStructure GetCompoundStructure() => structure == null ? null : new() { layers = structure.layers.ToList(), shells = structure.shells };
        public void SetCompoundStructure(CompoundStructure value) { Document.CheckModifiable(); structure = new() { layers = value.layers.ToList(), shells = value.shells }; }
        public override ElementType Duplicate(string name) { var copy = (HostObjAttributes)base.Duplicate(name); copy.structure = GetCompoundStructure(); return copy; }
    }

    public static class HostObjectUtils
    {
        /// <summary>The wall's face on the given side, as a reference.</summary>
        public static IList<Reference> GetSideFaces(HostObject host, ShellLayerType side) => [new Reference(host)];
    }

    public class HostObject : Element { }

    public class CurtainGrid
    {
        /// <summary>
        /// This always gives an empty set. Revit returns the ids of the grid's panels.
        /// </summary>
        public ICollection<ElementId> GetPanelIds() => [];
    }

    /// <summary>Faces given as corner loops, built into solids (closed sets) or into meshes where they don't close.</summary>
    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId) { Vertices = outerLoopVertices.ToList(); MaterialId = materialId; }
        internal List<XYZ> Vertices { get; }
        internal ElementId MaterialId { get; }
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> objects;
        internal TessellatedShapeBuilderResult(List<GeometryObject> objects) { this.objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() => objects.ToList();
    }

    public class TessellatedShapeBuilder : IDisposable
    {
        private readonly List<List<Face>> sets = [];
        private TessellatedShapeBuilderResult result;
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        /// <summary>
        /// The isSolid flag is ignored. Build also ignores Target and Fallback and turns every face
        /// set into a Solid without checking that it closes, where Revit may return a mesh or fail.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid) => sets.Add([]);
        public void AddFace(TessellatedFace face) => sets[sets.Count - 1].Add(new Face(face.Vertices));
        public void CloseConnectedFaceSet() { }
        public void Build() => result = new(sets.Select(faces => (GeometryObject)new Solid(faces)).ToList());
        public TessellatedShapeBuilderResult GetBuildResult() => result;
        public void Dispose() { }
    }

    public enum BRepType { OpenShell, Solid, Void }
    public enum BRepBuilderOutcome { Failure, Success }

    public class BRepBuilderGeometryId
    {
        internal BRepBuilderGeometryId(int id) { Id = id; }
        internal int Id { get; }
    }

    public class BRepBuilderSurfaceGeometry : IDisposable
    {
        internal Plane plane;
        public static BRepBuilderSurfaceGeometry Create(Plane plane, BoundingBoxUV boundingBox) => new() { plane = plane };
        public void Dispose() { }
    }

    public class BRepBuilderEdgeGeometry : IDisposable
    {
        internal XYZ start, end;
        public static BRepBuilderEdgeGeometry Create(XYZ start, XYZ end) => new() { start = start, end = end };
        public void Dispose() { }
    }

    /// <summary>Faces bounded by loops of straight edges, each loop giving one polygon face of the solid.</summary>
    public class BRepBuilder : IDisposable
    {
        private readonly List<BRepBuilderEdgeGeometry> edges = [];
        private readonly Dictionary<int, List<XYZ>> loops = [];
        private readonly Dictionary<int, int> loopFace = [];
        private int next;
        /// <summary>
        /// The BRep type is ignored. SetAllowShortEdges, SetFaceMaterialId, FinishLoop and
        /// FinishFace also do nothing here.
        /// </summary>
        public BRepBuilder(BRepType type) { }
        public void SetAllowShortEdges() { }
        public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surface, bool reversed) => new(next++);
        public void SetFaceMaterialId(BRepBuilderGeometryId face, ElementId material) { }
        public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId face) { var id = next++; loops[id] = []; loopFace[id] = face.Id; return new(id); }
        public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edge) { edges.Add(edge); return new(-edges.Count); }
        public void AddCoEdge(BRepBuilderGeometryId loop, BRepBuilderGeometryId edge, bool reversed) { var e = edges[-edge.Id - 1]; loops[loop.Id].Add(reversed ? e.end : e.start); }
        public void FinishLoop(BRepBuilderGeometryId loop) { }
        public void FinishFace(BRepBuilderGeometryId face) { }
        /// <summary>
        /// This reports success whenever any loop was added. Revit validates the topology and can
        /// fail on open or inconsistent loops.
        /// </summary>
        public BRepBuilderOutcome Finish() => loops.Count > 0 ? BRepBuilderOutcome.Success : BRepBuilderOutcome.Failure;
        /// <summary>
        /// Each loop with at least three corners becomes one flat face. Face surfaces, reversal
        /// flags and inner loops play no part, unlike Revit, which builds faces on their surfaces
        /// with holes.
        /// </summary>
        public Solid GetResult() => new(loops.Values.Where(l => l.Count >= 3).Select(l => new Face(l)));
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid schemaId;
        public ExtensibleStorageFilter(Guid schemaId) { this.schemaId = schemaId; }
        internal override bool Passes(Element element) => element.entities.ContainsKey(schemaId);
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance, Structural, Thermal }

    public class AssetProperty
    {
        internal Asset connected;
        public string Name { get; internal set; }
        public Asset GetSingleConnectedAsset() => connected;
        /// <summary>
        /// The connected asset starts empty and named by the schema id. Revit creates it with that
        /// schema's properties.
        /// </summary>
        public void AddConnectedAsset(string schemaId) => connected = new Asset { Name = schemaId };
        public void RemoveConnectedAsset() => connected = null;
    }

    public class AssetPropertyString : AssetProperty { public string Value { get; set; } = ""; }
    public class AssetPropertyDouble : AssetProperty { public double Value { get; set; } }
    public class AssetPropertyBoolean : AssetProperty { public bool Value { get; set; } }

    public class AssetPropertyDistance : AssetProperty
    {
        public double Value { get; set; }
        /// <summary>
        /// This always reports millimetres. Revit gives the unit the property is actually stored
        /// in.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Millimeters;
    }

    /// <summary>A rendering asset: named properties, made when first asked for.</summary>
    public class Asset : AssetProperty
    {
        private readonly Dictionary<string, AssetProperty> properties = [];
        public AssetProperty FindByName(string name) => properties.TryGetValue(name, out var property) ? property : null;
        internal void Add(AssetProperty property) => properties[property.Name] = property;
    }

    public static class Generic
    {
        public const string GenericDiffuse = "generic_diffuse";
        public const string GenericDiffuseImageFade = "generic_diffuse_image_fade";
    }

    public static class UnifiedBitmap
    {
        public const string UnifiedbitmapBitmap = "unifiedbitmap_Bitmap";
        public const string TextureRealWorldScaleX = "texture_RealWorldScaleX";
        public const string TextureRealWorldScaleY = "texture_RealWorldScaleY";
        public const string TextureScaleLock = "texture_ScaleLock";
        public const string TextureURepeat = "texture_URepeat";
        public const string TextureVRepeat = "texture_VRepeat";
    }

    /// <summary>Edits an appearance asset element's asset inside a transaction.</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document document;
        private AppearanceAssetElement element;
        public AppearanceAssetEditScope(Document document) { this.document = document; }
        /// <summary>
        /// This hands back the stored asset itself, so edits take effect at once. Revit gives an
        /// editable copy whose changes apply only on Commit and are discarded if the scope is
        /// disposed first.
        /// </summary>
        public Asset Start(ElementId assetElementId) { element = (AppearanceAssetElement)document.GetElement(assetElementId); return element.GetRenderingAsset(); }
        public void Commit(bool updateRenderingAssets) { }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly List<ElementId> added, modified;
        public DocumentChangedEventArgs(Document document, IEnumerable<ElementId> added, IEnumerable<ElementId> modified) { this.document = document; this.added = added.ToList(); this.modified = modified.ToList(); }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added;
        public ICollection<ElementId> GetModifiedElementIds() => modified;
    }
}
