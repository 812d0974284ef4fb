/*
 * Runs wall commands either directly, for licensed users, or inside a journaled trial session.
 * RunWithJournal checks licensing, takes an exclusive lock file and finishes any journal left by
 * an earlier run. It then runs the command inside a TransactionGroup, while WallUpdater feeds
 * changed walls into the shared static session through TrackWall. When walls changed, a record
 * goes to a DPAPI-encrypted journal, is announced to the server and is stamped into the model as a
 * receipt; once the group commits it is reported again and deleted, and on failure the group rolls
 * back and the server is told. PromptAndCreateWall separately asks for a level and height and
 * creates one wall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velrivia.WallsExchange;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace App.Revit;

internal static class JournalManager
{
    /// <summary>
    /// One shared client for every server call; each blocking post gives up after 10 seconds.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.aC(), Resources.Messages.Dz(), Resources.Messages.dB());
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(Resources.Messages.Os());
    private static readonly global::System.Guid ReceiptSchema = new(Resources.Messages.OT());
    /// <summary>
    /// The single trial session; it is set only while RunWithJournal runs a command and is cleared
    /// in its finally block, so WallUpdater and TrackWall ignore changes made at any other time.
    /// </summary>
    private static ActiveSession current;
    internal static bool InTrial => current is not null;

    private static bool Licensed()
    {
        return global::Velrivia.WallsExchange.Licensing.Check(out _);
    }

    private static bool License(out string licence)
    {
        // The product id is used both as the product and as the input to the machine fingerprint;
        // the out value is shown to the user by RunWithJournal when verification fails.
        return global::Licensing.LicenseClient.TryVerifyLicense(Resources.Messages.p(), global::Licensing.LicenseClient.ComputeFingerprint(Resources.Messages.p()), out licence, true);
    }

    private static void Show(string title, string message)
    {
        Autodesk.Revit.UI.TaskDialog.Show(title, message);
    }

    private static string EffectiveRoot => Root;
    private static string JournalPath => Path.Combine(EffectiveRoot, Resources.Messages.OE());
    /// <summary>
    /// Writes to a side file first and then moves it over the journal, so an interrupted write
    /// leaves only the side file and not a partial journal. The data is encrypted with DPAPI for
    /// the current Windows user plus Entropy, so only that user can read it back.
    /// </summary>
    private static void SaveJournal(JournalRecord transaction)
    {
        var pending = JournalPath + Resources.Messages.af();
        File.WriteAllBytes(pending, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(transaction), Entropy, DataProtectionScope.CurrentUser));
        File.Move(pending, JournalPath, true);
    }

    private static string Wallname(Document document)
    {
        return document.ProjectInformation.UniqueId;
    }

    /// <summary>
    /// Does nothing unless a session is active for this same document. The hash covers project id,
    /// operation and wall id joined by a separator, giving a 64-character lowercase hex string. The
    /// HashSet drops repeats, so a wall changed twice counts once.
    /// </summary>
    internal static void TrackWall(Document document, string wall, string operation = "")
    {
        if (current is null || !current.Doc.Equals(document))
        {
            return;
        }

        current.Walls.Add(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Wallname(document) + Resources.Messages.He() + operation + Resources.Messages.He() + wall))).ToLowerInvariant());
    }

    private static JsonElement Send(string action, JournalRecord transaction)
    {
        // The body carries the action plus the record's operation id, token and sorted wall
        // hashes, so the server sees the same wall list at every stage of one operation.
        using var content = new StringContent(JsonSerializer.Serialize(new { action, product = Resources.Messages.p(), fingerprint = global::Licensing.LicenseClient.ComputeFingerprint(Resources.Messages.p()), operation = transaction.operation, token = transaction.token, walls = transaction.walls }), Encoding.UTF8, Resources.Messages.K());
        using var response = Client.PostAsync(Resources.Messages.k(), content).GetAwaiter().GetResult();
        // The body is parsed before the status is checked, so a reply that is not JSON raises a
        // parse exception whatever the status.
        using var json = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(json.RootElement.TryGetProperty(Resources.Messages.ai(), out var error) ? error.GetString() : Resources.Messages.Oe());
        }

        // Cloned because the JsonDocument is disposed when the method returns.
        return json.RootElement.Clone();
    }

    /// <summary>
    /// Reuses the schema if this session already registered it, otherwise builds it with one public
    /// string field holding an operation id.
    /// </summary>
    private static Schema Schema() => Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(ReceiptSchema) ?? Create();
    private static Schema Create()
    {
        var builder = new SchemaBuilder(ReceiptSchema);
        builder.SetSchemaName(Resources.Messages.OF());
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(Resources.Messages.cm(), typeof(string));
        return builder.Finish();
    }
    /// <summary>
    /// Scans every DataStorage element; GetEntity yields an invalid entity when that element has no
    /// data for this schema, so those are skipped.
    /// </summary>
    private static bool Receipt(Document document, string operation)
    {
        var s = Schema();
        return new FilteredElementCollector(document).OfClass(typeof(DataStorage)).Cast<DataStorage>().Any(storage =>
        {
            var entity = storage.GetEntity(s);
            return entity.IsValid() && entity.Get<string>(s.GetField(Resources.Messages.cm())) == operation;
        });
    }
    /// <summary>
    /// Uses its own transaction. Called from RunWithJournal it sits inside the open group, so the
    /// receipt is kept or rolled back together with the wall edits.
    /// </summary>
    private static void PrivateReceipt(Document document, string operation)
    {
        using var transaction = new Transaction(document, Resources.Messages.Of());
        transaction.Start();
        var s = Schema();
        var entity = new Entity(s);
        entity.Set(s.GetField(Resources.Messages.cm()), operation);
        DataStorage.Create(document).SetEntity(entity);
        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(Resources.Messages.OG());
        }
    }

    /// <summary>
    /// Settles a journal left behind by an earlier run before a new one starts.
    /// </summary>
    private static void Recover(Document document)
    {
        if (!File.Exists(JournalPath))
        {
            return;
        }

        var transaction = JsonSerializer.Deserialize<JournalRecord>(ProtectedData.Unprotect(File.ReadAllBytes(JournalPath), Entropy, DataProtectionScope.CurrentUser));
        // A record still holding its initial decision may or may not have been committed to the
        // model. The receipt written inside the group decides it: found means the group was
        // assimilated, so the decision is switched to the committed value and saved before
        // reporting. Otherwise it throws, the command is cancelled by the outer catch and the
        // journal file stays on disk.
        if (transaction!.decision == Resources.Messages.Og())
        {
            if (transaction.project != Wallname(document)) throw new InvalidOperationException(Resources.Messages.OH());
            if (!Receipt(document, transaction.operation)) throw new InvalidOperationException(Resources.Messages.Oh());
            transaction.decision = Resources.Messages.OI();
            SaveJournal(transaction);
        }
        // Reports whichever decision the record now holds and removes the journal only after the
        // server accepted it.
        Send(transaction.decision, transaction);
        File.Delete(JournalPath);
    }

    internal static Autodesk.Revit.UI.Result ExecuteCommand(ExternalCommandData data, ref string message, ElementSet elements, CommandDelegate command)
    {
        // A lambda cannot capture a ref parameter, so the message travels through a local copy and
        // is written back afterwards, with the journal's message taking precedence when it is not
        // empty.
        var local = message;
        var result = RunWithJournal(data.Application, () => command(data, ref local, elements), out var live);
        message = string.IsNullOrEmpty(live) ? local : live;
        return result;
    }

    /// <summary>
    /// Licensed users bypass everything below. The two checks short-circuit, so License runs only
    /// when the first passes, and the shown error comes from whichever check failed.
    /// </summary>
    internal static Autodesk.Revit.UI.Result RunWithJournal(UIApplication application, Func<Autodesk.Revit.UI.Result> command, out string message)
    {
        message = Resources.Messages.z();
        if (Licensed())
        {
            return command();
        }

        if (!TORNERA.Shared.BinaryIntegrity.Verify(out var error) || !License(out error))
        {
            Show(Resources.Messages.Oi(), error);
            return Autodesk.Revit.UI.Result.Cancelled;
        }

        var document = application.ActiveUIDocument?.Document;
        // Read-only or absent documents cannot be edited, so the command runs without a session or
        // journal.
        if (document is null || document.IsReadOnly) return command();

        Directory.CreateDirectory(EffectiveRoot);
        try
        {
            // Opened with FileShare.None, so a second gated command on this Windows account fails
            // here while one holds it; that exception reaches the outer catch and cancels.
            using var mutex = new FileStream(Path.Combine(EffectiveRoot, Resources.Messages.OJ()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            Recover(document);
            using var group = new TransactionGroup(document, Resources.Messages.Oj());
            group.Start();
            // From here WallUpdater records walls touched by the command's own transactions.
            current = new() { Doc = document };
            JournalRecord? transaction = null;
            try
            {
                var result = command();
                if (result != Autodesk.Revit.UI.Result.Succeeded)
                {
                    group.RollBack();
                    return result;
                }
                // For example 51 distinct walls throw here before any journal write or server
                // call, and the catch below rolls the whole group back.
                if (current.Walls.Count > 50) throw new InvalidOperationException(Resources.Messages.OK());
                if (current.Walls.Count > 0)
                {
                    // The operation id is a fresh GUID and the token 32 random bytes as 64 hex
                    // characters. Walls are sorted so the list is independent of HashSet order.
                    transaction = new JournalRecord { operation = Guid.NewGuid().ToString(Resources.Messages.aF()), token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), walls = current.Walls.OrderBy(static wall => wall).ToArray(), decision = Resources.Messages.Og(), project = Wallname(document) };
                    // Saved before the first send, so a crash after the server hears of the
                    // operation still leaves a record for Recover to finish.
                    SaveJournal(transaction);
                    Send(Resources.Messages.Ok(), transaction);
                    PrivateReceipt(document, transaction.operation);
                }
                // Assimilate merges the group's transactions into one undo step; anything but
                // Committed is treated as a failure and handled by the rollback catch.
                if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException(Resources.Messages.OL());
                if (transaction is not null)
                {
                    transaction.decision = Resources.Messages.OI();
                    SaveJournal(transaction);
                    // If this report fails the model edits stand and only a warning is shown; the
                    // journal keeps the committed decision for Recover on the next gated command.
                    try { Send(Resources.Messages.OI(), transaction); File.Delete(JournalPath); }
                    catch { Show(Resources.Messages.Ol(), Resources.Messages.OM()); }
                }
                return result;
            }
            catch (Exception failure) when (group.GetStatus() == TransactionStatus.Committed)
            {
                Show(Resources.Messages.Ol(), Resources.Messages.Om() + failure.Message);
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception failure)
            {
                // The group is rolled back only if it is still open; a group already rolled back
                // for an unsuccessful result is left as it is.
                if (group.GetStatus() == TransactionStatus.Started)
                {
                    group.RollBack();
                    if (global::Licensing.CommandValidator.Last is not null)
                    {
                        global::Licensing.CommandValidator.Last.Committed = false;
                        // Phases in any of the four listed statuses are rewritten with the failure
                        // status, no destination and the failure text, so the saved report matches
                        // the rolled-back model; save errors are ignored.
                        foreach (var phase in global::Licensing.CommandValidator.Last.Results.Where(static phase => phase.Status == Resources.Messages.DD() || phase.Status == Resources.Messages.DF() || phase.Status == Resources.Messages.Dd() || phase.Status == Resources.Messages.DQ()))
                        {
                            phase.Status = Resources.Messages.cw(); phase.DestinationId = 0; phase.Details = Resources.Messages.ON() + failure.Message;
                        }
                        try { global::Licensing.ReportWriter.Save(global::Licensing.CommandValidator.Last); } catch { }
                    }
                    if (transaction is not null)
                    {
                        // The journal is updated before reporting, so a failed send leaves the
                        // rolled-back decision for Recover to send later.
                        transaction.decision = Resources.Messages.On();
                        SaveJournal(transaction);
                        try { Send(Resources.Messages.On(), transaction); File.Delete(JournalPath); }
                        catch { }
                    }
                }
                message = failure.Message;
                Show(Resources.Messages.OO(), failure.Message);
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            finally
            {
                // Runs on every exit path, including the early return after a rollback, so no
                // later change is charged to this session.
                current = null;
            }
        }
        catch (Exception failure)
        {
            message = failure.Message;
            Show(Resources.Messages.Oi(), failure.Message);
            return Autodesk.Revit.UI.Result.Cancelled;
        }
    }

    /// <summary>
    /// Serialized as-is into the encrypted journal, so these property names are the stored format;
    /// project holds the project information UniqueId.
    /// </summary>
    internal sealed class JournalRecord
    {
        public string operation { get; set; }
        public string token { get; set; }
        public string[] walls { get; set; }
        public string decision { get; set; }
        public string project { get; set; }
    }

    private sealed class ActiveSession
    {
        internal Document Doc;
        internal readonly HashSet<string> Walls = new();
    }

    internal sealed class WallUpdater : IUpdater
    {
        private readonly UpdaterId id;
        /// <summary>
        /// The GUID pairs with the add-in id to form the updater id checked at registration.
        /// </summary>
        internal WallUpdater(AddInId addin)
        {
            id = new(addin, new global::System.Guid(Resources.Messages.Pv()));
        }
        internal static void RegisterUpdater(UIControlledApplication application)
        {
            var updater = new WallUpdater(application.ActiveAddInId);
            // Registration is skipped when the id is already known, so calling this twice adds no
            // duplicate triggers.
            if (UpdaterRegistry.IsUpdaterRegistered(updater.id)) return;
            UpdaterRegistry.RegisterUpdater(updater, true);
            var wallFilter = new ElementClassFilter(typeof(global::Autodesk.Revit.DB.Wall));
            UpdaterRegistry.AddTrigger(updater.id, wallFilter, global::Autodesk.Revit.DB.Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(updater.id, wallFilter, global::Autodesk.Revit.DB.Element.GetChangeTypeElementAddition());
        }
        public void Execute(UpdaterData data)
        {
            // Returns at once outside a session, so wall edits made outside a gated command are
            // never hashed.
            if (current is null) return;
            var document = data.GetDocument();
            foreach (var id in data.GetAddedElementIds().Concat(data.GetModifiedElementIds()))
            {
                // Added and modified walls are both recorded by UniqueId under the same operation
                // text; elements that no longer resolve to a wall are skipped.
                if (document.GetElement(id) is global::Autodesk.Revit.DB.Wall wall) TrackWall(document, wall.UniqueId, Resources.Messages.z());
            }
        }
        public UpdaterId GetUpdaterId() => id;
        public string GetUpdaterName() => Resources.Messages.PW();
        public string GetAdditionalInformation() => Resources.Messages.Pw();
        public ChangePriority GetChangePriority() => ChangePriority.InteriorWalls;
    }
    /// <summary>
    /// Same shape as IExternalCommand.Execute, so an existing command body can be passed to
    /// ExecuteCommand unchanged.
    /// </summary>
    internal delegate Autodesk.Revit.UI.Result CommandDelegate(ExternalCommandData data, ref string message, ElementSet elements);

    internal static void PromptAndCreateWall(
        UIApplication application,
        ElementId wallTypeId,
        NativeShellDesign? unitDesign)
    {
        var document = application.ActiveUIDocument.Document;
        // Sorted by elevation, so the list and the fallback choice start with the lowest level.
        var levels = new FilteredElementCollector(document)
            .OfClass(typeof(Autodesk.Revit.DB.Level))
            .Cast<Autodesk.Revit.DB.Level>()
            .OrderBy(level => level.Elevation)
            .ToList();
        if (levels.Count == 0)
        {
            throw new InvalidOperationException(Resources.Messages.Oo());
        }

        using var dialog = new global::System.Windows.Forms.Form
        {
            Text = Resources.Messages.OP(),
            Width = 460,
            Height = 230,
            StartPosition = global::System.Windows.Forms.FormStartPosition.CenterParent
        };
        global::System.Windows.Forms.ComboBox levelBox = new()
        {
            Left = 20,
            Top = 40,
            Width = 390,
            DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList
        };
        foreach (var item in levels)
        {
            levelBox.Items.Add(item.Name);
        }

        // FindIndex gives -1 when the active view has no level or it is not in the list, and Max
        // turns that into 0, the lowest level.
        levelBox.SelectedIndex = global::System.Math.Max(0, levels.FindIndex(level => level.Id == document.ActiveView.GenLevel?.Id));

        // Whole numbers from 100 to 50000, starting at 3000, converted by
        // WallTypeBuilder.ToInternalLength before use.
        global::System.Windows.Forms.NumericUpDown height = new()
        {
            Left = 20, Top = 105, Width = 180, Minimum = 100, Maximum = 50000,
            Value = 3000, DecimalPlaces = 0
        };

        global::System.Windows.Forms.Button accept = new()
        {
            Text = Resources.Messages.Op(), Left = 20, Top = 150, Width = 180,
            DialogResult = global::System.Windows.Forms.DialogResult.OK
        };

        global::System.Windows.Forms.Button cancel = new()
        {
            Text = Resources.Messages.cP(), Left = 220, Top = 150,
            DialogResult = global::System.Windows.Forms.DialogResult.Cancel
        };

        dialog.Controls.AddRange([
            new global::System.Windows.Forms.Label
            {
                Left = 20, Top = 15, Width = 390,
                Text = Resources.Messages.OQ()
            },
            levelBox,
            new global::System.Windows.Forms.Label
            {
                Left = 20, Top = 82, Width = 390,
                Text = Resources.Messages.Oq()
            },
            height, accept, cancel
        ]);
        dialog.AcceptButton = accept;
        dialog.CancelButton = cancel;

        // Parented to the Revit main window; closing or cancelling throws
        // OperationCanceledException instead of returning.
        if (dialog.ShowDialog(new global::Licensing.OwnerWindow(application.MainWindowHandle)) != global::System.Windows.Forms.DialogResult.OK)
        {
            throw new OperationCanceledException(Resources.Messages.OR());
        }

        var line = MasonryCommand.PickWallLine(application.ActiveUIDocument);
        var level = levels[levelBox.SelectedIndex];
        // The picked points keep their X and Y but take the chosen level's elevation, so the wall
        // line lies on that level whatever the picked Z was.
        var start = new XYZ(line.Item1.X, line.Item1.Y, level.Elevation);
        var end = new XYZ(line.Item2.X, line.Item2.Y, level.Elevation);
        if (unitDesign is not null)
        {
            // Runs before this method's transaction starts.
            global::Licensing.WallShellTools.CreateShellTypes(document, unitDesign);
        }

        using var transaction = new Transaction(document, Resources.Messages.Or());
        transaction.Start();
        // Zero base offset, not flipped and not structural; the height comes from the dialog.
        var wall = global::Autodesk.Revit.DB.Wall.Create(
            document, Line.CreateBound(start, end), wallTypeId, level.Id,
            WallTypeBuilder.ToInternalLength((double)height.Value), 0, false, false);
        if (unitDesign is not null)
        {
            // Sweeps are added inside the same transaction, so they are committed or discarded
            // together with the wall.
            global::Licensing.WallShellTools.CreateWallSweeps(wall, unitDesign);
        }

        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(Resources.Messages.OS());
        }
    }
}
