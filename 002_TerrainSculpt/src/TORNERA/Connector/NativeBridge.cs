/*
 * Exposes one command that takes a JSON request naming walls and two elevations in metres, checks
 * it, runs the licence check, orders the walls into a path through WallPlanner, and then either
 * previews pad solids or creates family instances. The arguments are deserialised into Args with
 * Wire.Json, and Info publishes the matching JSON schema. Path points and length come back in feet
 * and are scaled by 0.3048 into metres for the reply. Preview solids are disposed once their count
 * and total volume have been read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TerrainSculpt;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TORNERA.Connector;

namespace TORNERA.Connector;

public static class NativeBridge
{
    /// <summary>
    /// The collection expression holds a single command that is bound to the UI application passed
    /// in.
    /// </summary>
    public static IEnumerable<ICommand> Create(UIApplication ui) => [new SculptCommand(ui)];

    /// <summary>
    /// A positional record filled from the request JSON, under the schema's argument names. A flag
    /// missing from the JSON takes bool's default of false, which matches the defaults in the schema.
    /// </summary>
    private sealed record Args(long[] Ids, [property: JsonPropertyName("first_elevation_m")] double FirstElevationM, [property: JsonPropertyName("last_elevation_m")] double LastElevationM, bool Bottom, bool Reverse, [property: JsonPropertyName("cut_only")] bool CutOnly);

    private sealed class SculptCommand(UIApplication ui) : ICommand
    {
        /// <summary>
        /// The schema is parsed again on every read of Info. Clone detaches the root element so it
        /// stays usable apart from the parsed document.
        /// </summary>
        public CommandInfo Info => new("landscape_sculpt", "Spline-sculpt selected walls", true, System.Text.Json.JsonDocument.Parse(
            "{\"type\":\"object\",\"required\":[\"ids\",\"first_elevation_m\",\"last_elevation_m\"],\"properties\":{\"ids\":{\"type\":\"array\",\"items\":{\"type\":\"integer\"}},\"first_elevation_m\":{\"type\":\"number\"},\"last_elevation_m\":{\"type\":\"number\"},\"bottom\":{\"type\":\"boolean\",\"default\":false},\"reverse\":{\"type\":\"boolean\",\"default\":false},\"cut_only\":{\"type\":\"boolean\",\"default\":false}}}").RootElement.Clone());

        public Reply Execute(Request request)
        {
            var args = JsonSerializer.Deserialize<Args>(request.Arguments, Wire.Json) ?? throw new ArgumentException("Invalid arguments");
            // For example, ids [5, 5] fail the distinct check, a list of 101 ids fails the length
            // check, and [0] fails the positive check.
            if (args.Ids == null || args.Ids.Length < 1 || args.Ids.Length > 100 || args.Ids.Any(x => x <= 0) || args.Ids.Distinct().Count() != args.Ids.Length)
                throw new ArgumentException("ids must contain 1-100 positive and distinct element IDs");
            if (!double.IsFinite(args.FirstElevationM) || !double.IsFinite(args.LastElevationM) || Math.Abs(args.FirstElevationM) > 10000 || Math.Abs(args.LastElevationM) > 10000)
                throw new ArgumentException("elevations must be finite metres from -10000 to 10000");
            var doc = ui.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active document");
            // IsModifiable is true while a transaction is open, so the command refuses to run
            // inside one, as it does for family and read-only documents.
            if (doc.IsFamilyDocument || doc.IsReadOnly || doc.IsModifiable) throw new InvalidOperationException("Open a writable project document and run the command from the Ribbon");

            // The licence check runs only after the request and document pass validation, and
            // before any wall is read.
            LicenceGuard.EnsureLicence();
            // A single id that is missing or is not a Wall aborts the whole request. ToArray
            // forces the lookups here, so that error is raised before any planning starts.
            var walls = args.Ids.Select(id => doc.GetElement(new ElementId(id)) as Wall ?? throw new ArgumentException($"Element {id} is not a wall")).ToArray();
            if (walls.Any(w => w.Pinned || w.GroupId != ElementId.InvalidElementId)) throw new ArgumentException("Pinned or grouped walls are not supported");
            var path = WallPlanner.BuildPlan(walls);
            // Reversing happens before the profile is built, so first, last and orderedIds in the
            // reply follow the reversed order.
            if (args.Reverse) path = path.Reversed();
            // Feet are converted to metres by multiplying by 0.3048; a path 100 ft long is
            // reported as lengthM 30.48.
            var profile = new
            {
                first = new[] { path.First.X * .3048, path.First.Y * .3048, path.First.Z * .3048 },
                last = new[] { path.Last.X * .3048, path.Last.Y * .3048, path.Last.Z * .3048 },
                lengthM = path.Length * .3048,
                orderedIds = path.Parts.Select(x => x.Wall.Id.Value).ToArray()
            };
            if (request.Preview)
            {
                // Elevations go in as metres × 1000, that is, millimetres; 2.5 m becomes 2500.
                var solids = WallPlanner.CreateSolids(doc, path, args.FirstElevationM * 1000, args.LastElevationM * 1000, args.CutOnly, args.Bottom);
                try
                {
                    // Volumes in cubic feet are scaled by 0.3048³ (about 0.02832), so 100 ft³ is
                    // reported as about 2.83 m³. The sum is taken before finally disposes the
                    // solids.
                    return new Reply(request.RequestId, "sculpt_preview", $"Previewed {solids.Count} spline-fitted pads", new { orientation = profile, solidCount = solids.Count, volumeM3 = solids.Sum(x => x.Volume) * Math.Pow(.3048, 3) });
                }
                finally
                {
                    foreach (var solid in solids) solid.Dispose();
                }
            }
            WallPlanner.CreateFamilyInstances(doc, path, args.FirstElevationM * 1000, args.LastElevationM * 1000, args.CutOnly, args.Bottom);
            return new Reply(request.RequestId, "sculpt_complete", "Splined pads were created in the project coordinate system; walls preserved", profile);
        }
    }
}
