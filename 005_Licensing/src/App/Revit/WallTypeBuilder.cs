/*
 * Builds a Revit wall type from a WallDesign and reads a design back from one. CreateWallType
 * validates the design and duplicates the first basic wall type inside one transaction. It then
 * turns each layer into a compound-structure layer, with one structural core between the interior
 * and exterior shells. Each layer's material comes from CreateMaterial, which reuses materials by
 * a hash of the layer's JSON and gets its hatching from the two fill-pattern builders. StoreDesign
 * keeps the whole design as JSON on the type, and ReadDesign prefers that copy before rebuilding
 * an approximation from the layers.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velrivia.WallsExchange;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Licensing;
using Color = Autodesk.Revit.DB.Color;
namespace App.Revit;

internal static class WallTypeBuilder
{
    /// <summary>
    /// StoreDesign writes under this schema id and ReadDesign looks it up; with a different id,
    /// ReadDesign no longer finds designs written under this one and rebuilds them from layers.
    /// </summary>
    private static readonly Guid DesignSchema = new("9A86A9B2-BA1B-4F68-8B8A-3D859927EA51");

    /// <summary>
    /// Design values are millimetres, and the Revit API expects internal units, so every thickness,
    /// spacing and origin passes through here.
    /// </summary>
    internal static double ToInternalLength(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

    internal static WallType CreateWallType(Document doc, WallDesign design)
    {
        design.Validate();
        // Names clash ignoring case, and this check runs before the transaction, so a clash
        // changes nothing in the document.
        if (new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Any(w => w.Name.Equals(design.Name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("WallsExchange.CrossPanel.Error.WallTypeExists");
        WallType basicTemplate = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
            .FirstOrDefault(w => w.Kind == WallKind.Basic) ?? throw new InvalidOperationException("WallsExchange.CrossPanel.Error.BaseWallTypeMissing");
        // Everything from duplication to storing the design runs in this one transaction; if an
        // exception comes before Commit, the transaction is disposed uncommitted and nothing it
        // created is kept.
        using (Transaction transaction = new(doc, "WallsExchange Cross-Panel Wall Type"))
        {
            transaction.Start();
            WallType wall = (WallType)basicTemplate.Duplicate(design.Name);
            List<CompoundStructureLayer> layers = [];
            // The design lists interior layers starting next to the core, but index 0 is filled
            // first, so they are reversed: design [A, B] becomes 0 = B, 1 = A, core = 2;
            // ReadDesign reverses them back.
            List<LayerSpec> interior = design.Layers.Where(layer => layer.Side == WallDesignRules.SideInterior).Reverse().ToList();
            List<LayerSpec> exterior = design.Layers.Where(layer => layer.Side == WallDesignRules.SideExterior).ToList();
            foreach (LayerSpec layer in interior)
                layers.Add(new CompoundStructureLayer(ToInternalLength(layer.Thickness), MaterialFunctionAssignment.Finish1, CreateMaterial(doc, layer)));
            // The core is always one generic metal-stud layer; its thickness is part of the hashed
            // spec, so each core thickness gets its own material.
            ElementId core = CreateMaterial(doc, new LayerSpec { Material = WallDesignRules.MetalStudGeneric, Colour = "#D8DCE0", Pattern = WallDesignRules.PatternSolid, Thickness = design.Core });
            layers.Add(new CompoundStructureLayer(ToInternalLength(design.Core), MaterialFunctionAssignment.Structure, core));
            foreach (LayerSpec layer in exterior)
                layers.Add(new CompoundStructureLayer(ToInternalLength(layer.Thickness), MaterialFunctionAssignment.Finish2, CreateMaterial(doc, layer)));
            CompoundStructure structure = CompoundStructure.CreateSimpleCompoundStructure(layers);
            // With 2 interior and 3 exterior layers, the shell counts put the core at index 2,
            // which is also the structural material index.
            structure.SetNumberOfShellLayers(ShellLayerType.Interior, interior.Count);
            structure.SetNumberOfShellLayers(ShellLayerType.Exterior, exterior.Count);
            structure.StructuralMaterialIndex = interior.Count;
            wall.SetCompoundStructure(structure);
            // Parameters are set only when present and writable; a null fire rating is written as
            // an empty string.
            Parameter fireRating = wall.get_Parameter(BuiltInParameter.FIRE_RATING);
            if (fireRating is not null && !fireRating.IsReadOnly)
                fireRating.Set(design.FireRating ?? "");
            Parameter code = wall.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
            if (code is not null && !code.IsReadOnly)
                code.Set(WallDesignRules.EvidencePrefix + design.Evidence);
            StoreDesign(wall, design);
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("WallsExchange.CrossPanel.Error.WallTypeCreate");
            return wall;
        }
    }

    /// <summary>
    /// Stores the whole design as one JSON string field, creating the schema on first use and
    /// reusing it via Lookup afterwards; it must run inside an open transaction.
    /// </summary>
    private static void StoreDesign(WallType wall, WallDesign design)
    {
        Schema? schema = Schema.Lookup(DesignSchema);
        if (schema is null)
        {
            SchemaBuilder builder = new(DesignSchema);
            builder.SetSchemaName("WallsExchange");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Json", typeof(string));
            schema = builder.Finish();
        }
        Entity entity = new(schema);
        entity.Set(schema.GetField("Json"), JsonSerializer.Serialize(design));
        wall.SetEntity(entity);
    }

    internal static WallDesign ReadDesign(WallType wall)
    {
        Schema? schema = Schema.Lookup(DesignSchema);
        if (schema is not null)
        {
            Entity entity = wall.GetEntity(schema);
            // A type with no entity of this schema gives an invalid entity, which sends it to the
            // rebuild path below.
            if (entity.IsValid())
            {
                WallDesign stored = JsonSerializer.Deserialize<WallDesign>(entity.Get<string>(schema.GetField("Json")))!;
                stored.Validate();
                return stored;
            }
        }
        // The rebuild keeps only the name, the fire rating, and each layer's side, thickness and
        // colour; material names and patterns fall back to defaults.
        WallDesign design = new WallDesign
        {
            Name = wall.Name,
            FireRating = wall.get_Parameter(BuiltInParameter.FIRE_RATING)?.AsString() ?? ""
        };
        design.Layers.Clear();
        CompoundStructure? structure = wall.GetCompoundStructure();
        if (structure is null)
            return design;

        // All layers from firstCore to lastCore add up into the single core thickness; layers
        // before the core become interior and layers after it exterior, as CreateWallType arranges
        // them.
        int firstCore = structure.GetFirstCoreLayerIndex();
        int lastCore = structure.GetLastCoreLayerIndex();
        design.Core = 0;
        IList<CompoundStructureLayer> layers = structure.GetLayers();
        for (int i = 0; i < layers.Count; ++i)
        {
            CompoundStructureLayer source = layers[i];
            if (i >= firstCore && i <= lastCore)
            {
                design.Core += UnitUtils.ConvertFromInternalUnits(source.Width, UnitTypeId.Millimeters);
                continue;
            }
            Material? material = wall.Document.GetElement(source.MaterialId) as Material;
            // A missing material falls back to the concrete colour; otherwise RGB 255, 128, 0
            // becomes "#ff8000", the form CreateMaterial parses.
            Color? color = material?.Color;
            LayerSpec layer = new()
            {
                Material = WallDesignRules.UnknownMaterial,
                Side = i < firstCore ? WallDesignRules.SideInterior : WallDesignRules.SideExterior,
                Thickness = UnitUtils.ConvertFromInternalUnits(source.Width, UnitTypeId.Millimeters),
                Colour = color is null ? WallDesignRules.ConcreteColour : $"#{color.Red:x2}{color.Green:x2}{color.Blue:x2}"
            };
            layer.Pattern = WallDesignRules.PatternSolid;
            design.Layers.Add(layer);
        }
        // Layers under 0.5 mm are dropped and the core is raised to at least 10 mm, so a 6 mm core
        // reads back as 10 mm.
        design.Layers = design.Layers.Where(layer => layer.Thickness >= 0.5).ToList();
        if (design.Core < 10.0)
            design.Core = 10.0;
        design.Layers = [.. design.Layers.Where(layer => layer.Side == WallDesignRules.SideInterior).Reverse(), .. design.Layers.Where(layer => layer.Side == WallDesignRules.SideExterior)];
        return design;
    }

    /// <summary>
    /// The name adds the first 12 hex digits of a SHA-256 of the spec's JSON, so any difference in
    /// a serialized property, side and thickness included, gives a separate material.
    /// </summary>
    private static ElementId CreateMaterial(Document doc, LayerSpec spec)
    {
        string json = JsonSerializer.Serialize(spec);
        string signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).Substring(0, 12);
        string name = $"WallsExchange_{spec.Material}_{signature}";
        Material? existing = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(material => material.Name == name);
        if (existing is not null)
            return existing.Id;
        Material material = (Material)doc.GetElement(Material.Create(doc, name));
        // Colour must be "#RRGGBB"; the pairs at offsets 1, 3 and 5 become red, green and blue,
        // and any other form makes Substring or byte.Parse throw.
        material.Color = new Color(byte.Parse(spec.Colour.Substring(1, 2), NumberStyles.HexNumber), byte.Parse(spec.Colour.Substring(3, 2), NumberStyles.HexNumber), byte.Parse(spec.Colour.Substring(5, 2), NumberStyles.HexNumber));
        material.UseRenderAppearanceForShading = false;
        material.Shininess = spec.Material.Contains("Concrete") ? 55 : 8;
        material.Smoothness = spec.Material.Contains("Concrete") ? 70 : 20;
        // Either foreground pattern may be the invalid id, which leaves that hatch empty.
        ElementId foreground = CreateFillPattern(doc, spec);
        material.SurfaceForegroundPatternId = foreground;
        material.SurfaceForegroundPatternColor = new Color(95, 91, 85);
        material.CutForegroundPatternId = CreateCutFillPattern(doc, spec);
        material.CutForegroundPatternColor = new Color(95, 91, 85);
        // A solid drafting fill in the material colour sits behind both hatches; if the document
        // has none, the background is left unset.
        FillPatternElement? solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(pattern => pattern.GetFillPattern().IsSolidFill && pattern.GetFillPattern().Target == FillPatternTarget.Drafting);
        if (solid is not null)
        {
            material.SurfaceBackgroundPatternId = solid.Id;
            material.SurfaceBackgroundPatternColor = material.Color;
            material.CutBackgroundPatternId = solid.Id;
            material.CutBackgroundPatternColor = material.Color;
        }
        if (spec.Material != WallDesignRules.MetalStudGeneric)
            WallAppearanceFactory.ApplyWallAppearance(doc, material, spec, signature);
        return material.Id;
    }

    /// <summary>
    /// For the cut hatch, a model-target custom definition goes to FillPatternIO, and solid,
    /// vertical and horizontal layers get none. Every other layer shares one drafting diagonal at
    /// 45 degrees every 1.5 mm, created once and then found by name and target.
    /// </summary>
    private static ElementId CreateCutFillPattern(Document doc, LayerSpec spec)
    {
        if (spec.Pat != null && spec.Pat.Target == "Model")
            return FillPatternIO.FindOrCreatePattern(doc, spec);
        if (spec.Pattern == WallDesignRules.PatternSolid || spec.Pattern == WallDesignRules.PatternVertical || spec.Pattern == WallDesignRules.PatternHorizontal)
            return ElementId.InvalidElementId;
        FillPatternElement? existing = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(pattern => pattern.Name == WallDesignRules.PatternDiagonal && pattern.GetFillPattern().Target == FillPatternTarget.Drafting);
        if (existing is not null)
            return existing.Id;
        FillPattern diagonal = new(WallDesignRules.PatternDiagonal, FillPatternTarget.Drafting, FillPatternHostOrientation.AsText, Math.PI / 4.0, ToInternalLength(1.5));
        return FillPatternElement.Create(doc, diagonal).Id;
    }

    /// <summary>
    /// For the surface hatch, a custom definition of any target goes to FillPatternIO; solid,
    /// vertical and horizontal get none, and the rest get a model pattern built below.
    /// </summary>
    private static ElementId CreateFillPattern(Document doc, LayerSpec spec)
    {
        if (spec.Pat != null)
            return FillPatternIO.FindOrCreatePattern(doc, spec);
        if (spec.Pattern == WallDesignRules.PatternSolid || spec.Pattern == WallDesignRules.PatternVertical || spec.Pattern == WallDesignRules.PatternHorizontal)
            return ElementId.InvalidElementId;

        // Invariant formatting to three decimals keeps names culture-independent, so 300 by 600
        // with joint 3 always gives WallsExchange_<pattern>_300_600_3 and reuses that pattern.
        string name = FormattableString.Invariant($"WallsExchange_{spec.Pattern}_{spec.ModuleWidth:0.###}_{spec.ModuleHeight:0.###}_{spec.Joint:0.###}");
        FillPatternElement? existing = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(pattern => pattern.Name == name);
        if (existing is not null)
            return existing.Id;

        FillPattern fill = new(name, FillPatternTarget.Model, FillPatternHostOrientation.AsText);
        List<FillGrid> grids = [];
        void Grid(double angle, double spacing, double originX = 0, double originY = 0) => grids.Add(new FillGrid(angle, ToInternalLength(spacing)) { Origin = new UV(ToInternalLength(originX), ToInternalLength(originY)) });

        // Lines repeat every height plus joint and every width plus joint (603 and 303 for 300 by
        // 600, joint 3); a positive joint adds copies offset by the joint to draw both edges.
        if (spec.Pattern == WallDesignRules.PatternStretcher)
        {
            Grid(0, spec.ModuleHeight + spec.Joint);
            Grid(Math.PI / 2.0, spec.ModuleWidth + spec.Joint);
            if (spec.Joint > 0)
            {
                Grid(0, spec.ModuleHeight + spec.Joint, 0, spec.Joint);
                Grid(Math.PI / 2.0, spec.ModuleWidth + spec.Joint, spec.Joint, 0);
            }
        }
        else if (spec.Pattern == WallDesignRules.PatternRunningBond)
        {
            // Vertical dashes span one course and skip the next; the second grid sits half a pitch
            // across and one course along, so head joints alternate.
            double pitch = spec.ModuleWidth + spec.Joint, row = spec.ModuleHeight + spec.Joint;
            Grid(0, row);
            for (int i = 0; i < 2; ++i)
            {
                FillGrid vertical = new(Math.PI / 2.0, ToInternalLength(pitch)) { Origin = new UV(ToInternalLength(i * pitch / 2.0), ToInternalLength(i * row)), Shift = 0 };
                vertical.SetSegments([ToInternalLength(row), -ToInternalLength(row)]);
                grids.Add(vertical);
            }
        }
        else if (spec.Pattern == WallDesignRules.PatternBasket || spec.Pattern == WallDesignRules.PatternFlemish)
        {
            Grid(Math.PI / 2.0, spec.ModuleWidth + spec.Joint);
            if (spec.Joint > 0) Grid(Math.PI / 2.0, spec.ModuleWidth + spec.Joint, spec.Joint, 0);
        }
        else if (spec.Pattern == WallDesignRules.PatternHerringbone)
        {
            // Herringbone, stacked and the fallback use fixed angles (radians) and spacings
            // (millimetres), ignoring module and joint.
            Grid(0.4, 16);
            Grid(-0.65, 27);
        }
        else if (spec.Pattern == WallDesignRules.PatternStacked)
        {
            FillGrid square = new(0, ToInternalLength(10)) { };
            square.SetSegments([ToInternalLength(0.5), -ToInternalLength(9.5)]);
            grids.Add(square);
        }
        else
        {
            Grid(Math.PI / 4.0, 20);
            if (spec.Pattern == WallDesignRules.PatternChevron) Grid(-Math.PI / 4.0, 20);
        }
        fill.SetFillGrids(grids);
        return FillPatternElement.Create(doc, fill).Id;
    }
}
