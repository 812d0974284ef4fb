/*
 * Pairs a curve with a First–Last index range, and groups the Top and Bottom arrays with spans,
 * stations and ground points.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace TerrainSculpt
{
    sealed record CurveSpan(Curve Curve, int First, int Last);

    sealed class TerrainProfile
    {
        internal double[]
        Top;
        internal double[]
        Bottom;
        internal List<CurveSpan>
        Spans = [];
        internal List<double>
        Stations = [];
        internal List<XYZ>
        Ground = [];
    }
}
