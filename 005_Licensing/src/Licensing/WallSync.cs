/*
 * Arms the wall tool with a chosen type, then queues walls as they appear or change and rebuilds
 * their profile sweeps during idle time. ArmDefaultWallType records the armed document, type and
 * design, then posts the wall command. OnDocumentChanged puts two kinds of wall into a pending
 * map: walls added to the armed document, and modified auto-updating walls whose stamp no longer
 * matches. OnIdling drains that map, handling each wall in its own transaction: it retypes newly
 * drawn walls, recreates shell types and sweeps, and writes a JSON summary or a failure report.
 * The shared working flag is set around each rebuild so the change handler ignores the edits this
 * code makes itself.
 */
using System.Text.Json;
using Velrivia.WallsExchange;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Licensing;

internal static class WallSync
{
    /// <summary>
    /// Keyed by document and wall id, so a wall changed several times before the next idle keeps
    /// only its latest queued update.
    /// </summary>
    private static readonly Dictionary<(Document Doc, long Wall), PendingWallUpdate> pending = new();
    /// <summary>
    /// Holds the armed type's UniqueId for walls added while armed; only these walls get retyped
    /// when processed.
    /// </summary>
    private static readonly Dictionary<(Document Doc, long Wall), string> requestedTypes = new();
    private static bool working;
    private static Document? drawingDoc;
    private static string? drawingType;
    private static NativeShellDesign? drawingDesign;
    private static DateTime armedAt;

    /// <summary>
    /// Deep copy made by a JSON round trip, so each queued wall keeps its own design and later
    /// edits to the source do not reach it; only what System.Text.Json round-trips survives.
    /// </summary>
    internal static NativeShellDesign CloneDesign(NativeShellDesign design) => JsonSerializer.Deserialize<NativeShellDesign>(JsonSerializer.Serialize(design))!;

