/*
 * Holds a wall's dimensions, fire rating and finish layers, and rejects any value outside fixed
 * limits. Validate checks the wall-level fields first, then each layer in list order, and throws
 * InvalidOperationException at the first failure, so the message reports only that value. The
 * allow-lists in Catalogue, together with LayerTextureLoader.Choices, decide which material,
 * pattern and texture strings pass. Catalogue.Preset builds a layer whose thickness, colour,
 * module, joint and pattern values all fall inside those limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Revit;

namespace Velrivia.WallsExchange;

public sealed class WallDesign
{
    public string Name { get; set; } = "Standard Stud Partition";

    /// <summary>
    /// Millimetres, like the other sizes; Validate accepts 10–1000.
    /// </summary>
    public double Core { get; set; } = 75;

    public double Width { get; set; } = 3000;

    public double Height { get; set; } = 2700;

    /// <summary>
    /// Kept as text: empty or whitespace means no rating, otherwise it must parse as whole minutes.
    /// </summary>
    public string FireRating { get; set; } = string.Empty;

    public string Evidence { get; set; } = string.Empty;

    /// <summary>
    /// Only the second default layer is set to side B; the first keeps LayerSpec's own default
    /// side.
    /// </summary>
    public List<LayerSpec> Layers { get; set; } = [new LayerSpec(), new LayerSpec { Side = "B" }];

    /// <summary>
    /// Core plus every layer on both sides. For example, a 75 core with two 18 mm Gypsum
    /// Plasterboard presets gives 75 + 18 + 18 = 111.
    /// </summary>
    public double Total => Core + Layers.Sum(static l => l.Thickness);

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 140 || Name.IndexOfAny([
                '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~'
            ]) >= 0)
        { throw new InvalidOperationException("Wall name is invalid"); }
        if (!double.IsFinite(Core) || Core < 10 || Core > 1000)
        { throw new InvalidOperationException("Core thickness must be 10–1000 mm"); }
        if (!double.IsFinite(Width) || !double.IsFinite(Height) || Width < 300 || Width > 20000 || Height < 300
            || Height > 20000)
        { throw new InvalidOperationException("Wall width and height must be 300–20000 mm"); }
        // Checked before the loop, so an empty list fails here rather than passing silently.
        if (Layers.Count is < 1 or > 24)
        { throw new InvalidOperationException("A wall must contain 1–24 layers"); }
        // "60" and "0" pass, while "-5", "500" and "60 min" fail because the number is out of
        // range or will not parse.
        if (!string.IsNullOrWhiteSpace(FireRating)
            && (!int.TryParse(FireRating, out var rating) || rating is < 0 or > 480))
        { throw new InvalidOperationException("Fire rating must be 0–480 minutes"); }
        foreach (var layer in Layers)
        {
            // The pattern is validated in its scaled and rotated form, not as stored, and a null
            // Pat skips this check.
            if (layer.Pat is not null)
            {
                layer.Pat.Transform(layer.PatternScale, layer.PatternRotation).Validate();
            }

            // Matching uses exact, case-sensitive string equality, as do the material and pattern
            // checks below.
            if (!Array.Exists(LayerTextureLoader.Choices, x => x == layer.Texture))
            { throw new InvalidOperationException("Texture family is invalid"); }
            if (!double.IsFinite(layer.TextureWidth) || !double.IsFinite(layer.TextureHeight)
                || layer.TextureWidth < 10 || layer.TextureHeight < 10 || layer.TextureWidth > 20000
                || layer.TextureHeight > 20000)
            { throw new InvalidOperationException("Texture size must be 10-20000 mm"); }
            if (!Array.Exists(Catalogue.Materials, x => x == layer.Material) ||
                layer.Side is not ("A" or "B"))
            { throw new InvalidOperationException("Material/side invalid"); }
            if (!double.IsFinite(layer.Thickness) || layer.Thickness < .5 || layer.Thickness > 200)
            { throw new InvalidOperationException("Thickness must be 0.5–200 mm"); }
            // A null colour is treated as empty and so fails; shorthand forms such as "#FFF" or a
            // missing '#' also fail.
            if (!Regex.IsMatch(layer.Colour ?? string.Empty, "^#[0-9A-Fa-f]{6}$"))
            { throw new InvalidOperationException("Colour must be #RRGGBB"); }
            if (!Array.Exists(Catalogue.Patterns, x => x == layer.Pattern))
            { throw new InvalidOperationException("Pattern is invalid"); }
            if (!double.IsFinite(layer.ModuleWidth) || !double.IsFinite(layer.ModuleHeight) ||
                layer.ModuleWidth < 10 || layer.ModuleHeight < 10 || layer.ModuleWidth > 3000
                || layer.ModuleHeight > 3000)
            { throw new InvalidOperationException("Module size must be 10-3000 mm"); }
            // The joint must be at most 20 and strictly below half the smaller module side: the
            // 215×65 preset has a limit of 32.5, so joint 10 or 20 passes, while a 30×40 module
            // allows only joints below 15.
            if (!double.IsFinite(layer.Joint) || layer.Joint < 0 || layer.Joint > 20
                || layer.Joint >= Math.Min(layer.ModuleWidth, layer.ModuleHeight) / 2)
            { throw new InvalidOperationException("Joint must be smaller than half module"); }
        }
    }
}

public static class Catalogue
{
    /// <summary>
    /// The allow-list for LayerSpec.Material in Validate, and the names Preset recognises.
    /// </summary>
    public static readonly string[] Materials =
    [
        "Paint Matte", "Paint Satin", "Paint Gloss", "Plaster", "Render",
        "Gypsum Plasterboard", "Exterior Gypsum", "Cement Particle Board", "Fibreboard",
        "Plywood", "Timber Veneer", "Metal Panel", "Laminate", "Stone Veneer",
        "Acoustic Panel", "Acoustic Board", "Tile"
    ];

    /// <summary>
    /// Any name not matched falls back to 12.5 mm, #F2F0EA and Seamless, but Material still takes
    /// the given name. An unlisted name therefore yields a layer that Validate rejects.
    /// </summary>
    public static LayerSpec Preset(string name, string side = "A") => new()
    {
        Material = name,
        Side = side,
        Thickness = name switch
        {
            "Gypsum Plasterboard" => 18,
            "Exterior Gypsum" => 102.5,
            "Cement Particle Board" => 100,
            "Plywood" => 8,
            "Timber Veneer" => 10,
            "Metal Panel" => 2,
            "Acoustic Board" => 2,
            "Laminate" => 18,
            "Stone Veneer" => 20,
            "Acoustic Panel" => 6,
            "Fibreboard" => 50,
            _ => 12.5
        },
        Colour = name switch
        {
            "Paint Satin" => "#DDE3E7",
            "Plaster" => "#D8C394",
            "Paint Gloss" => "#C89B6D",
            "Gypsum Plasterboard" => "#F1EEE6",
            "Exterior Gypsum" => "#D9D3C7",
            "Cement Particle Board" => "#A8A197",
            "Laminate" => "#D6C7A2",
            "Stone Veneer" => "#D6C7A2",
            "Fibreboard" => "#C9A66B",
            _ => "#F2F0EA"
        },
        ModuleWidth = name == "Exterior Gypsum" ? 215 : 300,
        ModuleHeight = name == "Exterior Gypsum" ? 65 : 600,
        Joint = name == "Exterior Gypsum" ? 10 : 3,
        Pattern = name switch
        {
            "Gypsum Plasterboard" => "Stack Bond",
            "Exterior Gypsum" => "Herringbone",
            "Timber Veneer" => "Diagonal",
            "Stone Veneer" => "Horizontal Seam",
            "Metal Panel" => "Cavity Offset",
            "Laminate" => "Horizontal Seam",
            "Plywood" => "Diagonal",
            _ => "Seamless"
        }
    };

    /// <summary>
    /// The allow-list for LayerSpec.Pattern; every pattern Preset assigns appears here.
    /// </summary>
    public static readonly string[] Patterns =
    [
        "Seamless", "Running Bond", "Stack Bond", "Diagonal", "Herringbone",
        "Vertical Seam", "Horizontal Seam", "Panel Grid", "Mixed Module", "Projection Relief", "Cavity Offset"
    ];
}
