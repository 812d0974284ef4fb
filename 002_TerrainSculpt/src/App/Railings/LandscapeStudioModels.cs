/*
 * Plain data holders for railing and slope options, with all defaults set in initializers.
 * ElementLabel pairs an element id with display text, and the settings classes hold ids that start
 * unset.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Railings;

internal sealed record ElementLabel(ElementId Id, string Label)
{
    /// <summary>
    /// Returns only the label, so string conversion shows the text and hides the id.
    /// </summary>
    public override string ToString() => Label;
}

internal sealed class RailSpec
{
    public bool Enabled { get; set; } = true;

    public string Name { get; set; } = "Rail";

    public double Height { get; set; } = 500.0;

    public double Offset { get; set; }

    public ElementLabel? Profile { get; set; }

    /// <summary>Id of the chosen profile, so it can be found again in a newly read profile list.</summary>
    public Autodesk.Revit.DB.ElementId ProfileId => Profile?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId;
}

internal sealed class RailingSettings
{
    public double Height = 1100.0;

    public double PostSpacing = 150.0;

    public double CapWidth = 250.0;

    public double CapHeight = 60.0;

    public double PathOffset;

    public double BaseOffset;

    public bool Capping;

    /// <summary>
    /// Starts as InvalidElementId rather than null, as do the other id fields below.
    /// </summary>
    public ElementId BaseType = ElementId.InvalidElementId;

    public ElementId Handrail = ElementId.InvalidElementId;

    public ElementId TopRail = ElementId.InvalidElementId;

    public ElementId Baluster = ElementId.InvalidElementId;

    public ElementId CapProfile = ElementId.InvalidElementId;

    public ElementId HandProfile = ElementId.InvalidElementId;

    public ElementId TopProfile = ElementId.InvalidElementId;

    /// <summary>
    /// Each new instance gets its own list of three enabled rails at heights 100, 550 and 1000, set
    /// apart from the overall Height above.
    /// </summary>
    public List<RailSpec> Rails = new()
    {
        new RailSpec { Name = "Bottom", Height = 100.0 },
        new RailSpec { Name = "Middle", Height = 550.0 },
        new RailSpec { Name = "Top", Height = 1000.0 }
    };
}

internal sealed class SlopeSettings
{
    public bool ControlledSlope;

    public double Offset;

    public double Vertical;

    public double Rotation;

    public double StartOffset;

    public double EndOffset;

    public bool Reverse;

    /// <summary>
    /// The defaults give a range from -20 to 20, centred on zero.
    /// </summary>
    public double MinimumSlope = -20.0;

    public double MaximumSlope = 20.0;

    public double DepartureMm = 1000.0;

    public string Kind = "LightStringer";

    public ElementId Profile = ElementId.InvalidElementId;

    public double Width = 125.0;

    public double Height = 255.0;

    public double Length = 914.0;

    public double Joint = 5.0;

    public string Source = "Preview";
}
