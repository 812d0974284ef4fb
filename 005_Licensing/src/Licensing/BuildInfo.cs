/*
 * Keeps build values as C# const fields, so the compiler copies each value into any code that
 * reads it.
 */
namespace Licensing
{
    internal static class BuildInfo
    {
        internal const string Year = "2026";
        internal const int ApiMajor = 26;
        internal const string DisplayVersion = "1.00";
        internal const long ReleaseSequence = 2026120501L;
    }
}
