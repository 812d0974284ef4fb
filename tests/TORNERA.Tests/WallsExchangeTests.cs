extern alias host;
extern alias wallsexchange;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using wallsexchange::Licensing;
using wallsexchange::Velrivia.WallsExchange;
using Xunit;

/// <summary>
/// The walls exchange and masonry add-in as the host example loads it from its manifest, its
/// commands at the licence check, and the work they run behind it on a small document with two
/// walls. Messages are the string table's keys (see Resources.Messages).
/// </summary>
public class WallsExchangeTests
{
    static readonly string Build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../005_Licensing/bin/Debug/net48"));

    /// <summary>The host example's site: two walls of one basic type, and a second type to exchange them to.</summary>
    static (Document Doc, Wall[] Walls, WallType Target) Site()
    {
        var doc = new Document();
        var (_, types, walls) = host::Program.Site(doc);
        return (doc, walls, types[1]);
    }

    [Fact]
    public void HostRunsEachCommandAndTheLicenceCheckRefusesIt()
    {
        foreach (var command in new[] { "CleanIdsCommand", "SurfaceCommand", "MasonryCommand", "NativeShellCommand", "ActivateLicenseCommand" })
        {
            using var host = UpdateManagerTests.Start("TORNERA.StandIn.RevitHost.exe", "\"" + Path.Combine(Build, "TORNERA.WallsExchange.addin") + "\" Velrivia.WallsExchange." + command);
            var output = host.StandardOutput.ReadToEnd(); host.WaitForExit();
            Assert.Contains("Command Velrivia.WallsExchange." + command + ": Failed", output);
        }
        // Behind the journal, each command's own checks: with no document open the validator stops it, and with
        // no stored licence Require refuses.
        Assert.False(CommandValidator.Run(new ExternalCommandData(new UIApplication())));
        Assert.True(CommandValidator.Run(new ExternalCommandData(new UIApplication { ActiveUIDocument = new UIDocument(Site().Doc) })));
        Assert.False(wallsexchange::Velrivia.WallsExchange.Licensing.Require());
    }

    [Fact]
    public void ApplicationStartsTheSelfTestAndWallSyncQueuesAMovedWallWithAnAutomaticShell()
    {
        // The host starts the application from the manifest; a command file beside the add-in asks for the
        // self-test, which the first Idling runs and which stops at the licence check. The file is deleted.
        var manifest = Path.Combine(Build, "TORNERA.WallsExchange.addin");
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        File.WriteAllText(Path.Combine(Build, wallsexchange::GeneratedAddonTests.CommandFile), "{\"" + wallsexchange::TestStrings.Output + "\": \"" + output + "\"}");
        using (var host = UpdateManagerTests.Start("TORNERA.StandIn.RevitHost.exe", "\"" + manifest + "\""))
            Assert.Contains("OnStartup Velrivia.WallsExchange.App: Succeeded", host.StandardOutput.ReadToEnd());
        Assert.False(File.Exists(Path.Combine(Build, wallsexchange::GeneratedAddonTests.CommandFile)));
        Assert.Contains("\"step\":\"AddonScenario\"", File.ReadAllText(Path.Combine(output, wallsexchange::GeneratedAddonTests.ResultFile)));

        // The application started as the host starts it: a moved wall whose shell updates itself is queued for
        // rebuilding and logged by wall sync, which DocumentChanged reaches after the commit.
        var entry = XDocument.Load(manifest).Root!.Elements("AddIn").Single(a => (string)a.Attribute("Type")! == "Application");
        var app = (IExternalApplication)Activator.CreateInstance(typeof(App).Assembly.GetType((string)entry.Element("FullClassName")!, true)!)!;
        var controlled = new UIControlledApplication(new UIApplication());
        Assert.Equal(Result.Succeeded, app.OnStartup(controlled));
        var log = Path.Combine(ReportWriter.Folder, "HU");
        if (File.Exists(log)) File.Delete(log);
        var (doc, walls, _) = Site();
        var design = new NativeShellDesign { Pattern = NativeShellDesign.Patterns[0], Profile = NativeShellDesign.Profiles[0], AutoUpdate = true };
        using (var t = new Transaction(doc, "shell")) { t.Start(); WallShellTools.CreateWallSweeps(walls[0], design); t.Commit(); }
        using (var t = new Transaction(doc, "move")) { t.Start(); ElementTransformUtils.MoveElement(doc, walls[0].Id, new XYZ(0, 2, 0)); t.Commit(); }
        app.OnShutdown(controlled);
        Assert.Contains("Hv" + walls[0].Id + "HW" + doc.Title, File.ReadAllText(log));
    }

