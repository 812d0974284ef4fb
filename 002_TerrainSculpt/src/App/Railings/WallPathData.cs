/*
 * Stores each generated wall's settings and path geometry as a JSON record inside an
 * extensible-storage entity on that wall, and rebuilds the editing state from a chosen wall later.
 * Writing puts one shared list of flattened path curves, the host element's unique id, the wall
 * type, the flags and seven numeric settings into every wall's record, and only the index differs
 * between walls. Restoring gathers every wall that shares the chosen wall's stored group value. It
 * then reads the record back, or, when there is none, derives paths from the walls' location
 * curves. It finishes by clearing cached geometry on the state and handing it to
 * TerrainDialog.NormalizeState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TerrainSculpt;
using Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
namespace App.Railings;
static class WallPathData
{
static readonly Guid Id = new Guid(Messages.Ja());
/// <summary>
/// Reuses an already registered schema and otherwise builds one with a single public string field
/// that holds the serialized record.
/// </summary>
static Schema GetOrCreateSchema()
{
Schema schema = Schema.Lookup(Id);
if (schema != null) return schema;
SchemaBuilder builder = new SchemaBuilder(Id);
builder.SetSchemaName(Messages.iZ());
builder.SetReadAccessLevel(AccessLevel.Public);
builder.SetWriteAccessLevel(AccessLevel.Public);
builder.AddSimpleField(Messages.iz(), typeof(string));
return builder.Finish();
}
/// <summary>
/// Returns null when the schema is not registered or the wall carries no valid entity.
/// </summary>
internal static WallPathRecord ReadPathRecord(Wall wall)
{
Schema schema = Schema.Lookup(Id);
if (schema == null) return null;
Entity entity = wall.GetEntity(schema);
if (!entity.IsValid()) return null;
return JsonSerializer.Deserialize<WallPathRecord>(entity.Get<string>(schema.GetField(Messages.iz())));
}
/// <summary>
/// The position of a wall in walls becomes its stored Index, which restore later uses to sort the
/// walls.
/// </summary>
internal static void WritePathRecords(Document document, Element host, List<Curve> curves, WallOffsetSettings settings, List<Wall> walls)
{
List<double[]> paths = curves.Select(CurveToArray).ToList();
Schema schema = GetOrCreateSchema();
for (int index = 0; index < walls.Count; index++)
{
WallPathRecord record = new WallPathRecord
{
Host = host.UniqueId,
Type = settings.WallType.Value,
Index = index,
Limited = settings.Limited,
Reverse = settings.Reverse,
Values = new double[]
{
settings.AboveMm,
settings.BelowMm,
settings.TopMinimum,
settings.TopMaximum,
settings.BottomMinimum,
settings.BottomMaximum,
settings.DepartureMm
},
Paths = paths
};
Entity entity = new Entity(schema);
entity.Set(schema.GetField(Messages.iz()), JsonSerializer.Serialize(record));
walls[index].SetEntity(entity);
}
}
internal static void RestoreWallPaths(Document document, Wall wall, SculptState state)
{
// The chosen wall must carry a group value; the matching set below includes the chosen wall
// itself.
string group = StorageSchema.ReadValue(wall, Messages.gN()) ?? throw new ArgumentException(Messages.JA());
List<Wall> walls = new FilteredElementCollector(document).OfClass(typeof(Wall)).Cast<Wall>().Where(other => StorageSchema.ReadValue(other, Messages.gN()) == group).ToList();
WallPathRecord record = ReadPathRecord(wall);
WallOffsetSettings settings = state.NewWall;
if (record != null)
{
state.TerrainReference = ElementId.InvalidElementId;
state.TerrainElement = document.GetElement(record.Host);
// Falls back to the chosen wall's own type when the stored id no longer resolves to a WallType.
settings.WallType = document.GetElement(new ElementId(record.Type)) is WallType ? new ElementId(record.Type) : wall.GetTypeId();
settings.Limited = record.Limited;
settings.Reverse = record.Reverse;
settings.AboveMm = record.Values[0];
settings.BelowMm = record.Values[1];
settings.TopMinimum = record.Values[2];
settings.TopMaximum = record.Values[3];
settings.BottomMinimum = record.Values[4];
settings.BottomMaximum = record.Values[5];
settings.DepartureMm = record.Values[6];
state.Paths = record.Paths.Select(ArrayToCurve).ToList();
// Walls without a readable record sort last through int.MaxValue, which keeps Existing in stored
// order.
walls = walls.OrderBy(GetWallIndex).ToList();
}
else
{
settings.WallType = wall.GetTypeId();
settings.Reverse = false;
state.Paths = WallProfileTools.PrepareCurves(walls.Select(GetWallCurve), false);
// Each derived path is paired with the wall whose midpoint lies closest in plan.
walls = state.Paths.Select(path => FindNearestWall(walls, path)).ToList();
}
settings.Existing = walls.Select(GetWallId).ToList();
state.PathCoordinates.Clear();
state.ModelPaths.Clear();
state.Walls.Clear();
TerrainDialog.NormalizeState(document, state);
}
/// <summary>
/// A line from (0,0,0) to (10,0,0) becomes [0,0,0,10,0,0], and any other curve adds its normalized
/// midpoint as three more values.
/// </summary>
static double[] CurveToArray(Curve curve)
{
XYZ start = curve.GetEndPoint(0);
XYZ end = curve.GetEndPoint(1);
if (curve is Line) return new double[] { start.X, start.Y, start.Z, end.X, end.Y, end.Z };
XYZ middle = curve.Evaluate(0.5, true);
return new double[] { start.X, start.Y, start.Z, end.X, end.Y, end.Z, middle.X, middle.Y, middle.Z };
}
static Curve ArrayToCurve(double[] values)
{
// Any length other than six is rebuilt as an arc through both endpoints and the stored midpoint.
if (values.Length != 6) return Arc.Create(new XYZ(values[0], values[1], values[2]), new XYZ(values[3], values[4], values[5]), new XYZ(values[6], values[7], values[8]));
return Line.CreateBound(new XYZ(values[0], values[1], values[2]), new XYZ(values[3], values[4], values[5]));
}
static int GetWallIndex(Wall wall) => ReadPathRecord(wall)?.Index ?? int.MaxValue;
static Curve GetWallCurve(Wall wall) => ((LocationCurve)wall.Location).Curve;
static ElementId GetWallId(Wall wall) => wall.Id;
static Wall FindNearestWall(List<Wall> walls, Curve path) => walls.OrderBy(w => DistanceToCurve(w, path)).First();
/// <summary>
/// Ignores height, so midpoints (0,0,5) and (3,4,0) are 5 apart.
/// </summary>
static double DistanceToCurve(Wall wall, Curve path)
{
Curve wallCurve = ((LocationCurve)wall.Location).Curve;
XYZ pathMiddle = path.Evaluate(0.5, true);
XYZ wallMiddle = wallCurve.Evaluate(0.5, true);
return new XYZ(pathMiddle.X - wallMiddle.X, pathMiddle.Y - wallMiddle.Y, 0d).GetLength();
}
internal sealed class WallPathRecord
{
string host;
long type;
int index;
bool limited;
bool reverse;
double[] values;
List<double[]> paths;
public string Host { get => host; set => host = value; }
public long Type { get => type; set => type = value; }
public int Index { get => index; set => index = value; }
public bool Limited { get => limited; set => limited = value; }
public bool Reverse { get => reverse; set => reverse = value; }
public double[] Values { get => values; set => values = value; }
public List<double[]> Paths { get => paths; set => paths = value; }
}
}
