/*
 * Registers an updater that runs inside Revit transactions when walls or family instances change,
 * and maps those changes to the walls they touch. For each stored design, it either rebuilds the
 * cladding of a touched host wall or, if the host wall no longer resolves, deletes the design's
 * brick shapes and the element holding the design. A rebuild error is posted as a failure on the
 * wall, so the other designs are still processed.
 */
using System;
using System.Linq;
using Velrivia.WallsExchange;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
namespace Licensing;
/// <summary>Rebuilds masonry cladding when its host wall or elements cutting it change, and removes designs whose wall is gone.</summary>
internal sealed class MasonryUpdater(AddInId app) : IUpdater
{
    static readonly Guid Id = new(Resources.Messages.fN());
    internal static readonly FailureDefinitionId Failure = new(new(Resources.Messages.fn()));
    readonly UpdaterId updater = new(app, Id);
    /// <summary>
    /// Static, so it is shared by every instance; it is set while the designs are processed so that
    /// a nested call to Execute returns at once.
    /// </summary>
    static bool running;
    internal static void Register(UIControlledApplication application)
    {
        var instance = new MasonryUpdater(application.ActiveAddInId);
        // Registration is skipped if the updater is already registered, so the failure definition
        // is only created on the first call.
        if (UpdaterRegistry.IsUpdaterRegistered(instance.updater)) return;
        FailureDefinition.CreateFailureDefinition(Failure, FailureSeverity.Error, Resources.Messages.fl());
        UpdaterRegistry.RegisterUpdater(instance, true);
        // Walls fire on geometry change and deletion, and family instances on geometry change,
        // addition and deletion; deleted ids are never read, because a deletion is found when a
        // design's host no longer resolves.
        UpdaterRegistry.AddTrigger(instance.updater, new ElementClassFilter(typeof(Wall)), Element.GetChangeTypeGeometry());
        UpdaterRegistry.AddTrigger(instance.updater, new ElementClassFilter(typeof(FamilyInstance)), Element.GetChangeTypeGeometry());
        UpdaterRegistry.AddTrigger(instance.updater, new ElementClassFilter(typeof(FamilyInstance)), Element.GetChangeTypeElementAddition());
        UpdaterRegistry.AddTrigger(instance.updater, new ElementClassFilter(typeof(FamilyInstance)), Element.GetChangeTypeElementDeletion());
        UpdaterRegistry.AddTrigger(instance.updater, new ElementClassFilter(typeof(Wall)), Element.GetChangeTypeElementDeletion());
    }
    public void Execute(UpdaterData data)
    {
        if (running) return;
        var doc = data.GetDocument();
        var designs = MasonryHelper.LoadDesigns(doc);
        // This returns before the running flag is set, so nothing needs resetting when no designs
        // are stored or the licensing check refuses automatic rebuilds.
        if (designs.Count == 0 || !Velrivia.WallsExchange.Licensing.AutomaticAllowed()) return;
        running = true;
        try
        {
            var changed = data.GetModifiedElementIds().Concat(data.GetAddedElementIds()).ToHashSet();
            var wallIds = changed.Where(id => doc.GetElement(id) is Wall).ToHashSet();
            foreach (var id in changed)
                if (doc.GetElement(id) is FamilyInstance instance)
                {
                    // A hosted instance marks its host wall, and a cutting void instance marks
                    // every element it cuts; ids that are not walls do no harm, because they are
                    // only compared with host wall ids.
                    if (instance.Host is Wall instanceHost) wallIds.Add(instanceHost.Id);
                    if (InstanceVoidCutUtils.IsVoidInstanceCuttingElement(instance))
                        foreach (var cutId in InstanceVoidCutUtils.GetElementsBeingCut(instance)) wallIds.Add(cutId);
                }
            foreach (var entry in designs)
            {
                // Item1 is the element storing the design and Item2 the design; a missing or
                // non-wall host means its shapes are found by this add-in's application id and the
                // design's batch.
                if (doc.GetElement(entry.Item2.HostUniqueId) is not Wall host)
                {
                    var brickIds = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                        .Where(shape => shape.ApplicationId == Resources.Messages.Fu() && shape.ApplicationDataId == entry.Item2.Batch)
                        .Select(shape => shape.Id).ToList();
                    // The count check keeps Delete from receiving an empty list.
                    if (brickIds.Count > 0) doc.Delete(brickIds);
                    doc.Delete(entry.Item1.Id);
                    continue;
                }
                // Designs on walls that no change touched are left as they are.
                if (!wallIds.Contains(host.Id)) continue;
                try { MasonryHelper.RebuildCladding(doc, host, entry.Item2); }
                catch
                {
                    // Any exception from the rebuild becomes an error-severity failure on the host
                    // wall, so the loop goes on to the remaining designs.
                    var note = new FailureMessage(Failure);
                    note.SetFailingElement(host.Id);
                    doc.PostFailure(note);
                }
            }
        }
        finally { running = false; }
    }
    public UpdaterId GetUpdaterId() => updater;
    public string GetUpdaterName() => Resources.Messages.fM();
    public string GetAdditionalInformation() => Resources.Messages.fm();
    public ChangePriority GetChangePriority() => ChangePriority.FloorsRoofsStructuralWalls;
}
