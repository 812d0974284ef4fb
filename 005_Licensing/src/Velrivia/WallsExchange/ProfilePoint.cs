namespace Velrivia.WallsExchange;

/// <summary>
/// A corner of a brick's face — two measures in the plane of that face, in model
/// feet.  <see cref="Across"/> runs along the brick's length; <see cref="Depth"/>
/// runs across its width.
/// </summary>
public readonly record struct ProfilePoint(double Across, double Depth);

/// <summary>
/// One edge in a face's path, from <see cref="Start"/> to <see cref="End"/>.
/// <see cref="Mid"/>, when present, lies between the two.
/// </summary>
public readonly record struct ProfileEdge(ProfilePoint Start, ProfilePoint End, ProfilePoint? Mid = null);
