/*
 * Tests whether two 2D segments lie on one line and overlap, and holds the mutable settings object
 * that the brush reads and writes. TryGetOverlap is a pure calculation; SculptState only stores
 * values, apart from ActiveCap choosing between its two cap settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TerrainSculpt
{
	static internal class LineGeometry
	{
		/// <summary>
		/// Measures everything along the first segment from its start, so the out values are
		/// distances on that axis. Example: (0,0)-(10,0) against (4,0)-(15,0) with tolerance 0.01
		/// gives along-values 4 and 15, a shared length of 6, and returns 0 to 15.
		/// </summary>
		static internal Boolean TryGetOverlap(Double startX, Double startY, Double endX, Double endY, Double otherStartX, Double otherStartY, Double otherEndX, Double otherEndY, Double tolerance, out Double overlapStart, out Double overlapEnd)
		{
			overlapStart = overlapEnd = 0.0;
			Double dx = endX - startX, dy = endY - startY, length = Math.Sqrt(dx * dx + dy * dy), otherDx = otherEndX - otherStartX, otherDy = otherEndY - otherStartY, otherLength = Math.Sqrt(otherDx * otherDx + otherDy * otherDy);
			// A segment no longer than tolerance has no usable direction, so it never overlaps.
			if (length <= tolerance || otherLength <= tolerance) return false;
			dx /= length;
			dy /= length;
			// dx,dy is now a unit vector, so the cross product equals otherLength times the sine
			// of the angle; the directions count as parallel only when that sine is at most 1e-9.
			if (Math.Abs(dx * otherDy - dy * otherDx) > otherLength * 0.000000001) return false;
			// Both ends of the other segment must lie within tolerance of the first segment's
			// infinite line.
			if (Math.Abs((otherStartX - startX) * dy - (otherStartY - startY) * dx) > tolerance || Math.Abs((otherEndX - startX) * dy - (otherEndY - startY) * dx) > tolerance) return false;
			Double startAlong = (otherStartX - startX) * dx + (otherStartY - startY) * dy, endAlong = (otherEndX - startX) * dx + (otherEndY - startY) * dy, low = Math.Min(startAlong, endAlong), high = Math.Max(startAlong, endAlong);
			// The shared length, clipped to the range 0 to length, must exceed tolerance, so
			// segments that merely touch end to end fail.
			if (Math.Min(length, high) - Math.Max(0.0, low) <= tolerance) return false;
			// The returned span covers both segments, from the lower of 0 and low to the higher of
			// length and high.
			overlapStart = Math.Min(0.0, low);
			overlapEnd = Math.Max(length, high);
			return true;
		}
	}

	internal sealed class SculptState
	{
		internal SculptPlanData SculptPlan;
		internal Boolean SculptReady;
		internal Boolean SculptMultiple;
		internal Boolean SculptReverse;
		internal Double SculptFirstMm;
		internal Double SculptLastMm;
		internal String ErrorMessage;
		internal Boolean CutOnly;
		internal Boolean BottomEdge;
		internal Boolean NativeCapping;
		internal Autodesk.Revit.DB.Wall EndWall;
		internal Int32 EndIndex;
		internal Double EndDelta;
		internal Autodesk.Revit.DB.Face Ground;
		internal Autodesk.Revit.DB.ElementId TerrainReference = Autodesk.Revit.DB.ElementId.InvalidElementId;
		internal List<Autodesk.Revit.DB.ElementId> WallReferences = new List<Autodesk.Revit.DB.ElementId>();
		internal Autodesk.Revit.DB.Element TerrainElement;
		internal Autodesk.Revit.DB.XYZ StartPoint, EndPoint;
		internal List<Double[]> PathCoordinates = new List<Double[]>();
		internal Autodesk.Revit.DB.ElementId KerbHost = Autodesk.Revit.DB.ElementId.InvalidElementId;
		internal Autodesk.Revit.DB.ElementId NativeKerb = Autodesk.Revit.DB.ElementId.InvalidElementId;
		internal WallOffsetSettings NewWall = new WallOffsetSettings();
		internal DisplaySettings Cap = new DisplaySettings();
		internal DisplaySettings FoundationCap = new DisplaySettings() { Bottom = true };
		/// <summary>
		/// Picks FoundationCap when BottomEdge is set, otherwise Cap.
		/// </summary>
		internal DisplaySettings ActiveCap => BottomEdge ? FoundationCap : Cap;
		internal global::App.Railings.RailingSettings Rail = new global::App.Railings.RailingSettings();
		internal Autodesk.Revit.DB.ElementId RailPathId = Autodesk.Revit.DB.ElementId.InvalidElementId;
		internal global::App.Railings.SlopeSettings Kerb = new global::App.Railings.SlopeSettings();
		internal global::App.Railings.SurfaceToolSettings Terrain = new global::App.Railings.SurfaceToolSettings();
		internal List<Autodesk.Revit.DB.Wall> Walls = new List<Autodesk.Revit.DB.Wall>();
		internal List<Autodesk.Revit.DB.Curve> Paths = new List<Autodesk.Revit.DB.Curve>();
		internal List<Autodesk.Revit.DB.ModelCurve> ModelPaths = new List<Autodesk.Revit.DB.ModelCurve>();
	}
}
