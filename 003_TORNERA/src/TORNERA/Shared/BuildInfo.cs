/*
 * Compile-time constants naming this build's Revit year, API major version, display version and
 * release sequence.
 */
namespace TORNERA.Shared
{
    internal static class BuildInfo
    {
        internal const string Year = "2026";
        internal const int ApiMajor = 26;
        internal const string DisplayVersion = "1.00";
        internal const long ReleaseSequence = 2026121102;
    }
}
