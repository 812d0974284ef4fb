/*
 * Maps a model point into the elevation reference chosen in the grid settings, so heights are
 * shown and typed relative to it: the internal origin (the first choice) leaves Z as it is, the
 * other two measure Z from the project base point or the survey point. Only Z changes, by a
 * constant for the document, which FormatMm and ParseMm rely on.
 */
using Autodesk.Revit.DB;

namespace TerrainSculpt;

internal static class ElevationReference
{
    internal static XYZ ToReference(Document document, XYZ point, string reference)
    {
        var origin = reference == Localization.Messages.cF() ? BasePoint.GetProjectBasePoint(document).Position
            : reference == Localization.Messages.cf() ? BasePoint.GetSurveyPoint(document).Position
            : XYZ.Zero;
        return new XYZ(point.X, point.Y, point.Z - origin.Z);
    }
}
