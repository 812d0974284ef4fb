/*
 * Tokens that tag the shapes built from top and bottom retaining-wall edges in StorageSchema, so
 * WallShapeSync can tell them apart. Each holds its own name.
 */
namespace TerrainSculpt;

internal static class TorneRa
{
    internal const string TopRetainingWallOutputToken = nameof(TopRetainingWallOutputToken);
    internal const string BottomRetainingWallOutputToken = nameof(BottomRetainingWallOutputToken);
}
