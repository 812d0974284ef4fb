/*
 * Re-hosts railings that belong to given walls, and previews railing solids without keeping them.
 * ReattachRailings selects railings hosted on one of the walls whose stored owner key matches that
 * wall's unique id. In one transaction it detaches each of them, sets a copy of its old path,
 * restores the host and writes back a parameter value saved beforehand. GetRailingSolids creates
 * railings inside a transaction group, copies their solids and rolls the group back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TerrainSculpt;
using Messages = Localization.Messages;

namespace App.Railings;

internal static class KerbOperations
{
    /// <summary>
    /// Parameter read before re-hosting and written back afterwards.
    /// </summary>
    private const BuiltInParameter LengthParameter = (BuiltInParameter)(-1008621);

    internal static void ReattachRailings(Document document, IEnumerable<Wall> walls)
    {
        var owners = walls.ToDictionary(w => w.Id, w => w.UniqueId);
        // Both the host id and the stored owner key must match one of the given walls.
        var hosts = new FilteredElementCollector(document).OfClass(typeof(Railing)).Cast<Railing>().Where(r => owners.TryGetValue(r.HostId, out var id) && StorageSchema.ReadValue(r, Messages.OwnerKey()) == id).ToList();
        // No transaction is opened when no railing matches.
        if (hosts.Count == 0) return;
        using var transaction = new Transaction(document, Messages.BoundaryReproject());
        _ = transaction.Start();
        FailureHandling.Enable(transaction);
        foreach (var host in hosts) {
            var length = host.get_Parameter(LengthParameter);
            // Throwing here leaves the transaction uncommitted, and disposing it rolls back
            // railings already processed.
            if (length is null || length.IsReadOnly) throw new InvalidOperationException(Messages.ReprojectLength());
            var value = length.AsDouble();
            var hostId = host.HostId;
            var path = new CurveLoop();
            // The path is copied before RemoveHost, so the railing can be given the same curves
            // afterwards.
            foreach (var item in host.GetPath()) _ = path.Append(item.Clone());
            _ = host.RemoveHost();
            // Each step is regenerated before the next one, so SetPath and the restored host act
            // on an updated model.
            _ = document.Regenerate();
            _ = host.SetPath(path);
            _ = document.Regenerate();
            host.HostId = hostId;
            _ = document.Regenerate();
            _ = length.Set(value);
        }
        _ = document.Regenerate();
        if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Messages.ReprojectCommit());
    }

    internal static List<Solid> GetRailingSolids(Document document, List<Wall> walls, RailingSettings options) {
        using var group = new TransactionGroup(document, Messages.BoundaryValidate());
        _ = group.Start();
        try {
            // The solids are cloned and materialized by ToList before the rollback in finally
            // deletes the created railings.
            return LandscapeBuilder.CreateRailings(document, walls, options, null).SelectMany(id => SolidExtractor.CollectSolids(document.GetElement(id).get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }))).Select(SolidUtils.Clone).ToList();
        } finally { group.RollBack(); }
    }
}
