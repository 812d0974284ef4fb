/*
 * Turns a drawn path and a terrain element into a chain of walls whose top and bottom follow the
 * ground. PrepareCurves flattens and checks the path. BuildGroundProfile samples the ground along
 * it into a TerrainProfile of stations, ground points, Top and Bottom lines and one span per
 * curve. CreateWallsFromProfile, or UpdateExistingWalls when walls already exist, makes one wall
 * per span: straight spans get sketched profile walls, and arcs get tall walls trimmed by void-cut
 * families from AddVoidCuts. FinishWalls, JoinWalls, UnjoinWalls and VerifyWalls then settle the
 * joins and check each wall against the profile, all inside a transaction group that is
 * assimilated on success and rolled back on an exception.
 */
#nullable disable
namespace TerrainSculpt;
using Autodesk.Revit.DB;static class WallProfileTools
{
/// <summary>
/// Returns one open chain of flat curves, reversed in order and direction when reverse is true.
/// Lines are projected to Z 0, and arcs must have a vertical normal and are shifted down by their
/// start Z. Any other curve, or a tilted arc, throws.
/// </summary>
internal static System.Collections.Generic.List<Curve> PrepareCurves(System.Collections.Generic.IEnumerable<Curve>curves,bool reverse)
{
var flat=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(curves,curve=>(Curve)(curve is Line?Line.CreateBound(new(curve.GetEndPoint(0).X,curve.GetEndPoint(0).Y,0),new(curve.GetEndPoint(1).X,curve.GetEndPoint(1).Y,0)):curve is Arc{Normal:var normal}arc&&System.Math.Abs(normal.DotProduct(XYZ.BasisZ))>.99999?curve.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ*-curve.GetEndPoint(0).Z)):throw new System.ArgumentException(Localization.Messages.LS()))));
// Distance within which arc midpoints and ends count as matching in the duplicate check below.
double tolerance=global::App.Railings.LandscapeBuilder.ToFeet(.01);
// Removes duplicates pairwise. After each removal, first=-1 and break make the outer ++ restart
// the scan at 0, so indices stay valid after RemoveAt shortens the list.
for(int first=0;first<flat.Count;first++)
for(int second=first+1;second<flat.Count;second++)
{var firstCurve=flat[first];var secondCurve=flat[second];var duplicate=false;
// For overlapping collinear lines, the first line is rebuilt from its start along its own
// direction between the distances from and to, and the second line is then dropped.
if(firstCurve is Line&&secondCurve is Line)
{var firstStart=firstCurve.GetEndPoint(0);var firstEnd=firstCurve.GetEndPoint(1);var secondStart=secondCurve.GetEndPoint(0);var secondEnd=secondCurve.GetEndPoint(1);if(LineGeometry.TryGetOverlap(firstStart.X,firstStart.Y,firstEnd.X,firstEnd.Y,secondStart.X,secondStart.Y,secondEnd.X,secondEnd.Y,global::App.Railings.LandscapeBuilder.ToFeet(.01),out var from,out var to)){var direction=(firstEnd-firstStart).Normalize();flat[first]=Line.CreateBound(firstStart+direction*from,firstStart+direction*to);duplicate=true;}}
else if(firstCurve is Arc&&secondCurve is Arc)
{
bool Near(XYZ p,XYZ q)=>p.DistanceTo(q)<tolerance;
// Arcs are duplicates when their midpoints match and their ends match in the same or the opposite
// direction.
duplicate=Near(firstCurve.Evaluate(.5,true),secondCurve.Evaluate(.5,true))&&((Near(firstCurve.GetEndPoint(0),secondCurve.GetEndPoint(0))&&Near(firstCurve.GetEndPoint(1),secondCurve.GetEndPoint(1)))||(Near(firstCurve.GetEndPoint(0),secondCurve.GetEndPoint(1))&&Near(firstCurve.GetEndPoint(1),secondCurve.GetEndPoint(0))));
}
if(duplicate){flat.RemoveAt(second);first=-1;break;}}
// The remaining curves must form exactly one non-empty chain, or the call throws.
var chains=global::App.Railings.LandscapeBuilder.SplitIntoLoops(flat);
if(chains.Count!=1||chains[0].Count==0)throw new System.ArgumentException(Localization.Messages.gG());
var chain=chains[0];
// A chain whose first start lies within ToFeet(.5) of its last end is rejected, so a path that
// closes on itself is refused.
if(chain[0].GetEndPoint(0).DistanceTo(chain[chain.Count-1].GetEndPoint(1))<global::App.Railings.LandscapeBuilder.ToFeet(.5))throw new System.ArgumentException(Localization.Messages.gg());
// Self-intersection check over every pair. Parallel lines whose second start lies on the first
// line are skipped, and overlapping pieces throw. A crossing is allowed only within ToFeet(.5) of
// an end of both curves, which is where neighbours meet.
for(int i=0;i<chain.Count;++i)
for(int j=i+1;j<chain.Count;++j)
{if(chain[i]is Line line1&&chain[j]is Line line2&&line1.Direction.CrossProduct(line2.Direction)is var cross&&cross.GetLength()<1e-9&&(line2.GetEndPoint(0)-line1.GetEndPoint(0)).CrossProduct(line1.Direction).GetLength()<global::App.Railings.LandscapeBuilder.ToFeet(.01))continue;
// The intersection result is disposable, hence the using.
using var intersection=chain[i].Intersect(chain[j],CurveIntersectResultOption.Detailed);
if(intersection.Result==SetComparisonResult.Disjoint)continue;
if(intersection.Result is SetComparisonResult.Subset or SetComparisonResult.Superset or SetComparisonResult.Equal)
throw new System.ArgumentException(Localization.Messages.gH());
foreach(var overlap in intersection.GetOverlaps())
{bool NearEnd(Curve piece){var reach=global::App.Railings.LandscapeBuilder.ToFeet(.5);return System.Math.Min(piece.GetEndPoint(0).DistanceTo(overlap.Point),piece.GetEndPoint(1).DistanceTo(overlap.Point))<reach;}
if(!NearEnd(chain[i])||!NearEnd(chain[j]))throw new System.ArgumentException(Localization.Messages.gh());
}}
// Reversing both list order and each curve keeps the chain connected end to start.
return!reverse?chain:System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Reverse(System.Linq.Enumerable.AsEnumerable(chain)),(Curve curve)=>curve.CreateReversed()));
}
/// <summary>
/// Samples the ground under the path into stations (cumulative length) and ground points, then
/// derives Top and Bottom. Offsets are rejected when non-finite or negative, or when above plus
/// below is under 100.
/// </summary>
internal static TerrainProfile BuildGroundProfile(Element host,System.Collections.Generic.List<Curve>curves,WallOffsetSettings settings)
{
if(host==null)throw new System.ArgumentException(Localization.Messages.gI());
// Testing the sum catches a NaN or an infinity in any of the three values with one check.
if(!double.IsFinite(settings.AboveMm+settings.BelowMm+settings.DepartureMm)||settings.AboveMm<0||settings.BelowMm<0||settings.AboveMm+settings.BelowMm<100||settings.DepartureMm<0)throw new System.ArgumentException(Localization.Messages.gi());
var path=PrepareCurves(curves,settings.Reverse);
var surface=new global::App.Railings.TriangulatedSurface(host);
var profile=new TerrainProfile();
// Running length of the earlier curves, so stations continue across curves.
double startStation=0;
double TopOf(XYZ point)=>point.Z+global::App.Railings.LandscapeBuilder.ToFeet(settings.AboveMm);
double BottomOf(XYZ point)=>point.Z-global::App.Railings.LandscapeBuilder.ToFeet(settings.BelowMm);
foreach(var curve in path)
{int segments=System.Math.Max(1,(int)System.Math.Ceiling(curve.Length/global::App.Railings.LandscapeBuilder.ToFeet(250)));
// For arcs, the step angle is the smaller of 5 degrees (2π/72) and 2·acos(1−s/R), the angle whose
// sagitta is s = ToFeet(.25). The clamp keeps acos defined when s exceeds 2R. A quarter arc with a
// 5 degree step gets 18 segments.
if(curve is Arc arc){double stepAngle=System.Math.Min(2*System.Math.PI/72,2*System.Math.Acos(System.Math.Clamp(1-global::App.Railings.LandscapeBuilder.ToFeet(.25)/arc.Radius,-1,1)));segments=System.Math.Max(segments,(int)System.Math.Ceiling(arc.Length/arc.Radius/System.Math.Max(stepAngle,1e-5)));}
if(profile.Ground.Count+segments>4000)throw new System.ArgumentException(Localization.Messages.gJ());
// Index of this curve's first ground point. It is the previous curve's last point, because
// AddGround skips a repeated station.
int firstIndex=System.Math.Max(0,profile.Ground.Count-1);
// Merges the surface's own parameters on the curve with the even split, sorts them, and keeps only
// values more than ToFeet(1) apart along the curve. The end value 1 is always kept and replaces a
// last kept value that lies within ToFeet(1) of it.
var candidates=System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Concat(surface.CurveParameters(curve),System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0,segments+1),t=>(double)t/segments)),t=>t));var kept=new System.Collections.Generic.List<double>();foreach(var value in candidates)if(kept.Count==0||(value-kept[kept.Count-1])*curve.Length>global::App.Railings.LandscapeBuilder.ToFeet(1))kept.Add(value);if(kept[kept.Count-1]<1){if((1-kept[kept.Count-1])*curve.Length<global::App.Railings.LandscapeBuilder.ToFeet(1))kept.RemoveAt(kept.Count-1);kept.Add(1);}
// Adds one ground point and its station. A station equal to the last one within 1e-9 is skipped,
// and the call throws when no elevation is found or when there are more than 4001 points.
void AddGround(double t){XYZ ground=surface.ElevationAt(curve.Evaluate(t,true))??throw new System.ArgumentException(Localization.Messages.Ls());if(profile.Ground.Count>0&&System.Math.Abs(startStation+curve.Length*t-profile.Stations[^1])<1e-9)return;profile.Ground.Add(ground);profile.Stations.Add(startStation+curve.Length*t);if(profile.Ground.Count>4001)throw new System.ArgumentException(Localization.Messages.LT());}
// Adaptive refinement: if the ground at the midpoint differs from the average of the two ends by
// more than ToFeet(.25), the interval is halved recursively. It throws at depth 12 or below
// ToFeet(2) of length. Only the right end is added, because the left end was already added.
void Refine(double start,double end,int depth){XYZ GroundAt(double t)=>surface.ElevationAt(curve.Evaluate(t,true))??throw new System.ArgumentException(Localization.Messages.Ls());XYZ startPoint=GroundAt(start),endPoint=GroundAt(end);double middle=(start+end)*.5,middleZ=GroundAt(middle).Z;if(System.Math.Abs(middleZ-(startPoint.Z+endPoint.Z)*.5)>global::App.Railings.LandscapeBuilder.ToFeet(.25)){if(depth>=12||(end-start)*curve.Length<global::App.Railings.LandscapeBuilder.ToFeet(2))throw new System.ArgumentException(Localization.Messages.Lt());Refine(start,middle,depth+1);Refine(middle,end,depth+1);return;}AddGround(end);}
AddGround(0);
for(int i=1;i<kept.Count;i++)Refine(kept[i-1],kept[i],0);
// A span records the first and last ground index of its curve.
profile.Spans.Add(new(curve,firstIndex,profile.Ground.Count-1));
startStation+=curve.Length;}
// Top is ground Z plus the above offset, and Bottom is ground Z minus the below offset.
var top=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(profile.Ground,ground=>TopOf(ground)));
var bottom=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(profile.Ground,ground=>BottomOf(ground)));
// With Limited set, both lines go through SlopeMath with their own slope bounds and the departure
// allowance; otherwise the raw offsets are used.
profile.Top=settings.Limited?SlopeMath.ComputeSmoothProfile(profile.Stations,top,settings.TopMinimum,settings.TopMaximum,global::App.Railings.LandscapeBuilder.ToFeet(settings.DepartureMm)):top;
profile.Bottom=settings.Limited?SlopeMath.ComputeSmoothProfile(profile.Stations,bottom,settings.BottomMinimum,settings.BottomMaximum,global::App.Railings.LandscapeBuilder.ToFeet(settings.DepartureMm)):bottom;
// Smoothing can bring the lines closer, so the ToFeet(100) minimum gap is checked again at every
// index.
if(System.Linq.Enumerable.Any(System.Linq.Enumerable.Where(profile.Top,(height,index)=>height-profile.Bottom[index]<global::App.Railings.LandscapeBuilder.ToFeet(100))))throw new System.ArgumentException(Localization.Messages.gj());
return profile;
}
/// <summary>
/// Copies the settings with PreviewOnly set, builds the walls inside a group that the finally
/// always rolls back, and returns the walls' fine-detail solids.
/// </summary>
internal static System.Collections.Generic.List<Solid> BuildSolidsPreview(Document document,Element host,System.Collections.Generic.List<Curve>curves,WallOffsetSettings settings)
{
var previewSettings=new WallOffsetSettings{WallType=settings.WallType,AboveMm=settings.AboveMm,BelowMm=settings.BelowMm,TopMinimum=settings.TopMinimum,TopMaximum=settings.TopMaximum,BottomMinimum=settings.BottomMinimum,BottomMaximum=settings.BottomMaximum,DepartureMm=settings.DepartureMm,Limited=settings.Limited,Reverse=settings.Reverse,PreviewOnly=true};
using var group=new TransactionGroup(document,Localization.Messages.gK());
group.Start();
try
{var existing=System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Wall>(System.Linq.Enumerable.Select(settings.Existing,id=>document.GetElement(id))));
// Existing walls listed in the settings have both end joins disallowed in their own committed
// transaction before the preview walls are built.
if(existing.Count>0)using(var transaction=new Transaction(document,Localization.Messages.gk())){transaction.Start();FailureHandling.Enable(transaction);foreach(var wall in existing){WallUtils.DisallowWallJoinAtEnd(wall,0);WallUtils.DisallowWallJoinAtEnd(wall,1);}if(transaction.Commit()!=TransactionStatus.Committed)throw new System.InvalidOperationException(Localization.Messages.gL());}
// The solids are cloned because the rollback deletes the walls they came from.
return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.SelectMany(CreateWallsFromProfile(document,host,curves,previewSettings),id=>SolidExtractor.CollectSolids(document.GetElement(id).get_Geometry(new Options{DetailLevel=ViewDetailLevel.Fine}))),SolidUtils.Clone));
}finally{group.RollBack();}
}
internal static System.Collections.Generic.List<ElementId> CreateWallsFromProfile(Document document,Element host,System.Collections.Generic.List<Curve>curves,WallOffsetSettings settings)
{
LicenceGuard.EnsureLicence();
// When the settings list existing walls, they are reshaped instead of new ones being created.
if(settings.Existing.Count>0)return UpdateExistingWalls(document,host,curves,settings);
// The terrain element is fetched again by this id for WritePathRecords.
var hostId=host.Id;
var profile=BuildGroundProfile(host,curves,settings);
if(document.GetElement(settings.WallType)is not WallType{Kind:WallKind.Basic}wallType)throw new System.ArgumentException(Localization.Messages.gl());
// The element's own level is used if it has one; otherwise the level nearest the lowest Bottom
// value. With no level at all, First throws.
var level=document.GetElement(host.LevelId)as Level??System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Cast<Level>(new FilteredElementCollector(document).OfClass(typeof(Level))),candidate=>System.Math.Abs(candidate.Elevation-System.Linq.Enumerable.Min(profile.Bottom))));
using var group=new TransactionGroup(document,Localization.Messages.gM());
group.Start();
try
{var walls=new System.Collections.Generic.List<Wall>();
using(var transaction=new Transaction(document,Localization.Messages.gm()))
{transaction.Start();FailureHandling.Enable(transaction);
// Arc walls span from ToFeet(10) below the lowest Bottom to ToFeet(10) above the highest Top, so
// the void cuts can trim them down to the profile.
var baseZ=System.Linq.Enumerable.Min(profile.Bottom)-global::App.Railings.LandscapeBuilder.ToFeet(10);
var topZ=System.Linq.Enumerable.Max(profile.Top)+global::App.Railings.LandscapeBuilder.ToFeet(10);
// One GUID shared by every wall of this run, stored on each.
string runId=System.Guid.NewGuid().ToString(Localization.Messages.aw());
foreach(var span in profile.Spans)
{Curve levelCurve=span.Curve.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ*level.Elevation));
Wall wall=span.Curve is Line?CreateProfileWall(document,profile,span,wallType.Id,level.Id):Wall.Create(document,levelCurve,wallType.Id,level.Id,topZ-baseZ,baseZ-level.Elevation,false,false);
WallUtils.DisallowWallJoinAtEnd(wall,0);WallUtils.DisallowWallJoinAtEnd(wall,1);
StorageSchema.StoreValues(wall,runId,Localization.Messages.gN());walls.Add(wall);}
document.Regenerate();
if(transaction.Commit()!=TransactionStatus.Committed)throw new System.InvalidOperationException(Localization.Messages.gn());}
// Top cuts (false) run first and bottom cuts (true) second. Each wall pairs with
// profile.Spans[index] because walls were added in span order.
foreach(bool bottom in new[]{false,true})for(int index=0;index<walls.Count;index++)
{var solids=new System.Collections.Generic.List<Solid>();
var span=profile.Spans[index];
if(span.Curve is not Line)
{var heights=bottom?profile.Bottom:profile.Top;
for(int segment=span.First;segment<span.Last;++segment)
{
var piece=span.Curve.Clone();
// Stations are normalised over the span. With a span starting at station 8, a curve length of 8
// and a segment from 10 to 12, from=0.25 and to=0.5, and ComputeRawParameter maps these to the
// arc's raw range.
double from=(profile.Stations[segment]-profile.Stations[span.First])/span.Curve.Length,to=(profile.Stations[segment+1]-profile.Stations[span.First])/span.Curve.Length;
piece.MakeBound(piece.ComputeRawParameter(from),piece.ComputeRawParameter(to));solids.AddRange(WallPlanner.CreatePartSolids(new SculptPart(walls[index],piece,0),heights[segment],heights[segment+1],piece.Length,bottom));}
// Solids go to AddVoidCuts in batches of eight, one family per batch.
for(int i=0;i<solids.Count;i+=8)AddVoidCuts(document,[walls[index]],System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(solids,i),8)),bottom);}}
// End joins are allowed again only when the run is not a preview.
FinishWalls(document,walls,profile,!settings.PreviewOnly);
using(var transaction=new Transaction(document,Localization.Messages.gO()))
{transaction.Start();FailureHandling.Enable(transaction);
if(!settings.PreviewOnly)JoinWalls(document,walls);
document.Regenerate();
UnjoinWalls(document,walls);VerifyWalls(walls,profile);
global::App.Railings.RailingUpdater.ApplyHiding(document);
global::App.Railings.WallPathData.WritePathRecords(document,document.GetElement(hostId),curves,settings,walls);
if(transaction.Commit()!=TransactionStatus.Committed)throw new System.InvalidOperationException(Localization.Messages.go());}
// Assimilate merges the inner transactions into one undo step, and the catch rolls the whole group
// back.
group.Assimilate();
return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(walls,wall=>wall.Id));}
catch{group.RollBack();throw;}
}
/// <summary>
/// Removes geometry joins between each listed wall and anything outside the list, keeping joins
/// among the walls themselves. ToList finishes reading the joins before any are removed.
/// </summary>
internal static void UnjoinWalls(Document document,System.Collections.Generic.List<Wall>walls)
{
var own=System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(walls,wall=>wall.Id));
foreach(var wall in walls)
foreach(var joinedId in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(JoinGeometryUtils.GetJoinedElements(document,wall),id=>!own.Contains(id))))
JoinGeometryUtils.UnjoinGeometry(document,wall,document.GetElement(joinedId));
document.Regenerate();
}
/// <summary>
/// Allows end joins, then sets a miter at each straight wall end that meets exactly one other
/// straight wall from the list, when the two are not parallel (cross product above 1e-6).
/// </summary>
internal static void JoinWalls(Document document,System.Collections.Generic.List<Wall>walls)
{
foreach(var wall in walls){WallUtils.AllowWallJoinAtEnd(wall,0);WallUtils.AllowWallJoinAtEnd(wall,1);}
document.Regenerate();UnjoinWalls(document,walls);
var own=System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(walls,ac=>ac.Id));
foreach(var wall in walls)
{if(wall.Location is not LocationCurve lc)continue;
if(lc.Curve is not Line)continue;
for(int w=0;w<2;w++)
{if(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<Wall>(System.Linq.Enumerable.Cast<Element>(lc.get_ElementsAtJoin(w))),other=>other.Id!=wall.Id&&own.Contains(other.Id))) is [Wall{Location:LocationCurve{Curve:Line}}neighbour])
{var va=(lc.Curve.GetEndPoint(1)-lc.Curve.GetEndPoint(0)).Normalize();
var vb=(neighbour.Location as LocationCurve).Curve;
var vbn=(vb.GetEndPoint(1)-vb.GetEndPoint(0)).Normalize();
if(va.CrossProduct(vbn).GetLength()>1e-6&&lc.get_JoinType(w)!=JoinType.Miter)
lc.set_JoinType(w,JoinType.Miter);}}}
document.Regenerate();UnjoinWalls(document,walls);
}
/// <summary>
/// Unjoins and verifies the walls, and when allowJoins is true allows end joins again, regenerates
/// and strips outside joins once more, all in one committed transaction.
/// </summary>
static void FinishWalls(Document document,System.Collections.Generic.List<Wall>walls,TerrainProfile profile,bool allowJoins)
{
using var transaction=new Transaction(document,Localization.Messages.gP());
transaction.Start();FailureHandling.Enable(transaction);UnjoinWalls(document,walls);VerifyWalls(walls,profile);
if(allowJoins)
{foreach(var wall in walls){WallUtils.AllowWallJoinAtEnd(wall,0);WallUtils.AllowWallJoinAtEnd(wall,1);}document.Regenerate();UnjoinWalls(document,walls);}
if(transaction.Commit()!=TransactionStatus.Committed)throw new System.InvalidOperationException(Localization.Messages.gp());
}
/// <summary>
/// For each segment, compares the wall's top and bottom edge heights at its mid-parameter with the
/// averaged profile. A gap over ToFeet(1) throws with the values in millimetres (feet × 304.8), and
/// so does a total volume of 1e-9 or less.
/// </summary>
static void VerifyWalls(System.Collections.Generic.List<Wall>walls,TerrainProfile profile)
{
for(int index=0;index<walls.Count;index++)
{var span=profile.Spans[index];
for(int segment=span.First;segment<span.Last;++segment)
{double parameter=(profile.Stations[segment]+profile.Stations[segment+1]-2*profile.Stations[span.First])/(2*span.Curve.Length),top=(profile.Top[segment]+profile.Top[segment+1])/2,bottom=(profile.Bottom[segment]+profile.Bottom[segment+1])/2,wallTop=WallPlanner.GetWallEdgeHeight(walls[index],span.Curve,parameter,false),wallBottom=WallPlanner.GetWallEdgeHeight(walls[index],span.Curve,parameter,true);
if(System.Math.Abs(wallTop-top)>global::App.Railings.LandscapeBuilder.ToFeet(1)||System.Math.Abs(wallBottom-bottom)>global::App.Railings.LandscapeBuilder.ToFeet(1))throw new System.InvalidOperationException(string.Concat(new[]{Localization.Messages.gQ(),index.ToString(),Localization.Messages.gq(),segment.ToString(),Localization.Messages.gR(),(top*304.8).ToString(Localization.Messages.gr()),Localization.Messages.gS(),(bottom*304.8).ToString(Localization.Messages.gr()),Localization.Messages.gs(),(wallTop*304.8).ToString(Localization.Messages.gr()),Localization.Messages.gS(),(wallBottom*304.8).ToString(Localization.Messages.gr()),Localization.Messages.gT()}));}
if(System.Linq.Enumerable.Sum(SolidExtractor.CollectSolids(walls[index].get_Geometry(new())),solid=>solid.Volume)<=1e-9)throw new System.InvalidOperationException(Localization.Messages.gt());}}
/// <summary>
/// Builds a closed outline in the wall plane: simplified Bottom points forward, then simplified Top
/// points backward, with the last edge wrapping back to the first point.
/// </summary>
internal static System.Collections.Generic.List<Curve>BuildSpanOutline(Document document,TerrainProfile profile,CurveSpan span)
{var points=new System.Collections.Generic.List<XYZ>();
XYZ PointAt(int station,double z)
{double fraction=(profile.Stations[station]-profile.Stations[span.First])/span.Curve.Length;var point=span.Curve.Evaluate(System.Math.Clamp(fraction,0,1),true);return new(point.X,point.Y,z);}
void AddPoint(XYZ point)
{
// Points within the document's short-curve tolerance of the last point are dropped, since they
// would make edges too short.
if(points.Count>0&&point.DistanceTo(points[^1])<=document.Application.ShortCurveTolerance)return;
// While the last point lies on a straight, same-direction run from its predecessor to the new
// point, it is removed, so collinear points collapse into one edge.
while(points.Count>1){var previous=points[^1]-points[^2];var next=point-points[^1];if(previous.CrossProduct(next).GetLength()<=1e-9*previous.GetLength()*next.GetLength()&&previous.DotProduct(next)>0)points.RemoveAt(points.Count-1);else break;}
points.Add(point);
}
foreach(int station in global::App.Railings.LineSimplifier.Simplify(profile.Stations,profile.Bottom,span.First,span.Last,global::App.Railings.LandscapeBuilder.ToFeet(.15)))AddPoint(PointAt(station,profile.Bottom[station]));
foreach(int station in System.Linq.Enumerable.Reverse(global::App.Railings.LineSimplifier.Simplify(profile.Stations,profile.Top,span.First,span.Last,global::App.Railings.LandscapeBuilder.ToFeet(.15))))AddPoint(PointAt(station,profile.Top[station]));
var outline=new System.Collections.Generic.List<Curve>();
for(int i=0;i<points.Count;i++)
outline.Add(Line.CreateBound(points[i],points[(i+1)%points.Count]));
return outline;
}
static Wall CreateProfileWall(Document document,TerrainProfile groundProfile,CurveSpan span,ElementId typeId,ElementId levelId)
{
var profile=BuildSpanOutline(document,groundProfile,span);
// The wall normal is the span direction crossed with Z, which is horizontal and perpendicular to
// the line.
var normal=(span.Curve.GetEndPoint(1)-span.Curve.GetEndPoint(0)).Normalize().CrossProduct(XYZ.BasisZ);
var wall=Wall.Create(document,profile,typeId,levelId,false,normal);
Level level=(Level)document.GetElement(levelId);
// The base offset is placed at the lowest Bottom value in the span, measured from the level.
double bottomZ=System.Linq.Enumerable.Min(System.Linq.Enumerable.Range(span.First,span.Last-span.First+1),bi=>groundProfile.Bottom[bi]);
wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(bottomZ-level.Elevation);
return wall;
}
/// <summary>
/// Creates a family document from a template file, adds each solid as a cutting free-form element,
/// and loads the family into the model. It then places one instance per wall at the origin, tags it
/// with the wall's UniqueId under a top or bottom key, and adds it as a void cut.
/// </summary>
static void AddVoidCuts(Document document,System.Collections.Generic.List<Wall>walls,System.Collections.Generic.List<Solid>solids,bool bottom)
{
string path=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),Localization.Messages.gU(),Localization.Messages.gu()+document.Application.VersionNumber,Localization.Messages.gV(),Localization.Messages.gv(),Localization.Messages.gW());
if(!System.IO.File.Exists(path))throw new System.IO.FileNotFoundException(Localization.Messages.gw(),path);
Document familyDocument=null;
try
{familyDocument=document.Application.NewFamilyDocument(path);using(var familyTransaction=new Transaction(familyDocument,Localization.Messages.gX())){familyTransaction.Start();((Element)familyDocument.OwnerFamily).get_Parameter(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS).Set(1);foreach(var solid in solids)if(FreeFormElement.Create(familyDocument,solid).get_Parameter(BuiltInParameter.ELEMENT_IS_CUTTING)?.Set(1)!=true)throw new System.InvalidOperationException(Localization.Messages.gx());if(familyTransaction.Commit()!=TransactionStatus.Committed)throw new System.InvalidOperationException(Localization.Messages.gY());}
// The family document is closed and nulled at once, so the finally does not close it a second
// time.
var family=FamilyLoader.LoadRenamedFamily(familyDocument,document,Localization.Messages.gy());familyDocument.Close(false);familyDocument=null;if(family==null)throw new System.InvalidOperationException(Localization.Messages.gZ());
using var transaction=new Transaction(document,Localization.Messages.gz()+(bottom?Localization.Messages.HA():Localization.Messages.Cj()));transaction.Start();FailureHandling.Enable(transaction);var symbol=(FamilySymbol)document.GetElement(System.Linq.Enumerable.First(family.GetFamilySymbolIds()));if(!symbol.IsActive)symbol.Activate();document.Regenerate();
// The tag lets UpdateExistingWalls find and delete this wall's cuts later.
foreach(var wall in walls){var instance=document.Create.NewFamilyInstance(XYZ.Zero,symbol,Autodesk.Revit.DB.Structure.StructuralType.NonStructural);StorageSchema.StoreValues(instance,wall.UniqueId,bottom?Localization.Messages.HB():Localization.Messages.Ha());document.Regenerate();InstanceVoidCutUtils.AddInstanceVoidCut(document,wall,instance);}
document.Regenerate();global::App.Railings.RailingUpdater.ApplyHiding(document);if(transaction.Commit()!=TransactionStatus.Committed)throw new System.InvalidOperationException(Localization.Messages.Hb());}finally{familyDocument?.Close(false);}}
static System.Collections.Generic.List<ElementId>UpdateExistingWalls(Document document,Element host,System.Collections.Generic.List<Curve>curves,WallOffsetSettings settings)
{
Wall WallOf(ElementId id)=>document.GetElement(id)as Wall;
(ElementId,DisplaySettings,DisplaySettings)CaptureProfiles(Wall wall)=>(wall.Id,SweepProfiles.FindProfile(document,wall,false),SweepProfiles.FindProfile(document,wall,true));
var hostId=host.Id;var ids=System.Linq.Enumerable.ToList(settings.Existing);
var walls=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ids,WallOf));
// If every listed wall is gone, the list is cleared and new walls are created. If only some are
// gone, or the span count differs from the wall count, the call throws.
if(System.Linq.Enumerable.All(walls,wall=>wall==null)){settings.Existing.Clear();return CreateWallsFromProfile(document,document.GetElement(hostId),curves,settings);}
if(System.Linq.Enumerable.Any(walls,wall=>wall==null))throw new System.ArgumentException(Localization.Messages.HC());var profile=BuildGroundProfile(host,curves,settings);if(profile.Spans.Count!=walls.Count)throw new System.ArgumentException(Localization.Messages.Hc());var savedProfiles=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(walls,CaptureProfiles));using var group=new TransactionGroup(document,Localization.Messages.HD());group.Start();
try
{using(var transaction=new Transaction(document,Localization.Messages.Hd()))
{transaction.Start();FailureHandling.Enable(transaction);foreach(var wall in walls)
{bool CutsWall(ElementId id){var element=document.GetElement(id);return StorageSchema.ReadValue(element,Localization.Messages.Ha())==wall.UniqueId||StorageSchema.ReadValue(element,Localization.Messages.HB())==wall.UniqueId;}
WallUtils.DisallowWallJoinAtEnd(wall,0);WallUtils.DisallowWallJoinAtEnd(wall,1);var cuts=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(InstanceVoidCutUtils.GetCuttingVoidInstances(wall),CutsWall));if(cuts.Count>0)document.Delete(cuts);if(wall.GetTypeId()!=settings.WallType)wall.ChangeTypeId(settings.WallType);
// Arc walls are reset to the tall range, ToFeet(10) beyond the profile at both ends, before they
// are cut again.
if(((LocationCurve)wall.Location).Curve is Arc)
{var level=(Level)document.GetElement(wall.LevelId);double baseZ=System.Linq.Enumerable.Min(profile.Bottom)-global::App.Railings.LandscapeBuilder.ToFeet(10);var baseParam=wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);baseParam.Set(baseZ-level.Elevation);var topParam=wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);topParam.Set(System.Linq.Enumerable.Max(profile.Top)+global::App.Railings.LandscapeBuilder.ToFeet(10)-baseZ);}
else if(wall.SketchId==ElementId.InvalidElementId)wall.CreateProfileSketch();}
document.Regenerate();
if(transaction.Commit()!=TransactionStatus.Committed)throw new System.InvalidOperationException(Localization.Messages.HE());}
for(int index=0;index<ids.Count;index++){Wall wall=(Wall)document.GetElement(ids[index]);CurveSpan span=profile.Spans[index];
if(span.Curve is Line)
{global::App.Railings.WallSketchEditor.ReshapeWallSketch(document,wall,BuildSpanOutline(document,profile,span));continue;}
foreach(var bottom in new[]{false,true})
{wall=(Wall)document.GetElement(ids[index]);
var heights=bottom?profile.Bottom:profile.Top;
var solids=new System.Collections.Generic.List<Solid>();
for(int segment=span.First;segment<span.Last;++segment)
{
var piece=span.Curve.Clone();
double from=(profile.Stations[segment]-profile.Stations[span.First])/span.Curve.Length,to=(profile.Stations[segment+1]-profile.Stations[span.First])/span.Curve.Length;
piece.MakeBound(piece.ComputeRawParameter(from),piece.ComputeRawParameter(to));
solids.AddRange(WallPlanner.CreatePartSolids(new SculptPart(wall,piece,0),heights[segment],heights[segment+1],piece.Length,bottom));}
for(int i=0;i<solids.Count;i+=8)AddVoidCuts(document,[wall],System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(solids,i),8)),bottom);}
}
walls=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ids,id=>(Wall)document.GetElement(id)));
FinishWalls(document,walls,profile,true);
using(var transaction=new Transaction(document,Localization.Messages.He()))
{transaction.Start();FailureHandling.Enable(transaction);
JoinWalls(document,walls);document.Regenerate();UnjoinWalls(document,walls);VerifyWalls(walls,profile);
// After the commit, wall cuts are recreated from each non-null profile captured at the start.
global::App.Railings.WallPathData.WritePathRecords(document,document.GetElement(hostId),curves,settings,walls);global::App.Railings.RailingUpdater.ApplyHiding(document);if(transaction.Commit()!=TransactionStatus.Committed)throw new System.InvalidOperationException(Localization.Messages.HF());}foreach(var saved in savedProfiles)foreach(var cutProfile in new[]{saved.Item2,saved.Item3})if(cutProfile!=null)WallBuilder.CreateWallCuts(document,[(Wall)document.GetElement(saved.Item1)],cutProfile,true);group.Assimilate();return ids;}catch{group.RollBack();throw;}}
}
