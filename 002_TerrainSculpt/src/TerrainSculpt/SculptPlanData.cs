/*
 * The plan that WallPlanner.BuildPlan makes from a chain of walls: one SculptPart per wall, in
 * chain order, each with its path and the station (distance along the chain) where it starts.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace TerrainSculpt;

internal sealed class SculptPlanData
{
    internal double Length;
    internal List<SculptPart> Parts = [];

    /// <summary>Start point of the chain.</summary>
    internal XYZ First => Parts[0].Path.GetEndPoint(0);

    /// <summary>End point of the chain.</summary>
    internal XYZ Last => Parts[^1].Path.GetEndPoint(1);

    /// <summary>The same chain walked from the other end: parts in reverse order, paths reversed, stations measured from the new start.</summary>
    internal SculptPlanData Reversed() => new()
    {
        Length = Length,
        Parts = Enumerable.Reverse(Parts).Select(part => new SculptPart(part.Wall, part.Path.CreateReversed(), Length - part.Station - part.Path.Length)).ToList()
    };
}

internal sealed class SculptPart(Wall wall, Curve path, double station)
{
    internal Wall Wall { get; } = wall;
    internal ElementId WallId { get; } = wall.Id;
    internal Curve Path { get; } = path;
    internal double Station { get; } = station;
}