    [Fact]
    public void HostRunsConnectorRequestsThroughTheExecutor()
    {
        // The host's document holds walls 100003 and 100004 and the wall type 100002; the walls exchange's
        // connector command ("Ow", its string-table key) previews the exchange and refuses ids that break its schema.
        var requests = Path.GetTempFileName();
        File.WriteAllLines(requests, [
            "{\"requestId\": \"p1\", \"command\": \"Ow\", \"document\": \"project\", \"arguments\": {\"ids\": [100003, 100004], \"targetTypeId\": 100002, \"keepOriginal\": false}}",
            "{\"requestId\": \"s1\", \"command\": \"Ow\", \"document\": \"project\", \"arguments\": {\"ids\": \"100003\", \"targetTypeId\": 100002, \"keepOriginal\": false}}",
            "{\"requestId\": \"n1\", \"document\": \"project\", \"arguments\": {}}"]);
        using var host = UpdateManagerTests.Start("TORNERA.StandIn.RevitHost.exe", "\"" + Path.Combine(Build, "TORNERA.WallsExchange.addin") + "\" --requests \"" + requests + "\"");
        var output = host.StandardOutput.ReadToEnd();
        Assert.Contains("walls 100003 100004", output);
        Assert.Contains("{\"requestId\":\"p1\",\"status\":\"ob\",\"message\":\"oC\",\"data\":{\"ids\":[100003,100004],\"targetTypeId\":100002,\"keepOriginal\":false,\"writeSourceIds\":true,\"prefix\":\"C\"}}", output);
        Assert.Contains("{\"requestId\":\"s1\",\"status\":\"failed\",\"message\":\"arguments.ids: expected array.\",\"data\":null}", output);
        // A request without a command is answered as unsupported.
        Assert.Contains("{\"requestId\":\"n1\",\"status\":\"unsupported\"", output);
        // The Landscape add-in's command reads the arguments under its schema's names and reaches its licence check.
        File.WriteAllText(requests, "{\"requestId\": \"l1\", \"command\": \"landscape_sculpt\", \"document\": \"project\", \"arguments\": {\"ids\": [100003], \"first_elevation_m\": 0, \"last_elevation_m\": 2.5}}");
        using var landscape = UpdateManagerTests.Start("TORNERA.StandIn.RevitHost.exe", "\"" + Path.Combine(Build, "../../../../002_TerrainSculpt/bin/Debug/net48/TORNERA.Landscape.addin") + "\" --requests \"" + requests + "\"");
        Assert.Contains("{\"requestId\":\"l1\",\"status\":\"failed\",\"message\":\"fD\",\"data\":null}", landscape.StandardOutput.ReadToEnd());
        File.Delete(requests);
    }

    [Fact]
    public void ExchangeGivesEachWallTheTargetTypeAndASourceIdAndCleaningClearsIt()
    {
        var (doc, walls, target) = Site();
        var report = WallConverter.Convert(doc, walls, target, false, new SourceIdOptions { Prefix = "C" });
        Assert.True(report.Committed);
        Assert.All(walls, w => Assert.Equal(target.Id, w.GetTypeId()));
        Assert.Equal(walls.Select(w => "C" + w.Id.Value), report.Results.Select(r => r.SourceValue));
        Assert.All(walls, w => Assert.True(SourceIdStore.HasSourceId(w)));
        Assert.Equal((walls[0].Id.Value, doc.Title), (SourceIdStore.ReadSourceId(walls[0]).Id, SourceIdStore.ReadSourceId(walls[0]).Source));

        var cleaned = SourceIdCleaner.Clean(doc, walls, false);
        Assert.True(cleaned.Committed);
        Assert.All(walls, w => Assert.Equal("", w.get_Parameter(SourceIdStore.ParameterId).AsString()));
        // A wall whose mark was changed by hand is reported and left alone.
        using (var t = new Transaction(doc, "edit")) { t.Start(); walls[1].get_Parameter(SourceIdStore.ParameterId).Set("edited"); t.Commit(); }
        var refused = SourceIdCleaner.Clean(doc, [walls[1]], true);
        Assert.False(refused.Committed);
        Assert.Equal("DA", Assert.Single(refused.Results).Status);
    }

