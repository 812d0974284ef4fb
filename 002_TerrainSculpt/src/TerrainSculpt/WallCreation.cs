/*
 * Creates railing elements along the given curves from display settings and tags each new element
 * with stored values. Both steps share one transaction group, so they form a single undo step or
 * are rolled back together.
 */
using System.Collections.Generic;
using App.Railings;
using Autodesk.Revit.DB;
using Messages = Localization.Messages;

namespace TerrainSculpt;

internal static class WallCreation
{
    internal static List<ElementId> CreateWalls(Document document, List<Curve> curves, DisplaySettings settings, ElementId typeId, ElementId levelId)
    {
        // When Bottom is set, the height is taken off the vertical offset: a vertical of 500 with
        // a height of 200 gives 300. Otherwise the vertical passes through unchanged.
        var slope = new SlopeSettings
        {
            Kind = Messages.eS() + settings.Kind,
            Profile = settings.Profile,
            Width = settings.Width,
            Height = settings.Height,
            Offset = settings.Offset,
            Vertical = settings.Vertical - (settings.Bottom ? settings.Height : 0d)
        };
        using (var group = new TransactionGroup(document, Messages.es()))
        {
            group.Start();
            try
            {
                List<ElementId> ids = RailingFactory.CreateRailings(document, curves, slope, typeId, levelId);
                using (var transaction = new Transaction(document, Messages.eT()))
                {
                    transaction.Start();
                    foreach (ElementId id in ids)
                    {
                        Element element = document.GetElement(id);
                        StorageSchema.StoreValues(element, element.UniqueId, Messages.et());
                    }
                    transaction.Commit();
                }
                // Assimilate merges the inner transactions into one undo entry. Any exception
                // rolls back everything, including railings already created, and is then rethrown.
                group.Assimilate();
                return ids;
            }
            catch
            {
                group.RollBack();
                throw;
            }
        }
    }
}
