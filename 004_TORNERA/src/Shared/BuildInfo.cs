/*
 * Holds constant connector build metadata: release year, API major number, display version and a
 * release sequence.
 */
namespace TORNERA.Shared;
// Connector build metadata: Year = calendar year of the first release, sequence = YYYYMMDD + build.

internal static class BuildInfo
{
    internal const string Year = "2026";
    internal const int ApiMajor = 26;
    internal const string DisplayVersion = "1.00";
    internal const long ReleaseSequence = 2026120501;
}
