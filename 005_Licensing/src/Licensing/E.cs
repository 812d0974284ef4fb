/*
 * Cleans the source ids of walls, which CleanIdsCommand runs and the first commit calls (as E.A)
 * but does not hold: with replace, each wall's id is put back to the last one committed, undoing
 * local edits of the mark; otherwise the mark is cleared, as for copies that should get new ids.
 * One row per wall; the run is committed when any wall changed.
 */
using Autodesk.Revit.DB;

namespace Licensing;

internal static class E
{
    internal static Report A(Document document, IList<Wall> walls, bool replace)
    {
        var report = new Report { HostProject = document.Title };
        using var transaction = new Transaction(document, Resources.Messages.cK());
        transaction.Start();
        foreach (var wall in walls)
        {
            var row = new ResultRow { SourceId = wall.Id.Value, SourceUniqueId = wall.UniqueId, SourceFile = document.Title, SourceType = wall.WallType?.Name, DestinationId = wall.Id.Value };
            try { row.SourceValue = SourceIdStore.RestoreSourceId(wall, replace); row.Status = Resources.Messages.DD(); }
            catch (Exception ex) { row.Status = Resources.Messages.DA(); row.Details = ex.Message; }
            report.Results.Add(row);
        }
        report.Committed = report.Results.Any(row => row.Status != Resources.Messages.DA()) && transaction.Commit() == TransactionStatus.Committed;
        return report;
    }
}
