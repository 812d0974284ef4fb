/*
 * Stand-ins for the add-in's other string tables, which the first commit reads from but does not
 * hold: the design rules' material, pattern and side names, the masonry modes, the self-test texts
 * and file names, and R.A, which looks a text up by two numbers. Each returns its own key in place
 * of the hidden text (the one colour a caller parses is the plainest grey).
 */

internal static class Modes
{
    /// <summary>
    /// Each mode's value is its own identifier, by nameof, so renaming a constant also changes its
    /// text. A design whose Mode still holds the old text then matches no item in the masonry
    /// dialog's mode list, which sets SelectedItem from design.Mode. The dialog lists the modes in
    /// its own order, not in this alphabetical one.
    /// </summary>
    internal const string CladdingPanel = nameof(CladdingPanel);
    internal const string DrylinerStud = nameof(DrylinerStud);
    internal const string ExternalBrickwork = nameof(ExternalBrickwork);
    internal const string FacingPlusBacking = nameof(FacingPlusBacking);
    internal const string Rainscreen = nameof(Rainscreen);
    internal const string Snapshot = nameof(Snapshot);
}

/// <summary>
/// Material, pattern and side names for the wall design rules; every entry except ConcreteColour
/// holds its own name.
/// </summary>
internal static class WallDesignRules
{
    /// <summary>
    /// Written as a #RRGGBB hex string rather than a name, so a caller that parses it as a colour
    /// gets a valid value.
    /// </summary>
    internal const string ConcreteColour = "#808080";
    internal const string EvidencePrefix = nameof(EvidencePrefix);
    internal const string MetalStudGeneric = nameof(MetalStudGeneric);
    internal const string PatternBasket = nameof(PatternBasket);
    internal const string PatternChevron = nameof(PatternChevron);
    internal const string PatternDiagonal = nameof(PatternDiagonal);
    internal const string PatternFlemish = nameof(PatternFlemish);
    internal const string PatternHerringbone = nameof(PatternHerringbone);
    internal const string PatternHorizontal = nameof(PatternHorizontal);
    internal const string PatternRunningBond = nameof(PatternRunningBond);
    internal const string PatternSolid = nameof(PatternSolid);
    internal const string PatternStacked = nameof(PatternStacked);
    internal const string PatternStretcher = nameof(PatternStretcher);
    internal const string PatternVertical = nameof(PatternVertical);
    internal const string SideExterior = nameof(SideExterior);
    internal const string SideInterior = nameof(SideInterior);
    /// <summary>
    /// TextureSolid and PatternSolid are different strings, so a texture name never equals a
    /// pattern name in a comparison.
    /// </summary>
    internal const string TextureSolid = nameof(TextureSolid);
    internal const string UnknownMaterial = nameof(UnknownMaterial);
}

