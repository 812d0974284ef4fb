/*
 * The terrain control grid: GridOptions are the settings SlabPlanner stores on a terrain element
 * (steps, rotation and offsets in millimetres, the elevation reference), ControlGrid the nodes and
 * neighbour links that SlabPlanner.BuildPlan lays on its upper faces.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace TerrainSculpt;

public sealed class GridOptions
{
    public double StepX = 1000;
    public double StepY = 1000;
    public double Rotation;
    public double OffsetX;
    public double OffsetY;
    public bool Visible = true;
    public bool Labels = true;
    public string Reference = Localization.Messages.ce();
}

internal sealed class ControlGrid
{
    internal List<GridNode> Nodes = [];
    /// <summary>Pairs of indices into Nodes.</summary>
    internal List<(int, int)> Links = [];
}

internal sealed record GridNode
{
    internal GridNode() { }

    internal GridNode(int row, int col, XYZ point) => (Row, Col, Point) = (row, col, point);

    internal int Row, Col;
    internal XYZ Point;
    /// <summary>Node label, numbered separately on the perimeter and inside.</summary>
    internal string Id;
    internal bool Perimeter;
    internal double OriginalZ;

    /// <summary>A copy that can be moved without touching this node.</summary>
    internal GridNode Copy() => this with { };

    internal GridNode Project() => Copy();
}