    [Fact]
    public void ExchangeWithoutATargetReportsEachWallAsFailed()
    {
        var (doc, walls, _) = Site();
        var report = WallConverter.Convert(doc, walls, null, false, new SourceIdOptions());
        Assert.False(report.Committed);
        Assert.All(report.Results, r => Assert.Equal("DA", r.Status));
        Assert.Throws<InvalidOperationException>(() => new SourceIdOptions { Prefix = "a marker that is too long" }.Validate());
    }

    [Fact]
    public void SurfacePanelsTileTheWallFace()
    {
        var (_, walls, _) = Site();
        // The wall's long outer face, 20 ft by 10 ft.
        var face = walls[0].get_Geometry(new Options()).OfType<Solid>().Single().Faces.Cast<Face>().OrderByDescending(f => f.Area).First();
        var source = FaceUvMesh.FromFace(face);
        var cells = ShellBuilder.BuildPanels(source, new TileSettings());
        Assert.NotEmpty(cells);
        Assert.Throws<InvalidOperationException>(() => ShellBuilder.BuildPanels(source, new TileSettings { ModuleWidth = -1 }));
    }

    [Fact]
    public void MasonryLaysRunningBondCoursesAndRejectsUnsafeSizes()
    {
        // The joint profiles are named by the string table, so the design names one of its entries.
        var profile = JointProfile.Names[0];
        var design = new MasonryDesign { Mode = wallsexchange::Modes.CladdingPanel, Width = 900, Height = 300, Bond = "Running", BedProfile = profile, PerpendProfile = profile };
        var pieces = design.Layout();
        var bricks = pieces.Where(p => !p.Mortar).ToList();
        // 300 mm holds four 75 mm courses; odd courses start half a cell early, so they hold a cut brick more.
        Assert.Equal(4, bricks.Select(p => p.Z).Distinct().Count());
        Assert.Contains(bricks, p => p.Cut && p.X == 0);
        Assert.All(bricks, p => Assert.InRange(p.X + p.Width, 0, 900 + 1e-9));
        Assert.Throws<InvalidOperationException>(() => new MasonryDesign { Mode = wallsexchange::Modes.CladdingPanel, BrickLength = 10, BedProfile = profile, PerpendProfile = profile }.Layout());
        Assert.Throws<InvalidOperationException>(() => new MasonryDesign { Mode = "Unknown", BedProfile = profile, PerpendProfile = profile }.Layout());
    }

    [Fact]
    public void ShellJointsFallAtEachPitchInsideTheWall()
    {
        var design = new NativeShellDesign { Pattern = NativeShellDesign.Patterns[1], Profile = NativeShellDesign.Profiles[0], PitchZ = 1200, Width = 10 };
        var joints = design.Layout(3000, 0, 3000);
        Assert.Equal([1200.0, 2400.0], joints.Select(j => j.Z));
        Assert.Empty(new NativeShellDesign { Pattern = NativeShellDesign.Patterns[0], Profile = NativeShellDesign.Profiles[0] }.Layout(3000, 0, 3000));
        Assert.Equal("gV", Assert.Throws<InvalidOperationException>(() => new NativeShellDesign { Pattern = NativeShellDesign.Patterns[1], Profile = NativeShellDesign.Profiles[0], PitchX = 10 }.Validate()).Message);
        Assert.Equal("gw", Assert.Throws<InvalidOperationException>(() => design.Layout(3000, 10, 5)).Message);
    }
}
