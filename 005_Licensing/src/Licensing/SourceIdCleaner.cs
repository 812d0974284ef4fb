/*
 * Cleans the source ids of walls, which CleanIdsCommand runs and the first commit calls (as E.A)
 * but does not hold: with replace, each wall's id is put back to the last one committed, undoing
 * local edits of the mark; otherwise the mark is cleared, as for copies that should get new ids.
 * One row per wall; the run is committed when any wall changed.
 */
using Autodesk.Revit.DB;

namespace Licensing;

internal static class SourceIdCleaner
{
    internal static Report Clean(Document document, IList<Wall> walls, bool replace) =>
        WallConverter.EachWall(document, Resources.Messages.cK(), walls, (wall, row) =>
        {
            row.DestinationId = wall.Id.Value;
            row.SourceValue = SourceIdStore.RestoreSourceId(wall, replace);
        });
}
