/*
 * Checks pattern creation end to end inside a Revit document. It loads the pattern catalog, adds
 * transformed, jointed and sketched variants, and creates each one as a native fill pattern. It
 * then compares every FillGrid read back against the definition in millimetres. Next it builds a
 * one-layer wall type, checks the rotated grid of its material's surface pattern, places a wall,
 * exports its image and writes the checked-pattern count into the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Velrivia.WallsExchange;
using App.Revit;

namespace Licensing;

/// <summary>Self-test creating native Revit fill patterns and verifying their fill grids.</summary>
internal static class WallPatternSelfTest
{
    /// <summary>Creates catalog, transformed and sketched patterns, verifies FillGrid readback and exports a sample wall.</summary>
    internal static void RunSelfTest(Document document, string folder, Action<bool, string> assert)
    {
        List<string> failures = new();
        // The catalog is read from the folder holding the Revit API assembly. Load problems are
        // collected in failures, which must stay empty.
        List<PatDefinition> catalog = PatternLibrary.LoadPatterns(Path.GetDirectoryName(typeof(Document).Assembly.Location)!, failures);
        assert(failures.Count == 0, Resources.Messages.jf());
        // First throws if no entry matches this name and target.
        PatDefinition marking = catalog.First(x => x.Name == Resources.Messages.Pf() && x.Target == Resources.Messages.Iw());
        List<PatDefinition> patterns = catalog.Where(x => x.Source == Resources.Messages.aC()).Concat(new[]
        {
            marking, marking.Transform(2, 30), PatSketch.WithJoints(marking, 2, 2, 0), PatSketch.WithJoints(marking, 2, 0, 0), PatSketch.WithJoints(marking, 0, 2, 0),
            PatSketch.Generate(Resources.Messages.jG(), Resources.Messages.Iw(), 400, 400, 4, new[] {
                new SketchEdge(new SketchPoint(0, 0), new SketchPoint(4, 0)),
                new SketchEdge(new SketchPoint(0, 0), new SketchPoint(0, 2)) })
        }).ToList();
        int checkedCount = 0;
        foreach (PatDefinition pattern in patterns)
        {
            LayerSpec layer = new()
            {
                Pat = pattern, Pattern = Resources.Messages.eN(), Material = Resources.Messages.jg(), Thickness = 12.5
            };
            // Each pattern gets its own committed transaction, so the FillPatternElement exists
            // before its grids are read.
            ElementId patternId; using (Transaction create = new(document, Resources.Messages.jH()))
            { create.Start(); patternId = FillPatternIO.FindOrCreatePattern(document, layer); create.Commit(); }
            using FillPattern fill = ((FillPatternElement)document.GetElement(patternId)).GetFillPattern();
            IList<FillGrid> grids = fill.GetFillGrids(); assert(grids.Count == pattern.Grids.Count, Resources.Messages.jh() + pattern.Name);
            for (int index = 0; index < grids.Count; index++)
            {
                FillGrid actual = grids[index]; double[] expected = pattern.Grids[index];
                // Each expected grid holds the angle in degrees, origin U, origin V, shift,
                // offset, then segments, all in millimetres; for example, 90 is compared with π/2.
                // Zip stops at the shorter list, so the separate count check catches extra or
                // missing segments.
                assert(ApproximatelyEqual(actual.Angle, expected[0] * Math.PI / 180) && ApproximatelyEqual(ToMillimeters(actual.Origin.U), expected[1]) && ApproximatelyEqual(ToMillimeters(actual.Origin.V), expected[2]) && ApproximatelyEqual(ToMillimeters(actual.Shift), expected[3]) && ApproximatelyEqual(ToMillimeters(actual.Offset), expected[4]) && actual.GetSegments().Select(ToMillimeters).Zip(
                    expected.Skip(5), ApproximatelyEqual).All(x => x) && actual.GetSegments().Count == expected.Length - 5, Resources.Messages.jI() + pattern.Name + Resources.Messages.HS() + index);
            }
            checkedCount++;
        }
        WallDesign design = new() { Name = Resources.Messages.ji() };
        // Clearing first leaves exactly one layer, so the first compound layer read below is that
        // layer.
        design.Layers.Clear();
        design.Layers.Add(new LayerSpec { Side = Resources.Messages.jJ(), Material = Resources.Messages.jg(), Thickness = 12.5, Pattern = Resources.Messages.eN(), Pat = marking, Texture = Resources.Messages.jj() });
        WallType type = WallTypeBuilder.CreateWallType(document, design);
        CompoundStructureLayer core = ((HostObjAttributes)type).GetCompoundStructure().GetLayers().First();
        Material material = (Material)document.GetElement(core.MaterialId);
        using (FillPattern offset = ((FillPatternElement)document.GetElement(material.SurfaceForegroundPatternId)).GetFillPattern())
        {
            // Single throws unless exactly one grid lies within 1e-8 radians of 90 degrees.
            FillGrid rotated = offset.GetFillGrids().Single(x => Math.Abs(x.Angle - Math.PI / 2) < 1e-8);
            assert(Math.Abs(rotated.Shift - WallTypeBuilder.ToInternalLength(200)) < 1e-8 && rotated.GetSegments().Count == 2 && rotated.GetSegments()[1] < 0, Resources.Messages.jK());
        }
        Wall wall;
        using (Transaction create = new(document, Resources.Messages.jk()))
        {
            create.Start(); ElementId level = new FilteredElementCollector(document).OfClass(typeof(Level)).FirstElementId();
            // The wall is 3000 mm long and 2700 mm high, placed on the first Level found.
            wall = Wall.Create(document, Line.CreateBound(new XYZ(0, -100, 0), new XYZ(WallTypeBuilder.ToInternalLength(3000), -100, 0)), type.Id, level, WallTypeBuilder.ToInternalLength(2700), 0, false, false);
            create.Commit();
        }
        WallImageExporter.ExportWallImage(document, new[] { wall.Id }, Path.Combine(folder, Resources.Messages.dj()), Resources.Messages.jL());
        File.WriteAllText(Path.Combine(folder, Resources.Messages.jl()), $@"{checkedCount}" + Resources.Messages.jM());
    }
    /// <summary>
    /// Revit stores lengths in feet, so 0.5 converts to 152.4 mm.
    /// </summary>
    internal static double ToMillimeters(double f) { return UnitUtils.ConvertFromInternalUnits(f, UnitTypeId.Millimeters); }
    /// <summary>
    /// This absolute tolerance applies to both radians and millimetres.
    /// </summary>
    internal static bool ApproximatelyEqual(double first, double second) { return Math.Abs(first - second) < 1e-6; }
}
