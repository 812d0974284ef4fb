/*
 * Tile pairs a grid cell and piece number with its outline and frame.
 */
namespace Licensing;

internal sealed record Tile(int Row, int Column, int Part, Point2[] Outline, Point2[] Frame)
{
    /// <summary>
    /// Row 0, Column 4, Part 2 gives R01C05-P2; Part 0 adds no suffix.
    /// </summary>
    internal string Mark => $"R{Row + 1:00}C{Column + 1:00}{((Part > 0) ? ("-P" + Part) : "")}";
}
