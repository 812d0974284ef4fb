extern alias landscape;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using landscape::App.Railings;
using landscape::TerrainSculpt;
using landscape::TORNERA.Landscape;
using Xunit;
using Commands = landscape::TORNERA.Landscape;

/// <summary>
/// The Landscape add-in as the host example loads it, its commands at the licence check, and the
/// planning and building that the commands run behind it, on a small document: a 100 ft square
/// ground floor at level 0. Messages are the string table's keys (see Localization.Messages).
/// </summary>
public class LandscapeTests
{
    /// <summary>
    /// The add-in's own build output, reached by climbing five folders from the test binaries. The
    /// host test loads the manifest from this folder.
    /// </summary>
    static readonly string Build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../002_TerrainSculpt/bin/Debug/net48"));

    /// <summary>
    /// Makes one level, one wall type and a 100 ft square floor at z 0, all in one committed
    /// transaction. The loop's fourth side comes from (i + 1) % 4, which wraps index 3 back to
    /// corner 0.
    /// </summary>
    static (Document Doc, Floor Ground, Level Level, WallType WallType) Site()
    {
        var doc = new Document();
        using var t = new Transaction(doc, "site");
        t.Start();
        var level = doc.AddElement(new Level { Name = "Level 0" });
        var wallType = doc.AddElement(new WallType { Name = "Basic" });
        var floorType = doc.AddElement(new FloorType { Name = "Ground" });
        XYZ[] corners = [new(0, 0, 0), new(100, 0, 0), new(100, 100, 0), new(0, 100, 0)];
        var loop = CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])).ToList());
        var ground = Floor.Create(doc, [loop], floorType.Id, level.Id);
        t.Commit();
        return (doc, ground, level, wallType);
    }

    /// <summary>
    /// Adds one straight wall, 10 ft high with no base offset, not flipped and not structural, in
    /// its own committed transaction.
    /// </summary>
    static Wall AddWall(Document doc, Level level, WallType type, XYZ from, XYZ to)
    {
        using var t = new Transaction(doc, "wall");
        t.Start();
        var wall = Wall.Create(doc, Line.CreateBound(from, to), type.Id, level.Id, 10, 0, false, false);
        t.Commit();
        return wall;
    }

    /// <summary>
    /// ThrowsAny also accepts exceptions derived from ArgumentException. The message it returns is
    /// the string-table key the code under test threw with.
    /// </summary>
    static string Message(Action action) => Assert.ThrowsAny<ArgumentException>(action).Message;

    /// <summary>
    /// Runs the host with the manifest and the kerbs command, then calls all six commands
    /// in-process on a site document. Without a licence, each command returns Cancelled rather than
    /// Failed.
    /// </summary>
    [Fact]
    public void HostStartsLandscapeAndEveryCommandIsRefusedWithoutALicence()
    {
        using (var host = UpdateManagerTests.Start("TORNERA.StandIn.RevitHost.exe", "\"" + Path.Combine(Build, "TORNERA.Landscape.addin") + "\" TORNERA.Landscape.KerbsCommand"))
        {
            // The output is read to its end before WaitForExit, so a full output pipe cannot stall
            // the host while the test waits for it to exit.
            var output = host.StandardOutput.ReadToEnd(); host.WaitForExit();
            // The ribbon's tab and panel are made; its buttons need WPF images, which Mono lacks.
            Assert.Contains("OnStartup TORNERA.Landscape.App", output);
            Assert.Contains("  p\n    aP\n", output);
            Assert.Contains("Command TORNERA.Landscape.KerbsCommand: Cancelled", output);
        }
        var ui = new UIApplication { ActiveUIDocument = new UIDocument(Site().Doc) };
        IExternalCommand[] commands = [new Commands.WallsCommand(), new Commands.TerrainWallCommand(), new Commands.GroundCommand(), new Commands.RailingsCommand(), new Commands.CappingCommand(), new Commands.KerbsCommand()];
        foreach (var command in commands)
        {
            string message = "";
            Assert.Equal(Result.Cancelled, command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
        }
    }

    /// <summary>
    /// The walls are passed in the reverse of their drawing order, and the planner still chains
    /// them into a 30 + 50 = 80 ft path. Stations 0 and 50 put the 50 ft wall first, with the 30 ft
    /// wall starting where it ends. Either end may lie at (30, 50), so the test does not fix the
    /// chain's direction.
    /// </summary>
    [Fact]
    public void WallsPlanChainsWallsEndToEndAndBuildingStopsAtTheLicence()
    {
        var (doc, _, level, type) = Site();
        // Drawn against each other: the second wall runs back to the end of the first.
        var first = AddWall(doc, level, type, new XYZ(0, 0, 0), new XYZ(30, 0, 0));
        var second = AddWall(doc, level, type, new XYZ(30, 50, 0), new XYZ(30, 0, 0));
        var plan = WallPlanner.BuildPlan([second, first]);
        Assert.Equal(80, plan.Length, 6);
        Assert.Equal([0.0, 50.0], plan.Parts.Select(p => Math.Round(p.Station, 6)));
        Assert.True(plan.Last.IsAlmostEqualTo(new XYZ(30, 50, 0)) || plan.First.IsAlmostEqualTo(new XYZ(30, 50, 0)));
        var reversed = plan.Reversed();
        Assert.True(reversed.First.IsAlmostEqualTo(plan.Last) && reversed.Last.IsAlmostEqualTo(plan.First));
        // The build behind the plan checks the licence again, and the stand-in refuses it.
        Assert.Throws<LicenceGuard.LicenceException>(() => WallPlanner.CreateSolids(doc, plan, 0, 500, false, false));
    }

    /// <summary>
    /// Walls a, b and c all meet at (20, 0), a branch refused as HL. Walls a, b and d close a
    /// triangle, a ring refused as Hl. No walls gives HI, and a wall with its top attached gives
    /// HJ.
    /// </summary>
    [Fact]
    public void WallsPlanRejectsBranchesRingsAndAttachedWalls()
    {
        var (doc, _, level, type) = Site();
        var a = AddWall(doc, level, type, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
        var b = AddWall(doc, level, type, new XYZ(20, 0, 0), new XYZ(20, 20, 0));
        var c = AddWall(doc, level, type, new XYZ(20, 0, 0), new XYZ(40, 0, 0));
        var d = AddWall(doc, level, type, new XYZ(20, 20, 0), new XYZ(0, 0, 0));
        Assert.Equal("HL", Message(() => WallPlanner.BuildPlan([a, b, c])));
        Assert.Equal("Hl", Message(() => WallPlanner.BuildPlan([a, b, d])));
        Assert.Equal("HI", Message(() => WallPlanner.BuildPlan([])));
        using (var t = new Transaction(doc, "attach")) { t.Start(); a.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED).Set(1); t.Commit(); }
        Assert.Equal("HJ", Message(() => WallPlanner.BuildPlan([a, b])));
    }

    /// <summary>
    /// The path runs 50 ft and then 30 ft, so the last station is 80 and there is one span per
    /// curve. On this flat ground every top is 600 / 304.8 ≈ 1.969 ft and every bottom is −300 /
    /// 304.8 ≈ −0.984 ft. Offsets of 50 and 40 mm are refused as gi.
    /// </summary>
    [Fact]
    public void TerrainWallProfileFollowsTheGroundWithItsOffsets()
    {
        var (_, ground, _, _) = Site();
        List<Curve> path = [Line.CreateBound(new XYZ(10, 10, 0), new XYZ(10, 60, 0)), Line.CreateBound(new XYZ(10, 60, 0), new XYZ(40, 60, 0))];
        var profile = WallProfileTools.BuildGroundProfile(ground, path, new WallOffsetSettings { AboveMm = 600, BelowMm = 300, Limited = false });
        Assert.Equal(80, profile.Stations[^1], 6);
        Assert.Equal(2, profile.Spans.Count);
        Assert.All(profile.Ground, p => Assert.Equal(0, p.Z, 6));
        Assert.All(profile.Top, z => Assert.Equal(600 / 304.8, z, 6));
        Assert.All(profile.Bottom, z => Assert.Equal(-300 / 304.8, z, 6));
        Assert.Equal("gi", Message(() => WallProfileTools.BuildGroundProfile(ground, path, new WallOffsetSettings { AboveMm = 50, BelowMm = 40 })));
        // A path that closes on itself, or crosses itself away from its ends, is refused.
        Assert.Equal("gg", Message(() => WallProfileTools.PrepareCurves([.. path, Line.CreateBound(new XYZ(40, 60, 0), new XYZ(10, 10, 0))], false)));
    }

    /// <summary>
    /// A shape point is added at the centre first, so a vertex lies under the brush. StartMm 1524
    /// is 1524 / 304.8 = 5 ft, the height asked of that vertex. Only that vertex comes back as a
    /// change, not the floor's corners.
    /// </summary>
    [Fact]
    public void GroundBrushWithOnePointMovesOnlyTheVertexUnderIt()
    {
        var (doc, ground, _, _) = Site();
        using (var t = new Transaction(doc, "points")) { t.Start(); ground.GetSlabShapeEditor().AddPoint(new XYZ(50, 50, 0)); t.Commit(); }
        var settings = new SurfaceToolSettings { StartMm = 1524, TwoPoints = false };
        var changes = BrushHelpers.ComputeBrushChanges(ground, new XYZ(50, 50, 0), null!, settings);
        var change = Assert.Single(changes);
        Assert.True(change.Position.IsAlmostEqualTo(new XYZ(50, 50, 0)));
        Assert.Equal(5, change.DesiredZ, 6);
        // Without a start point there is nothing to change; writing them checks the licence.
        Assert.Empty(BrushHelpers.ComputeBrushChanges(ground, null!, null!, settings));
        Assert.Throws<LicenceGuard.LicenceException>(() => BrushHelpers.CommitBrushEdits(doc, ground, new XYZ(50, 50, 0), null!, settings));
    }

    /// <summary>
    /// The 10 ft and 6 ft legs make a 16 ft chain. Offsets of 304.8 and 609.6 mm are 1 ft and 2 ft,
    /// so the trimmed chain starts at (1, 0) and stops 2 ft short of (10, 6), at (10, 4). Offsets
    /// of 3000 + 2000 mm exceed the chain's 4876.8 mm and leave nothing, which is refused as
    /// RailingOffsetsInvalid.
    /// </summary>
    [Fact]
    public void RailingRangeTrimsTheChainByItsOffsetsAndRejectsAnEmptyRange()
    {
        List<Curve> path = [Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)), Line.CreateBound(new XYZ(10, 0, 0), new XYZ(10, 6, 0))];
        var trimmed = landscape::App.Railings.RailingFactory.TrimCurvesToRange(path, new SlopeSettings { StartOffset = 304.8, EndOffset = 609.6 });
        Assert.Equal(2, trimmed.Count);
        Assert.True(trimmed[0].GetEndPoint(0).IsAlmostEqualTo(new XYZ(1, 0, 0)) && trimmed[0].GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 0, 0)));
        Assert.True(trimmed[1].GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 4, 0)));
        Assert.Equal("RailingOffsetsInvalid", Message(() => landscape::App.Railings.RailingFactory.TrimCurvesToRange(path, new SlopeSettings { StartOffset = 3000, EndOffset = 2000 })));
    }

    /// <summary>
    /// The kerb becomes an element of the document and stores its host floor's UniqueId under Kr.
    /// It has two fewer user-drawn creases than the profile has ground points, one for each station
    /// between the ends. On flat ground, the slab's height at (40, 20) equals the profile's first
    /// top. A level given as the host is refused.
    /// </summary>
    [Fact]
    public void KerbSlabIsAFloorAlongThePathWithASplitLineAtEachStation()
    {
        var (doc, ground, _, _) = Site();
        List<Curve> path = [Line.CreateBound(new XYZ(20, 20, 0), new XYZ(70, 20, 0))];
        var settings = new SlopeSettings();
        var plan = landscape::App.Railings.RailingFactory.BuildRailingProfile(ground, path, settings);
        Floor kerb;
        using (var t = new Transaction(doc, "kerb")) { t.Start(); kerb = KerbSlabs.CreateKerbSlab(doc, plan, settings, ground); t.Commit(); }
        Assert.Same(kerb, doc.GetElement(kerb.Id));
        Assert.Equal(ground.UniqueId, StorageSchema.ReadValue(kerb, "Kr"));
        var splits = kerb.GetSlabShapeEditor().SlabShapeCreases.Count(c => c.CreaseType == SlabShapeCreaseType.UserDrawn);
        Assert.Equal(plan.Ground.Count - 2, splits);
        Assert.Equal(plan.Top[0], KerbSlabs.MeasureFloorZ(kerb, new XYZ(40, 20, 0)), 3);
        Assert.Equal("HostMustBeFloorOrToposolid", Message(() => landscape::App.Railings.RailingFactory.BuildRailingProfile(kerb.Document.GetElement(kerb.LevelId), path, settings)));
    }

    /// <summary>
    /// Trimming 1 ft from each end of the 20 ft path leaves 18 ft. The square profile is 1 ft by 1
    /// ft, so the swept solid holds 18 cubic ft. Offsets of 3048 mm are 10 ft each, use up the
    /// whole path, and are refused as hK.
    /// </summary>
    [Fact]
    public void CappingSweepsTheProfileAlongTheTrimmedPath()
    {
        List<Curve> path = [Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0))];
        XYZ[] square = [new(-0.5, 0, 0), new(0.5, 0, 0), new(0.5, 1, 0), new(-0.5, 1, 0)];
        var profile = square.Select((p, i) => (Curve)Line.CreateBound(p, square[(i + 1) % 4])).ToList();
        var solid = Assert.Single(landscape::TerrainSculpt.RailingFactory.SweepAlongCurves(path, new SlopeSettings { StartOffset = 304.8, EndOffset = 304.8 }, profile));
        Assert.Equal(18, solid.Volume, 6);
        Assert.Equal("hK", Message(() => landscape::TerrainSculpt.RailingFactory.SweepAlongCurves(path, new SlopeSettings { StartOffset = 3048, EndOffset = 3048 }, profile)));
    }

    [Fact]
    public void SurfaceIntervalsClipASegmentToATriangleAndFindGaps()
    {
        // The triangle (0,0) (4,0) (0,4) holds the segment from (-1,1) to (5,1) between x=0 and x=3.
        Assert.True(SurfaceIntervalMath.Triangle(-1, 1, 5, 1, 0, 0, 4, 0, 0, 4, out var start, out var end));
        // The segment spans 6 ft in x, so x = 0 falls at (0 − (−1)) / 6 = 1/6 of its length. At y
        // = 1, the triangle's sloping side x + y = 4 gives x = 3, which falls at 4/6.
        Assert.Equal(1 / 6.0, start, 9);
        Assert.Equal(4 / 6.0, end, 9);
        // At y = 5 the segment passes above the triangle's top corner at (0, 4), so no part of it
        // is inside.
        Assert.False(SurfaceIntervalMath.Triangle(-1, 5, 5, 5, 0, 0, 4, 0, 0, 4, out _, out _));
        // Intervals given out of order still cover 0 to 1, because they overlap between 0.4 and
        // 0.5. The next pair leaves 0.4 to 0.5 uncovered.
        Assert.True(SurfaceIntervalMath.Covers([(0.4, 1), (0, 0.5)]));
        Assert.False(SurfaceIntervalMath.Covers([(0, 0.4), (0.5, 1)]));
    }
}
