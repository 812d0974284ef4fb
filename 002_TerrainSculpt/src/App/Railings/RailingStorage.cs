/*
 * Stores kerb settings on a railing as a JSON string in one extensible-storage field, and later
 * restores them into a sculpt state. WriteKerbData gathers the host and profile unique ids, the
 * reverse flag, ten numeric settings and two encodings of the paths, then attaches them through a
 * schema created on first use. ApplyKerbData reads the payload back, checks it, resolves the host
 * and copies the values into state.Kerb. The stored reverse flag, end offsets and custom paths are
 * reused only when the railing's current path still serializes to the stored native path.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using TerrainSculpt;
using Messages = Localization.Messages;

namespace App.Railings;

internal static class RailingStorage
{
    /// <summary>
    /// One schema GUID shared by GetSchema and every lookup, so reading and writing always address
    /// the same storage.
    /// </summary>
    private static readonly Guid Id = new(Messages.BoundaryKerbSchemaId());

    private static Schema GetSchema()
    {
        // Reuses a schema already registered under this GUID instead of building a second one with
        // the same id.
        if (Schema.Lookup(Id) is { } existing) return existing;
        var builder = new SchemaBuilder(Id);
        _ = builder.SetSchemaName(Messages.BoundaryKerbSchemaName());
        _ = builder.SetReadAccessLevel(AccessLevel.Public);
        _ = builder.SetWriteAccessLevel(AccessLevel.Public);
        // A single string field holds the whole serialized KerbData.
        _ = builder.AddSimpleField(Messages.ValueField(), typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Each curve becomes its start and end points, plus the point at normalized parameter 0.5 for
    /// non-lines. A line from (0,0,0) to (10,0,0) gives [0,0,0,10,0,0], and an arc gives nine
    /// numbers. ApplyKerbData tells the two shapes apart by this length.
    /// </summary>
    internal static List<double[]> CurvesToArrays(IEnumerable<Curve> curves) =>
        curves.Select(c => { var s = c.GetEndPoint(0); var e = c.GetEndPoint(1); var m = c.Evaluate(.5, true);
            return c is Line ? new[] { s.X,s.Y,s.Z,e.X,e.Y,e.Z } : new[] { s.X,s.Y,s.Z,e.X,e.Y,e.Z,m.X,m.Y,m.Z }; }).ToList();

    /// <summary>
    /// The resulting text is compared verbatim in ApplyKerbData, so any change in a coordinate
    /// counts as a different path.
    /// </summary>
    internal static string SerializeCurves(IEnumerable<Curve> curves) => JsonSerializer.Serialize(CurvesToArrays(curves));

    internal static KerbData? ReadKerbData(Railing railing)
    {
        // Without a registered schema no railing can carry this data, so there is nothing to read.
        if (Schema.Lookup(Id) is not { } schema) return null;
        var entity = railing.GetEntity(schema);
        // A railing without an entity of this schema yields an invalid entity and therefore null.
        return entity.IsValid() ? JsonSerializer.Deserialize<KerbData>(entity.Get<string>(schema.GetField(Messages.ValueField()))) : null;
    }

    internal static void ClearKerbData(Railing railing)
    {
        if (Schema.Lookup(Id) is { } schema) _ = railing.DeleteEntity(schema);
    }

    /// <summary>
    /// The order of Values is a fixed contract: ApplyKerbData reads indices 0 to 9 in this same
    /// order.
    /// </summary>
    internal static void WriteKerbData(Railing railing, Element host, List<Curve> curve, SlopeSettings options)
    {
        var payload = new KerbData
        {
            Source = host.UniqueId,
            Kind = options.Kind,
            Profile = railing.Document.GetElement(options.Profile)?.UniqueId,
            Reverse = options.Reverse,
            Paths = CurvesToArrays(curve),
            NativePath = SerializeCurves([.. railing.GetPath()]),
            Values = [options.MinimumSlope, options.MaximumSlope, options.DepartureMm, options.Width, options.Height,
                options.Offset, options.Vertical, options.Rotation, options.StartOffset, options.EndOffset]
        };
        var schema = GetSchema();
        var entity = new Entity(schema);
        _ = entity.Set(schema.GetField(Messages.ValueField()), JsonSerializer.Serialize(payload));
        _ = railing.SetEntity(entity);
    }

    internal static void ApplyKerbData(SculptState state, Railing railing)
    {
        var payload = ReadKerbData(railing);
        if (payload is null) return;
        // Validation and the host check happen before anything in state is modified, so a bad
        // payload leaves state untouched.
        if (payload.Values?.Length != 10 || payload.Paths is null) throw new ArgumentException(Messages.Invalid());
        var host = railing.Document.GetElement(payload.Source);
        // A host that no longer exists resolves to null and fails this check as well.
        if (host is not Floor and not Toposolid) throw new ArgumentException(Messages.HostMissing());
        state.KerbHost = host.Id;
        var kerb = state.Kerb;
        kerb.ControlledSlope = true;
        kerb.Kind = payload.Kind;
        // A stored profile that can no longer be found falls back to InvalidElementId rather than
        // failing.
        kerb.Profile = payload.Profile is null ? ElementId.InvalidElementId : railing.Document.GetElement(payload.Profile)?.Id ?? ElementId.InvalidElementId;
        kerb.MinimumSlope = payload.Values[0];
        kerb.MaximumSlope = payload.Values[1];
        kerb.DepartureMm = payload.Values[2];
        kerb.Width = payload.Values[3];
        kerb.Height = payload.Values[4];
        kerb.Offset = payload.Values[5];
        kerb.Vertical = payload.Values[6];
        kerb.Rotation = payload.Values[7];
        var samePath = SerializeCurves([.. railing.GetPath()]) == payload.NativePath;
        // After the path has changed, the stored reverse flag and end offsets may no longer fit,
        // so they reset to false and 0.
        kerb.Reverse = samePath && payload.Reverse;
        kerb.StartOffset = samePath ? payload.Values[8] : 0;
        kerb.EndOffset = samePath ? payload.Values[9] : 0;
        // Six numbers rebuild a line, and nine rebuild an arc through start, end and midpoint.
        // When the path has changed, the railing's current path is used instead.
        state.Paths = samePath ? payload.Paths.Select(p => (Curve)(p.Length == 6
            ? Line.CreateBound(new XYZ(p[0],p[1],p[2]), new XYZ(p[3],p[4],p[5]))
            : Arc.Create(new XYZ(p[0],p[1],p[2]), new XYZ(p[3],p[4],p[5]), new XYZ(p[6],p[7],p[8])))).ToList() : [.. railing.GetPath()];
        state.PathCoordinates.Clear();
        state.ModelPaths.Clear();
    }

    /// <summary>
    /// Property names become the JSON keys, so renaming one stops older stored data from being read
    /// into it.
    /// </summary>
    internal sealed class KerbData
    {
        public string? Source { get; set; }
        public string? Kind { get; set; }
        public string? Profile { get; set; }
        public bool Reverse { get; set; }
        public double[]? Values { get; set; }
        public List<double[]>? Paths { get; set; }
        public string? NativePath { get; set; }
    }
}
