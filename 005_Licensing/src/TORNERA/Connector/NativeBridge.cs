/*
 * Exposes one Revit command that converts a batch of basic walls, optionally to another wall type,
 * through a request/reply interface. Execute checks the JSON arguments, the active document and
 * every wall before anything changes. A preview request stops after these checks and echoes the
 * arguments back. A real run goes through JournalManager.RunWithJournal, where the license is
 * checked, the walls are converted and a report is saved, and the outcome is mapped to a reply
 * status.
 */
namespace TORNERA.Connector
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Velrivia.WallsExchange;

    public static class NativeBridge
    {
        public static IEnumerable<ICommand> Create(UIApplication ui) => new[] { new WallCommand(ui) };

        /// <summary>
        /// Fields missing from the JSON take these defaults: source ids are written, with prefix C.
        /// </summary>
        private sealed record Args(long[] Ids, long TargetTypeId, bool KeepOriginal, bool WriteSourceIds = true, string Prefix = "C");

        private sealed class WallCommand : ICommand
        {
            private readonly UIApplication ui;
            public WallCommand(UIApplication ui) => this.ui = ui;
            /// <summary>
            /// Re-parses the schema JSON on every access. Clone keeps the element usable after the
            /// parsed document is dropped.
            /// </summary>
            public CommandInfo Info => new CommandInfo(Resources.Messages.Ow(), Resources.Messages.OX(), true,
                JsonDocument.Parse(Resources.Messages.Ox()).RootElement.Clone());
            public Reply Execute(Request request)
            {
                var args = JsonSerializer.Deserialize<Args>(request.Arguments, Wire.Json)
                    ?? throw new ArgumentException(Resources.Messages.OY());
                // There must be 1 to 500 ids, each positive and unique. For example, [5, 5] fails
                // because Distinct leaves one id against a length of two.
                if (args.Ids == null || args.Ids.Length is < 1 or > 500 || args.Ids.Any(x => x <= 0)
                    || args.Ids.Distinct().Count() != args.Ids.Length) throw new ArgumentException(Resources.Messages.Oy());
                var doc = ui.ActiveUIDocument?.Document ?? throw new InvalidOperationException(Resources.Messages.OZ());
                // A document that is already modifiable is rejected along with family and
                // read-only documents, because it means a transaction is already open.
                if (doc.IsFamilyDocument || doc.IsReadOnly || doc.IsModifiable)
                    throw new InvalidOperationException(Resources.Messages.Oz());
                // The first id that does not resolve to a Wall stops the call, and that id goes
                // into the message.
                var walls = args.Ids.Select(id => doc.GetElement(new ElementId(id)) as Wall
                    ?? throw new ArgumentException(Resources.Messages.PX() + id + Resources.Messages.Px())).ToList();
                // Non-basic walls, pinned walls, grouped walls and stacked-wall members are all
                // refused before any change.
                if (walls.Any(w => w.WallType.Kind != WallKind.Basic || w.Pinned || w.GroupId != ElementId.InvalidElementId || w.IsStackedWallMember))
                    throw new ArgumentException(Resources.Messages.oA());
                // The conditional binds last. With KeepOriginal set, the target is null and
                // TargetTypeId is never looked up. Otherwise the id must name a WallType.
                var target = args.KeepOriginal ? null : doc.GetElement(new ElementId(args.TargetTypeId)) as WallType
                    ?? throw new ArgumentException(Resources.Messages.oa());
                if (target != null && target.Kind != WallKind.Basic) throw new ArgumentException(Resources.Messages.oB());
                var ids = new SourceIdOptions { Enabled = args.WriteSourceIds, Prefix = args.Prefix };
                ids.Validate();
                // Comes after every check, so a preview fails on the same inputs a real run would,
                // while leaving the model untouched.
                if (request.Preview) return new Reply(request.RequestId, Resources.Messages.ob(), Resources.Messages.oC(), new
                {
                    args.Ids, args.TargetTypeId, args.KeepOriginal, args.WriteSourceIds, args.Prefix
                });
                // Stays null if the license check cancels before conversion, and then the reply
                // carries no data.
                global::Licensing.Report run = null;
                var result = global::App.Revit.JournalManager.RunWithJournal(ui, () =>
                {
                    if (!Licensing.Require()) return Result.Cancelled;
                    run = global::Licensing.WallConverter.Convert(doc, walls, target, args.KeepOriginal, ids);
                    global::Licensing.ReportWriter.Save(run);
                    return run.Committed ? Result.Succeeded : Result.Cancelled;
                }, out var message);
                // A succeeded run gets one of two statuses, depending on whether any result has a
                // particular status. Any other outcome gets a third status. An empty journal
                // message is replaced by a default.
                return new Reply(request.RequestId, result == Result.Succeeded
                    ? run.Results.Any(x => x.Status == Resources.Messages.DA())
                        ? Resources.Messages.oD() : Resources.Messages.oc() : Resources.Messages.ED(),
                    string.IsNullOrEmpty(message) ? Resources.Messages.od() : message,
                    run == null ? null : new
                    {
                        committed = run.Committed,
                        results = run.Results,
                        reportPath = run.ReportPath
                    });
            }
        }
    }
}
