/*
 * Builds the kerb and terrain option panels, styles the window's input controls, collects
 * positive-volume solids from Revit geometry, orbits the 3D preview camera, and converts
 * millimetre heights to and from the chosen elevation reference. Rows are added through helpers
 * that append to whatever panel the shared options field points at, and register their controls by
 * label key in the numbers, choices and checks dictionaries. ApplyChanges later reads the same
 * keys back, so a row's key must match between building and reading. ApplyChanges picks one branch
 * by mode, and the terrain settings are the fallback when no earlier mode matches.
 */

using App.Railings;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
namespace TerrainSculpt; // dialog shell

internal sealed partial class TerrainDialog:Window
{
    /// <summary>
    /// The Add* helpers write into options, so this method points options at each of the three tab
    /// pages in turn. At the end it puts options back to the caller's panel.
    /// </summary>
    void BuildKerbPanel(){var previous=options;var pages=CreateTabs(Localization.Messages.DL(),Localization.Messages.Cx(),Localization.Messages.Dl());options=pages[0];
        AddSectionHeader(Localization.Messages.DM());options.Children.Add(CreateActionButton(Localization.Messages.bA(),Localization.Messages.Dm(),false));AddHint(Localization.Messages.DN());
        AddChoiceRow(Localization.Messages.co(),Localization.Messages.cP(),new object[]{Localization.Messages.cR(),Localization.Messages.cp(),Localization.Messages.cq(),Localization.Messages.Dn(),Localization.Messages.cQ(),Localization.Messages.DO()},state.Kerb.Source);
        options.Children.Add(CreateActionButton(Localization.Messages.Bz(),Localization.Messages.Do(),false));AddHint(Localization.Messages.DP());options.Children.Add(CreateActionButton(Localization.Messages.Dp(),Localization.Messages.DQ(),false));options.Children.Add(CreateActionButton(Localization.Messages.BZ(),Localization.Messages.Cd(),false));
        // The hint text starts with the number of entries in state.Paths.
        AddHint(state.Paths.Count+Localization.Messages.Dq());options.Children.Add(CreateActionButton(Localization.Messages.DR(),Localization.Messages.Dr(),false));options.Children.Add(CreateActionButton(Localization.Messages.DS(),Localization.Messages.Ds(),false));
        // If no kerb host is set (InvalidElementId), a fixed message is shown; otherwise the host
        // id is embedded in the text. After this the method switches to the second tab.
        AddHint(state.KerbHost==ElementId.InvalidElementId?Localization.Messages.DU():Localization.Messages.DT()+state.KerbHost+Localization.Messages.Dt());options=pages[1];
        // The profile list starts with a keep-type entry, followed by the loaded profiles. The
        // first entry that matches IsKerbProfile is preselected, or nothing if none matches. The
        // width and height rows are read back later under these same keys.
        AddSectionHeader(Localization.Messages.Du());AddChoiceRow(Localization.Messages.DV(),Localization.Messages.Dv(),new object[]{Localization.Messages.DW(),Localization.Messages.Dw(),Localization.Messages.DX()},state.Kerb.Kind);var ch=new List<ElementLabel>{CreateKeepTypeOption(Localization.Messages.Dx())};ch.AddRange(profiles);AddChoiceRow(Localization.Messages.DY(),Localization.Messages.Dy(),ch.Cast<object>(),ch.FirstOrDefault(IsKerbProfile));options.Children.Add(CreateActionButton(Localization.Messages.CY(),Localization.Messages.Cy(),false));AddNumberRow(Localization.Messages.DZ(),Localization.Messages.Dz(),state.Kerb.Width);AddNumberRow(Localization.Messages.CO(),Localization.Messages.dA(),state.Kerb.Height);
        // The bool Reverse is shown as one of two strings, with the second string standing for
        // true. ApplyChanges turns it back into a bool by comparing against that same string.
        options=pages[2];AddChoiceRow(Localization.Messages.da(),Localization.Messages.dB(),new object[]{Localization.Messages.db(),Localization.Messages.dC()},state.Kerb.Reverse?Localization.Messages.dC():Localization.Messages.db());
        // BuildKerbOptions runs between the end-offset row and the offset row, so its controls
        // appear at that spot in the tab.
        AddNumberRow(Localization.Messages.dc(),Localization.Messages.dD(),state.Kerb.StartOffset);AddNumberRow(Localization.Messages.dd(),Localization.Messages.dE(),state.Kerb.EndOffset);BuildKerbOptions();AddNumberRow(Localization.Messages.CQ(),Localization.Messages.de(),state.Kerb.Offset);
        // Restoring options means any rows added after this call land in the caller's panel, not
        // in the last tab.
        AddNumberRow(Localization.Messages.dF(),Localization.Messages.df(),state.Kerb.Vertical);AddNumberRow(Localization.Messages.dG(),Localization.Messages.dg(),state.Kerb.Rotation);AddHint(Localization.Messages.dH());AddHint(Localization.Messages.dh());options=previous;}
    /// <summary>
    /// The three brush flags are forced before building, and ApplyChanges forces the same values.
    /// Unlike the kerb panel, rows go straight into the current options panel with no tabs. The
    /// hint shows the terrain element's name, or a fallback message when it is null.
    /// </summary>
    void BuildTerrainPanel(){state.Terrain.TwoPoints=false;state.Terrain.BrushEdit=true;state.Terrain.BrushControl2=false;AddSectionHeader(Localization.Messages.dI());options.Children.Add(CreateActionButton(Localization.Messages.Bv(),Localization.Messages.Cd(),false));AddHint(state.TerrainElement==null?Localization.Messages.dJ():Localization.Messages.di()+state.TerrainElement.Name);
        AddSectionHeader(Localization.Messages.dj());AddNumberRow(Localization.Messages.dK(),Localization.Messages.dk(),state.Terrain.Grid.StepX);AddNumberRow(Localization.Messages.dL(),Localization.Messages.dl(),state.Terrain.Grid.StepY);AddNumberRow(Localization.Messages.dM(),Localization.Messages.dm(),state.Terrain.Grid.Rotation);AddCheckRow(Localization.Messages.dN(),Localization.Messages.dn(),state.Terrain.Grid.Visible);AddCheckRow(Localization.Messages.dO(),Localization.Messages.@do(),state.Terrain.Grid.Labels);AddChoiceRow(Localization.Messages.dP(),Localization.Messages.dp(),new object[]{Localization.Messages.ce(),Localization.Messages.cF(),Localization.Messages.cf()},state.Terrain.Grid.Reference);options.Children.Add(CreateActionButton(Localization.Messages.dQ(),Localization.Messages.BF(),false));options.Children.Add(CreateActionButton(Localization.Messages.dq(),Localization.Messages.dR(),false));options.Children.Add(CreateActionButton(Localization.Messages.dr(),Localization.Messages.dS(),false));
        // The start-height row is created with 0, and its text is then replaced by
        // FormatMm(StartMm). The box shows a length relative to the chosen reference, not raw
        // millimetres, which is why ApplyChanges reads it with ParseMm instead of ReadNumber.
        AddSectionHeader(Localization.Messages.ds());AddHint(Localization.Messages.dT());AddChoiceRow(Localization.Messages.dt(),Localization.Messages.dU(),new object[]{Localization.Messages.du(),Localization.Messages.dV()},state.Terrain.BrushNeighbours?Localization.Messages.dV():Localization.Messages.du());AddNumberRow(Localization.Messages.dv(),Localization.Messages.dW(),state.Terrain.BrushRadiusMm);AddNumberRow(Localization.Messages.dw(),Localization.Messages.dX(),state.Terrain.ArrowStepMm);AddNumberRow(Localization.Messages.bO(),Localization.Messages.dx(),0d);numbers[Localization.Messages.bO()].Text=FormatMm(state.Terrain.StartMm);BuildStepButtons();AddCheckRow(Localization.Messages.dY(),Localization.Messages.dy(),state.Terrain.PreserveBoundary);AddNumberRow(Localization.Messages.dZ(),Localization.Messages.dz(),state.Terrain.SnapMm);
        // BuildOptionsPanel inserts its controls here, between the snap row and the subdivision
        // section.
        options.Children.Add(CreateActionButton(Localization.Messages.EA(),Localization.Messages.Ea(),false));AddHint(Localization.Messages.EB());BuildOptionsPanel();AddSectionHeader(Localization.Messages.Eb());AddNumberRow(Localization.Messages.EC(),Localization.Messages.Ec(),state.Terrain.SubdivisionMm);AddNumberRow(Localization.Messages.ED(),Localization.Messages.Ed(),state.Terrain.Strength);
        options.Children.Add(CreateActionButton(Localization.Messages.EE(),Localization.Messages.Ee(),false));options.Children.Add(CreateActionButton(Localization.Messages.EF(),Localization.Messages.bz(),false));AddHint(Localization.Messages.Ef());options.Children.Add(CreateActionButton(Localization.Messages.BX(),Localization.Messages.ck(),false));options.Children.Add(CreateActionButton(Localization.Messages.Bx(),Localization.Messages.EG(),false));}
    /// <summary>
    /// Adds a TabControl with a fixed height of 440 to the current panel and returns one page per
    /// name, in order. ToArray forces the lazy Select to run, so every tab exists before the caller
    /// indexes the array.
    /// </summary>
    StackPanel[] CreateTabs(params string[] names){var builder=new TabBuilder{tabs=new TabControl{Height=440,BorderBrush=new SolidColorBrush(System.Windows.Media.Color.FromRgb(210,216,223)),BorderThickness=new Thickness(1),Padding=new Thickness(10),Background=System.Windows.Media.Brushes.White}};options.Children.Add(builder.tabs);return names.Select(builder.AddTabPage).ToArray();}
    /// <summary>
    /// Each style is stored in the window Resources with its type as the key, which makes it the
    /// implicit style for every TextBox and ComboBox in the window. The font family name comes from
    /// a localized string.
    /// </summary>
    void ApplyStyles(){foreach(var type in new[]{typeof(TextBox),typeof(ComboBox)}){var st=new Style(type);st.Setters.Add(new Setter(FontFamilyProperty,new System.Windows.Media.FontFamily(Localization.Messages.aH())));st.Setters.Add(new Setter(FontSizeProperty,13.0));
            st.Setters.Add(new Setter(BorderBrushProperty,new SolidColorBrush(System.Windows.Media.Color.FromRgb(200,208,218))));st.Setters.Add(new Setter(BorderThicknessProperty,new Thickness(1)));st.Setters.Add(new Setter(BackgroundProperty,System.Windows.Media.Brushes.White));st.Setters.Add(new Setter(MinHeightProperty,30.0));Resources[type]=st;}
        // Column headers get a light fill, 7-unit padding and semi-bold text.
        var header=new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));header.Setters.Add(new Setter(BackgroundProperty,new SolidColorBrush(System.Windows.Media.Color.FromRgb(237,241,247))));header.Setters.Add(new Setter(PaddingProperty,new Thickness(7)));header.Setters.Add(new Setter(FontWeightProperty,FontWeights.SemiBold));Resources[typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)]=header;
        // Grids show horizontal lines only, so rows are separated but columns are not.
        var grid=new Style(typeof(DataGrid));grid.Setters.Add(new Setter(BackgroundProperty,System.Windows.Media.Brushes.White));grid.Setters.Add(new Setter(BorderBrushProperty,new SolidColorBrush(System.Windows.Media.Color.FromRgb(210,216,223))));grid.Setters.Add(new Setter(DataGrid.GridLinesVisibilityProperty,DataGridGridLinesVisibility.Horizontal));grid.Setters.Add(new Setter(DataGrid.HorizontalGridLinesBrushProperty,System.Windows.Media.Brushes.Gainsboro));Resources[typeof(DataGrid)]=grid;}
    /// <summary>
    /// Yields solids with positive volume, which skips empty or degenerate solids; a null geometry
    /// element yields nothing. Geometry instances and nested elements are searched recursively, and
    /// any other geometry type is ignored.
    /// </summary>
    static IEnumerable<Solid> EnumerateSolids(GeometryElement sourceGeometry)
    { foreach (GeometryObject item in sourceGeometry ?? Enumerable.Empty<GeometryObject>())
            switch (item)
            { case Solid solid when solid.Volume > 0: yield return solid; break;
                // Symbol geometry uses the instance's own coordinates, so each solid is moved by
                // instance.Transform. An instance nested inside another gets its inner transform
                // during the recursion and then the outer one here, so the two transforms compose.
                case GeometryInstance instance: foreach (Solid inner in EnumerateSolids(instance.SymbolGeometry) ?? []) if (inner.Volume > 0) yield return SolidUtils.CreateTransformed(inner, instance.Transform); break;
                // Nested geometry elements already use the caller's coordinates, so their solids
                // are yielded unchanged.
                case GeometryElement nested: foreach (Solid inner in EnumerateSolids(nested) ?? []) yield return inner; break; } }
    /// <summary>
    /// A left click raises both MouseDown and MouseLeftButtonDown, so BeginOrbit and OnViewportDown
    /// both run. Each call to this method adds another subscription, so it should run once per
    /// viewport.
    /// </summary>
    void WireViewportEvents() { viewport.MouseDown += BeginOrbit; viewport.MouseUp += EndOrbit; Closed += OnZoneTimerTick; viewport.MouseLeftButtonDown += OnViewportDown; viewport.MouseMove += OnViewportMove; viewport.MouseLeftButtonUp += OnViewportUp; viewport.MouseRightButtonDown += BeginPan; viewport.MouseRightButtonUp += EndPan; viewport.LostMouseCapture += OnViewportLeave; viewport.MouseWheel += OnViewportWheel; }
    /// <summary>
    /// Places the eye on a sphere around centre, with Yaw measured around Z, pitch as elevation,
    /// both in degrees, and radius sceneRadius*zoom. For example, Yaw 0, pitch 0, sceneRadius 10
    /// and zoom 2 put the eye at centre+(20,0,0), looking along -X with a 42° field of view. The
    /// letter orientation is then refreshed to match the new camera.
    /// </summary>
    void UpdateCamera(){double yawRad=Yaw*Math.PI/180,pitchRad=pitch*Math.PI/180,distance=sceneRadius*zoom;var eye=new Point3D(centre.X+distance*Math.Cos(yawRad)*Math.Cos(pitchRad),centre.Y+distance*Math.Sin(yawRad)*Math.Cos(pitchRad),centre.Z+distance*Math.Sin(pitchRad));viewport.Camera=new PerspectiveCamera(eye,centre-eye,new Vector3D(0,0,1),42d){NearPlaneDistance=.01,FarPlaneDistance=100000};UpdateLetterOrientation();}
    /// <summary>
    /// Turns millimetres into feet (/304.8) at the anchor's XY, using the start point or the
    /// origin. It then maps the point into the reference, falling back to the grid's reference when
    /// none is given, and formats the resulting Z in metres (*0.3048). For example, 3048 mm becomes
    /// 10 ft, which with a zero offset is formatted from 3.048 m.
    /// </summary>
    string FormatMm(double mm,string? reference=null){var anchor=state.StartPoint??XYZ.Zero;return ElevationGrid.FormatLength(ElevationReference.ToReference(doc,new XYZ(anchor.X,anchor.Y,mm/304.8),reference??state.Terrain.Grid.Reference).Z*.3048);}
    /// <summary>
    /// Reverses FormatMm by treating the parsed text as metres and the reference as a constant Z
    /// offset, measured by mapping height 0 at the anchor. For example, 3.048 m with a base of 1 ft
    /// gives (10−1)×304.8 = 2743.2 mm.
    /// </summary>
    double ParseMm(string text){var anchor=state.StartPoint??XYZ.Zero;var baseZ=ElevationReference.ToReference(doc,new XYZ(anchor.X,anchor.Y,0),state.Terrain.Grid.Reference).Z;return(ElevationGrid.ParseLength(text)/.3048-baseZ)*304.8;}
    /// <summary>
    /// Commas become dots so that "1,5" reads as 1.5 in the invariant culture; "1,234.5" becomes
    /// "1.234.5", which fails. Text that cannot be parsed, NaN and infinity all throw
    /// ArgumentException naming the key. A key that is missing from numbers throws from the
    /// dictionary lookup.
    /// </summary>
    double ReadNumber(string key) => double.TryParse(numbers[key].Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : throw new ArgumentException(Localization.Messages.Eg() + key);
    /// <summary>
    /// Gives InvalidElementId when nothing is selected or the selected item is not an ElementLabel.
    /// </summary>
    ElementId ReadProfileId(string key)=>(choices[key].SelectedItem as ElementLabel)?.Id??ElementId.InvalidElementId;
    /// <summary>
    /// An indeterminate (null) check state counts as false.
    /// </summary>
    bool ReadCheck(string key)=>checks[key].IsChecked==true;
    /// <summary>
    /// Each branch writes state field by field and returns. An exception from a later ReadNumber
    /// therefore leaves the earlier fields of that branch already updated.
    /// </summary>
    internal void ApplyChanges()
    {   if(mode==Localization.Messages.BU()){ReadWallOptions();return;}
        if(mode==Localization.Messages.BQ()){state.SculptMultiple=(string)choices[Localization.Messages.cB()].SelectedItem==Localization.Messages.cC();
            var reference=(string)choices[Localization.Messages.cd()].SelectedItem;
            // When the reference changes, both height boxes are reformatted from the stored
            // millimetres in the new reference before they are parsed at the end. Parsing the
            // old-reference text with the new reference would shift both heights by the difference
            // between the references. Any text typed into those boxes during this pass is
            // replaced.
            if(reference!=state.Terrain.Grid.Reference){state.Terrain.Grid.Reference=reference;numbers[Localization.Messages.bJ()].Text=FormatSculptHeight(state.SculptFirstMm,false);numbers[Localization.Messages.bi()].Text=FormatSculptHeight(state.SculptLastMm,true);}
            var bottom=(string)choices[Localization.Messages.Br()].SelectedItem==Localization.Messages.BT();
            // Switching the edge re-runs the sculpt plan when walls exist, then refreshes both
            // boxes from whatever the plan left in state. The parse that follows reads those
            // values.
            if(bottom!=state.BottomEdge){state.BottomEdge=bottom;if(state.Walls.Count>0){WallPlanner.ApplySculptPlan(state);numbers[Localization.Messages.bJ()].Text=FormatSculptHeight(state.SculptFirstMm,false);numbers[Localization.Messages.bi()].Text=FormatSculptHeight(state.SculptLastMm,true);}}
            // The bool argument tells the first height (false) apart from the last (true),
            // matching the calls that formatted them.
            state.SculptFirstMm=ParseSculptHeight(numbers[Localization.Messages.bJ()].Text,false);state.SculptLastMm=ParseSculptHeight(numbers[Localization.Messages.bi()].Text,true);state.CutOnly=ReadCheck(Localization.Messages.cj());return;}
        // The capping branch also writes Kerb.Source from the same choice key the kerb panel uses.
        if(mode==Localization.Messages.ba()){state.NativeCapping=(string)choices[Localization.Messages.cl()].SelectedItem==Localization.Messages.cN();state.Kerb.Source=(string)choices[Localization.Messages.co()].SelectedItem;state.ActiveCap.Kind=(string)choices[Localization.Messages.DC()].SelectedItem;
            state.ActiveCap.Profile=ReadProfileId(Localization.Messages.DF());state.ActiveCap.Width=ReadNumber(Localization.Messages.Dg());state.ActiveCap.Height=ReadNumber(Localization.Messages.Dh());state.ActiveCap.Offset=ReadNumber(Localization.Messages.Di());state.ActiveCap.Vertical=ReadNumber(Localization.Messages.Dj());state.EndDelta=ReadNumber(Localization.Messages.cY());return;}
        // The cell and then the row are committed so that a value still being edited in the grid
        // reaches its RailSpec before the items are copied. Without this, that value would be
        // lost.
        if(mode==Localization.Messages.by()){railGrid.CommitEdit(DataGridEditingUnit.Cell,true);railGrid.CommitEdit(DataGridEditingUnit.Row,true);
            state.Rail.BaseType=ReadProfileId(Localization.Messages.CI());state.Rail.TopRail=ReadProfileId(Localization.Messages.Cj());state.Rail.Handrail=ReadProfileId(Localization.Messages.Ck());state.Rail.TopProfile=ReadProfileId(Localization.Messages.CM());state.Rail.HandProfile=ReadProfileId(Localization.Messages.CN());state.Rail.Baluster=ReadProfileId(Localization.Messages.CR());
            // Capping is always cleared when railing settings are applied.
            state.Rail.Height=ReadNumber(Localization.Messages.CO());state.Rail.PathOffset=ReadNumber(Localization.Messages.CQ());state.Rail.BaseOffset=ReadNumber(Localization.Messages.CP());state.Rail.PostSpacing=ReadNumber(Localization.Messages.CT());state.Rail.Capping=false;
            // ToList copies the collection, so rows added or removed in the grid later do not
            // change state.Rail.Rails. The RailSpec objects themselves are shared with the grid.
            // The cast throws if ItemsSource is any other type.
            state.Rail.Rails=((ObservableCollection<RailSpec>)railGrid.ItemsSource).ToList();return;}
        if(mode==Localization.Messages.By()){state.Kerb.Source=(string)choices[Localization.Messages.co()].SelectedItem;state.Kerb.Kind=(string)choices[Localization.Messages.DV()].SelectedItem;state.Kerb.Profile=ReadProfileId(Localization.Messages.DY());
            state.Kerb.Width=ReadNumber(Localization.Messages.DZ());state.Kerb.Height=ReadNumber(Localization.Messages.CO());state.Kerb.Offset=ReadNumber(Localization.Messages.CQ());state.Kerb.Vertical=ReadNumber(Localization.Messages.dF());state.Kerb.Rotation=ReadNumber(Localization.Messages.dG());
            // ReadKerbOptions runs last and reads the controls that BuildKerbOptions added.
            state.Kerb.Reverse=(string)choices[Localization.Messages.da()].SelectedItem==Localization.Messages.dC();state.Kerb.StartOffset=ReadNumber(Localization.Messages.dc());state.Kerb.EndOffset=ReadNumber(Localization.Messages.dd());ReadKerbOptions();return;}
        // This is the fallback branch, used when mode matches none of the earlier values, and it
        // applies the terrain settings.
        state.Terrain.Grid.StepX=ReadNumber(Localization.Messages.dK());state.Terrain.Grid.StepY=ReadNumber(Localization.Messages.dL());state.Terrain.Grid.Rotation=ReadNumber(Localization.Messages.dM());state.Terrain.Grid.Visible=ReadCheck(Localization.Messages.dN());state.Terrain.Grid.Labels=ReadCheck(Localization.Messages.dO());
        state.Terrain.Grid.Reference=(string)choices[Localization.Messages.dP()].SelectedItem;state.Terrain.ZoneOperation=(string)choices[Localization.Messages.EH()].SelectedItem;state.Terrain.ZoneStepMm=ReadNumber(Localization.Messages.Eh());
        // A zone step of zero is accepted; a negative step throws.
        if(!double.IsFinite(state.Terrain.ZoneStepMm)||state.Terrain.ZoneStepMm<0)throw new ArgumentException(Localization.Messages.EI());
        // The stored zone radius is half the zoneRadius control's value, so 500 gives 250. Start
        // height goes through ParseMm because its box holds a reference-relative length.
        state.Terrain.ZoneRadiusMm=zoneRadius.Value/2;state.Terrain.ZoneStrength=zoneStrength.Value;state.Terrain.SubdivisionMm=ReadNumber(Localization.Messages.EC());state.Terrain.Strength=ReadNumber(Localization.Messages.ED());state.Terrain.StartMm=ParseMm(numbers[Localization.Messages.bO()].Text);state.Terrain.SnapMm=ReadNumber(Localization.Messages.dZ());
        // These flags get the same fixed values that BuildTerrainPanel sets, so brush editing
        // stays on and the two-point and second-control modes stay off whatever the panel showed.
        state.Terrain.TwoPoints=false;state.Terrain.BrushEdit=true;state.Terrain.BrushControl2=false;state.Terrain.BrushNeighbours=(string)choices[Localization.Messages.dt()].SelectedItem==Localization.Messages.dV();state.Terrain.BrushRadiusMm=ReadNumber(Localization.Messages.dv());state.Terrain.ArrowStepMm=ReadNumber(Localization.Messages.dw());state.Terrain.PreserveBoundary=ReadCheck(Localization.Messages.dY());
    }
}
