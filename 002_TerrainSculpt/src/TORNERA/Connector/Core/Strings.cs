/*
 * Stand-in for the add-in's keyed string lookup (Strings.Get, and Ls called unqualified), which the
 * first commit calls but does not hold. Each key is returned in place of its hidden text; the one
 * key that a caller reads as a GUID format gives the plainest GUID format.
 */
namespace TORNERA.Connector.Core;

internal static class Strings
{
    internal static string Get(string key) => key;

    internal static string Ls(string key) => key == "SlopedRetainingWall.30.Wordecd80502e5f3df35" ? "D" : key;
}