    /// <summary>
    /// Any failure is swallowed so logging can never break an event handler.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(ReportWriter.Folder);
            File.AppendAllText(Path.Combine(ReportWriter.Folder, Resources.Messages.HU()), DateTimeOffset.UtcNow.ToString()+Resources.Messages.fB()+message+Environment.NewLine);
        }
        catch { }
    }

    // True while we are editing the model ourselves, so our own transaction
    // cannot be mistaken for a user edit and re-enter.
    internal static bool Suppress { get => working; set => working = value; }

    internal static void Subscribe(UIControlledApplication application)
    {
        application.ControlledApplication.DocumentChanged += OnDocumentChanged;
        application.Idling += OnIdling;
    }

    internal static void Unsubscribe(UIControlledApplication application)
    {
        application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
        application.Idling -= OnIdling;
        pending.Clear();
        requestedTypes.Clear();
        drawingDoc = null;
    }

    /// <summary>
    /// The posted command runs after this returns, so the armed document, type and design are set
    /// first for OnDocumentChanged to pick up the walls it draws.
    /// </summary>
    internal static void ArmDefaultWallType(UIApplication uiApp, ElementId wallTypeId, NativeShellDesign? design = null)
    {
        if (App.Revit.JournalManager.InTrial)
        {
            App.Revit.JournalManager.PromptAndCreateWall(uiApp, wallTypeId, design);
            return;
        }

        var wallCommand = RevitCommandId.LookupPostableCommandId(PostableCommand.ArchitecturalWall);
        // Checked before any model change, so a refusal leaves the default type untouched.
        if (!uiApp.CanPostCommand(wallCommand))
            throw new InvalidOperationException(Resources.Messages.Hu());

        var doc = uiApp.ActiveUIDocument.Document;

        if (design != null) WallShellTools.CreateShellTypes(doc, design);

        using (var transaction = new Transaction(doc, Resources.Messages.HV()))
        {
            transaction.Start();
            doc.SetDefaultElementTypeId(ElementTypeGroup.WallType, wallTypeId);
            transaction.Commit();
        }

        drawingDoc = doc;
        // Kept as a UniqueId and resolved again when the wall is processed.
        drawingType = doc.GetElement(wallTypeId).UniqueId;
        drawingDesign = design == null ? null : CloneDesign(design);
        armedAt = DateTime.UtcNow;
        uiApp.PostCommand(wallCommand);
    }

    private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs args)
    {
        if (working) return;

        var doc = args.GetDocument();

        foreach (var addedId in args.GetAddedElementIds())
            if (drawingDoc?.Equals(doc) == true && doc.GetElement(addedId) is Wall)
            {
                pending[(doc, addedId.Value)] = new PendingWallUpdate(doc, addedId, drawingDesign == null ? null : CloneDesign(drawingDesign));
                requestedTypes[(doc, addedId.Value)] = drawingType!;
            }

        foreach (var modifiedId in args.GetModifiedElementIds())
            if (doc.GetElement(modifiedId) is Wall wall)
            {
                var design = WallShellTools.FindHostWall(wall);
                // Rebuilds only when the design allows it and the wall's stored stamp differs from
                // its current one, so unchanged walls are not reprocessed.
                if (design?.AutoUpdate == true && design.Stamp != WallShellTools.ComputeWallStamp(wall))
                {
                    pending[(doc, modifiedId.Value)] = new PendingWallUpdate(doc, modifiedId, design);
                    Log(Resources.Messages.Hv()+wall.Id?.ToString()+Resources.Messages.HW()+doc.Title);
                }
            }
    }

    private static void OnIdling(object? sender, IdlingEventArgs args)
    {
        // Skips idles while a rebuild is running or when the sender is not a UIApplication.
        if (working || sender is not UIApplication uiApp) return;

        var wallCommand = RevitCommandId.LookupPostableCommandId(PostableCommand.ArchitecturalWall);
        // If the wall command cannot be posted now, the queue waits for a later idle.
        if (!uiApp.CanPostCommand(wallCommand)) return;

        // The arm ends after the first queued update or once it is more than ten minutes old;
        // drawingType is left as it was.
        if (drawingDoc != null && (pending.Count > 0 || DateTime.UtcNow - armedAt > TimeSpan.FromMinutes(10)))
        {
            drawingDoc = null;
            drawingDesign = null;
        }

        // Without permission for automatic updates, the whole queue and its requested types are
        // dropped.
        if (pending.Count > 0 && !Velrivia.WallsExchange.Licensing.AutomaticAllowed())
        {
            pending.Clear();
            requestedTypes.Clear();
            Log(Resources.Messages.Hw());
            return;
        }

        // A snapshot is iterated because entries are removed inside the loop.
        foreach (var update in pending.Values.ToArray())
        {
            pending.Remove((update.Doc, update.Wall.Value));
            requestedTypes.Remove((update.Doc, update.Wall.Value), out var typeUniqueId);

            // The entry was already removed, so a wall skipped here (closed, read-only, or
            // document in a transaction) is not retried.
            if (!update.Doc.IsValidObject || update.Doc.IsReadOnly || update.Doc.IsModifiable) continue;
            if (update.Doc.GetElement(update.Wall) is not Wall wall) continue;

            // Set before CreateShellTypes so every change made from here on is ignored by
            // OnDocumentChanged.
            working = true;
            Log(Resources.Messages.HX() + wall.Id?.ToString());
            try
            {
                if (update.Design != null) WallShellTools.CreateShellTypes(update.Doc, update.Design);

                using var transaction = new Transaction(update.Doc, Resources.Messages.Hx());
                transaction.Start();
                if (typeUniqueId != null &&
                    update.Doc.GetElement(typeUniqueId) is WallType wallType &&
                    wall.GetTypeId() != wallType.Id)
                {
                    wall.ChangeTypeId(wallType.Id);
                }
                var sweepIds = update.Design == null ? new List<ElementId>() : WallShellTools.CreateWallSweeps(wall, update.Design);
                // A commit that does not finish is turned into an exception, so it gets a failure
                // report and a dialog.
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Resources.Messages.HY());

                // The summary has its own try so a write error does not count as a failed update.
                try
                {
                    Directory.CreateDirectory(ReportWriter.Folder);
                    File.WriteAllText(Path.Combine(ReportWriter.Folder, Resources.Messages.Hy()), JsonSerializer.Serialize(new
                    {
                        project = update.Doc.Title,
                        wall = wall.UniqueId,
                        pattern = update.Design?.Pattern ?? Resources.Messages.HZ(),
                        details = sweepIds.Count,
                        stamp = update.Design?.Stamp ?? WallShellTools.ComputeWallStamp(wall),
                        updatedUtc = DateTimeOffset.UtcNow
                    }));
                }
                catch { }
            }
            catch (Exception error)
            {
                ReportWriter.CreateFailureReport(update.Doc.Title, Resources.Messages.Hz(), error);
                TaskDialog.Show(Resources.Messages.hA(), Resources.Messages.ha() + error.Message + Resources.Messages.hB());
            }
            finally { working = false; }
        }
    }

    private sealed record PendingWallUpdate(Document Doc, ElementId Wall, NativeShellDesign? Design);
}
