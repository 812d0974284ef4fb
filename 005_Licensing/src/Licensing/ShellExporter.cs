/*
 * Reads a start-up command file to choose between the normal scheduled export and a one-shot
 * self-test, then runs that self-test in a live Revit session. Startup deletes the command file
 * and defers Run to the first Idling event. Run creates a project, builds a custom wall type and
 * drives a fixed sequence of cases. The cases share the passes and failures lists, the current
 * step name and a grid row counter. Each case edits the model through RunTransaction and verifies
 * it with Check, and per-case exceptions are logged so later cases still run; progress and outcome
 * go as JSON to the result file.
 */
using System.IO;
using System.Text.Json;
using Velrivia.WallsExchange;
using App.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Licensing;

/// <summary>
/// Runs the native shell lifecycle inside a live Revit session. The artifacts record every
/// check, failure and saved model.
/// </summary>
internal static class ShellExporter
{
    /// <summary>
    /// Failure preprocessor for one transaction. Warnings are deleted so they never block a commit.
    /// Every other failure's description is kept in Errors and triggers a rollback. Errors is never
    /// cleared, so a new instance is made per transaction to keep one transaction's messages out of
    /// another's report.
    /// </summary>
    private sealed class FailureCollector : IFailuresPreprocessor
    {
        public readonly List<string> Errors = [];

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (var message in accessor.GetFailureMessages())
            {
                if (message.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(message);
                    continue;
                }
                Errors.Add(message.GetDescriptionText());
            }
            // Any collected error, including one from an earlier pass over the same instance,
            // makes Revit roll back. Commit then reports a non-committed status, and
            // RunTransaction turns Errors into its exception message.
            return Errors.Count == 0
                ? FailureProcessingResult.Continue
                : FailureProcessingResult.ProceedWithRollBack;
        }
    }

    /// <summary>
    /// Without the command file next to the assembly, the normal export is scheduled on idle. With
    /// it, the file's JSON supplies the output folder and an optional surfaceOnly flag, and the
    /// self-test is queued instead.
    /// </summary>
    internal static void Startup(Autodesk.Revit.UI.UIControlledApplication application)
    {
        var output = Path.Combine(Path.GetDirectoryName(typeof(Velrivia.WallsExchange.App).Assembly.Location)!, GeneratedAddonTests.CommandFile);
        if (!File.Exists(output))
        {
            ExportRunner.ScheduleOnIdle(application);
            return;
        }

        // The output property is required, so a command file without it throws from GetProperty.
        // surfaceOnly is false when absent.
        using var document = JsonDocument.Parse(File.ReadAllText(output));
        var run = (
            output: document.RootElement.GetProperty(TestStrings.Output).GetString()!,
            surfaceOnly: document.RootElement.TryGetProperty(TestStrings.SurfaceOnly, out var surfaceOnly)
                && surfaceOnly.GetBoolean());
        // The command file is deleted before the test runs, so the next start-up falls back to the
        // normal export even if this run crashes.
        File.Delete(output);
        EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>? once = null;
        // The handler unsubscribes itself first so Run happens on a single Idling event. The
        // sender must be a UIApplication, which Run needs to create documents.
        once = (sender, arguments) =>
        {
            application.Idling -= once;
            if (sender is Autodesk.Revit.UI.UIApplication uiApp)
            {
                Run(uiApp, run.output, run.surfaceOnly);
            }
        };
        application.Idling += once;
    }

    /// <summary>
    /// The local functions below share document, passes, failures and current, so document must be
    /// set before any of them touches the model. Check throws on a false condition, ending whatever
    /// try block encloses it. Inside a shell case only that case is lost; at top level the outer
    /// catch writes a failed result naming the last step.
    /// </summary>
    private static void Run(UIApplication uiApp, string output, bool surfaceOnly = false)
    {
        Directory.CreateDirectory(output);
        Document? document = null;
        var passes = new List<string>();
        var failures = new List<string>();
        var current = TestStrings.ModuleImported;
        // WallSync.Suppress is forced on for the run and restored in finally, however Run exits.
        var previousSilent = WallSync.Suppress;
        WallSync.Suppress = true;

        // Overwrites the result file with a running status, the step name and the counts so far.
        // If Revit stops mid-run, the file still names the step that was under way.
        void SetStep(string step)
        {
            current = step;
            File.WriteAllText(
                Path.Combine(output, GeneratedAddonTests.ResultFile),
                JsonSerializer.Serialize(new
                {
                    status = TestStrings.Running,
                    step,
                    checks = passes.Count,
                    failures = failures.Count,
                }));
        }

        // Only passing checks are counted and appended, prefixed with PassPrefix, to the file
        // named by ConstructibilityCommandFile. A failing one is reported solely through the
        // exception.
        void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
            passes.Add(message);
            File.AppendAllText(Path.Combine(output, GeneratedAddonTests.ConstructibilityCommandFile), TestStrings.PassPrefix + message + Environment.NewLine);
        }

        // Each model edit gets its own transaction with a fresh FailureCollector. If action
        // throws, the started transaction is disposed uncommitted and Revit rolls it back. If
        // Commit does not return Committed, the exception message is the pattern name plus the
        // collected error texts joined by Separator.
        void RunTransaction(string pattern, Action action)
        {
            using var trans = new Transaction(document!, pattern);
            trans.Start();
            var options = trans.GetFailureHandlingOptions();
            var capture = new FailureCollector();
            trans.SetFailureHandlingOptions(options.SetFailuresPreprocessor(capture).SetClearAfterRollback(true));
            action();
            if (trans.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException(pattern + TestStrings.FailedColon + string.Join(
                    TestStrings.Separator,
                    capture.Errors));
            }
        }

        // Creates a material with the given name through Material.Create and sets its colour from
        // the RGB bytes. Render appearance is turned off for shading so this colour is what shaded
        // views show.
        Material GetOrCreateMaterial(string name, byte red, byte green, byte blue)
        {
            var material = (Material)document!.GetElement(Material.Create(document, name));
            material.Color = new Autodesk.Revit.DB.Color(red, green, blue);
            material.UseRenderAppearanceForShading = false;
            return material;
        }

        // Children from sweep creation are accepted only if they are wall sweeps or family
        // instances. IsWallSweep narrows that to sweeps for the diamond mesh case.
        bool IsWallOrFamily(ElementId id) => document!.GetElement(id) is WallSweep or FamilyInstance;
        bool IsWallSweep(ElementId id) => document!.GetElement(id) is WallSweep;
        try
        {
            SetStep(TestStrings.AddonScenario);
            // A failed licence check throws before any document exists, so the outer catch records
            // AddonScenario as the step, with the returned reason.
            if (!Velrivia.WallsExchange.Licensing.Check(out var reason))
            {
                throw new InvalidOperationException(reason);
            }

            document = uiApp.Application.NewProjectDocument(TestStrings.ProjectTemplate);
            WallType type = null!;
            Level level;
            // In surface-only mode only the sample runner works on the fresh project, and the run
            // ends after saving. None of the wall shell cases execute.
            if (surfaceOnly)
            {
                SetStep(TestStrings.SurfaceSamples);
                SampleRunner.Run(uiApp, document, Check, SetStep, RunTransaction, output);
                var saved = Path.Combine(output, GeneratedAddonTests.StageProofCommandFile);
                document.SaveAs(saved, new SaveAsOptions { OverwriteExistingFile = true });
                var activeDocument = uiApp.ActiveUIDocument;
                // Revit cannot close the active document through the API, so the project is closed
                // only when it is not the one shown in the UI. Setting document to null keeps the
                // outer catch from closing it again.
                if (activeDocument is null || !activeDocument.Document.Equals(document))
                {
                    document.Close(false);
                }
                document = null;
                File.WriteAllText(Path.Combine(output, GeneratedAddonTests.ResultFile), JsonSerializer.Serialize(new
                {
                    status = TestStrings.Passed,
                    checks = passes.Count,
                    surfaceOnly = true,
                    project = saved,
                }));
                return;
            }

            // The lowest level by elevation hosts every wall in the shell cases.
            level = new FilteredElementCollector(document)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(candidate => candidate.Elevation)
                .First();

            // Duplicates the first basic wall type as the fixture type and gives it a three-layer
            // compound structure. It changes the document, so it runs inside RunTransaction.
            void CreateWallType()
            {
                type = new FilteredElementCollector(document!)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .First(candidate => candidate.Kind == WallKind.Basic);
                type = (WallType)type.Duplicate(GeneratedAddonTests.FixtureWallType);
                var plasterboard = GetOrCreateMaterial(GeneratedAddonTests.Plasterboard, 165, 88, 65);
                var steel = GetOrCreateMaterial(GeneratedAddonTests.Steel, 216, 196, 91);
                var insulation = GetOrCreateMaterial(GeneratedAddonTests.Insulation, 217, 215, 204);
                // Layers are listed from exterior to interior with thicknesses of 102.5, 100 and
                // 100 in the units ToInternalLength takes.
                var structure = CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
                {
                    new(WallTypeBuilder.ToInternalLength(102.5), MaterialFunctionAssignment.Finish1, plasterboard.Id),
                    new(WallTypeBuilder.ToInternalLength(100), MaterialFunctionAssignment.Insulation, insulation.Id),
                    new(WallTypeBuilder.ToInternalLength(100), MaterialFunctionAssignment.Structure, steel.Id),
                });
                // One exterior shell layer makes the first layer the exterior shell, and
                // structural material index 2 points at the third layer in the list.
                structure.SetNumberOfShellLayers(ShellLayerType.Exterior, 1);
                structure.StructuralMaterialIndex = 2;
                type.SetCompoundStructure(structure);
                // Making the fixture type the default is what the DefaultWallType check after the
                // transaction verifies.
                document!.SetDefaultElementTypeId(ElementTypeGroup.WallType, type.Id);
            }

            RunTransaction(TestStrings.WallTypeSetup, CreateWallType);
            Check(document.GetDefaultElementTypeId(ElementTypeGroup.WallType) == type.Id, TestStrings.DefaultWallType);
            SetStep(TestStrings.PatternSelfTest);
            WallPatternSelfTest.RunSelfTest(document, output, Check);

            // row numbers wall placements so each case gets its own grid cell. review holds the
            // Classic wall for the opening tests.
            var row = 0;
            Wall? review = null;

            // Runs one case: prepares shell types, builds a host wall, adds sweeps, then writes
            // metrics and an image. Checks confirm the host kept its identity and type, gained
            // only allowed children, changed volume as its pattern requires and carries a matching
            // stamp. Any exception is logged under the case name, and the next case continues.
            void AddShell(string name, NativeShellDesign design, string shape = "Line")
            {
                SetStep(name);
                Wall? wall = null;
                try
                {
                    void Generate()
                    {
                        // Walls sit on a four-column grid 7000 apart. For row 5, offsetX is 5 % 4
                        // * 7000 = 7000 and offsetY is 5 / 4 * 7000 = 7000. row advances before
                        // the wall is made, so a case that fails still uses up its cell.
                        var offsetX = row % 4 * 7000.0;
                        var offsetY = row / 4 * 7000.0;
                        row++;
                        if (shape == TestStrings.TetrahedralWorkflow)
                        {
                            XYZ Point(double x, double y, double z) => new(
                                WallTypeBuilder.ToInternalLength(x + offsetX),
                                WallTypeBuilder.ToInternalLength(y + offsetY),
                                WallTypeBuilder.ToInternalLength(z));
                            // The four points lie in the plane y = 0 and form a profile whose top
                            // slopes from 1800 up to 2700. The loop joins each point to the next,
                            // and index 3 wraps back to point 0 to close the profile.
                            var tetra = new[] { Point(0, 0, 0), Point(3000, 0, 0), Point(3000, 0, 1800), Point(0, 0, 2700) };
                            var faces = new List<Curve>();
                            for (var index = 0; index < 4; index++)
                            {
                                faces.Add(Line.CreateBound(tetra[index], tetra[(index + 1) % 4]));
                            }
                            // The profile overload builds a non-structural wall from the closed
                            // loop, with BasisY as the profile normal.
                            wall = Wall.Create(document!, faces, type.Id, level.Id, false, XYZ.BasisY);
                        }
                        else
                        {
                            // For the circular shape, the arc is centred at (1500, 1500) from the
                            // cell origin with radius 1500 and runs from angle pi to 2 pi. It
                            // starts at (0, 1500), passes (1500, 0) and ends at (3000, 1500).
                            // Otherwise a straight wall runs along +X, 900 long for brick designs
                            // and 3000 for others.
                            Curve curve = shape == TestStrings.CircularWorkflow
                                ? Arc.Create(
                                    new XYZ(
                                        WallTypeBuilder.ToInternalLength(1500 + offsetX),
                                        WallTypeBuilder.ToInternalLength(1500 + offsetY),
                                        0),
                                    WallTypeBuilder.ToInternalLength(1500),
                                    Math.PI,
                                    2 * Math.PI,
                                    XYZ.BasisX,
                                    XYZ.BasisY)
                                : Line.CreateBound(
                                    new XYZ(WallTypeBuilder.ToInternalLength(0 + offsetX), WallTypeBuilder.ToInternalLength(0 + offsetY), 0),
                                    new XYZ(WallTypeBuilder.ToInternalLength((design.Brick ? 900 : 3000) + offsetX), WallTypeBuilder.ToInternalLength(offsetY), 0));
                            // Height is 600 for brick designs and 2700 otherwise, with zero base
                            // offset. The wall is neither flipped nor structural.
                            wall = Wall.Create(
                                document!,
                                curve,
                                type.Id,
                                level.Id,
                                WallTypeBuilder.ToInternalLength(design.Brick ? 600 : 2700),
                                0.0,
                                false,
                                false);
                        }
                        // Regenerating inside the transaction gives the new wall up-to-date
                        // geometry before the transaction ends.
                        document!.Regenerate();
                    }

                    // The shell types for this design are prepared before the wall is generated.
                    WallShellTools.CreateShellTypes(document!, design);
                    RunTransaction(TestStrings.CreatePrefix + name, Generate);
                    // Identity and volume are captured between the two transactions. The later
                    // checks compare the host against its state before sweeps were added.
                    var uniqueId = wall!.UniqueId;
                    var before = GetWallVolume(wall);

                    var childIds = new List<ElementId>();
                    void CollectChildren() => childIds = WallShellTools.CreateWallSweeps(wall!, design);
                    RunTransaction(TestStrings.Prefix + name, CollectChildren);
                    // Each case appends one JSON object and a newline to the metric file, giving
                    // one record per line. Each record holds the volumes before and after sweeps,
                    // the child count, and the settings of the children that are wall sweeps.
                    File.AppendAllText(
                        Path.Combine(output, GeneratedAddonTests.MetricFile),
                        JsonSerializer.Serialize(new
                        {
                            label = name,
                            before,
                            after = GetWallVolume(wall),
                            details = childIds.Count,
                            sweeps = childIds
                                .Select(document!.GetElement)
                                .OfType<WallSweep>()
                                .Select(sweep => new
                                {
                                    vertical = sweep.GetWallSweepInfo().IsVertical,
                                    cuts = sweep.GetWallSweepInfo().CutsWall,
                                    offset = sweep.GetWallSweepInfo().WallOffset,
                                    distance = sweep.GetWallSweepInfo().Distance,
                                })
                                .ToList(),
                        }) + Environment.NewLine);
                    Check(wall.UniqueId == uniqueId && wall.GetTypeId() == type.Id, name + TestStrings.HostNativeState);
                    Check(childIds.All(IsWallOrFamily), name + TestStrings.NativeChildren);
                    // Hollow designs must leave volume unchanged within 1e-8, and diamond mesh
                    // must yield at least one wall sweep. Every other pattern must cut volume by
                    // more than 1e-8.
                    if (design.Pattern == TestStrings.Hollow)
                    {
                        Check(Math.Abs(GetWallVolume(wall) - before) < 1e-8, name + TestStrings.FullDepth);
                    }
                    else if (design.Pattern == TestStrings.DiamondMesh)
                    {
                        Check(childIds.OfType<ElementId>().Any(IsWallSweep), name + TestStrings.FabricOwned);
                    }
                    else
                    {
                        Check(GetWallVolume(wall) < before - 1e-8, name + TestStrings.ReducedDepth);
                    }
                    // The stamp stored for the host must equal one computed from its current
                    // state. Because of the null-conditional, a missing host record fails the
                    // check instead of throwing.
                    Check(WallShellTools.FindHostWall(wall)?.Stamp == WallShellTools.ComputeWallStamp(wall), name + TestStrings.Marked);

                    WallImageExporter.ExportWallImage(
                        document!,
                        new[] { wall.Id }.Concat(childIds).ToList(),
                        Path.Combine(output, GeneratedAddonTests.ImageFolder),
                        name);
                    // Reached only when every earlier check passed and the image export returned,
                    // so this records that the case finished.
                    Check(true, name + TestStrings.ReportWritten);
                    if (name == TestStrings.Classic)
                    {
                        review = wall;
                    }
                }
                catch (Exception error)
                {
                    // The full exception text goes into failures, while the final result keeps
                    // only its first line.
                    failures.Add(name + TestStrings.FailedColon + error);
                    File.AppendAllText(Path.Combine(output, GeneratedAddonTests.FailureCommandFile), name + Environment.NewLine + error + Environment.NewLine);
                }
            }

            // Replaces the review wall's location with a 4500-long line from its start point along
            // +X. Its geometry then no longer matches the stored stamp.
            void LengthenReviewWall()
            {
                var location = (LocationCurve)review!.Location;
                var start = location.Curve.GetEndPoint(0);
                location.Curve = Line.CreateBound(start, start + XYZ.BasisX * WallTypeBuilder.ToInternalLength(4500));
            }

            // Cases run in this fixed order, each taking the next grid cell. The Classic case must
            // come before the opening tests, which depend on review.
            AddShell(TestStrings.Solid, new NativeShellDesign { Pattern = TestStrings.Hollow });
            AddShell(TestStrings.Outside, new NativeShellDesign { Pattern = TestStrings.SolidPattern, PitchZ = 300 });
            AddShell(TestStrings.Boxed, new NativeShellDesign { Pattern = TestStrings.CrossBracing, PitchX = 600 });
            AddShell(TestStrings.Classic, new NativeShellDesign { Pattern = TestStrings.EasyMan, PitchX = 600, PitchZ = 450 });
            AddShell(
                TestStrings.Bonded,
                new NativeShellDesign { Pattern = NativeShellCommand.StretchBond, PitchX = 225, PitchZ = 75 });
            AddShell(
                TestStrings.Perpends,
                new NativeShellDesign
                {
                    Pattern = NativeShellCommand.StructuralStretcher,
                    Profile = NativeShellCommand.Common,
                    PitchX = 225,
                    PitchZ = 75,
                });
            AddShell(
                TestStrings.Inside,
                new NativeShellDesign
                {
                    Pattern = TestStrings.SolidPattern,
                    Profile = NativeShellCommand.UtilityInside,
                    Interior = true,
                    PitchZ = 300,
                });
            AddShell(
                TestStrings.Brackets,
                new NativeShellDesign
                {
                    Pattern = TestStrings.DiamondMesh,
                    PitchX = 120,
                    Width = 30,
                    Depth = 20,
                });
            AddShell(
                TestStrings.Curved,
                new NativeShellDesign { Pattern = TestStrings.SolidPattern, PitchZ = 300 },
                TestStrings.CircularWorkflow);
            AddShell(
                TestStrings.CurvedBond,
                new NativeShellDesign { Pattern = TestStrings.EasyMan, PitchX = 600, PitchZ = 450 },
                TestStrings.CircularWorkflow);
            AddShell(
                TestStrings.TetrahedralCasework,
                new NativeShellDesign { Pattern = TestStrings.EasyMan, PitchX = 600, PitchZ = 450 },
                TestStrings.TetrahedralWorkflow);

            // The opening tests run only if the Classic case succeeded and set review.
            if (review is not null)
            {
                SetStep(TestStrings.Openings);
                try
                {
                    // The design stored for the wall is read before any change so it can be
                    // reapplied after lengthening.
                    var config = WallShellTools.FindHostWall(review);
                    var before = GetWallVolume(review);

                    void CreateOpening()
                    {
                        // The opening spans 800 to 1600 along the wall from its start point and
                        // 500 to 1600 above the location line, given as two opposite corners.
                        var cutLine = ((LocationCurve)review!.Location).Curve;
                        var start = cutLine.GetEndPoint(0);
                        var axis = (cutLine.GetEndPoint(1) - start).Normalize();
                        document!.Create.NewOpening(
                            review,
                            start + axis * WallTypeBuilder.ToInternalLength(800) + XYZ.BasisZ * WallTypeBuilder.ToInternalLength(500),
                            start + axis * WallTypeBuilder.ToInternalLength(1600) + XYZ.BasisZ * WallTypeBuilder.ToInternalLength(1600));
                    }

                    void ApplyConfig() => WallShellTools.CreateWallSweeps(review!, config);

                    RunTransaction(TestStrings.AddOpening, CreateOpening);
                    Check(GetWallVolume(review) < before, TestStrings.OpeningDetected);
                    WallImageExporter.ExportWallImage(
                        document,
                        new[] { review.Id }.Concat(WallShellTools.FindSweepIds(review)).ToList(),
                        Path.Combine(output, GeneratedAddonTests.ImageFolder),
                        TestStrings.OpeningImage);

                    // Lengthening must change the computed stamp, showing the stored sweeps are
                    // detectably out of date. Reapplying the saved design must then bring the
                    // stored and computed stamps back into line.
                    var stamp = config.Stamp;
                    RunTransaction(TestStrings.LengthenWall, LengthenReviewWall);
                    Check(WallShellTools.ComputeWallStamp(review) != stamp, TestStrings.StaleOpening);

                    RunTransaction(TestStrings.RebuildsOpening, ApplyConfig);
                    Check(WallShellTools.FindHostWall(review).Stamp == WallShellTools.ComputeWallStamp(review), TestStrings.RebuiltAfterOpening);
                    WallImageExporter.ExportWallImage(
                        document,
                        new[] { review.Id }.Concat(WallShellTools.FindSweepIds(review)).ToList(),
                        Path.Combine(output, GeneratedAddonTests.ImageFolder),
                        TestStrings.RebuiltImage);
                }
                catch (Exception error)
                {
                    failures.Add(TestStrings.OpeningMetrics + error);
                    File.AppendAllText(Path.Combine(output, GeneratedAddonTests.FailureCommandFile), TestStrings.OpeningFailure + Environment.NewLine + error + Environment.NewLine);
                }
            }

            // Builds a separate project with one profile wall and an opening, then saves it as the
            // link source. The source is linked into the test project, rotated and moved, and its
            // wall is copied into the host.
            SetStep(TestStrings.Link);
            try
            {
                var sourceDocument = uiApp.Application.NewProjectDocument(TestStrings.ProjectTemplate);
                var sourcePath = Path.Combine(output, GeneratedAddonTests.LinkSourceFile);
                ElementId sourceWallId = null!;
                try
                {
                    using (var transaction = new Transaction(sourceDocument, TestStrings.LinkSource))
                    {
                        transaction.Start();
                        var sourceType = new FilteredElementCollector(sourceDocument)
                            .OfClass(typeof(WallType))
                            .Cast<WallType>()
                            .First(candidate => candidate.Kind == WallKind.Basic);
                        var sourceLevel = new FilteredElementCollector(sourceDocument)
                            .OfClass(typeof(Level))
                            .Cast<Level>()
                            .OrderBy(candidate => candidate.Elevation)
                            .First();
                        // Same sloped-top profile as the tetrahedral case, placed at the origin.
                        var corners = new[]
                        {
                            new XYZ(0, 0, 0),
                            new XYZ(WallTypeBuilder.ToInternalLength(3000), 0, 0),
                            new XYZ(WallTypeBuilder.ToInternalLength(3000), 0, WallTypeBuilder.ToInternalLength(1800)),
                            new XYZ(0, 0, WallTypeBuilder.ToInternalLength(2700)),
                        };
                        var edges = new List<Curve>();
                        for (var index = 0; index < 4; index++)
                        {
                            edges.Add(Line.CreateBound(corners[index], corners[(index + 1) % 4]));
                        }
                        var sourceWall = Wall.Create(sourceDocument, edges, sourceType.Id, sourceLevel.Id, false, XYZ.BasisY);
                        sourceDocument.Regenerate();
                        // The opening spans 700 to 1300 along X and 400 to 1200 up.
                        sourceDocument.Create.NewOpening(
                            sourceWall,
                            new XYZ(WallTypeBuilder.ToInternalLength(700), 0, WallTypeBuilder.ToInternalLength(400)),
                            new XYZ(WallTypeBuilder.ToInternalLength(1300), 0, WallTypeBuilder.ToInternalLength(1200)));
                        // The id is kept because the wall is read again later through the link's
                        // document.
                        sourceWallId = sourceWall.Id;
                        transaction.Commit();
                    }
                    sourceDocument.SaveAs(sourcePath, new SaveAsOptions { OverwriteExistingFile = true });
                }
                finally
                {
                    // Closing happens in finally, so the source document is not left open in the
                    // session even if building or saving it failed.
                    sourceDocument.Close(false);
                }

                // The host copy gets the solid pattern with vertical pitch 300, and its shell
                // types are prepared before the linking transaction.
                var sd = new NativeShellDesign { Pattern = TestStrings.SolidPattern, PitchZ = 300 };
                WallShellTools.CreateShellTypes(document, sd);
                Wall copied = null!;
                List<ElementId> details = null!;

                void LinkAndCopy()
                {
                    var linkType = RevitLinkType.Create(
                        document!,
                        ModelPathUtils.ConvertUserVisiblePathToModelPath(sourcePath),
                        new RevitLinkOptions(false));
                    var link = RevitLinkInstance.Create(document!, linkType.ElementId);
                    // The link is rotated pi / 6, thirty degrees, about the vertical axis through
                    // the origin, then moved by (35000, 16000, 0). The copy lands correctly only
                    // if the link's total transform is applied.
                    ElementTransformUtils.RotateElement(document!, link.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), Math.PI / 6);
                    ElementTransformUtils.MoveElement(
                        document!,
                        link.Id,
                        new XYZ(WallTypeBuilder.ToInternalLength(35000), WallTypeBuilder.ToInternalLength(16000), 0));
                    var linkedWall = (Wall)link.GetLinkDocument().GetElement(sourceWallId);
                    // The wall is copied with the link's total transform. Regeneration then lets
                    // sweeps be built on the copy within the same transaction.
                    copied = NativeShellCommand.CopyWallToProject(document!, new WallReference(linkedWall, link.GetTotalTransform(), link.UniqueId));
                    document!.Regenerate();
                    details = WallShellTools.CreateWallSweeps(copied, sd);
                }

                RunTransaction(TestStrings.NativeWorkflow, LinkAndCopy);
                // The copy must belong to the host document rather than a link. FindInserts,
                // counting rectangular openings and shared embedded inserts, must find at least
                // one insert, showing the source opening came across.
                Check(copied.Document.Equals(document) && !copied.Document.IsLinked, TestStrings.CopiedIntoHost);
                Check(copied.FindInserts(true, false, false, true).Count > 0, TestStrings.CopiedOpening);
                WallImageExporter.ExportWallImage(
                    document,
                    new[] { copied.Id }.Concat(details).ToList(),
                    Path.Combine(output, GeneratedAddonTests.ImageFolder),
                    TestStrings.LinkedImage);
            }
            catch (Exception error)
            {
                failures.Add(TestStrings.NativeWorkflows + error);
                File.AppendAllText(Path.Combine(output, GeneratedAddonTests.FailureCommandFile), TestStrings.LinkFailure + Environment.NewLine + error + Environment.NewLine);
            }

            // This check sits outside any case's try block, so any DirectShape left in the model
            // fails the whole run through the outer catch.
            Check(new FilteredElementCollector(document)
                .OfClass(typeof(DirectShape)).GetElementCount() == 0, TestStrings.UnwantedShape);
            SetStep(TestStrings.SheetMaterial);
            try
            {
                // After the wall cases, the sample runner works on the same document. Its failure
                // is logged but does not stop the save.
                SampleRunner.Run(uiApp, document, Check, SetStep, RunTransaction, output);
            }
            catch (Exception error)
            {
                failures.Add(TestStrings.SampleFailure + error);
                File.AppendAllText(Path.Combine(output, GeneratedAddonTests.FailureCommandFile), error + Environment.NewLine);
            }
            var path = Path.Combine(output, GeneratedAddonTests.ProjectFile);
            document.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
            var uiDocument = uiApp.ActiveUIDocument;
            if (uiDocument is null || !uiDocument.Document.Equals(document))
            {
                document.Close(false);
            }
            document = null;
            // Status is passed only when no case logged a failure. Each failure is cut to its
            // first line here, while the full text stays in the failure file.
            File.WriteAllText(Path.Combine(output, GeneratedAddonTests.ResultFile), JsonSerializer.Serialize(new
            {
                status = failures.Count == 0 ? TestStrings.Passed : TestStrings.Failed,
                checks = passes.Count,
                failedCases = failures.Count,
                project = path,
                failures = failures.Select(error => error.Split('\n')[0]).ToList(),
            }));
        }
        catch (Exception error)
        {
            // Reached for failures outside per-case handling, such as a failed licence check, a
            // failed top-level Check or a save error. step reports the last name given to SetStep,
            // which inside a shell case is the case name.
            File.WriteAllText(Path.Combine(output, GeneratedAddonTests.ResultFile), JsonSerializer.Serialize(new
            {
                status = TestStrings.Failed,
                step = current,
                checks = passes.Count,
                error = error.ToString(),
            }));
            // The document is closed without saving, and any error from closing is ignored so the
            // failed result already written stands.
            try { document?.Close(false); } catch { }
        }
        finally
        {
            WallSync.Suppress = previousSilent;
        }
    }

    /// <summary>
    /// Sums the volumes of the solids MasonryHelper.EnumerateSolids yields from the wall's
    /// fine-detail geometry. An empty sequence sums to zero.
    /// </summary>
    internal static double GetWallVolume(Wall wall) =>
        MasonryHelper.EnumerateSolids(wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }))
            .Sum(solid => solid.Volume);
}
