/*
 * Lets the user design a decorative shell for a wall and then either store it on a default wall
 * type or build it on a wall. Execution goes through JournalManager into ExecuteInternal, which
 * checks support and licensing, seeds the dialog from the first supported selected wall, and
 * branches on the chosen placement. Wall-based placements create shell types, then open one
 * transaction that may copy in a linked wall before building sweeps. Cancellations return
 * Cancelled quietly, while other failures are reported. WallImageExporter builds an isometric
 * preview view framed around given elements and exports it as PNG.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Revit;
using Licensing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Interop;

namespace Velrivia.WallsExchange {
    [Transaction(TransactionMode.Manual)]
    public sealed class NativeShellCommand : global::Autodesk.Revit.UI.IExternalCommand {
        // Shell patterns and profiles that the self-check builds by name: the two brick patterns and the first two profiles.
        internal static readonly string StretchBond = NativeShellDesign.Patterns[4], StructuralStretcher = NativeShellDesign.Patterns[5];
        internal static readonly string Common = NativeShellDesign.Profiles[0], UtilityInside = NativeShellDesign.Profiles[1];
        /// <summary>
        /// Used while copying between documents: when an incoming type name already exists in the
        /// destination, the destination's type is kept rather than creating a renamed duplicate.
        /// </summary>
        private sealed class DuplicateTypeHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
        }

        /// <summary>
        /// Copies the wall and its inserts from the wall's own document into doc through
        /// reference.ToProject; Distinct drops repeated ids. Because CopyElements writes into doc,
        /// a transaction on doc must be open. Single throws unless exactly one Wall is among the
        /// copied elements.
        /// </summary>
        internal static Wall CopyWallToProject(Document doc, WallReference reference) {
            using CopyPasteOptions options = new CopyPasteOptions();
            options.SetDuplicateTypeNamesHandler(new DuplicateTypeHandler());
            List<ElementId> ids = new[] { reference.Wall.Id }.Concat(reference.Wall.FindInserts(true, false, false, true)).Distinct().ToList();
            return ElementTransformUtils.CopyElements(reference.Wall.Document, ids, doc, reference.ToProject, options).Select(doc.GetElement).OfType<Wall>().Single();
        }

        /// <summary>
        /// The callback ExecuteInternal holds all the command logic.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
            return JournalManager.ExecuteCommand(data, ref message, elements, ExecuteInternal);
        }

        private Result ExecuteInternal(ExternalCommandData data, ref string message, ElementSet elements) {
            // Both checks return before any dialog or model change.
            if (!CommandValidator.Run(data)) return Result.Cancelled;
            if (!Licensing.Require()) return Result.Cancelled;
            try {
                UIDocument uiDoc = data.Application.ActiveUIDocument;
                Document doc = uiDoc.Document;
                // OfType drops elements that AsSupportedWall maps to null, so sourceWall is the
                // first qualifying wall, or null.
                Wall? sourceWall = uiDoc.Selection.GetElementIds().Select(doc.GetElement).Select(WallShellTools.GetHostWall).OfType<Wall>().FirstOrDefault();
                // A wall that already carries a design opens with it; otherwise the dialog starts
                // from defaults.
                NativeShellDesign design = WallShellTools.FindHostWall(sourceWall) ?? new NativeShellDesign();
                var sheet = new ShellDesignWindow(doc, sourceWall, design);
                // Parenting to Revit's main window keeps the modal dialog above Revit.
                new WindowInteropHelper(sheet).Owner = data.Application.MainWindowHandle;
                if (sheet.ShowDialog() != true) return Result.Cancelled;
                design = sheet.Result;
                // AddType only arms the wall type with the design; no model transaction is opened
                // here.
                if (sheet.Placement == PlacementMode.AddType) {
                    WallSync.ArmDefaultWallType(data.Application, sheet.WallType.Id, design);
                    return Result.Succeeded;
                }
                WallReference? recipe = null;
                // Other non-AddType modes keep the wall taken from the selection, and recipe stays
                // null.
                if (sheet.Placement == PlacementMode.PlaceHere || sheet.Placement == PlacementMode.RecreateOther) {
                    recipe = WallReference.PickWallReference(uiDoc);
                    // A non-empty LinkUniqueId marks a wall in a linked model, which PlaceHere
                    // does not accept.
                    if (sheet.Placement == PlacementMode.PlaceHere && recipe.LinkUniqueId.Length > 0) throw new InvalidOperationException(Resources.Messages.PlaceNativeRequiresCurrentRvt());
                    // For RecreateOther the wall is set later, from the copy made inside the
                    // transaction.
                    sourceWall = sheet.Placement == PlacementMode.PlaceHere ? recipe.Wall : null;
                }
                // Shell types are created before, and outside, the transaction below.
                WallShellTools.CreateShellTypes(doc, design);
                Transaction transaction = new Transaction(doc, Resources.Messages.CreateNativeWallTransaction());
                try {
                    transaction.Start();
                    if (sheet.Placement == PlacementMode.RecreateOther) {
                        // recipe was set above because RecreateOther always picks. Regenerate
                        // updates the copied wall before sweeps are built from it.
                        sourceWall = CopyWallToProject(doc, recipe!);
                        doc.Regenerate();
                    }
                    List<ElementId> clones = WallShellTools.CreateWallSweeps(sourceWall!, design);
                    // A failed commit becomes an exception and is reported by the general handler.
                    if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Resources.Messages.CouldNotCommitNativeWall());
                    uiDoc.Selection.SetElementIds(new[] { sourceWall!.Id });
                    TaskDialog.Show(Resources.Messages.WallsExchangeTitle(), $"{Resources.Messages.CreatedNativeWallPrefix()}{clones.Count}{Resources.Messages.CreatedNativeWallSuffix()}");
                    return Result.Succeeded;
                } finally {
                    // Disposing a transaction that is still started rolls it back, so no partial
                    // shell remains after an exception.
                    transaction.Dispose();
                }
            } catch (OperationCanceledException) {
                return Result.Cancelled;
            } catch (global::Autodesk.Revit.Exceptions.OperationCanceledException) {
                return Result.Cancelled;
            } catch (Exception ex) {
                message = ex.Message;
                // Falls back to a fixed name when no document is active.
                ReportWriter.CreateFailureReport(data.Application.ActiveUIDocument?.Document.Title ?? Resources.Messages.NativeWalls(), Resources.Messages.DesignNativeWallOperation(), ex);
                TaskDialog.Show(Resources.Messages.WallsExchangeTitle(), ex.Message);
                return Result.Cancelled;
            }
        }
    }
}

namespace Licensing {
    /// <summary>
    /// Needs at least one element with a bounding box. Otherwise Min on the empty list throws.
    /// </summary>
    internal static class WallImageExporter {
        internal static void ExportWallImage(Document doc, IList<ElementId> ids, string dir, string name) {
            if (ids.Count == 0) throw new InvalidOperationException(Resources.Messages.NoNativeWallForPreview());
            Directory.CreateDirectory(dir);
            List<global::Autodesk.Revit.DB.BoundingBoxXYZ> bs = ids.Select(doc.GetElement).Where(x=>x!=null).Select(x=>x.get_BoundingBox(null)).Where(x=>x!=null).ToList();
            XYZ min = new XYZ(bs.Min(x=>x.Min.X),bs.Min(x=>x.Min.Y),bs.Min(x=>x.Min.Z)), max = new XYZ(bs.Max(x=>x.Max.X),bs.Max(x=>x.Max.Y),bs.Max(x=>x.Max.Z));
            // Diagonal of the combined box, with a floor of ToInternalLength(100); for example, a
            // 30 by 40 by 0 box gives 50 unless the floor is larger.
            double size = Math.Max((max-min).GetLength(),WallTypeBuilder.ToInternalLength(100d));
            XYZ center = (min+max)*0.5;
            View3D view;
            ImageExportOptions exportOptions;
            using (Transaction view_transaction = new Transaction(doc, Resources.Messages.CreatePreviewViewTransaction() + name)) {
                view_transaction.Start();
                ViewFamilyType t = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(x=>x.ViewFamily==ViewFamily.ThreeDimensional);
                view = View3D.CreateIsometric(doc,t.Id); view.Name = Resources.Messages.PreviewViewPrefix() + name; view.DetailLevel=ViewDetailLevel.Fine; view.DisplayStyle=DisplayStyle.ShadingWithEdges; view.Scale=20; view.IsSectionBoxActive=true;
                var o = new OverrideGraphicSettings().SetProjectionLineWeight(1).SetCutLineWeight(1);
                foreach (BuiltInCategory c in new[]{BuiltInCategory.OST_Walls,BuiltInCategory.OST_GenericModel}) view.SetCategoryOverrides(new ElementId(c),o);
                // The section box is padded by 8% of size on every side; size 50 pads 4 units each
                // way.
                view.SetSectionBox(new BoundingBoxXYZ(){Min=min-new XYZ(size*.08,size*.08,size*.08),Max=max+new XYZ(size*.08,size*.08,size*.08)});
                Wall? first = ids.Select(doc.GetElement).OfType<Wall>().FirstOrDefault();
                XYZ inward = first?.Orientation ?? -XYZ.BasisY;
                if (first?.Location is LocationCurve lc) {
                    Curve curve = lc.Curve;
                    // Tangent crossed with Z gives a horizontal normal. The start normal's sign
                    // against Orientation decides whether the midpoint normal (parameter 0.5) is
                    // flipped.
                    XYZ startNormal = curve.ComputeDerivatives(0,true).BasisX.CrossProduct(XYZ.BasisZ).Normalize();
                    XYZ midNormal = curve.ComputeDerivatives(.5,true).BasisX.CrossProduct(XYZ.BasisZ).Normalize();
                    inward = startNormal.DotProduct(first.Orientation) < 0 ? -midNormal : midNormal;
                }
                // Interior shells are viewed from the opposite face.
                if (first != null && WallShellTools.FindHostWall(first)?.Interior == true) inward = -inward;
                global::Autodesk.Revit.DB.ElementId? phaseId = first?.CreatedPhaseId;
                // Uses the wall's creation phase as the view phase.
                if (phaseId != null && phaseId != ElementId.InvalidElementId) view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.Set(phaseId);
                XYZ side = XYZ.BasisZ.CrossProduct(inward);
                // Looks against inward, shifted sideways by 0.3 and downward by 0.35. The eye,
                // placed 3 times size back from center, therefore sits above and to one side.
                XYZ direction = (-inward + side*.3 - XYZ.BasisZ*.35).Normalize();
                // The up vector is perpendicular to direction, in the vertical plane that contains
                // it.
                XYZ vertical = direction.CrossProduct(XYZ.BasisZ).Normalize().CrossProduct(direction).Normalize();
                view.SetOrientation(new ViewOrientation3D(center - direction*size*3, vertical, direction)); view_transaction.Commit();
            }
            exportOptions = new ImageExportOptions
            {
                ExportRange=ExportRange.SetOfViews,
                FilePath=Path.Combine(dir,name),
                HLRandWFViewsFileType=ImageFileType.PNG,
                ShadowViewsFileType=ImageFileType.PNG,
                ImageResolution=ImageResolution.DPI_150,
                PixelSize=1800,
                ZoomType=ZoomFitType.FitToPage
            }; exportOptions.SetViewsAndSheets(new[]{view.Id});
            doc.ExportImage(exportOptions);
            // Success is judged by a file matching name plus the configured suffix existing in
            // dir.
            if (!Directory.GetFiles(dir,name+Resources.Messages.ImageFileSuffix()).Any()) throw new InvalidOperationException(Resources.Messages.PreviewImageNotCreated());
        }
    }
}
