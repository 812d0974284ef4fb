namespace Velrivia.WallsExchange;

/// <summary>
/// One unit of masonry — a brick, a block or a mortar joint.  In model feet.
///
/// X, Y, Z is the corner at one end of the unit; Width, Thickness and Height are
/// the dimensions measured from there — along, across and up through that end.
/// A mortar joint is simply another unit, drawn in the mortar colour.
/// </summary>
/// <param name="Y">Across the wall's thickness.</param>
/// <param name="Thickness">Depth across the wall's thickness.</param>
/// <param name="Label">What the unit is.</param>
/// <param name="Profile">The brick's profile.  Empty for a mortar joint.</param>
/// <param name="Recess">How far the unit sits back from the wall's face.</param>
/// <param name="TwoFaces">Whether the unit is finished on both faces.</param>
/// <param name="Material">The material the element is tagged with.</param>
/// <param name="Category">The Revit category the element is created in.</param>
/// <param name="Layer">The design layer this unit came from, a different thing from
/// the Revit category in <paramref name="Category"/>.</param>
public readonly record struct MasonryPiece(
    double X,
    double Z,
    double Width,
    double Height,
    bool Mortar,
    bool Horizontal,
    bool Cut,
    double Y = 0.0,
    double Thickness = 0.0,
    string Label = "",
    string Profile = "",
    double Recess = 0.0,
    bool? TwoFaces = null,
    string Colour = "",
    string Material = "",
    long Category = 0L,
    string Layer = "");
