/*
 * Turns a grid node's elevation into line segments that trace its text as glyphs built from a
 * fixed set of strokes on a half-by-one cell, and rebuilds one wireframe shape per host from them.
 * RebuildWireframe first deletes shapes tagged with the host's UniqueId through StorageSchema.
 * Then, when labels are on, it feeds every node's segments from StrokeSegments into one builder
 * and tags the new shape the same way, so a later rebuild finds and replaces it.
 */
using App.Railings;
using Autodesk.Revit.DB;

namespace TerrainSculpt;
internal static class WireframeText
{
  /// <summary>
  /// Glyph cell points in units of text height, half a height wide and one tall; points 6 and 7 end
  /// the short vertical stroke that '+' adds to the middle bar.
  /// </summary>
  private static readonly (double X, double Y) [] Points =
    {(0,1),(.5,1),(.5,.5),(.5,0),(0,0),(0,.5),(.25,.8),(.25,.2)};
  /// <summary>
  /// Each stroke joins two Points, and Digits lists stroke indices rather than point indices, so
  /// stroke 6 is the middle bar from point 5 to point 2.
  /// </summary>
  private static readonly (int From, int To) [] Strokes =
    {(0,1),(1,2),(2,3),(3,4),(4,5),(5,0),(5,2),(6,7)};
  private static readonly Dictionary<char, int []> Digits = new()
  {
    ['0'] = [0, 1, 2, 3, 4, 5],
    ['1'] = [1, 2],
    ['2'] = [0, 1, 6, 4, 3],
    ['3'] = [0, 1, 6, 2, 3],
    ['4'] = [5, 6, 1, 2],
    ['5'] = [0, 5, 6, 2, 3],
    ['6'] = [0, 5, 6, 4, 2, 3],
    ['7'] = [0, 1, 2],
    ['8'] = [0, 1, 2, 3, 4, 5, 6],
    ['9'] = [0, 1, 2, 3, 5, 6],
    ['+'] = [6, 7],
    ['-'] = [6],
    ['.'] = [3],
    ['P'] = [0, 1, 6, 5, 4],
    ['G'] = [0, 5, 4, 3, 2, 6],
  };
  internal static IEnumerable<(XYZ From, XYZ To)> StrokeSegments(Document hostDocument, GridNode node,
    GridOptions o)
  {
    // Text height is a tenth of the smaller grid step, so labels shrink as the grid gets denser.
    var height = LandscapeBuilder.ToFeet(Math.Min(o.StepX, o.StepY) * .1);
    var angle = o.Rotation * Math.PI / 180;
    var xAxis = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
    var yAxis = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0);
    // The label is offset along the rotated axes and raised by ToFeet(15) along Z above the node
    // point.
    var origin = node.Point + xAxis * (height * .3) + yAxis * (height * .25) + XYZ.BasisZ * LandscapeBuilder.ToFeet(15);
    // The node's Z from j.A, scaled by 0.3048, is formatted into the label string.
    var text = ElevationGrid.FormatLength(ElevationReference.ToReference(hostDocument, node.Point, o.Reference).Z * .3048);
    for(var index = 0; index < text.Length; index++)
    {
      // Characters with no glyph draw nothing but still take up their slot, because index keeps
      // advancing.
      if(!Digits.TryGetValue(text[index], out var strokes)) continue;
      // A decimal point is drawn as a tiny horizontal stroke instead of its Digits entry, and its
      // length is kept at least twice ShortCurveTolerance so Line.CreateBound does not reject it
      // as too short.
      if(text[index] == '.')
      {
        yield return (origin + xAxis * ((index * .7 + .2) * height),
          origin + xAxis * ((index * .7 + .2) * height +
                            Math.Max(height * .04, hostDocument.Application.ShortCurveTolerance * 2)));
        continue;
      }
      foreach(var stroke in strokes)
      {
        var (from, to) = Strokes[stroke];
        var f = Points[from];
        var t = Points[to];
        // Each character advances 0.7 heights; for example, at index 2 the cell point (.5,1) lands
        // 1.9 heights along xAxis and 1 height along yAxis from origin.
        yield return (origin + xAxis * ((index * .7 + f.X) * height) + yAxis * (f.Y * height),
          origin + xAxis * ((index * .7 + t.X) * height) + yAxis * (t.Y * height));
      }
    }
  }
  /// <summary>
  /// Replaces the host's label shape; pass grid to reuse an already loaded plan instead of calling
  /// SlabPlanner.LoadPlan.
  /// </summary>
  internal static void RebuildWireframe(Document document, Element host, GridOptions options, ControlGrid? grid = null)
  {
    // Old shapes are matched by the host UniqueId stored under the fc() tag, and they are removed
    // before the options checks so that turning labels off or hiding them clears them.
    var existing = new FilteredElementCollector(document).OfClass(typeof(DirectShape)).Cast<DirectShape>()
      .Where(candidate => StorageSchema.ReadValue(candidate, Localization.Messages.fc()) == host.UniqueId)
      .Select(candidate => candidate.Id).ToList();
    if(existing.Count > 0) document.Delete(existing);
    if(!options.Labels || !options.Visible) return;
    var plan = grid ?? SlabPlanner.LoadPlan(host);
    var builder = new WireframeBuilder();
    foreach(var node in plan.Nodes)
    {
      foreach(var (from, to) in StrokeSegments(document, node, options))
        builder.AddCurve(Line.CreateBound(from, to));
    }
    // An empty plan leaves no shape at all rather than an empty one.
    if(plan.Nodes.Count == 0) return;
    var shape = DirectShape.CreateElement(document, new ElementId(BuiltInCategory.OST_GenericModel));
    shape.Name = Localization.Messages.fb();
    shape.ApplicationId = Localization.Messages.fC();
    shape.ApplicationDataId = host.UniqueId;
    shape.SetShape(builder);
    // The host link is stored last, and ReadValue depends on it during the next rebuild to find
    // and delete this shape.
    StorageSchema.StoreValues(shape, host.UniqueId, Localization.Messages.fc());
  }
}
