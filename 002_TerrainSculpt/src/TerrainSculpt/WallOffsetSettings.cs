/*
 * A mutable set of offset and terrain options with defaults, such as 600 and 300 for the above and
 * below sizes and limits of ±20 for top and bottom; nothing in this code checks or uses them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace TerrainSculpt
{
    sealed class WallOffsetSettings
    {
        internal bool Reverse;
        internal bool HideTerrain;
        internal bool PreviewOnly;
        internal List<ElementId> Existing = [];
        internal ElementId WallType = ElementId.InvalidElementId;
        internal double AboveMm = 600;
        internal double BelowMm = 300;
        internal double TopMinimum = -20;
        internal double TopMaximum = 20;
        internal double BottomMinimum = -20;
        internal double BottomMaximum = 20;
        internal double DepartureMm = 1000;
        internal double TerrainTransparency = 65;
        internal bool Limited = true;
    }
}
