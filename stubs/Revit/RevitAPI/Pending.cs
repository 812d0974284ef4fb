/*
 * Revit API types that the Landscape add-in (002_TerrainSculpt) names and whose members are not written
 * into this stand-in yet; the add-in is not in the build until they are.
 */
namespace Autodesk.Revit.DB {
  public class TransactionGroup {}
  public class SubTransaction {}
  public class FailureMessage {}
  public class FilteredElementCollector {}
  public class UpdaterRegistry {}
  public class SolidUtils {}
  public class LocationCurve {}
  public class WallUtils {}
  public class IntersectionResultArray {}
  public class CurveElement {}
  public class FamilyInstance {}
  public class ElementClassFilter {}
  public class LogicalOrFilter {}
  public class GeometryInstance {}
  public class GeometryCreationUtilities {}
  public class View3D {}
  public class InstanceVoidCutUtils {}
  public class SlabShapeCrease {}
  public class Sketch {}
  public class SketchEditScope {}
  public class Parameter {}
  public class CurveArray {}
  public class CurveArrArray {}
  public class EdgeArray {}
  public class BooleanOperationsUtils {}
  public class JoinGeometryUtils {}
  public class FreeFormElement {}
  public class SolidOptions {}
  public class SolidCurveIntersectionOptions {}
  public class SolidCurveIntersection {}
  public class OverrideGraphicSettings {}
  public class MeshTriangle {}
  public class Mesh {}
  public class FamilyType {}
  public class CompoundStructure {}
  public class CompoundStructureLayer {}
  public class Color {}
  public class Solid {}
  public class Face {}
  public class PlanarFace {}
  public class Edge {}
  public class Wall {}
  public class Floor {}
  public class FloorType {}
  public class FamilySymbol {}
  public class Family {}
  public class View {}
  public class ModelCurve {}
  public class SlabShapeEditor {}
  public class SlabShapeVertex {}
  public class UpdaterId {}
  public class UpdaterData {}
  public class AddInId {}
  public class DirectShape {}
  public class FailureDefinitionId {}
  public class Toposolid {}
  public class WallType {}
  public class SketchPlane {}
}
namespace Autodesk.Revit.DB {
  public enum ViewType {}
  public enum SlabShapeVertexType {}
  public enum WallKind {}
  public enum BuiltInCategory {}
  public enum CurveIntersectResultOption {}
  public enum JoinType {}
  public enum BuiltInParameter {}
  public enum ChangePriority {}
  public enum CurveOverlapPoint {}
  public enum ViewDetailLevel {}
}
namespace Autodesk.Revit.DB {
  public interface IUpdater {}
}
namespace Autodesk.Revit.DB.ExtensibleStorage {
}
namespace Autodesk.Revit.DB.ExtensibleStorage {
}
namespace Autodesk.Revit.DB.Architecture {
  public enum BreakCornerCondition {}
}
namespace Autodesk.Revit.DB.Architecture {
  public class NonContinuousRailStructure {}
  public class NonContinuousRailInfo {}
  public class PostPattern {}
  public class BalusterPattern {}
  public class BalusterInfo {}
  public class HandRailType {}
  public class TopRailType {}
  public class Railing {}
  public class RailingType {}
  public class ContinuousRailType {}
}
namespace Autodesk.Revit.DB.Events {
  public class DocumentOpenedEventArgs {}
}
namespace Autodesk.Revit.DB.Structure {
  public enum StructuralType {}
}
