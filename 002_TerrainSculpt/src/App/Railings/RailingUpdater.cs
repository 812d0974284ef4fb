/*
 * Keeps helper elements hidden in model views: void-cutting family instances tied to walls, and
 * floors that host railings. Register builds one updater, adds triggers for added views, family
 * instances and floors and for railing changes and deletions, and hooks DocumentOpened; Unregister
 * undoes both. Execute first deletes unrailed floors, then hides across every view when a helper
 * appears, or only in newly added views otherwise. On document open a separate transaction hides
 * helpers and rolls back when nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using TerrainSculpt;

namespace App.Railings
{
    internal sealed class RailingUpdater : IUpdater
    {
        /// <summary>
        /// Non-null only after a full registration, so repeat Register calls return early.
        /// </summary>
        private static RailingUpdater instance;  // updater state
        private readonly UpdaterId id;
        private RailingUpdater(AddInId addin) { id = new UpdaterId(addin, new Guid(Localization.Messages.RailingUpdaterGuid())); }
        internal static void Register(UIControlledApplication application)
        {
            if (instance is not null) return;
            RailingUpdater registered = new(application.ActiveAddInId);
            // The updater is registered as optional.
            UpdaterRegistry.RegisterUpdater(registered, true);
            try
            {
                LogicalOrFilter relevantView = new(new ElementClassFilter(typeof(View)), new LogicalOrFilter(new ElementClassFilter(typeof(FamilyInstance)), new ElementClassFilter(typeof(Floor))));
                UpdaterRegistry.AddTrigger(registered.id, relevantView, Element.GetChangeTypeElementAddition());
                UpdaterRegistry.AddTrigger(registered.id, new ElementClassFilter(typeof(Railing)), Element.GetChangeTypeAny());
                UpdaterRegistry.AddTrigger(registered.id, new ElementClassFilter(typeof(Railing)), Element.GetChangeTypeElementDeletion());
                application.ControlledApplication.DocumentOpened += OnDocumentOpened;
                instance = registered;
            }
            catch { UpdaterRegistry.UnregisterUpdater(registered.id); throw; }
        }
        internal static void Unregister(UIControlledApplication application)
        {
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            if (instance is not null && UpdaterRegistry.IsUpdaterRegistered(instance.id)) UpdaterRegistry.UnregisterUpdater(instance.id);
            instance = null;
        }
        /// <summary>
        /// True only for a family instance of category -2000151 whose family name has one of two
        /// prefixes and whose stored host id resolves to a Wall that it void-cuts.
        /// </summary>
        internal static bool IsVoidCutterRailing(Element element)
        {
            FamilyInstance seat = element as FamilyInstance;
            if (seat?.Category?.Id.Value != -2000151L) return false;
            string family = seat.Symbol?.Family?.Name ?? Localization.Messages.NoFamilyName();
            if (!family.StartsWith(Localization.Messages.SystemFamilyPrefix(), StringComparison.Ordinal) && !family.StartsWith(Localization.Messages.CutterFamilyPrefix(), StringComparison.Ordinal)) return false;
            // Falls back to the legacy key when the current one holds nothing.
            string hostId = StorageSchema.ReadValue(seat, Localization.Messages.HostWallKey()) ?? StorageSchema.ReadValue(seat, Localization.Messages.LegacyHostWallKey());
            // Lookup or cut-check argument errors count as not a cutter.
            try { return !string.IsNullOrWhiteSpace(hostId) && seat.Document.GetElement(hostId) is Wall && InstanceVoidCutUtils.IsVoidInstanceCuttingElement(seat); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
            catch (System.ArgumentException) { return false; }
        }
        private static List<ElementId> TrackableSeats(Document document) => new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(IsVoidCutterRailing).Select(seat => seat.Id).Concat(new FilteredElementCollector(document).OfClass(typeof(Floor)).Cast<Floor>().Where(KerbSlabs.HasRailingHost).Select(seat => seat.Id)).ToList();
        /// <summary>
        /// Templates and view types outside this list are never swept.
        /// </summary>
        private static bool ViewHidesSeats(View view) => !view.IsTemplate && view.ViewType is ViewType.ThreeD or ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Elevation or ViewType.Detail or ViewType.Walkthrough;
        /// <summary>
        /// Returns the count of new hides; the caller must already have a transaction open.
        /// </summary>
        internal static int ApplyHiding(Document document)
        {
            if (document.IsFamilyDocument || document.IsReadOnly) return 0;
            List<ElementId> seats = TrackableSeats(document);
            return seats.Count == 0 ? 0 : Sweep(document, new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>(), seats);
        }
        private static int Sweep(Document document, IEnumerable<View> views, List<ElementId> seats)
        {
            int hidden = 0;
            foreach (View view in views.Where(ViewHidesSeats))
            {
                // Only elements that still exist, can be hidden and are not yet hidden are sent,
                // so repeated sweeps count only fresh hides.
                List<ElementId> pending = seats.Where(id => { Element seat = document.GetElement(id); return seat is not null && seat.CanBeHidden(view) && !seat.IsHidden(view); }).ToList();
                if (pending.Count != 0) { view.HideElements(pending); hidden += pending.Count; }
            }
            return hidden;
        }
        private static void OnDocumentOpened(object sender, DocumentOpenedEventArgs args)
        {
            if (args.Status != RevitAPIEventStatus.Succeeded) return;
            Document document = args.Document;
            // A modifiable document already has a transaction running, and this handler opens its
            // own.
            if (document is null || document.IsFamilyDocument || document.IsReadOnly || document.IsModifiable) return;
            try
            {
                List<ElementId> seats = TrackableSeats(document);
                if (seats.Count == 0) return;
                using Transaction transaction = new(document, Localization.Messages.HideRailingsTransaction());
                transaction.Start();
                FailureHandling.Enable(transaction);
                // Rolls back when nothing was hidden, so opening leaves no change behind.
                if (Sweep(document, new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>(), seats) == 0) transaction.RollBack();
                else transaction.Commit();
            }
            catch (Exception) { }
        }
        public void Execute(UpdaterData data)
        {
            Document document = data.GetDocument();
            if (document.IsFamilyDocument || document.IsReadOnly) return;
            // Runs on every trigger, before the added elements are looked up.
            KerbSlabs.DeleteUnrailedFloors(document);
            List<Element> added = data.GetAddedElementIds().Select(document.GetElement).ToList();
            // A new helper may need hiding in every existing view, so the full sweep runs and the
            // per-view path is skipped.
            if (added.Any(IsVoidCutterRailing) || added.Any(KerbSlabs.HasRailingHost)) { ApplyHiding(document); return; }
            // Otherwise only newly added qualifying views need the existing helpers hidden.
            List<View> added_views = added.OfType<View>().Where(ViewHidesSeats).ToList();
            if (added_views.Count == 0) return;
            List<ElementId> seats = TrackableSeats(document);
            if (seats.Count > 0) Sweep(document, added_views, seats);
        }
        public UpdaterId GetUpdaterId() => id;
        public string GetUpdaterName() => Localization.Messages.RailingUpdaterName();
        public string GetAdditionalInformation() => Localization.Messages.RailingUpdaterDescription();
        public ChangePriority GetChangePriority() => ChangePriority.Annotations;
    }
}
