/*
 * Runs the panel command: after the licence checks it reuses tile settings from the first selected
 * element that carries them, or else asks the user to pick a face. It then shows the pattern
 * dialog over that face mapping. Once the dialog is accepted, it places the panels inside a single
 * manual transaction, selects up to 100 of the created roots and reports how many were built. A
 * Revit cancellation ends as Cancelled, while any other exception writes a failure report and
 * shows its message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Linq;
using App.Revit;
using Licensing;
using Resources;

namespace Velrivia.WallsExchange
{
    [Transaction(TransactionMode.Manual)]
        public sealed class SurfaceCommand : IExternalCommand
        {
            public Result Execute(ExternalCommandData data, ref string message, ElementSet set)
            {
                return JournalManager.ExecuteCommand(data, ref message, set, Act);
            }

            private Result Act(ExternalCommandData data, ref string message, ElementSet set)
            {
                if (!global::Licensing.CommandValidator.Run(data) || !Licensing.Require())
                    return Result.Cancelled;
                try
                {
                    var ui = data.Application.ActiveUIDocument;
                    var doc = ui.Document;
                    // Stops at the first selected element for which ReadSettings returns non-null;
                    // with no such element, editing stays null and the command takes the
                    // face-picking path.
                    var editing = ui.Selection.GetElementIds()
                        .Select(doc.GetElement)
                        .Select(ShellBuilder.ReadSettings)
                        .FirstOrDefault(spec => spec != null);
                    // An existing shell supplies its stored face reference instead of a fresh
                    // pick, so the null test here must run before defaults are assigned below.
                    var mapping = editing == null
                        ? FaceUvMesh.PickFace(ui)
                        : FaceUvMesh.FromStoredReference(doc, editing);
                    editing ??= new TileSettings();
                    var dialog = new global::App.Revit.PatternDialog(doc, mapping, editing);
                    // Makes the main application window the owner of the WPF dialog, so the dialog
                    // stays tied to that window while it is modal.
                    new System.Windows.Interop.WindowInteropHelper(dialog)
                        .Owner = data.Application.MainWindowHandle;
                    if (dialog.ShowDialog() != true) return Result.Cancelled;
                    using var tx = new Transaction(doc, Messages.TransactionName);
                    tx.Start();
                    var roots = ShellBuilder.PlacePanels(
                        doc, mapping, dialog.Result, dialog.Panels);
                    // A commit that does not report Committed is turned into an exception, so the
                    // general catch reports it instead of the success message.
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(Messages.OperationFailed);
                    // Only the first 100 roots are selected; the count in the message still covers
                    // all of them.
                    ui.Selection.SetElementIds(roots.Take(100).ToList());
                    TaskDialog.Show(Messages.CommandName,
                        Messages.Built1 + roots.Count.ToString(Messages.CountFormat) + Messages.Built2);
                    return Result.Succeeded;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                catch (Exception ex)
                {
                    // The null-conditional guards the case where no active document exists,
                    // falling back to a placeholder title.
                    ReportWriter.CreateFailureReport(
                        data.Application.ActiveUIDocument?.Document.Title ?? Messages.Unknown,
                        Messages.CommandName, ex);
                    message = ex.Message; TaskDialog.Show(Messages.CommandName, ex.Message);
                    return Result.Cancelled;
                }
            }
        }
    }
