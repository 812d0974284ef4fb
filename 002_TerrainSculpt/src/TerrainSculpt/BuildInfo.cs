/*
 * Compile-time constants describing this add-in build, visible only within its own assembly.
 */
namespace TerrainSculpt
{
    internal static class BuildInfo
    {
        internal const string Year = "2026";
        internal const int ApiMajor = 26;
        internal const string DisplayVersion = "1.00";
        internal const long ReleaseSequence = 2026120501L;
    }
}