/// <summary>
/// Texts and labels for the self-tests, each equal to its own identifier. Entries whose names
/// differ only by a suffix, such as Failed and FailedColon, are still different strings.
/// </summary>
internal static class TestStrings
{
    internal const string AddOpening = nameof(AddOpening);
    internal const string AddonScenario = nameof(AddonScenario);
    internal const string Bonded = nameof(Bonded);
    internal const string Boxed = nameof(Boxed);
    internal const string Brackets = nameof(Brackets);
    internal const string CircularWorkflow = nameof(CircularWorkflow);
    internal const string Classic = nameof(Classic);
    internal const string CopiedIntoHost = nameof(CopiedIntoHost);
    internal const string CopiedOpening = nameof(CopiedOpening);
    internal const string CreatePrefix = nameof(CreatePrefix);
    internal const string CrossBracing = nameof(CrossBracing);
    internal const string Curved = nameof(Curved);
    internal const string CurvedBond = nameof(CurvedBond);
    internal const string DefaultWallType = nameof(DefaultWallType);
    internal const string DiamondMesh = nameof(DiamondMesh);
    internal const string EasyMan = nameof(EasyMan);
    internal const string FabricOwned = nameof(FabricOwned);
    internal const string Failed = nameof(Failed);
    /// <summary>
    /// The value is the word FailedColon itself and contains no colon character.
    /// </summary>
    internal const string FailedColon = nameof(FailedColon);
    internal const string FullDepth = nameof(FullDepth);
    internal const string Hollow = nameof(Hollow);
    internal const string HostNativeState = nameof(HostNativeState);
    internal const string Inside = nameof(Inside);
    internal const string LengthenWall = nameof(LengthenWall);
    internal const string Link = nameof(Link);
    internal const string LinkFailure = nameof(LinkFailure);
    internal const string LinkSource = nameof(LinkSource);
    internal const string LinkedImage = nameof(LinkedImage);
    internal const string Marked = nameof(Marked);
    internal const string ModuleImported = nameof(ModuleImported);
    internal const string NativeChildren = nameof(NativeChildren);
    internal const string NativeWorkflow = nameof(NativeWorkflow);
    internal const string NativeWorkflows = nameof(NativeWorkflows);
    internal const string OpeningDetected = nameof(OpeningDetected);
    internal const string OpeningFailure = nameof(OpeningFailure);
    internal const string OpeningImage = nameof(OpeningImage);
    internal const string OpeningMetrics = nameof(OpeningMetrics);
    internal const string Openings = nameof(Openings);
    internal const string Output = nameof(Output);
    internal const string Outside = nameof(Outside);
    /// <summary>
    /// PassPrefix and Passed are separate values, so a status compared with one does not match the
    /// other.
    /// </summary>
    internal const string PassPrefix = nameof(PassPrefix);
    internal const string Passed = nameof(Passed);
    internal const string PatternSelfTest = nameof(PatternSelfTest);
    internal const string Perpends = nameof(Perpends);
    internal const string Prefix = nameof(Prefix);
    internal const string ProjectTemplate = nameof(ProjectTemplate);
    internal const string RebuildsOpening = nameof(RebuildsOpening);
    internal const string RebuiltAfterOpening = nameof(RebuiltAfterOpening);
    internal const string RebuiltImage = nameof(RebuiltImage);
    internal const string ReducedDepth = nameof(ReducedDepth);
    internal const string ReportWritten = nameof(ReportWritten);
    internal const string Running = nameof(Running);
    internal const string SampleFailure = nameof(SampleFailure);
    /// <summary>
    /// Holds the text Separator, not a separator character, so joining parts with it puts that word
    /// between them.
    /// </summary>
    internal const string Separator = nameof(Separator);
    internal const string SheetMaterial = nameof(SheetMaterial);
    internal const string Solid = nameof(Solid);
    internal const string SolidPattern = nameof(SolidPattern);
    internal const string StaleOpening = nameof(StaleOpening);
    internal const string SurfaceOnly = nameof(SurfaceOnly);
    internal const string SurfaceSamples = nameof(SurfaceSamples);
    internal const string TetrahedralCasework = nameof(TetrahedralCasework);
    internal const string TetrahedralWorkflow = nameof(TetrahedralWorkflow);
    internal const string UnwantedShape = nameof(UnwantedShape);
    internal const string WallTypeSetup = nameof(WallTypeSetup);
}

/// <summary>
/// File, folder and material names for the generated add-in tests; each value is its bare
/// identifier, with no path or extension.
/// </summary>
internal static class GeneratedAddonTests
{
    internal const string CommandFile = nameof(CommandFile);
    internal const string ConstructibilityCommandFile = nameof(ConstructibilityCommandFile);
    internal const string FailureCommandFile = nameof(FailureCommandFile);
    internal const string FixtureWallType = nameof(FixtureWallType);
    internal const string ImageFolder = nameof(ImageFolder);
    internal const string Insulation = nameof(Insulation);
    internal const string LinkSourceFile = nameof(LinkSourceFile);
    internal const string MetricFile = nameof(MetricFile);
    internal const string Plasterboard = nameof(Plasterboard);
    internal const string ProjectFile = nameof(ProjectFile);
    internal const string ResultFile = nameof(ResultFile);
    internal const string StageProofCommandFile = nameof(StageProofCommandFile);
    internal const string Steel = nameof(Steel);
}

/// <summary>The wall preview's modes, besides the ones it names itself.</summary>
internal static class SketchMode
{
    internal const string Material = nameof(Material);
}

/// <summary>ShellDesignWindow's placement choices, by their index in its list.</summary>
internal static class PlacementMode
{
    /// <summary>
    /// Index 1 has no name here. These numbers must follow the order of ShellDesignWindow's list,
    /// so inserting an entry there changes which choice PlaceHere and RecreateOther select.
    /// </summary>
    internal const int AddType = 0;
    internal const int PlaceHere = 2;
    internal const int RecreateOther = 3;
}

/// <summary>
/// Builds a lookup key from two numbers instead of holding the texts.
/// </summary>
internal static class R
{
    /// <summary>
    /// Both numbers are written in upper-case hex without padding, between "R" and a dot: A(26,
    /// 255) gives "R1A.FF" and A(0, 16) gives "R0.10". A negative number prints as its
    /// two's-complement hex, so A(-1, 1) gives "RFFFFFFFF.1". Different pairs always give different
    /// keys, because hex digits never include the dot that separates them.
    /// </summary>
    internal static string A(int offset, int length) => "R" + offset.ToString("X") + "." + length.ToString("X");
}
