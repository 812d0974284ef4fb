/*
 * Holds one masonry leaf, with its name, thickness and colour as plain properties and its bonding
 * pattern as serialized MasonryDesign JSON. Settings decodes that JSON and imposes the leaf's
 * thickness on it. Validate checks the plain properties, then decodes through Settings and runs
 * the design's own checks against the leaf's colour. Preset builds a leaf for a named material
 * with its pattern already serialized.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Velrivia.WallsExchange;

/// <summary>
/// A cladding leaf made of masonry — its own pattern of units and joints.
///
/// The whole pattern rides in <see cref="Configuration"/> as a JSON string, so a
/// cladding message round-trips without a field for every mortar joint.
/// </summary>
public sealed class MasonryLayer
{
    public string Name { get; set; } = Resources.Messages.Brickwork();
    public double Thickness { get; set; } = 102.5;
    public string Colour { get; set; } = Resources.Messages.ClayColour();

    /// <summary>The pattern for this leaf, as a JSON string.</summary>
    public string Configuration { get; set; } = Resources.Messages.Empty();

    public MasonryDesign Settings()
    {
        // A null or empty string gives a default design; any other text must parse, or the
        // deserializer throws.
        var d = string.IsNullOrEmpty(Configuration)
            ? new MasonryDesign()
            : JsonSerializer.Deserialize<MasonryDesign>(Configuration);

        // The JSON literal null deserializes to null and is rejected here, as is the plain mode or
        // any nested layer; a missing Layers list passes.
        if (d == null || d.Mode == Resources.Messages.PlainToken() || d.Layers?.Count > 0)
            throw new InvalidOperationException(Resources.Messages.LayerBrick());

        // Any depth stored in the JSON is overwritten, so Thickness alone decides it.
        d.Depth = Thickness; // the leaf is as thick as the layer says
        return d;
    }

    /// <summary>
    /// Whether the leaf could be built. A bad leaf would otherwise fail inside the
    /// first element that needed it, partway through a build that has already begun.
    /// </summary>
    public void Validate()
    {
        // Thickness must be finite and between 1 and 1000 inclusive; NaN fails the finiteness test
        // before the range checks are reached.
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100 || !double.IsFinite(Thickness)
            || Thickness < 1.0 || Thickness > 1000.0)
            throw new InvalidOperationException(Resources.Messages.LayerInvalid());

        // A null colour is matched as an empty string instead of throwing.
        if (!Regex.IsMatch(Colour ?? Resources.Messages.Empty(), Resources.Messages.HexPattern()))
            throw new InvalidOperationException(Resources.Messages.LayerColour());

        var pattern = Settings();
        // The leaf's colour replaces whatever brick colour the JSON held, so the design is checked
        // against what will be built.
        pattern.BrickColour = Colour;
        pattern.Validate();

        // The slats or the panel, with their backing and stand-off, have to fit within
        // the leaf's thickness.
        if (pattern.Mode == Resources.Messages.Slats()
            && pattern.SlatDepth + pattern.Backing + pattern.StandOff > Thickness + 0.001
            || pattern.Mode == Resources.Messages.TimberFrame()
            && pattern.PanelThickness + pattern.Backing + pattern.StandOff > Thickness + 0.001)
            throw new InvalidOperationException(Resources.Messages.LayerSlatGap());
    }

    /// <summary>The pattern a material is laid in, ready for the leaf.</summary>
    public static MasonryLayer Preset(string name)
    {
        // A name matching no branch keeps these defaults, a clay leaf 102.5 thick, under the given
        // name.
        var pattern = new MasonryDesign();
        double thickness = 102.5;
        string colour = Resources.Messages.ClayColour();

        if (name == Resources.Messages.Blockwork())
        {
            pattern.JointMaterial = Resources.Messages.LayerMortar();
            pattern.BrickLength = 600.0;
            pattern.BrickHeight = 200.0;
            pattern.Bed = pattern.Perpend = 3.0;
            // Both the bed and the perpend profile are named, so the perpends are not
            // filed as bed mortar.
            pattern.BedProfile = pattern.PerpendProfile = Resources.Messages.JointMortar();
            pattern.BedDepth = pattern.PerpendDepth = 0.5;
            thickness = 100.0;
            colour = Resources.Messages.BlockColour();
        }
        else if (name == Resources.Messages.Stone())
        {
            pattern.Mode = Resources.Messages.MasonryArtificialStone();
            thickness = 100.0;
            colour = Resources.Messages.StoneColour();
        }
        else if (name == Resources.Messages.CastStone())
        {
            pattern.Mode = Resources.Messages.CastStone();
            thickness = 50.0;
            colour = Resources.Messages.GraniteColour();
        }
        else if (name == Resources.Messages.Slats())
        {
            pattern.Mode = Resources.Messages.Slats();
            pattern.StandOff = 0.0;
            pattern.Backing = 9.0;
            thickness = 22.0;
            colour = Resources.Messages.SlatColour();
        }
        else if (name == Resources.Messages.TimberFrame())
        {
            pattern.Mode = Resources.Messages.TimberFrame();
            thickness = 50.0;
            colour = Resources.Messages.TimberColour();
        }

        // Settings rejects a design with any layers, so the preset's pattern is emptied before it
        // is serialized.
        pattern.Layers.Clear();

        return new MasonryLayer
        {
            Name = name,
            Thickness = thickness,
            Colour = colour,
            Configuration = JsonSerializer.Serialize(pattern),
        };
    }
}
