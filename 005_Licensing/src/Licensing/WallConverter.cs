/*
 * The walls exchange itself, which the connector bridge runs and the first commit calls but does
 * not hold: in one transaction it gives each wall the target wall type (unless the original is
 * kept) and writes its source id, and reports one row per wall. A wall that fails is reported and
 * the others go on; the run is committed when any wall changed.
 */
using Autodesk.Revit.DB;
using Velrivia.WallsExchange;

namespace Licensing;

internal static class WallConverter
{
    internal static Report Convert(Document document, IList<Wall> walls, WallType? target, bool keepOriginal, SourceIdOptions ids)
    {
        var report = EachWall(document, Resources.Messages.OX(), walls, (wall, row) =>
        {
            row.Category = wall.WallType.Kind.ToString();
            if (!keepOriginal) wall.ChangeTypeId(target!.Id);
            row.SourceValue = SourceIdStore.AssignSourceId(wall, wall.Id.Value, document.Title, ids);
            row.TargetType = wall.WallType.Name;
            row.DestinationId = wall.Id.Value;
        }, () => { if (ids.Enabled) SourceIdStore.EnsureSharedParameter(document); });
        CommandValidator.Last = report;
        return report;
    }

    /// <summary>
    /// Runs the change on each wall in one transaction, after prepare, and reports a row per wall:
    /// DD when it changed, DA with the reason when it threw. The transaction is committed when any
    /// wall changed.
    /// </summary>
    internal static Report EachWall(Document document, string name, IEnumerable<Wall> walls, Action<Wall, ResultRow> change, Action? prepare = null)
    {
        var report = new Report { HostProject = document.Title };
        using var transaction = new Transaction(document, name);
        transaction.Start();
        prepare?.Invoke();
        foreach (var wall in walls)
        {
            var row = new ResultRow { SourceId = wall.Id.Value, SourceUniqueId = wall.UniqueId, SourceFile = document.Title, SourceType = wall.WallType?.Name };
            try { change(wall, row); row.Status = Resources.Messages.DD(); }
            catch (Exception ex) { row.Status = Resources.Messages.DA(); row.Details = ex.Message; }
            report.Results.Add(row);
        }
        report.Committed = report.Results.Any(row => row.Status != Resources.Messages.DA()) && transaction.Commit() == TransactionStatus.Committed;
        return report;
    }
}
