/*
 * Runs a one-shot scripted check inside Revit. ScheduleOnIdle finds a JSON config beside the
 * add-in assembly, reads an output folder from it, deletes the config and hooks a single Idling
 * callback that calls RunExport. RunExport creates a project and walks a fixed sequence of
 * build-and-assert steps. Model edits go through a local transaction helper whose failures
 * FailureCollector gathers, and assertions go through Require, which counts passes and appends
 * them to a log. A status file is rewritten at each step, so a crash leaves the last step name
 * behind, and success saves, reopens and shows the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Velrivia.WallsExchange;
using App.Revit;
namespace Licensing
{
    /// <summary>
    /// Static entry points for the scripted check, which holds no state between runs.
    /// </summary>
    internal static class ExportRunner
    {
        /// <summary>
        /// Nothing is scheduled when the config file is absent, so a normal start-up does no extra
        /// work.
        /// </summary>
        internal static void ScheduleOnIdle(UIControlledApplication app)
        {
            var configPath = Path.Combine(Path.GetDirectoryName(typeof(Velrivia.WallsExchange.App).Assembly.Location), Resources.Messages.dF());
            if (!File.Exists(configPath)) { return; }
            // If the file is not valid JSON or lacks the property, this throws before the delete
            // below and the config stays on disk.
            var output = JsonDocument.Parse(File.ReadAllText(configPath)).RootElement.GetProperty(Resources.Messages.df()).GetString();
            // Deleting the config before scheduling means one config file triggers at most one
            // run; the next start-up finds nothing.
            File.Delete(configPath);
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            EventHandler<IdlingEventArgs> once = null;
            once = (sender, e) =>
            {
                // Unsubscribing before the work starts stops later Idling events from starting the
                // check again.
                app.Idling -= once;
                if (sender is UIApplication uiApp) { RunExport(uiApp, output); }
            };
            app.Idling += once;
        }

        private static void RunExport(UIApplication uiApp, string output)
        {
            // The output folder must exist before any status, log or project file is written into
            // it.
            Directory.CreateDirectory(output);
            // Stays null until the project is created, so the catch block closes only a document
            // this run opened.
            Document doc = null;
            List<string> passes = new();
            // Holds the name of the last logged step, which the failure output reports.
            var current = Resources.Messages.dG();
            try
            {
                // Overwrites the status file on every call with a running status, the step name
                // and the number of passes so far.
                void LogStep(string step)
                {
                    current = step;
                    File.WriteAllText(Path.Combine(output, Resources.Messages.EC()), JsonSerializer.Serialize(new { status = Resources.Messages.oM(), step, passed = passes.Count }));
                }
                // A failed condition throws with the check text as its message, which ends the run
                // in the catch block. A passed condition is counted and appended as a line to the
                // pass log.
                void Require(bool condition, string check)
                {
                    if (!condition) { throw new InvalidOperationException(check); }
                    passes.Add(check);
                    File.AppendAllText(Path.Combine(output, Resources.Messages.om()), Resources.Messages.oN() + check + Environment.NewLine);
                }
                // Reads doc when called, not when declared, so it may only be used after the
                // project exists. Warnings are dropped and errors roll back, so a non-Committed
                // status is turned into an exception listing the collected failure texts.
                void RunInTransaction(string name, Action action)
                {
                    using var transaction = new Transaction(doc, name);
                    transaction.Start();
                    var failures = new FailureCollector();
                    var options = transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(failures).SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(options);
                    action();
                    if (transaction.Commit() != TransactionStatus.Committed) { throw new InvalidOperationException(name + Resources.Messages.aW() + string.Join(Resources.Messages.jT(), failures.Messages)); }
                }
                // Loads patterns from the Revit API assembly's directory, keeps those of one
                // source and checks that each resolves to a FillPatternElement in the project. It
                // must run inside a transaction because FindOrCreatePattern may add elements.
                void VerifyFillPatterns()
                {
                    var errors = new List<string>();
                    foreach (var pattern in PatternLibrary.LoadPatterns(Path.GetDirectoryName(typeof(Document).Assembly.Location), errors).Where(pattern => pattern.Source == Resources.Messages.aC()))
                    {
                        var layer = new LayerSpec { Pat = pattern };
                        Require(doc.GetElement(FillPatternIO.FindOrCreatePattern(doc, layer)) is FillPatternElement, Resources.Messages.on() + pattern.Name);
                    }
                }
                LogStep(Resources.Messages.dg());
                // The run stops here with the licence message as the error when the check fails.
                if (!Velrivia.WallsExchange.Licensing.Check(out var licenseMessage)) { throw new InvalidOperationException(licenseMessage); }
                // Recorded as a pass only because the line above did not throw.
                Require(true, Resources.Messages.dH());
                doc = uiApp.Application.NewProjectDocument(Resources.Messages.dh());
                // Counts panels placed so far, which sets each panel's grid cell.
                int row = 0;
                // Keeps the first panel wall built, which later anchors the section view.
                Wall first = null;
                LogStep(Resources.Messages.dI());
                // Width matches the wall line below, which runs from x 0 to 25000 at y -20000,
                // both converted with ToInternalLength.
                var longDesign = new MasonryDesign { Mode = Resources.Messages.CF(), Width = 25000, Height = 6000, Depth = 200, PanelWidth = 1200, PanelHeight = 1500 };
                Wall longHost = null;
                void BuildLongWall()
                {
                    longHost = MasonryHelper.CreateMasonryWall(doc, longDesign, new XYZ(0, WallTypeBuilder.ToInternalLength(-20000), 0), new XYZ(WallTypeBuilder.ToInternalLength(25000), WallTypeBuilder.ToInternalLength(-20000), 0));
                    MasonryHelper.RebuildCladding(doc, longHost, longDesign);
                }
                RunInTransaction(Resources.Messages.di(), BuildLongWall);
                // Checks the design still reports a width above 20000 after the wall and cladding
                // are built.
                Require(longDesign.Width > 20000, Resources.Messages.dJ());
                WallImageExporter.ExportWallImage(doc, new[] { longHost.Id }, Path.Combine(output, Resources.Messages.dj()), Resources.Messages.dK());
                // No Width is set here; the check below expects 25500, the 25000 host length plus
                // ExtendStart 200 and ExtendEnd 300, within a tolerance of 1.
                var sourceDesign = new MasonryDesign { Mode = Resources.Messages.CF(), Depth = 150, ExtendStart = 200, ExtendEnd = 300 };
                void BuildSourceWall()
                {
                    var sourceWall = new WallReference(longHost, Transform.Identity, Resources.Messages.z()).BuildWall(doc, sourceDesign);
                    MasonryHelper.RebuildCladding(doc, sourceWall, sourceDesign);
                }
                RunInTransaction(Resources.Messages.dk(), BuildSourceWall);
                Require(System.Math.Abs(sourceDesign.Width - 25500) < 1, Resources.Messages.dL());
                // The helpers are passed as delegates, so the sample checks share the same pass
                // count, status file and transaction handling.
                SampleRunner.Run(uiApp, doc, Require, LogStep, RunInTransaction, output);
                // The first design name is skipped.
                foreach (var designName in DesignFactory.Names.Skip(1))
                {
                    LogStep(Resources.Messages.dl() + designName);
                    var design = DesignFactory.CreateDesign(designName);
                    design.Width = 1000;
                    design.Height = 750;
                    Wall host = null;
                    void PlacePanel()
                    {
                        // Six panels per row, 1800 apart, with rows 1700 apart; for example row 7
                        // gives cx = 7 % 6 * 1800 = 1800 and cy = 7 / 6 * 1700 = 1700, and each
                        // wall runs 1000 along x from there.
                        var cx = row % 6 * 1800;
                        var cy = row / 6 * 1700;
                        host = MasonryHelper.CreateMasonryWall(doc, design, new XYZ(WallTypeBuilder.ToInternalLength(cx), WallTypeBuilder.ToInternalLength(cy), 0), new XYZ(WallTypeBuilder.ToInternalLength(cx + 1000), WallTypeBuilder.ToInternalLength(cy), 0));
                        MasonryHelper.RebuildCladding(doc, host, design);
                    }
                    RunInTransaction(Resources.Messages.dM() + designName, PlacePanel);
                    first ??= host;
                    // Cladding shapes for this design are found by the application id and by the
                    // design's Batch stored as the application data id.
                    var source = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Where(shape => shape.ApplicationId == Resources.Messages.Fu() && shape.ApplicationDataId == design.Batch).ToList();
                    Require(source.Count > 0, Resources.Messages.dm() + designName);
                    // At least one solid must have a volume above 1e-9, so empty or degenerate
                    // geometry fails the check.
                    Require(source.SelectMany(shape => shape.get_Geometry(new Options()).OfType<Solid>()).Any(solid => solid.Volume > 1e-9), Resources.Messages.dN() + designName);
                    ++row;
                }
                LogStep(Resources.Messages.dn());
                // Width and height are set after creation, so the factory defaults are overridden;
                // the wall below runs from x 0 to 2000 at y 12000.
                var assembly = DesignFactory.CreateDesign(Resources.Messages.cF()); assembly.Width = 2000; assembly.Height = 2400;
                Wall openingHost = null;
                void BuildOpeningWall()
                {
                    openingHost = MasonryHelper.CreateMasonryWall(doc, assembly, new XYZ(0, WallTypeBuilder.ToInternalLength(12000), 0), new XYZ(WallTypeBuilder.ToInternalLength(2000), WallTypeBuilder.ToInternalLength(12000), 0));
                    MasonryHelper.RebuildCladding(doc, openingHost, assembly);
                }
                RunInTransaction(Resources.Messages.dO(), BuildOpeningWall);
                // Sums the solid volumes of every cladding shape in this batch, in Revit internal
                // units. It is re-queried each time so it reflects cuts and regenerations.
                double MeasureAssemblyVolume() => new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Where(shape => shape.ApplicationId == Resources.Messages.Fu() && shape.ApplicationDataId == assembly.Batch).Sum(shape => shape.get_Geometry(new Options()).OfType<Solid>().Sum(solid => solid.Volume));
                // Baseline volume before any opening, cut or window is added.
                var before = MeasureAssemblyVolume();
                Opening opening = null;
                // Computed once and reused to place the opening, the void and the window in the
                // wall's own coordinates.
                Transform frame = MasonryHelper.ComputeFrame(openingHost, assembly);
                void CreateOpening()
                {
                    // The two corners are local (400, 0, 400) and (1000, 0, 1200), a 600 by 800
                    // rectangle in the wall face.
                    opening = doc.Create.NewOpening(openingHost, frame.OfPoint(new XYZ(WallTypeBuilder.ToInternalLength(400), 0, WallTypeBuilder.ToInternalLength(400))), frame.OfPoint(new XYZ(WallTypeBuilder.ToInternalLength(1000), 0, WallTypeBuilder.ToInternalLength(1200))));
                }
                RunInTransaction(Resources.Messages.@do(), CreateOpening);
                var afterOpening = MeasureAssemblyVolume();
                // The opening must remove more than 0.01 of volume from the cladding.
                Require(afterOpening < before - 0.01, Resources.Messages.dP());
                void DeleteOpening()
                {
                    doc.Delete(opening.Id);
                }
                RunInTransaction(Resources.Messages.dp(), DeleteOpening);
                // After deletion the volume must return to the baseline within 0.00001, a much
                // tighter bound than the drop check.
                Require(Math.Abs(MeasureAssemblyVolume() - before) < 0.00001, Resources.Messages.dQ());
                LogStep(Resources.Messages.dq());
                Family cutter;
                // A temporary family document, closed without saving in the finally block even
                // when building it fails.
                var cutterDoc = uiApp.Application.NewFamilyDocument(Resources.Messages.dR());
                try
                {
                    using (var transaction = new Transaction(cutterDoc, Resources.Messages.dr()))
                    {
                        transaction.Start();
                        cutterDoc.FamilyManager.NewType(Resources.Messages.dS());
                        // Lets instances of this family cut hosts, which AddInstanceVoidCut below
                        // depends on.
                        cutterDoc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS)!.Set(1);
                        var sketchPlane = SketchPlane.Create(cutterDoc, Plane.CreateByNormalAndOrigin(XYZ.BasisY, new XYZ(0, -WallTypeBuilder.ToInternalLength(500), 0)));
                        // Rectangle 400 wide and 600 tall in the XZ plane at y -500.
                        var coords = new[] { new XYZ(0, -WallTypeBuilder.ToInternalLength(500), 0), new XYZ(WallTypeBuilder.ToInternalLength(400), -WallTypeBuilder.ToInternalLength(500), 0), new XYZ(WallTypeBuilder.ToInternalLength(400), -WallTypeBuilder.ToInternalLength(500), WallTypeBuilder.ToInternalLength(600)), new XYZ(0, -WallTypeBuilder.ToInternalLength(500), WallTypeBuilder.ToInternalLength(600)) };
                        var profile = new CurveArray();
                        for (var i = 0; i < 4; i++) { profile.Append(Line.CreateBound(coords[i], coords[(i + 1) % 4])); }
                        var profiles = new CurveArrArray(); profiles.Append(profile);
                        // The false argument makes a void; extruding 1000 along the plane normal
                        // spans y -500 to 500, through the wall plane at y 0.
                        cutterDoc.FamilyCreate.NewExtrusion(false, profiles, sketchPlane, WallTypeBuilder.ToInternalLength(1000));
                        transaction.Commit();
                    }
                    // Loaded into the project before the family document is closed.
                    cutter = cutterDoc.LoadFamily(doc);
                }
                finally { cutterDoc.Close(false); }
                FamilyInstance voidInstance = null;
                void AddVoidCut()
                {
                    var symbol = (FamilySymbol)doc.GetElement(cutter.GetFamilySymbolIds().First());
                    // A symbol must be active before an instance of it is placed; the regeneration
                    // after this applies the activation.
                    if (!symbol.IsActive) { symbol.Activate(); }
                    doc.Regenerate();
                    // Placed at local (600, 0, 500) in the opening wall's frame.
                    voidInstance = doc.Create.NewFamilyInstance(frame.OfPoint(new XYZ(WallTypeBuilder.ToInternalLength(600), 0, WallTypeBuilder.ToInternalLength(500))), symbol, StructuralType.NonStructural);
                    doc.Regenerate();
                    InstanceVoidCutUtils.AddInstanceVoidCut(doc, openingHost, voidInstance);
                }
                RunInTransaction(Resources.Messages.ds(), AddVoidCut);
                // The void cut must reduce cladding volume by more than 0.01 against the baseline.
                Require(MeasureAssemblyVolume() < before - 0.01, Resources.Messages.dT());
                void DeleteVoidInstance()
                {
                    doc.Delete(voidInstance.Id);
                }
                RunInTransaction(Resources.Messages.dt(), DeleteVoidInstance);
                // Deleting the void instance must restore the baseline volume within 0.00001.
                Require(Math.Abs(MeasureAssemblyVolume() - before) < 0.00001, Resources.Messages.dU());
                LogStep(Resources.Messages.du());
                Family windowFamily;
                var windowDoc = uiApp.Application.NewFamilyDocument(Resources.Messages.dV());
                try
                {
                    using (var transaction = new Transaction(windowDoc, Resources.Messages.dv()))
                    {
                        transaction.Start();
                        // A type is added only when the template has none, so the symbol lookup
                        // below finds one.
                        if (windowDoc.FamilyManager.Types.Size == 0) { windowDoc.FamilyManager.NewType(Resources.Messages.dW()); }
                        transaction.Commit();
                    }
                    windowFamily = windowDoc.LoadFamily(doc);
                }
                finally { windowDoc.Close(false); }
                FamilyInstance window = null;
                void AddWindow()
                {
                    var symbol = (FamilySymbol)doc.GetElement(windowFamily.GetFamilySymbolIds().First());
                    if (!symbol.IsActive) { symbol.Activate(); }
                    doc.Regenerate();
                    // Local x 1000 is the middle of the 2000 wall, y is half the depth and z is
                    // 800 up.
                    var origin = frame.OfPoint(new XYZ(WallTypeBuilder.ToInternalLength(1000), WallTypeBuilder.ToInternalLength(assembly.Depth / 2), WallTypeBuilder.ToInternalLength(800)));
                    window = doc.Create.NewFamilyInstance(origin, symbol, openingHost, (Level)doc.GetElement(openingHost.LevelId), StructuralType.NonStructural);
                }
                RunInTransaction(Resources.Messages.dw(), AddWindow);
                // A window without a host gives null here, which fails the check.
                Require(window.Host?.Id == openingHost.Id, Resources.Messages.dX());
                // Compared against the same baseline, so the window alone must remove more than
                // 0.01 of volume.
                Require(MeasureAssemblyVolume() < before - 0.01, Resources.Messages.dx());
                LogStep(Resources.Messages.dY());
                // Width and height are set after creation; the wall below runs from x 4000 to 5000
                // at y 12000, clear of the opening wall that ends at x 2000.
                var mount = DesignFactory.CreateDesign(Resources.Messages.cd()); mount.ConnectionPoints = true; mount.Width = 1000; mount.Height = 750;
                Wall panelHost = null;
                void BuildPanelWall()
                {
                    panelHost = MasonryHelper.CreateMasonryWall(doc, mount, new XYZ(WallTypeBuilder.ToInternalLength(4000), WallTypeBuilder.ToInternalLength(12000), 0), new XYZ(WallTypeBuilder.ToInternalLength(5000), WallTypeBuilder.ToInternalLength(12000), 0));
                    MasonryHelper.RebuildCladding(doc, panelHost, mount);
                }
                RunInTransaction(Resources.Messages.dy(), BuildPanelWall);
                // Matches on Batch only, not on the application id used by the earlier checks.
                Require(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Any(shape => shape.ApplicationDataId == mount.Batch), Resources.Messages.dZ());
                LogStep(Resources.Messages.dz());
                RunInTransaction(Resources.Messages.EA(), VerifyFillPatterns);
                LogStep(Resources.Messages.Ea());
                View3D view = null;
                void CreateIsometricView()
                {
                    // First throws when the project has no 3D view type, which ends the run as a
                    // failure.
                    var viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(type => type.ViewFamily == ViewFamily.ThreeDimensional);
                    view = View3D.CreateIsometric(doc, viewType.Id);
                    view.Name = Resources.Messages.oO();
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                    var sectionType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(type => type.ViewFamily == ViewFamily.Section);
                    // The section is placed on the first panel wall using a default design.
                    var wallFrame = MasonryHelper.ComputeFrame(first, new MasonryDesign());
                    var sectionFrame = Transform.Identity;
                    sectionFrame.Origin = wallFrame.OfPoint(new XYZ(WallTypeBuilder.ToInternalLength(100), 0, 0));
                    // Swapping axes makes the view face along the wall's BasisX, with BasisY up,
                    // so the cut goes across the wall.
                    sectionFrame.BasisX = wallFrame.BasisY;
                    sectionFrame.BasisY = XYZ.BasisZ;
                    sectionFrame.BasisZ = wallFrame.BasisX;
                    // A small crop: 170 across, 160 up and 40 deep along the wall, centred on a
                    // point 100 from the wall's start.
                    var box = new BoundingBoxXYZ { Transform = sectionFrame, Min = new XYZ(-WallTypeBuilder.ToInternalLength(20), 0, -WallTypeBuilder.ToInternalLength(20)), Max = new XYZ(WallTypeBuilder.ToInternalLength(150), WallTypeBuilder.ToInternalLength(160), WallTypeBuilder.ToInternalLength(20)) };
                    var section = ViewSection.CreateSection(doc, sectionType.Id, box);
                    section.Name = Resources.Messages.oo();
                    section.Scale = 2;
                }
                RunInTransaction(Resources.Messages.EB(), CreateIsometricView);
                var path = Path.Combine(output, Resources.Messages.Eb());
                // The id is taken before closing, because the view object is invalid once the
                // document closes; the same id is looked up after reopening.
                var viewId = view.Id;
                doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
                doc.Close(false);
                // Cleared so the catch block does not close a document that is already closed.
                doc = null;
                var uidoc = uiApp.OpenAndActivateDocument(path);
                // The cast gives null when the id no longer resolves to a 3D view.
                uidoc.ActiveView = uidoc.Document.GetElement(viewId) as View3D;
                uidoc.ShowElements(new FilteredElementCollector(uidoc.Document).OfClass(typeof(Wall)).ToElementIds());
                // Replaces the running status with the final status, the pass count, the saved
                // project path and the licence message.
                File.WriteAllText(Path.Combine(output, Resources.Messages.EC()), JsonSerializer.Serialize(new { status = Resources.Messages.Ec(), checks = passes.Count, project = path, licence = licenseMessage }));
            }
            catch (Exception ex)
            {
                // Records the step that was running and the full exception text, then writes the
                // same details to a separate error file.
                File.WriteAllText(Path.Combine(output, Resources.Messages.EC()), JsonSerializer.Serialize(new { status = Resources.Messages.ED(), step = current, checks = passes.Count, error = ex.ToString() }));
                File.WriteAllText(Path.Combine(output, Resources.Messages.Ed()), current + Environment.NewLine + ex);
                // Errors from closing are swallowed so they cannot replace the output already
                // written.
                try { doc?.Close(false); } catch { }
            }
        }

        /// <summary>
        /// Records the text of every failure in a transaction and decides whether that transaction
        /// commits.
        /// </summary>
        private sealed class FailureCollector : IFailuresPreprocessor
        {
            /// <summary>
            /// Сообщения.
            /// </summary>
            public readonly List<string> Messages = new();

            /// <summary>
            /// Выполняет PreprocessFailures.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                var hasErrors = false;
                foreach (var message in failuresAccessor.GetFailureMessages())
                {
                    Messages.Add(message.GetDescriptionText());
                    // Warnings are deleted so they do not block the commit; any other severity
                    // marks the transaction as failing.
                    if (message.GetSeverity() == FailureSeverity.Warning) { failuresAccessor.DeleteWarning(message); }
                    else { hasErrors = true; }
                }
                // ProceedWithRollBack makes Commit return a non-Committed status, which
                // RunInTransaction turns into an exception carrying these messages.
                return hasErrors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
    }
    /// <summary>
    /// Представляет значение link.
    /// </summary>
    internal sealed class RevitLinkItem
    {
        /// <summary>
        /// Обозначение.
        /// </summary>
        public string Label => Link.Name;
        /// <summary>
        /// Выполняет ToString.
        /// </summary>
        public override string ToString() => Label;
        /// <summary>
        /// Связь.
        /// </summary>
        internal RevitLinkInstance Link;
    }
    /// <summary>
    /// Представляет значение item.
    /// </summary>
    internal sealed class NamedId
    {
        /// <summary>
        /// Take the element id.
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Обозначение.
        /// </summary>
        public string Label { get; set; }
    }
}
