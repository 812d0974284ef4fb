/*
 * Lets the user design a layered masonry wall in a modal dialog, then builds it in the model. The
 * first wall in the selection, or a DirectShape whose ApplicationId matches the resource value,
 * seeds the dialog, along with any design stored for it. After the dialog is confirmed, the target
 * is chosen in this order: the selected host if the dialog asks for it, then a picked wall
 * reference, then a new wall along two picked points. A single transaction then sets thickness,
 * builds the wall, and rebuilds cladding and return walls. On commit it selects the wall and shows
 * the cladding message.
 */
using App.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Linq;

namespace Velrivia.WallsExchange
{
    /// <summary>
    /// Command that creates or updates a masonry wall from layer definitions.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class MasonryCommand : IExternalCommand
    {
        public Result Execute(
          ExternalCommandData data, ref string message, ElementSet elements)
        {
            // All work happens in ExecuteCore; Execute only routes it through JournalManager.
            return JournalManager.ExecuteCommand(data, ref message, elements,
                                                 ExecuteCore);
        }

        private Result ExecuteCore(
          ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Validate the command and the licence before showing the designer or modifying a model.
            if (!global::Licensing.CommandValidator.Run(data)
                    || !Licensing.Require())
                return Result.Cancelled;

            try
            {
                UIDocument uiDocument = data.Application.ActiveUIDocument;
                Document document = uiDocument.Document;
                // Only the first matching element of the selection is used, and it is null when
                // nothing matches. A DirectShape counts only if its ApplicationId equals the
                // resource value.
                Element selectedElement = uiDocument.Selection.GetElementIds()
                  .Select(document.GetElement)
                  .FirstOrDefault(
                      element => element is Wall
                          || (element is DirectShape directShape
                              && directShape.ApplicationId
                                  == Resources.Messages.GeometryApplicationId()));
                MasonryDesign? storedDesign = selectedElement == null
                  ? null
                  : global::Licensing.MasonryHelper.FindDesign(document, selectedElement);
                // For a selected DirectShape, the host wall is found through the stored design's
                // HostUniqueId. It stays null if there is no design or that element is not a Wall.
                Wall? selectedWall = (selectedElement as Wall)
                  ?? (storedDesign == null
                      ? null
                      : (document.GetElement(storedDesign.HostUniqueId) as Wall));
                // This runs before the dialog is built, and the dialog receives the same design
                // object.
                if (selectedWall != null && storedDesign != null)
                    global::Licensing.MasonryHelper.ComputeFrame(selectedWall, storedDesign);

                // Show the dialog as a child of Revit to keep the design workflow modal.
                MasonryDesign design = storedDesign ?? new MasonryDesign();
                global::Licensing.MasonryDesignDialog dialog = new(document, null, selectedWall, design,
                                        false);
                new System.Windows.Interop.WindowInteropHelper(dialog).Owner =
                    data.Application.MainWindowHandle;
                if (dialog.ShowDialog() != true)
                    return Result.Cancelled;

                // The null-forgiving read relies on ShowDialog having returned true.
                design = dialog.Result!;
                global::Licensing.WallReference? wallSource = dialog.PickWallSource
                  ? global::Licensing.WallReference.PickWallReference(uiDocument)
                  : null;
                // If UseSelectedHost is set but nothing was selected, this is null, so the code
                // falls through to a picked reference or a new line.
                Wall? existingWall = dialog.UseSelectedHost ? selectedWall : null;

                XYZ? start = null;
                XYZ? end = null;
                // Keep layout points available only when creating a new host wall.
                if (existingWall == null && wallSource == null)
                    (start, end) = PickWallLine(uiDocument);

                using Transaction transaction = new(document,
                    Resources.Messages.MasonryWallCreationTransactionName());
                transaction.Start();
                if (existingWall != null)
                    global::Licensing.MasonryHelper.ApplyWallThickness(document, existingWall,
                                                         design);

                // In automatic mode only new walls take their depth from the layer total. An
                // existing host keeps its depth.
                if (design.Mode == Resources.Messages.MasonryDepthModeAutomatic()
                        && existingWall == null)
                    design.Depth = design.LayerTotal;

                // Build from the picked reference, or create a new wall along the picked line.
                existingWall ??= wallSource == null
                  ? global::Licensing.MasonryHelper.CreateMasonryWall(
                        document, design, start, end)
                  : wallSource.BuildWall(document, design);

                string wallMessage = global::Licensing.MasonryHelper.RebuildCladding(
                    document, existingWall, design);
                global::Licensing.WallReference.CreateReturnWalls(document, existingWall, design);

                // A failed commit throws into the general handler, so the selection change and the
                // result dialog are skipped.
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException(
                        Resources.Messages.WallTransactionFailed());
                uiDocument.Selection.SetElementIds(
                    new[] { existingWall.Id });
                TaskDialog.Show(Resources.Messages.ResultTitle(), wallMessage + Resources.Messages.ResultValidationSuffix());
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Escape during a reference or point pick surfaces here and ends the command
                // quietly, with no report.
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                // When there is no active document, the report falls back to the GlobalHost text
                // instead of a title.
                global::Licensing.ReportWriter.CreateFailureReport(data.Application.ActiveUIDocument?.Document.Title ?? Resources.Messages.GlobalHost(), Resources.Messages.ResultTitle(), exception);
                message = exception.Message;
                TaskDialog.Show(Resources.Messages.ResultTitle(), exception.Message);
                // The error has already been shown to the user, so the command reports Cancelled
                // rather than Failed.
                return Result.Cancelled;
            }
        }

        /// <summary>
        /// Uses the transient level plane for undoable 3D picks, then restores the original view.
        /// </summary>
        internal static (XYZ Start, XYZ End) PickWallLine(UIDocument document)
        {
            Document model = document.Document;
            View originalView = model.ActiveView;
            SketchPlane? originalPlane = null;

            using TransactionGroup group = new(model,
                Resources.Messages.MasonryWallPickGroupName());
            _ = group.Start();
            try
            {
                // Only 3D views get a temporary sketch plane; other views pick on the plane they
                // already have.
                if (originalView is View3D)
                {
                    // Revit may pick any point; the lowest level provides the base plane.
                    Level level = new FilteredElementCollector(model)
                      .OfClass(typeof(Level))
                      .Cast<Level>()
                      .OrderBy(candidate => candidate.Elevation)
                      .FirstOrDefault()
                      ?? throw new InvalidOperationException(
                          Resources.Messages.LevelRequiredForPick());

                    using Transaction transaction = new(model,
                        Resources.Messages.MasonryWallPickTransactionName());
                    _ = transaction.Start();
                    // The horizontal plane sits at the lowest level's elevation, so points picked
                    // in 3D land at that height.
                    originalPlane = SketchPlane.Create(
                        model,
                        Plane.CreateByNormalAndOrigin(XYZ.BasisZ,
                                                      new XYZ(0, 0, level.Elevation)));
                    originalView.SketchPlane = originalPlane;
                    _ = transaction.Commit();
                }

                // Accept snapped points, then roll back the transient view and sketch state.
                XYZ first = document.Selection.PickPoint(
                    ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections
                  | ObjectSnapTypes.Nearest, Resources.Messages.MasonryWallPickFirstMessage());
                XYZ second = document.Selection.PickPoint(
                    ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections
                  | ObjectSnapTypes.Nearest, Resources.Messages.MasonryWallPickLastMessage());
                // Points closer together than ToInternalLength(50) are rejected, which prevents a
                // zero-length or tiny wall line.
                if (first.DistanceTo(second) < WallTypeBuilder.ToInternalLength(50d))
                    throw new InvalidOperationException(
                        Resources.Messages.DistinctPointsRequired());
                // Rolling back the group discards the sketch plane and the view assignment, while
                // the picked points survive as plain values.
                _ = group.RollBack();
                return (first, second);
            }
            catch
            {
                // The status check avoids rolling back a group that is no longer open. The rethrow
                // then carries pick cancellation up to ExecuteCore, which turns it into Cancelled.
                if (group.GetStatus() == TransactionStatus.Started)
                    _ = group.RollBack();
                throw;
            }
        }
    }
}
