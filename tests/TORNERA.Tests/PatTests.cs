/*
 * Parses a pattern definition, exports it and parses that export again, checking that the name,
 * the target and every grid line's numbers come back unchanged.
 */
using Velrivia.WallsExchange;
using Xunit;

public class PatTests
{
    [Fact]
    public void ParsedPatternExportsTheSameLines()
    {
        var text = ";%UNITS=MM\n*Brick, running bond\n;%TYPE=MODEL\n0,0,0,0,75\n90,0,0,75,112.5,75,-75\n";
        var parsed = PatDefinition.Parse(text).Single();
        var again = PatDefinition.Parse(parsed.Export()).Single();
        Assert.Equal(("Brick", "Model"), (again.Name, again.Target));
        Assert.Equal(new[] { new[] { 0, 0, 0, 0, 75.0 }, new[] { 90, 0, 0, 75, 112.5, 75, -75 } }, again.Grids);
    }
}
