/*
 * Stand-in for the Revit API's application services, element creation, updaters, failures and
 * events: what the add-ins call on them, doing its plain work. As in Revit, a committed transaction
 * runs the registered updaters whose triggers its added and changed elements meet, and then raises
 * DocumentChanged.
 */
namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        /// <summary>
        /// Always gives this fixed text, whereas Revit gives the version of the running program.
        /// </summary>
        public string VersionNumber => "2026";
        public Creation.Application Create { get; } = new();
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The shared parameter file named by SharedParametersFilename, kept for the session; null when none is named.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) ? null : DefinitionFile.files.TryGetValue(SharedParametersFilename, out var file) ? file : DefinitionFile.files[SharedParametersFilename] = new DefinitionFile();

        /// <summary>The appearance assets of the material library: the generic one, with a diffuse colour.</summary>
        public IList<DB.Visual.Asset> GetAssets(DB.Visual.AssetType type)
        {
            // The asset type is ignored and this one generic asset is the only result, whereas
            // Revit returns the library's assets of the requested type.
            var generic = new DB.Visual.Asset { Name = "Generic" };
            generic.Add(new DB.Visual.AssetPropertyDouble { Name = DB.Visual.Generic.GenericDiffuse });
            return [generic];
        }

        /// <summary>
        /// The template is not read, so the new document starts empty; Revit builds the project
        /// from the template's contents.
        /// </summary>
        public Document NewProjectDocument(string templateFileName) => new() { Application = this, Title = System.IO.Path.GetFileNameWithoutExtension(templateFileName) };
        public double ShortCurveTolerance => 1.0 / 256;

        /// <summary>An empty family document named after its template.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            var document = new Document { IsFamilyDocument = true, Application = this, Title = System.IO.Path.GetFileNameWithoutExtension(templateFileName) };
            // The category is always Generic Model because the template is not read, whereas Revit
            // takes the family's category and contents from the template.
            document.OwnerFamily = new Family { Document = document, Name = document.Title, FamilyCategory = new(BuiltInCategory.OST_GenericModel) };
            return document;
        }
    }

    public class ControlledApplication
    {
        public event EventHandler<DB.Events.DocumentOpenedEventArgs> DocumentOpened;
        /// <summary>Raised after each committed transaction of any document of the session, whichever object the add-in subscribes through.</summary>
        public event EventHandler<DB.Events.DocumentChangedEventArgs> DocumentChanged { add => documentChanged += value; remove => documentChanged -= value; }
        private static EventHandler<DB.Events.DocumentChangedEventArgs> documentChanged;
        internal static void RaiseDocumentChanged(Document document, List<ElementId> added, List<ElementId> modified) =>
            documentChanged?.Invoke(document.Application, new(document, added, modified));
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new(categories);
    }

    public class Document
    {
        private protected readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane) => document.AddElement(new ModelCurve(curve, sketchPlane));
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) => document.NewOpening(wall, pntStart, pntEnd);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, DB.Structure.StructuralType structuralType)
        {
            // The structural type has no effect in this stub, and the host is only stored, whereas
            // Revit uses both to place and attach the instance.
            var instance = NewFamilyInstance(location, symbol, structuralType);
            instance.Host = host;
            instance.LevelId = level?.Id ?? ElementId.InvalidElementId;
            return instance;
        }
        /// <summary>
        /// The view is ignored, so the curve belongs to no view here; in Revit a detail curve is
        /// owned by the view it is drawn in.
        /// </summary>
        public DetailCurve NewDetailCurve(View view, Curve curve) => document.AddElement(new DetailCurve(curve));

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, DB.Structure.StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            return document.AddElement(new FamilyInstance { Symbol = symbol, Point = location, Category = symbol.Category, typeId = symbol.Id });
        }
    }

    public class FamilyItemFactory : Document
    {
        internal FamilyItemFactory(DB.Document document) : base(document) { }

        /// <summary>The profile's first loop extruded along the sketch plane's normal from 0 to end.</summary>
        public ReferencePoint NewReferencePoint(XYZ position) => document.AddElement(new ReferencePoint { Position = position });

        public CurveByPoints NewCurveByPoints(ReferencePointArray points)
        {
            var p = points.ToList();
            // Only the first and last points are used, giving a straight line, where Revit draws a
            // curve through every reference point.
            var line = Line.CreateBound(p[0].Position, p[p.Count - 1].Position);
            var element = document.AddElement(new CurveByPoints { GeometryCurve = line });
            line.Reference = new Reference(element);
            return element;
        }

        /// <summary>A form capping the closed profile: a thin slab on its polygon.</summary>
        public Form NewFormByCap(bool isSolid, ReferenceArray profile)
        {
            var loop = new CurveLoop();
            foreach (var curve in document.Elements.OfType<CurveByPoints>().Where(c => profile.Any(r => r.ElementId == c.Id))) loop.Append(curve.GeometryCurve);
            var polygon = GeometryCreationUtilities.Polygon(loop);
            // The isSolid flag is ignored and the result is always a slab 0.01 thick, whereas
            // Revit makes a void form when isSolid is false.
            return document.AddElement(new Form { solid = GeometryCreationUtilities.Join([polygon, polygon.Select(p => p + XYZ.BasisZ * 0.01).ToList()]) });
        }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            var loop = new CurveLoop();
            // Only the first loop is read and isSolid is ignored, whereas Revit cuts inner loops
            // out of the profile and makes a void extrusion when isSolid is false.
            foreach (var curve in profile.First()) loop.Append(curve);
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry([loop], sketchPlane.GetPlane().Normal, end);
            return document.AddElement(new Extrusion { solid = solid });
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(Guid value) { Value = value; }
        public Guid Value { get; }
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid updaterGuid) { AddInId = addInId; Guid = updaterGuid; }
        public AddInId AddInId { get; }
        public Guid Guid { get; }
    }

    public enum ChangePriority { Views, Annotations, InteriorWalls, MEPCalculations, GridsLevelsReferencePlanes, FloorsRoofsStructuralWalls, DoorsOpeningsWindows, MEPAccessoriesFittingsSegmentsWires, MEPFixtures, MEPSystems, RoomsSpacesZones, Structure, Rebar }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public class UpdaterData
    {
        private readonly Document document;
        private readonly List<ElementId> added, modified;
        public UpdaterData(Document document, IEnumerable<ElementId> added, IEnumerable<ElementId> modified) { this.document = document; this.added = added.ToList(); this.modified = modified.ToList(); }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added;
        public ICollection<ElementId> GetModifiedElementIds() => modified;
    }

    /// <summary>The updaters registered in the session, each with the triggers added for it.</summary>
    public static class UpdaterRegistry
    {
        private static readonly Dictionary<Guid, (IUpdater Updater, List<(ElementFilter Filter, ChangeType Change)> Triggers)> registered = [];
        public static bool RegisterUpdater(IUpdater updater, bool isOptional)
        {
            var id = updater.GetUpdaterId().Guid;
            if (registered.ContainsKey(id)) throw new Exceptions.ArgumentException("The updater is already registered.");
            registered[id] = (updater, []);
            return true;
        }
        public static bool IsUpdaterRegistered(UpdaterId id) => registered.ContainsKey(id.Guid);
        public static void UnregisterUpdater(UpdaterId id) => registered.Remove(id.Guid);
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) => registered[id.Guid].Triggers.Add((filter, change));

        /// <summary>Runs each updater on the added and changed elements that its triggers take; one that throws is reported and the others still run.</summary>
        internal static void Run(Document document, List<ElementId> added, List<ElementId> modified)
        {
            // Updaters run in registration order whatever their ChangePriority, whereas Revit
            // orders them by priority.
            foreach (var (updater, triggers) in registered.Values.ToList())
            {
                // Deletion triggers never fire and UpdaterData carries no deleted ids here,
                // whereas Revit also reports deleted elements to updaters.
                bool Fires(ElementId id, bool addition) => triggers.Any(t => t.Change.Added == addition && !t.Change.Deleted && t.Filter.Passes(document.GetElement(id)));
                var data = new UpdaterData(document, added.Where(id => Fires(id, true)), modified.Where(id => Fires(id, false)));
                if (data.GetAddedElementIds().Count + data.GetModifiedElementIds().Count == 0) continue;
                try { updater.Execute(data); }
                catch (Exception ex) { Console.WriteLine("Updater " + updater.GetUpdaterName() + " failed: " + ex.Message); }
            }
        }
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public class FailureDefinition
    {
        private static readonly Dictionary<Guid, FailureDefinition> defined = [];
        public FailureSeverity Severity { get; private set; }
        public string Description { get; private set; }
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString) =>
            defined.TryGetValue(id.Guid, out var existing) ? existing : defined[id.Guid] = new FailureDefinition { Severity = severity, Description = messageString };
    }

    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        public FailureDefinitionId Id { get; }
        public ElementId FailingElement { get; private set; } = ElementId.InvalidElementId;
        public FailureMessage SetFailingElement(ElementId id) { FailingElement = id; return this; }
    }

    public enum RevitAPIEventStatus { Cancelled = -2, Failed = -1, Succeeded = 0 }

    public enum CurveIntersectResultOption { Simple, Detailed }

    public class CurveOverlapPoint
    {
        internal CurveOverlapPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public class CurveIntersectResult : IDisposable
    {
        internal readonly List<CurveOverlapPoint> overlaps = [];
        public SetComparisonResult Result { get; internal set; }
        public IList<CurveOverlapPoint> GetOverlaps() => overlaps.ToList();
        public void Dispose() { }
    }

    public partial class Curve
    {
        /// <summary>The points where the two curves' tessellations cross or touch.</summary>
        public CurveIntersectResult Intersect(Curve other, CurveIntersectResultOption option)
        {
            var result = new CurveIntersectResult();
            // The test works on tessellations, so points on curved parts are approximate and the
            // option is ignored; segments that run parallel give no point, so curves that overlap
            // along a stretch come out Disjoint, where Revit reports such overlaps.
            IList<XYZ> a = Tessellate(), b = other.Tessellate();
            for (int i = 0; i + 1 < a.Count; i++)
                for (int j = 0; j + 1 < b.Count; j++)
                    if (Closest(a[i], a[i + 1], b[j], b[j + 1]) is XYZ hit && !result.overlaps.Any(o => o.Point.IsAlmostEqualTo(hit)))
                        result.overlaps.Add(new CurveOverlapPoint(hit));
            result.Result = result.overlaps.Count == 0 ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap;
            return result;
        }

        private static XYZ Closest(XYZ p, XYZ q, XYZ r, XYZ s)
        {
            XYZ d1 = q - p, d2 = s - r, w = p - r;
            double a = d1.DotProduct(d1), b = d1.DotProduct(d2), c = d2.DotProduct(d2), d = d1.DotProduct(w), e = d2.DotProduct(w), den = a * c - b * b;
            if (den < 1e-12) return null;
            double t = (b * e - c * d) / den, u = (a * e - b * d) / den;
            if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return null;
            XYZ one = p + d1 * t, two = r + d2 * u;
            return one.DistanceTo(two) < 1e-6 ? one : null;
        }
    }

    /// <summary>An elliptical arc: Center + XRadius cos t XDirection + YRadius sin t YDirection.</summary>
    public class Ellipse : Curve
    {
        public XYZ Center { get; private set; }
        public double RadiusX { get; private set; }
        public double RadiusY { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        /// <summary>
        /// Measured along the tessellation, so it is shorter than the exact arc length that Revit
        /// gives.
        /// </summary>
        public override double Length { get { var p = Tessellate(); return p.Zip(p.Skip(1), (x, y) => x.DistanceTo(y)).Sum(); } }

        public static Curve CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double startParameter, double endParameter) =>
            new Ellipse { Center = center, RadiusX = xRadius, RadiusY = yRadius, XDirection = xAxis.Normalize(), YDirection = yAxis.Normalize(), start = startParameter, end = endParameter };

        private protected override XYZ PointAt(double raw) => Center + XDirection * (RadiusX * Math.Cos(raw)) + YDirection * (RadiusY * Math.Sin(raw));
        private protected override XYZ TangentAt(double raw) => YDirection * (RadiusY * Math.Cos(raw)) - XDirection * (RadiusX * Math.Sin(raw));
        private protected override XYZ SecondDerivativeAt(double raw) => -(XDirection * (RadiusX * Math.Cos(raw)) + YDirection * (RadiusY * Math.Sin(raw)));
        private protected override Curve Copy() => (Ellipse)MemberwiseClone();
        public override Curve CreateTransformed(Transform transform) => CreateCurve(transform.OfPoint(Center), RadiusX, RadiusY, transform.OfVector(XDirection), transform.OfVector(YDirection), start, end);
        public override Curve CreateReversed() => CreateCurve(Center, RadiusX, RadiusY, XDirection, -YDirection, -end, -start);
        public override Curve CreateOffset(double distance, XYZ referenceVector) =>
            CreateCurve(Center, RadiusX + (XDirection.CrossProduct(YDirection).DotProduct(referenceVector) >= 0 ? distance : -distance), RadiusY + (XDirection.CrossProduct(YDirection).DotProduct(referenceVector) >= 0 ? distance : -distance), XDirection, YDirection, start, end);
    }

    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document) { Document = document; }
        public Document Document { get; }
        /// <summary>
        /// Always Succeeded in this stub, whereas Revit reports opens that fail or are cancelled.
        /// </summary>
        public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
