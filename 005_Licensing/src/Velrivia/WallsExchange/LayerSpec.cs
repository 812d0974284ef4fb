/*
 * Holds one wall layer as it is edited and serialized: material, side, thickness, colour, texture
 * and hatch settings. Every property setter raises PropertyChanged so bound views refresh, and
 * Clone gives an independent copy for editing.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Velrivia.WallsExchange;

public sealed class LayerSpec : INotifyPropertyChanged
{
    private string material = WallDesignRules.UnknownMaterial;
    private string side = WallDesignRules.SideInterior;
    private string colour = WallDesignRules.ConcreteColour;
    private string pattern = WallDesignRules.PatternSolid;
    private string texture = WallDesignRules.TextureSolid;
    /// <summary>
    /// Defaults give a 12.5 mm layer, a 300 by 600 mm module with a 3 mm joint, and a 1000 by 1000
    /// texture.
    /// </summary>
    private double textureWidth = 1000;
    private double textureHeight = 1000;
    private double thickness = 12.5;
    private bool tintTexture;
    private double tileWidth = 300;
    private double tileHeight = 600;
    private double grout = 3;
    private PatDefinition? pat;
    private double patternScale = 1.0;
    private double patternRotation;

    public string Material { get => material; set { material = value; Changed(); } }
    public string Side { get => side; set { side = value; Changed(); } }
    public double Thickness { get => thickness; set { thickness = value; Changed(); } }
    public string Colour { get => colour; set { colour = value; Changed(); } }
    public string Texture { get => texture; set { texture = value; Changed(); } }
    public bool TintTexture { get => tintTexture; set { tintTexture = value; Changed(); } }
    public double TextureWidth { get => textureWidth; set { textureWidth = value; Changed(); } }
    public double TextureHeight { get => textureHeight; set { textureHeight = value; Changed(); } }
    public string Pattern { get => pattern; set { pattern = value; Changed(); } }
    /// <summary>
    /// ModuleWidth, ModuleHeight and Joint store into tileWidth, tileHeight and grout.
    /// </summary>
    public double ModuleWidth { get => tileWidth; set { tileWidth = value; Changed(); } }
    public double ModuleHeight { get => tileHeight; set { tileHeight = value; Changed(); } }
    public double Joint { get => grout; set { grout = value; Changed(); } }
    public PatDefinition? Pat { get => pat; set { pat = value; Changed(); } }
    public double PatternScale { get => patternScale; set { patternScale = value; Changed(); } }
    public double PatternRotation { get => patternRotation; set { patternRotation = value; Changed(); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the property name; the event fires even when the value is
    /// unchanged.
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    /// <summary>
    /// The copy has no PropertyChanged subscribers, and Pat goes through its own Copy while the
    /// other members are strings, doubles and a bool.
    /// </summary>
    public LayerSpec Clone() => new()
    {
        Material = Material,
        Side = Side,
        Thickness = Thickness,
        Colour = Colour,
        Texture = Texture,
        TintTexture = TintTexture,
        TextureWidth = TextureWidth,
        TextureHeight = TextureHeight,
        Pattern = Pattern,
        Pat = Pat?.Copy(),
        PatternScale = PatternScale,
        PatternRotation = PatternRotation,
        ModuleWidth = ModuleWidth,
        ModuleHeight = ModuleHeight,
        Joint = Joint
    };
}
