/*
 * Polls for add-in updates from the host's idle event and shows one dialog per new set of
 * available updates. Each idle call does one of three things: it starts a background load, waits
 * for the running load, or compares the finished result with the installed add-ins and content. A
 * fingerprint of the available list is kept in a marker file so the same set is not announced
 * twice. Dispose unsubscribes from the event and cancels any load still running.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
namespace TORNERA.Centre;
sealed class UpdateNotifier : IDisposable
{
    /// <summary>
    /// next is set 30 seconds after construction and moves 6 hours ahead whenever a load starts. A
    /// cancelled or failed load is therefore retried only at the next slot.
    /// </summary>
    readonly UIControlledApplication app; Task<(UpdateCatalogue, string)>? pending; readonly CancellationTokenSource stop = new(); DateTimeOffset next = DateTimeOffset.UtcNow.AddSeconds(30);
    internal UpdateNotifier(UIControlledApplication app) { this.app = app; app.Idling += Idle; }
    void Idle(object? sender, IdlingEventArgs e)
    {
        if (stop.IsCancellationRequested) return;
        if (pending is null) { if (DateTimeOffset.UtcNow < next) return; next = DateTimeOffset.UtcNow.AddHours(6); pending = UpdateService.Load(stop.Token); return; }
        if (!pending.IsCompleted) return; var done = pending; pending = null; if (done.IsCanceled || done.IsFaulted) return;
        // If the sender is not a UIApplication, or the active document is modifiable, the finished
        // task is put back. The dialog then waits for a later idle call.
        var uiApp = sender as UIApplication; if (uiApp == null || uiApp.ActiveUIDocument?.Document.IsModifiable == true) { pending = done; return; }
        try
        {
            Products.Discover(app.GetRibbonPanels("TORNERA"), hide: false);
            var avail = new System.Collections.Generic.List<UpdatePackage>();
            foreach (var u in done.Result.Item1.Packages)
            {
                var id = UpdateService.Canonical(u.Id);
                var asm = id == "centre" ? typeof(UpdateNotifier).Assembly : Products.Items.Values.FirstOrDefault(p => UpdateService.Canonical(p.Key) == id)?.Assembly;
                // Content packages count only when a product keyed walls was discovered. Any other
                // package needs a matching loaded assembly, and centre maps to this assembly.
                if (u.Kind == "content-pat") { if (Products.Items.Values.Any(p => UpdateService.Canonical(p.Key) == "walls") && UpdateService.IsNewer(u, UpdateService.ContentState(u.Id))) avail.Add(u); }
                else if (asm is not null && UpdateService.IsNewer(u, UpdateService.Installed(asm, id))) avail.Add(u);
            }
            if (avail.Count == 0) return;
            var fp = UpdateService.Fingerprint(avail); var marker = Path.Combine(UpdateService.Root, "last-notification.txt");
            if (File.Exists(marker) && File.ReadAllText(marker) == fp) return;
            new TaskDialog("TORNERA updates available") { MainInstruction = "New TORNERA versions are available for Revit 2026", MainContent = string.Join("\n", avail.Select(p => p.Name + " " + p.DisplayVersion + (p.Kind == "content-pat" ? " · no restart" : " · after Revit closes"))) + "\n\nOpen Add-in Centre > Updates to review and download. Nothing is downloaded or installed automatically.", CommonButtons = TaskDialogCommonButtons.Close }.Show();
            UpdateService.AtomicText(marker, fp);
        }
        catch { }
    }
    public void Dispose() { app.Idling -= Idle; stop.Cancel(); stop.Dispose(); }
}
