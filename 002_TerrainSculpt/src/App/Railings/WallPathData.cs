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
Schema m = Schema.Lookup(Id);
if (m != null) return m;
SchemaBuilder n = new SchemaBuilder(Id);
n.SetSchemaName(Messages.iZ());
n.SetReadAccessLevel(AccessLevel.Public);
n.SetWriteAccessLevel(AccessLevel.Public);
n.AddSimpleField(Messages.iz(), typeof(string));
return n.Finish();
}
/// <summary>
/// Returns null when the schema is not registered or the wall carries no valid entity.
/// </summary>
internal static WallPathRecord ReadPathRecord(Wall m)
{
Schema n = Schema.Lookup(Id);
if (n == null) return null;
Entity o = m.GetEntity(n);
if (!o.IsValid()) return null;
return JsonSerializer.Deserialize<WallPathRecord>(o.Get<string>(n.GetField(Messages.iz())));
}
/// <summary>
/// The position of a wall in q becomes its stored Index, which restore later uses to sort the
/// walls.
/// </summary>
internal static void WritePathRecords(Document m, Element n, List<Curve> o, WallOffsetSettings p, List<Wall> q)
{
List<double[]> r = o.Select(CurveToArray).ToList();
Schema s = GetOrCreateSchema();
for (int t = 0; t < q.Count; t++)
{
WallPathRecord u = new WallPathRecord
{
Host = n.UniqueId,
Type = p.WallType.Value,
Index = t,
Limited = p.Limited,
Reverse = p.Reverse,
Values = new double[]
{
p.AboveMm,
p.BelowMm,
p.TopMinimum,
p.TopMaximum,
p.BottomMinimum,
p.BottomMaximum,
p.DepartureMm
},
Paths = r
};
Entity v = new Entity(s);
v.Set(s.GetField(Messages.iz()), JsonSerializer.Serialize(u));
q[t].SetEntity(v);
}
}
internal static void RestoreWallPaths(Document m, Wall n, SculptState o)
{
// The chosen wall must carry a group value; the matching set below includes the chosen wall
// itself.
string p = StorageSchema.ReadValue(n, Messages.gN()) ?? throw new ArgumentException(Messages.JA());
List<Wall> q = new FilteredElementCollector(m).OfClass(typeof(Wall)).Cast<Wall>().Where(w => StorageSchema.ReadValue(w, Messages.gN()) == p).ToList();
WallPathRecord r = ReadPathRecord(n);
WallOffsetSettings u = o.NewWall;
if (r != null)
{
o.TerrainReference = ElementId.InvalidElementId;
o.TerrainElement = m.GetElement(r.Host);
// Falls back to the chosen wall's own type when the stored id no longer resolves to a WallType.
u.WallType = m.GetElement(new ElementId(r.Type)) is WallType ? new ElementId(r.Type) : n.GetTypeId();
u.Limited = r.Limited;
u.Reverse = r.Reverse;
u.AboveMm = r.Values[0];
u.BelowMm = r.Values[1];
u.TopMinimum = r.Values[2];
u.TopMaximum = r.Values[3];
u.BottomMinimum = r.Values[4];
u.BottomMaximum = r.Values[5];
u.DepartureMm = r.Values[6];
o.Paths = r.Paths.Select(ArrayToCurve).ToList();
// Walls without a readable record sort last through int.MaxValue, which keeps Existing in stored
// order.
q = q.OrderBy(GetWallIndex).ToList();
}
else
{
u.WallType = n.GetTypeId();
u.Reverse = false;
o.Paths = WallProfileTools.PrepareCurves(q.Select(GetWallCurve), false);
// Each derived path is paired with the wall whose midpoint lies closest in plan.
q = o.Paths.Select(c => FindNearestWall(q, c)).ToList();
}
u.Existing = q.Select(GetWallId).ToList();
o.PathCoordinates.Clear();
o.ModelPaths.Clear();
o.Walls.Clear();
TerrainDialog.NormalizeState(m, o);
}
/// <summary>
/// A line from (0,0,0) to (10,0,0) becomes [0,0,0,10,0,0], and any other curve adds its normalized
/// midpoint as three more values.
/// </summary>
static double[] CurveToArray(Curve m)
{
XYZ n = m.GetEndPoint(0);
XYZ o = m.GetEndPoint(1);
if (m is Line) return new double[] { n.X, n.Y, n.Z, o.X, o.Y, o.Z };
XYZ p = m.Evaluate(0.5, true);
return new double[] { n.X, n.Y, n.Z, o.X, o.Y, o.Z, p.X, p.Y, p.Z };
}
static Curve ArrayToCurve(double[] m)
{
// Any length other than six is rebuilt as an arc through both endpoints and the stored midpoint.
if (m.Length != 6) return Arc.Create(new XYZ(m[0], m[1], m[2]), new XYZ(m[3], m[4], m[5]), new XYZ(m[6], m[7], m[8]));
return Line.CreateBound(new XYZ(m[0], m[1], m[2]), new XYZ(m[3], m[4], m[5]));
}
static int GetWallIndex(Wall m) => ReadPathRecord(m)?.Index ?? int.MaxValue;
static Curve GetWallCurve(Wall m) => ((LocationCurve)m.Location).Curve;
static ElementId GetWallId(Wall m) => m.Id;
static Wall FindNearestWall(List<Wall> walls, Curve path) => walls.OrderBy(w => DistanceToCurve(w, path)).First();
/// <summary>
/// Ignores height, so midpoints (0,0,5) and (3,4,0) are 5 apart.
/// </summary>
static double DistanceToCurve(Wall m, Curve path)
{
Curve p = ((LocationCurve)m.Location).Curve;
XYZ n = path.Evaluate(0.5, true);
XYZ o = p.Evaluate(0.5, true);
return new XYZ(n.X - o.X, n.Y - o.Y, 0d).GetLength();
}
internal sealed class WallPathRecord
{
string agd;
long age;
int agf;
bool agg;
bool agh;
double[] agi;
List<double[]> agj;
public string Host { get => agd; set => agd = value; }
public long Type { get => age; set => age = value; }
public int Index { get => agf; set => agf = value; }
public bool Limited { get => agg; set => agg = value; }
public bool Reverse { get => agh; set => agh = value; }
public double[] Values { get => agi; set => agi = value; }
public List<double[]> Paths { get => agj; set => agj = value; }
}
}
