/*
 * Converts fill patterns between document elements and PatDefinition objects that hold each grid
 * as a plain array of numbers. ReadPatterns collects every non-solid pattern, writes each grid as
 * angle in degrees then origin U, origin V, shift, offset and segment lengths in millimetres, and
 * keeps only definitions that pass Validate. FindOrCreatePattern goes the other way: it transforms
 * a layer's pattern, names it from a hash of its exported text, and returns a matching element or
 * builds one from the same array layout.
 */
using Velrivia.WallsExchange;
using Autodesk.Revit.DB;

namespace Licensing;

internal static class FillPatternIO
{
    internal static List<PatDefinition> ReadPatterns(Document document)
    {
        List<PatDefinition> patterns = new();
        foreach (FillPatternElement element in new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
        {
            using FillPattern pattern = element.GetFillPattern();
            if (pattern.IsSolidFill)
                continue;
            PatDefinition definition = new()
            {
                Name = pattern.Name,
                Target = pattern.Target == FillPatternTarget.Model ? Resources.Messages.Iw() : Resources.Messages.IX(),
                Source = Resources.Messages.iX()
            };
            foreach (FillGrid grid in pattern.GetFillGrids())
            {
                // Layout is [angle, originU, originV, shift, offset, segments...]; an angle of π/4
                // radians is stored as 45, and FindOrCreatePattern reads indices 0 to 4 in this
                // order.
                List<double> values = new() { grid.Angle * 180d / Math.PI, ToMillimeters(grid.Origin.U), ToMillimeters(grid.Origin.V), ToMillimeters(grid.Shift), ToMillimeters(grid.Offset) };
                values.AddRange(grid.GetSegments().Select(ToMillimeters));
                definition.Grids.Add(values.ToArray());
            }
            // A definition whose Validate throws InvalidOperationException is dropped without
            // notice, so the list can be shorter than the number of non-solid elements.
            try
            {
                definition.Validate();
                patterns.Add(definition);
            }
            catch (InvalidOperationException) { }
        }
        return patterns;
    }

    private static double ToMillimeters(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters);

    internal static ElementId FindOrCreatePattern(Document document, LayerSpec layer)
    {
        Velrivia.WallsExchange.PatDefinition definition = layer.Pat.Transform(layer.PatternScale, layer.PatternRotation);
        // The first 16 hex characters of a SHA-256 over the exported text make the name suffix, so
        // the same transformed definition always gets the same name and repeat calls reuse it.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(definition.Export()))).Substring(0, 16);
        string name = Resources.Messages.JP() + definition.Name + Resources.Messages.FV() + hash;
        FillPatternTarget target = definition.Target == Resources.Messages.Iw() ? FillPatternTarget.Model : FillPatternTarget.Drafting;
        // Both name and target must match; an element with this name but the other target is
        // ignored and a new one is created.
        FillPatternElement existing = new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(element => element.Name == name && element.GetFillPattern().Target == target);
        if (existing != null)
            return existing.Id;
        using FillPattern pattern = new(name, target, FillPatternHostOrientation.ToHost);
        List<FillGrid> grids = new();
        foreach (double[] values in definition.Grids)
        {
            FillGrid grid = new(values[0] * Math.PI / 180d, App.Revit.WallTypeBuilder.ToInternalLength(values[4]))
            {
                Origin = new UV(App.Revit.WallTypeBuilder.ToInternalLength(values[1]), App.Revit.WallTypeBuilder.ToInternalLength(values[2])),
                Shift = App.Revit.WallTypeBuilder.ToInternalLength(values[3])
            };
            // A grid with exactly five values gets no segments set.
            if (values.Length > 5)
                grid.SetSegments(values.Skip(5).Select(App.Revit.WallTypeBuilder.ToInternalLength).ToList());
            grids.Add(grid);
        }
        pattern.SetFillGrids(grids);
        return FillPatternElement.Create(document, pattern).Id;
    }

}
