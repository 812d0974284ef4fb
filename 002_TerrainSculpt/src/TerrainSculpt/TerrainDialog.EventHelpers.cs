/*
 * Adapts Revit slab shape vertices into deformable mesh vertices, and drives the terrain dialog's
 * event handling and 3D preview interaction. Combo box, slider, tab and check box handlers update
 * the shared terrain state on the owner dialog, then refresh the preview or zone highlight.
 * Viewport hit tests find sculpt arrows or grid nodes to start drags and show hover hints. For an
 * arrow drag, a per-vertex weight table is built so each preview mesh follows the arrow. Small
 * nested classes carry captured fields such as owner, key, combo or row, so their methods can
 * serve as event handlers or LINQ predicates; handlers assume the owner's state is set.
 */
using App.Railings;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TerrainSculpt;

internal sealed partial class TerrainDialog : Window{
    /// <summary>
    /// Height comes from the pending terrain edit at this plan position when one exists, else from
    /// the model Z. The unedited model position is appended to zoneOriginal on every call, so that
    /// list grows by one entry per converted vertex, in call order. For example, a vertex at Z 10
    /// with pending 12 becomes (x, y, 12) and records Z 10. The flag passed to Vertex is true only
    /// when boundary preservation is on and the vertex is not Interior.
    /// </summary>
    private MeshDeform.Vertex ToZoneVertex(SlabShapeVertex vertex){XYZ position=vertex.Position;double height,pending;height=state!.Terrain.Pending.TryGet(position.X,position.Y,out pending)?pending:position.Z;zoneOriginal.Add((position.X,position.Y,position.Z));return new MeshDeform.Vertex(new MeshDeform.Vector3(position.X,position.Y,height),state.Terrain.PreserveBoundary&&vertex.VertexType is not SlabShapeVertexType.Interior);}
    /// <summary>
    /// Closing mid-drag applies the zone drag rather than discarding it.
    /// </summary>
    private void OnDialogClosed(object? sender,EventArgs e){if(zoneDragging)this.ApplyZoneDrag();}
    /// <summary>
    /// Depth-first walk of the logical tree: each button is yielded before its descendants, and
    /// recursion continues into buttons' own children. Visuals created only by templates are not in
    /// the logical tree, so they are not visited.
    /// </summary>
    private static IEnumerable<Button> FindButtons(DependencyObject root){foreach(DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()){if(child is Button button)yield return button;foreach(Button nested in FindButtons(child))yield return nested;}}
    /// <summary>
    /// Holds plain instance methods plus static delegate slots; DescribeCurve fills FormatDouble
    /// lazily with ??= on first use.
    /// </summary>
    private sealed class Converters{
        public static readonly Converters Instance=new Converters();
        public static Func<(string,List<UIElement>),string>? TupleNameSelector;
        public static Func<(string,List<UIElement>),IEnumerable<UIElement>>? TupleElementsSelector;
        public static Func<GridNode,GridNode>? NodeProjector;
        public static Func<Solid,Solid>? SolidCloner;
        public static Func<SlabShapeVertex,bool>? IsMovableVertex2;
        public static Func<SlabShapeVertex,(long,long)>? VertexPositionKeySelector;
        public static Func<double,string>? FormatDouble;
        public static Func<Curve,string>? CurveDescriptor;
        public static Func<Wall,bool>? IsValidWall2;
        public static Func<Wall,bool>? IsValidWallElement2;
        public static Func<FamilySymbol,bool>? IsSelectableSymbol2;
        public static Func<FamilySymbol,ElementLabel>? ElementOptionSelector;
        public static Func<RailSpec,bool>? IsEnabledRow2;
        public static Func<GeometryModel3D,IEnumerable<Point3D>>? MeshPositionsSelector;
        public static Func<Point3D,double>? PointXSelector;
        public static Func<Point3D,double>? PointXKeySelector;
        public static Func<Point3D,double>? PointYSelector;
        public static Func<Point3D,double>? PointYKeySelector;
        public static Func<Point3D,double>? PointZSelector;
        public static Func<Point3D,double>? PointZKeySelector;
        public static Func<MeshDeform.Vector3,(long,long)>? PlanKeySelector;
        public static Func<MeshDeform.Vector3,double>? ElevationSelector;
        public static Func<Face,bool>? AcceptFace2;
        public static Func<double[],Curve>? CurveFactory;
        public static Func<Wall,bool>? IsValidWallOrNull;
        public static Func<Wall,ElementId>? WallIdSelector;
        public static Func<Wall,ElementId>? WallElementIdSelector;
        public static Func<ModelCurve,bool>? IsValidModelCurve2;
        internal string GetTupleName((string,List<UIElement>) group)=>group.Item1;
        internal IEnumerable<UIElement> GetTupleElements((string,List<UIElement>) group)=>group.Item2;
        internal GridNode ProjectNode(GridNode node)=>node.Project();
        internal Solid CloneSolid(Solid solid)=>SolidUtils.Clone(solid);
        /// <summary>
        /// True for every vertex type except Interior.
        /// </summary>
        internal bool IsMovableVertex(SlabShapeVertex vertex)=>vertex.VertexType is not SlabShapeVertexType.Interior;
        internal (long,long) VertexPositionKey(SlabShapeVertex vertex)=>TerrainDialog.ToGridKey(vertex.Position);
        /// <summary>
        /// Samples the curve at normalized parameters 0, 0.5 and 1, flattens each sample's
        /// coordinates with SelectMany, formats them with FormatNumber and joins them after the
        /// curve's type name.
        /// </summary>
        internal string DescribeCurve(Curve curve){CurvePointSampler sampler=new(){curve=curve};return sampler.curve.GetType().Name+Localization.Messages.kW()+string.Join(Localization.Messages.Fi(),new double[]{0,0.5,1}.SelectMany(sampler.SampleCoordinates).Select(FormatDouble??=Instance.FormatNumber));}
        internal string FormatNumber(double value)=>value.ToString(Localization.Messages.bf());
        internal bool IsValidWall(Wall wall)=>wall.IsValidObject;
        internal bool IsValidWallElement(Wall wall)=>wall.IsValidObject;
        /// <summary>
        /// Compares the category id with a fixed category value; a symbol with no category yields
        /// false.
        /// </summary>
        internal bool IsSelectableSymbol(FamilySymbol symbol)=>symbol.Category?.Id.Value==-2000127L;
        internal ElementLabel ToElementOption(FamilySymbol symbol)=>new(symbol.Id,symbol.FamilyName+Localization.Messages.kw()+symbol.Name);
        internal bool IsEnabledRow(RailSpec row)=>row.Enabled;
        /// <summary>
        /// The cast throws InvalidCastException for a model whose geometry is not a MeshGeometry3D.
        /// </summary>
        internal IEnumerable<Point3D> GetMeshPositions(GeometryModel3D model)=>((MeshGeometry3D)model.Geometry).Positions;
        internal double GetPointX(Point3D point)=>point.X;
        internal double GetPointXKey(Point3D point)=>point.X;
        internal double GetPointY(Point3D point)=>point.Y;
        internal double GetPointYKey(Point3D point)=>point.Y;
        internal double GetPointZ(Point3D point)=>point.Z;
        internal double GetPointZKey(Point3D point)=>point.Z;
        internal (long,long) GetPlanKey(MeshDeform.Vector3 point)=>ElevationGrid.ToKey(point.X,point.Y);
        internal double GetElevation(MeshDeform.Vector3 point)=>point.Z;
        internal bool AcceptFace(Face face)=>true;
        /// <summary>
        /// Exactly six values make a bound line between two points. Any other length builds an arc
        /// from values 0–8 read as three points, where Revit's Arc.Create takes the two ends and
        /// then a point on the arc.
        /// </summary>
        internal Curve CreateCurve(double[] values){if(values.Length!=6)return Arc.Create(new XYZ(values[0],values[1],values[2]),new XYZ(values[3],values[4],values[5]),new XYZ(values[6],values[7],values[8]));return Line.CreateBound(new XYZ(values[0],values[1],values[2]),new XYZ(values[3],values[4],values[5]));}
        /// <summary>
        /// Null or deleted walls give false instead of throwing.
        /// </summary>
        internal bool IsWallValid(Wall? wall)=>wall?.IsValidObject??false;
        internal ElementId GetWallId(Wall wall)=>wall.Id;
        internal ElementId GetWallElementId(Wall wall)=>wall.Id;
        internal bool IsValidModelCurve(ModelCurve? curve)=>curve?.IsValidObject??false;
    }
    /// <summary>
    /// Being generic, each T gets its own Instance and its own static delegate slots.
    /// </summary>
    private sealed class ElementTypeConverters<T> where T:ElementType{public static readonly ElementTypeConverters<T> Instance=new ElementTypeConverters<T>();public static Func<ElementType,string>? ElementTypeNameSelector;public static Func<ElementType,ElementLabel>? ElementTypeOptionSelector;internal string GetTypeName(ElementType elementType)=>elementType.Name;internal ElementLabel ToTypeOption(ElementType elementType)=>new(elementType.Id,elementType.Name);}
    private sealed class SelectionHandler{
        public TerrainDialog owner=null!;public string key=null!;public ComboBox combo=null!;
        /// <summary>
        /// Ignored until the window has loaded, so filling the combos does not trigger work. For
        /// the first special key, pending edits are applied, BottomEdge is set from the selected
        /// item, and the end wall and delta are cleared. Setting DialogResult then closes the
        /// window; any exception is shown translated for the current mode instead. For the second
        /// key, the start value text box is reformatted in the newly chosen unit, if that box
        /// exists. Every path except the first key ends with a scene rebuild.
        /// </summary>
        internal void OnSelectionChanged(object sender,SelectionChangedEventArgs e){if(!owner.IsLoaded)return;if(key==Localization.Messages.cS()){try{owner.ApplyChanges();owner.state!.BottomEdge=(string?)combo.SelectedItem==Localization.Messages.ct();owner.state.EndWall=null;owner.state.EndDelta=0;owner.Action=Localization.Messages.cS();owner.DialogResult=true;}catch(Exception ex){owner.ShowError(ErrorMessageTranslator.TranslateMessage(ex,owner.mode));}return;}if(key==Localization.Messages.dP()&&owner.numbers.ContainsKey(Localization.Messages.bO()))owner.numbers[Localization.Messages.bO()].Text=owner.FormatMm(owner.state!.Terrain.StartMm,(string?)combo.SelectedItem);owner.RebuildScene();}
    }
    /// <summary>
    /// A label matches when its id equals the id of the row's profile.
    /// </summary>
    private sealed class ProfileMatcher{public RailSpec row=null!;internal bool MatchesProfile(ElementLabel label)=>label.Id==row.Profile?.Id;}
    private sealed class TabBuilder{
        public TabControl tabs=null!;
        /// <summary>
        /// Each call appends one tab whose content is an auto-scrolling StackPanel; the caller
        /// fills the returned panel.
        /// </summary>
        internal StackPanel AddTabPage(string header){StackPanel panel=new();ItemCollection items=tabs.Items;TabItem tab=new(){Header=header,Padding=new Thickness(12,7,12,7)};TabItem page=tab;ScrollViewer scroll=new(){Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};page.Content=scroll;items.Add(tab);return panel;}
    }
    private sealed class ZoneSliderHandler{
        public TerrainDialog owner=null!;public CheckBox brush=null!;
        /// <summary>
        /// The stored radius is half the slider value, so a slider at 2000 stores 1000. The labels
        /// show the raw slider values, and the highlight is refreshed afterwards.
        /// </summary>
        internal void ApplyZoneSettings(){owner.state!.Terrain.ZoneRadiusMm=owner.zoneRadius!.Value/2;owner.state.Terrain.ZoneStrength=owner.zoneStrength!.Value;owner.zoneSizeText!.Text=Localization.Messages.kX()+owner.zoneRadius.Value.ToString(Localization.Messages.eA())+Localization.Messages.kx();owner.zoneLevelText!.Text=Localization.Messages.kY()+owner.zoneStrength.Value.ToString(Localization.Messages.eA())+Localization.Messages.ky();owner.RefreshZoneHighlight();}
        internal void OnZoneRadiusChanged(object sender,RoutedPropertyChangedEventArgs<double> e)=>ApplyZoneSettings();
        internal void OnZoneStrengthChanged(object sender,RoutedPropertyChangedEventArgs<double> e)=>ApplyZoneSettings();
        /// <summary>
        /// IsChecked is nullable, so an indeterminate box counts as off.
        /// </summary>
        internal void OnZonePickingChanged(object sender,RoutedEventArgs e){owner.state!.Terrain.ZonePicking=brush.IsChecked==true;owner.RefreshZoneHighlight();}
    }
    private sealed class WallTypeFilter{
        public TerrainDialog owner=null!;public WallOffsetSettings settings=null!;
        /// <summary>
        /// Keeps only ids that resolve to a WallType of Basic kind; ids resolving to other elements
        /// or to nothing are rejected.
        /// </summary>
        internal bool IsBasicWallType(ElementLabel label){WallType? wallType=owner.doc.GetElement(label.Id)as WallType;return wallType is not null&&wallType.Kind==WallKind.Basic;}
        internal bool MatchesWallType(ElementLabel label)=>label.Id==this.settings.WallType;
    }
    private sealed class ElementLookup{public Document document=null!;internal Element GetElement(ElementId id)=>document.GetElement(id);}
    private sealed class SculptMeshUpdater{
        public int index;public TerrainDialog owner=null!;
        /// <summary>
        /// Every mesh hit overwrites index, with −1 when the hit model is not a sculpt arrow. The
        /// walk stops at the first arrow hit, so a hit there leaves index on that arrow for
        /// UpdateSculptMeshes.
        /// </summary>
        internal HitTestResultBehavior HitTestSculptArrows(HitTestResult result){if(result is RayMeshGeometry3DHitTestResult hit&&(index=owner.sculptArrows.FindIndex(model=>model==hit.ModelHit))>=0)return HitTestResultBehavior.Stop;return HitTestResultBehavior.Continue;}
        /// <summary>
        /// Requires index to point at a valid arrow. The dragged arrow and its gold partner get
        /// weight 1; other arrows and gold get 0. Any other vertex is projected onto each part's
        /// path at that path's start height, and the nearest part in plan sets its station. t is
        /// the station over the plan length, e.g. 30 of 120 ft gives 0.25, so dragging arrow 0
        /// scales by 0.75. Vertical weight is 1 at the interpolated level, falling to 0 at the wall
        /// top in bottom-edge mode. Otherwise it is 0 at the wall bottom and rises to 1 at the
        /// level: bottom 0, level 3 ft, Z 1.5 gives 0.5. Max(0.001, …) avoids division by zero, and
        /// vertices near no part keep weight 0.
        /// </summary>
        internal void UpdateSculptMeshes(Model3D model){if(model is Model3DGroup group){foreach(Model3D child in group.Children)UpdateSculptMeshes(child);return;}if(model is not GeometryModel3D move||move.Geometry is not MeshGeometry3D mesh)return;Point3D[] original=mesh.Positions.ToArray();double[] weights=new double[original.Length];bool arrow=move==owner.sculptArrows[index]||move==owner.sculptGold[index];bool tape=owner.sculptArrows.Contains(move)||owner.sculptGold.Contains(move);for(int j=0;j<original.Length;j++){if(arrow){weights[j]=1;continue;}if(tape)continue;Point3D p=original[j];SculptPart? nearest=null;double best=double.MaxValue,station=0;foreach(SculptPart part in owner.state!.SculptPlan!.Parts){var result=part.Path.Project(new(p.X,p.Y,part.Path.GetEndPoint(0).Z));if(result is not null){double u=Math.Clamp(part.Path.ComputeNormalizedParameter(result.Parameter),0,1),d=Math.Pow(p.X-part.Path.Evaluate(u,true).X,2)+Math.Pow(p.Y-part.Path.Evaluate(u,true).Y,2);if(d<best){best=d;nearest=part;station=part.Station+part.Path.Length*u;}}}if(nearest==null)continue;double t=station/owner.state.SculptPlan.Length,first=ElevationGrid.Interpolate(station,owner.state.SculptPlan.Length,owner.state.SculptFirstMm/304.8,owner.state.SculptLastMm/304.8);var wall=nearest.Wall.get_BoundingBox(null);double vertical=owner.state.BottomEdge?1-(p.Z-first)/Math.Max(0.001,wall.Max.Z-first):(p.Z-wall.Min.Z)/Math.Max(0.001,first-wall.Min.Z);weights[j]=(index==0?1-t:t)*Math.Clamp(vertical,0,1);}owner.sculptMovingMeshes.Add((mesh,original,weights));}
    }
    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as combos, so only events raised by
    /// this TabControl count. A header that is not a string falls back to the default category. The
    /// drag flag is read before picking is turned off, then used to choose between ending the drag
    /// and refreshing the highlight.
    /// </summary>
    private sealed class TabSelectionHandler{public TabControl tabs=null!;public TerrainDialog owner=null!;internal void OnShapeTabChanged(object sender,SelectionChangedEventArgs e){if(e.OriginalSource!=tabs)return;owner.activeShapeCategory=(tabs.SelectedItem as TabItem)?.Header as string??Localization.Messages.bF();if(owner.activeShapeCategory!=Localization.Messages.kZ()){bool drag=owner.zoneDragging;owner.state!.Terrain.ZonePicking=false;owner.zoneHover=null;if(owner.zonePreviewToggle!=null)owner.zonePreviewToggle.IsChecked=false;if(drag)owner.EndZoneDrag();else owner.RefreshZoneHighlight();}}}
    /// <summary>
    /// In sculpt mode, arrows are searched before gold models, and the hint shows the first or last
    /// sculpt height with the grid reference. In grid mode, VertexIndex1 / 8 picks the node, which
    /// treats each node as eight consecutive vertices of the shared mesh; vertex 19 maps to node 2.
    /// The resolved height is scaled by 0.3048, feet to metres, before formatting. The first hit
    /// that produces a hint stops the test.
    /// </summary>
    private sealed class HintHitTester{public TerrainDialog owner=null!;public string? hint;internal HitTestResultBehavior HitTestHint(HitTestResult result){if(result is not RayMeshGeometry3DHitTestResult hit)return HitTestResultBehavior.Continue;if(owner.mode==Localization.Messages.BQ()){int index=owner.sculptArrows.FindIndex(model=>model==hit.ModelHit);if(index<0)index=owner.sculptGold.FindIndex(model=>model==hit.ModelHit);if(index>=0){hint=(index==0?Localization.Messages.LA():Localization.Messages.kz())+Localization.Messages.bg()+owner.FormatSculptHeight(index==0?owner.state!.SculptFirstMm:owner.state!.SculptLastMm,index==1)+Localization.Messages.La()+owner.state!.Terrain.Grid.Reference+Localization.Messages.LB();return HitTestResultBehavior.Stop;}}else if(owner.mode==Localization.Messages.Bp()&&hit.ModelHit==owner.gridNodeModel&&owner.previewGrid!=null){int i=hit.VertexIndex1/8;if(i>=0&&i<owner.previewGrid.Nodes.Count){GridNode node=owner.previewGrid.Nodes[i];hint=node.Id+Localization.Messages.bg()+ElevationGrid.FormatLength(ElevationReference.ToReference(owner.doc,node.Point,owner.state!.Terrain.Grid.Reference).Z*0.3048)+Localization.Messages.La()+owner.state!.Terrain.Grid.Reference+Localization.Messages.Lb();return HitTestResultBehavior.Stop;}}return HitTestResultBehavior.Continue;}}
    private sealed partial class ChoiceButtonBuilder{public TerrainDialog dialog=null!;public WrapPanel fast=null!;internal void MoveChoiceToFast(string text){ButtonLabelMatcher matcher=new(){label=text};Button? button=FindButtons(dialog.options).FirstOrDefault(matcher.MatchesLabel);if(button?.Parent is System.Windows.Controls.Panel parent){parent.Children.Remove(button);fast.Children.Add(button);}}internal void AddChoiceButton(string label,string key,string value){ChoiceSelectionHandler handler=new(){resolver=this,key=key,value=value,label=label};Button button=new(){Content=handler.label,Padding=new Thickness(16,6,16,6),Margin=new Thickness(3),Background=(string?)dialog.choices[handler.key].SelectedItem==handler.value?WpfControls.Blue:Brushes.White,Foreground=(string?)dialog.choices[handler.key].SelectedItem==handler.value?Brushes.White:Brushes.Black};button.Click+=handler.OnChoiceSelected;button.Tag=handler.key;fast.Children.Add(button);}}
}
