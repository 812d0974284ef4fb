/*
 * Revit API types that the Landscape add-in (002_TerrainSculpt) names and whose members are not written
 * into this stand-in yet; the add-in is not in the build until they are.
 */
namespace Autodesk.Revit.UI {
  public class ExternalEvent {}
  public class UIView {}
}
namespace Autodesk.Revit.UI {
  public interface IExternalEventHandler {}
}
namespace Autodesk.Revit.UI.Selection {
  public interface ISelectionFilter {}
}
namespace Autodesk.Revit.UI.Selection {
  public enum ObjectType {}
  public enum ObjectSnapTypes {}
}
