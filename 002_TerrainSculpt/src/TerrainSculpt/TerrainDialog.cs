/*
 * Builds the dialog's option layout and the 3D preview pieces. For each mode it moves chosen
 * controls into a quick-access strip, then regroups the loose option controls into tabs by their
 * section labels. For wall sculpting it caches preview solids under a string key and draws a gold
 * bar and a blue arrow at each end of the plan. A mouse drag projected onto an arrow's screen axis
 * becomes a new end height in millimetres, and the collected meshes move live until EndSculptDrag
 * rebuilds the scene. For terrain, RebuildTerrainPreview fills terrainPreviewDelta from pending
 * height changes keyed by rounded plan coordinates, and BuildGridPreview lifts the grid snapshot
 * by those offsets before drawing links, node posts, labels and markers. Drags must run
 * BeginSculptDrag, DragSculpt and EndSculptDrag in that order, and ApplyTerrainPreview only
 * offsets points after RebuildTerrainPreview has filled the map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Railings;

namespace TerrainSculpt;

internal sealed partial class TerrainDialog : Window
{
    private string activeShapeCategory = Localization.Messages.bF();
    private TextBlock sculptFirstHint, sculptLastHint;
    /// <summary>
    /// Key of the inputs that produced sculptPreviewSolids; BuildSculptSolids rebuilds the solids
    /// only when a newly built key differs from it.
    /// </summary>
    private string sculptPreviewKey;
    private List<Autodesk.Revit.DB.Solid> sculptPreviewSolids;
    /// <summary>
    /// Index 0 holds the first end's handle and index 1 the last end's, because BuildSculptHandles
    /// adds them in that order.
    /// </summary>
    private readonly List<System.Windows.Media.Media3D.GeometryModel3D> sculptArrows = [], sculptGold = [];
    /// <summary>
    /// Meshes moved during a sculpt drag, each with its vertex positions at drag start and a
    /// per-vertex weight that scales the height change.
    /// </summary>
    private readonly List<(System.Windows.Media.Media3D.MeshGeometry3D Mesh, System.Windows.Media.Media3D.Point3D[] Positions, double[] Weights)> sculptMovingMeshes = [];
    private bool sculptDragging;
    /// <summary>
    /// End being dragged: 0 for the first end, 1 for the last.
    /// </summary>
    private int sculptEnd;
    private System.Windows.Point sculptMouse;
    /// <summary>
    /// Screen vector, in pixels, covered by one foot of rise at the dragged end.
    /// </summary>
    private System.Windows.Vector sculptAxis;
    /// <summary>
    /// End height in millimetres when the drag began.
    /// </summary>
    private double sculptOriginal;
    private System.Windows.Media.Media3D.Point3D[] sculptOriginalMesh;
    /// <summary>
    /// Height offsets in feet, keyed by ToGridKey of a plan point.
    /// </summary>
    private readonly Dictionary<(long, long), double> terrainPreviewDelta = new();
    private System.Windows.Media.Media3D.GeometryModel3D gridNodeModel;
    private ControlGrid previewGrid;
    private bool gridActive;
    private long arrowLastFrame;
    private bool arrowDragging;
    private bool terrainCameraFitted;
    private System.Windows.Media.Media3D.GeometryModel3D terrainArrow;
    private System.Windows.Media.Media3D.MeshGeometry3D terrainSurfaceMesh;
    private System.Windows.Point arrowMouseStart;
    private System.Windows.Vector arrowScreenAxis;
    private double arrowStartMm;
    private double arrowCurrentMm;
    private bool arrowSecond;
    private Autodesk.Revit.DB.XYZ arrowAnchor;
    private readonly List<(System.Windows.Media.Media3D.MeshGeometry3D Mesh, System.Windows.Media.Media3D.Point3D[] Original)> arrowMeshes = [];
    private List<Autodesk.Revit.DB.Solid> nativeTerrainSolids;
    private List<Autodesk.Revit.DB.Solid> pendingTerrainSolids;
    private string pendingTerrainKey;
    private HashSet<(long, long)> brushBoundary = [];
    internal int GridSnapshotReads;
    private ControlGrid cachedTerrainGrid;
    private string cachedTerrainGridKey;
    private List<Autodesk.Revit.DB.Solid> kerbPreviewCache;
    private string kerbPreviewKey;
    private readonly List<Button> commitButtons = [];
    private readonly SculptState state;
    private readonly Autodesk.Revit.DB.Document doc;
    private readonly string mode;
    private StackPanel options = new();
    private readonly Viewport3D viewport = new();
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Dictionary<string, TextBox> numbers = new();
    private readonly Dictionary<string, ComboBox> choices = new();
    private readonly Dictionary<string, CheckBox> checks = new();
    private readonly List<ElementLabel> profiles = [];
    private DataGrid railGrid;
    /// <summary>
    /// Camera orbit state: yaw and pitch in degrees, plus a zoom factor; the yaw starts at 315
    /// and the slider keeps it between 0 and 360.
    /// </summary>
    private double Yaw = 315;
    private double pitch = 25;
    private double zoom = 1;
    private System.Windows.Media.Media3D.Point3D centre = new(5, 0, 1);
    private double sceneRadius = 10;
    private bool orbiting;
    private bool panning;
    private System.Windows.Media.Media3D.Point3D fitCentre = new(5, 0, 1);
    private System.Windows.Point mouse;
    internal string Action = Localization.Messages.bs();
    private CheckBox zonePreviewToggle;
    private Slider zoneRadius;
    private Slider zoneStrength;
    private TextBlock zoneSizeText;
    private TextBlock zoneLevelText;
    private System.Windows.Media.Media3D.GeometryModel3D zoneHighlight;
    private List<MeshDeform.Triangle> zoneTriangles = [];
    private bool zoneDragging;
    private MeshDeform.Vector3? zoneHover;
    private System.Windows.Threading.DispatcherTimer zoneTimer;
    private List<MeshDeform.Vertex> zoneControls;
    private readonly List<(double, double, double)> zoneOriginal = [];
    private RangeSlider wallTopSlope;
    private RangeSlider wallBottomSlope;
    private RangeSlider kerbSlope;
    private Slider hostTransparency;
    private TerrainProfile gradePreviewPlan;
    private readonly List<(System.Windows.Media.Media3D.MeshGeometry3D Mesh, Autodesk.Revit.DB.XYZ Point, double Value)> gradeLetters = [];

    /// <summary>
    /// Subscribes the shape tab handler only in the Bp mode. In that mode zone picking is switched
    /// off and the zone preview toggle is unchecked before the subscription, so the new tabs start
    /// with no active pick; other modes return first.
    /// </summary>
    private void HookTabSelection(TabControl tabs)
    {
        TabSelectionHandler handler = new() { tabs = tabs, owner = this };
        if (mode != Localization.Messages.Bp()) return;
        state.Terrain.ZonePicking = false;
        if (zonePreviewToggle != null) ((System.Windows.Controls.Primitives.ToggleButton)zonePreviewToggle).IsChecked = false;
        ((System.Windows.Controls.Primitives.Selector)handler.tabs).SelectionChanged += handler.OnShapeTabChanged;
    }

    /// <summary>
    /// Lays out the option area: a quick-access strip is inserted into the dock and filled per
    /// mode, then the option controls are moved into a TabControl placed in the ScrollViewer that
    /// is the grid's first child.
    /// </summary>
    private void BuildOptionPanels(DockPanel dock, Grid grid)
    {
        ChoiceButtonBuilder builder = new() { dialog = this };
        builder.fast = new WrapPanel { Margin = new Thickness(0, 2, 0, 10) };
        Border border = new() { Child = builder.fast, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 247, 250)), Padding = new(8.0), Margin = new(0.0, 0.0, 0.0, 8.0) };
        DockPanel.SetDock(border, Dock.Top);
        ((Panel)dock).Children.Insert(2, border);
        // Each mode picks which existing choices move to the strip; the BQ mode also adds two
        // buttons that share the Br argument.
        if (mode == Localization.Messages.BQ())
        {
            builder.MoveChoiceToFast(Localization.Messages.Bq());
            builder.AddChoiceButton(Localization.Messages.BR(), Localization.Messages.Br(), Localization.Messages.BS());
            builder.AddChoiceButton(Localization.Messages.Bs(), Localization.Messages.Br(), Localization.Messages.BT());
            builder.MoveChoiceToFast(Localization.Messages.Bt());
        }
        else if (mode == Localization.Messages.BU())
        {
            builder.MoveChoiceToFast(Localization.Messages.Bu());
            builder.MoveChoiceToFast(Localization.Messages.BV());
            builder.MoveChoiceToFast(Localization.Messages.Bv());
            builder.MoveChoiceToFast(Localization.Messages.BW());
            builder.MoveChoiceToFast(Localization.Messages.Bw());
        }
        else if (mode == Localization.Messages.Bp())
        {
            builder.MoveChoiceToFast(Localization.Messages.Bv());
            builder.MoveChoiceToFast(Localization.Messages.BX());
            builder.MoveChoiceToFast(Localization.Messages.Bx());
            builder.MoveChoiceToFast(Localization.Messages.BY());
        }
        else if (mode == Localization.Messages.By())
        {
            builder.MoveChoiceToFast(Localization.Messages.BZ());
            builder.MoveChoiceToFast(Localization.Messages.Bz());
            builder.MoveChoiceToFast(Localization.Messages.bA());
        }
        else if (mode == Localization.Messages.ba())
        {
            builder.MoveChoiceToFast(Localization.Messages.bB());
            builder.MoveChoiceToFast(Localization.Messages.bb());
            builder.MoveChoiceToFast(Localization.Messages.bC());
            builder.MoveChoiceToFast(Localization.Messages.bc());
            builder.MoveChoiceToFast(Localization.Messages.bD());
        }
        else
        {
            // Any mode not matched above falls back to these three choices.
            builder.MoveChoiceToFast(Localization.Messages.bd());
            builder.MoveChoiceToFast(Localization.Messages.bE());
            builder.MoveChoiceToFast(Localization.Messages.be());
        }
        // Assumes the grid's first child is the ScrollViewer that will host the tabs.
        ScrollViewer scroll = (ScrollViewer)((Panel)grid).Children[0];
        TabControl container = Enumerable.FirstOrDefault(Enumerable.OfType<TabControl>(((Panel)this.options).Children));
        // When the option panel already holds a TabControl, that control is moved as it is and no
        // sections are built; this path does not call HookTabSelection.
        if (container != null)
        {
            ((Panel)this.options).Children.Remove(container);
            ((ContentControl)scroll).Content = container;
            // Clearing the fixed height lets the tab control fill the viewer, and disabling
            // vertical scrolling stops the outer viewer from scrolling the whole tab control.
            container.ClearValue(FrameworkElement.HeightProperty);
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return;
        }
        TabControl tabs = new() { BorderBrush = System.Windows.Media.Brushes.LightGray, Background = System.Windows.Media.Brushes.White, Padding = new(8.0) };
        // Runs of consecutive elements that share a resolved label. ResolveLabel gets the label in
        // force and returns the one this element belongs to, and that label carries on to later
        // elements until another element changes it.
        List<(string Section, List<UIElement> Elements)> sections = [];
        // Elements that come before any section label fall under this default label.
        string current = Localization.Messages.bF();
        foreach (UIElement element in Enumerable.ToList(Enumerable.Cast<UIElement>(((Panel)options).Children)))
        {
            current = builder.ResolveLabel(element, current);
            // A new run starts whenever the label changes: labels A, A, B, A give the runs [A, A],
            // [B], [A].
            if (sections.Count == 0 || sections[^1].Section != current) sections.Add((current, []));
            sections[^1].Elements.Add(element);
        }
        ((Panel)options).Children.Clear();
        // GroupBy merges runs with the same label into one tab, in the order each label first
        // appears: runs [A, A], [B], [A] become tab A with three elements, then tab B.
        foreach (var group in sections.GroupBy(a1 => a1.Section))
        {
            StackPanel panel = new();
            foreach (UIElement element in group.SelectMany(a1 => a1.Elements))
            {
                panel.Children.Add(element);
            }
            // Each tab scrolls its own content; the outer viewer's vertical scrolling is disabled
            // below, so only these inner viewers scroll.
            tabs.Items.Add(new TabItem
            {
                Header = group.Key,
                Padding = new(9.0, 6.0, 9.0, 6.0),
                Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            });
        }
        this.HookTabSelection(tabs);
        ((ContentControl)scroll).Content = tabs;
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    /// <summary>
    /// Returns preview solids for the current sculpt inputs. WallPlanner.CreateSolids runs only
    /// when the plan hash, either end height, CutOnly or BottomEdge differ from the previous call;
    /// otherwise the cached list itself is returned, so callers share one instance. Heights are
    /// formatted with the invariant culture, so the key does not depend on the user's decimal
    /// separator. A height change too small to show in that format reuses the old solids.
    /// </summary>
    private List<Autodesk.Revit.DB.Solid> BuildSculptSolids()
    {
        string key = this.state.SculptPlan.GetHashCode().ToString() + Localization.Messages.at()
            + this.state.SculptFirstMm.ToString(Localization.Messages.bf(), CultureInfo.InvariantCulture) + Localization.Messages.at()
            + this.state.SculptLastMm.ToString(Localization.Messages.bf(), CultureInfo.InvariantCulture) + Localization.Messages.at()
            + this.state.CutOnly.ToString() + Localization.Messages.at() + this.state.BottomEdge.ToString();
        if (key != this.sculptPreviewKey)
        {
            this.sculptPreviewSolids = WallPlanner.CreateSolids(this.doc, this.state.SculptPlan, this.state.SculptFirstMm, this.state.SculptLastMm, this.state.CutOnly, this.state.BottomEdge);
            this.sculptPreviewKey = key;
        }
        return this.sculptPreviewSolids;
    }

    /// <summary>
    /// Writes both end hints from the wall ids of the plan's first and last parts. It does nothing
    /// until SculptReady, and a hint block that is null is skipped. FormatSculptHeight receives
    /// false for the first end and true for the last.
    /// </summary>
    private void UpdateSculptHints()
    {
        if (!this.state.SculptReady)
        {
            return;
        }
        if (this.sculptFirstHint != null)
        {
            this.sculptFirstHint.Text = Localization.Messages.bG()
                + (this.state.SculptPlan.Parts[0].Wall.Id)?.ToString() + Localization.Messages.bg()
                + this.FormatSculptHeight(this.state.SculptFirstMm, false) + Localization.Messages.bH();
        }
        if (this.sculptLastHint != null)
        {
            this.sculptLastHint.Text = Localization.Messages.bh()
                + this.state.SculptPlan.Parts[this.state.SculptPlan.Parts.Count - 1].Wall.Id?.ToString()
                + Localization.Messages.bg() + this.FormatSculptHeight(this.state.SculptLastMm, true) + Localization.Messages.bH();
        }
    }

    /// <summary>
    /// Rebuilds the two end handles into group: for each end, a gold bar across the wall thickness
    /// at the end's height and a blue arrow pointing up from it. Both lists are cleared before the
    /// readiness check, so no handles from an earlier scene remain in them.
    /// </summary>
    private void BuildSculptHandles(System.Windows.Media.Media3D.Model3DGroup group)
    {
        this.sculptArrows.Clear();
        this.sculptGold.Clear();
        if (!this.state.SculptReady)
        {
            return;
        }
        for (var which = 0; which < 2; which++)
        {
            SculptPart part = which == 0 ? this.state.SculptPlan.Parts[0] : this.state.SculptPlan.Parts[this.state.SculptPlan.Parts.Count - 1];
            var along = which == 0 ? this.state.SculptPlan.First : this.state.SculptPlan.Last;
            // End heights are stored in millimetres and turned into feet by dividing by 304.8, so
            // 3048 mm places the handle at Z = 10 ft; the plan point's own Z is replaced.
            along = new Autodesk.Revit.DB.XYZ(along.X, along.Y, (which == 0 ? this.state.SculptFirstMm : this.state.SculptLastMm) / 304.8);
            // Tangent of the wall path at its start (normalized parameter 0) or its end (1).
            Autodesk.Revit.DB.XYZ direction = part.Path.ComputeDerivatives(which == 0 ? 0.0 : 1.0, true).BasisX.Normalize();
            // Horizontal perpendicular to the path, scaled to half the wall width, so along ± side
            // spans the wall thickness.
            Autodesk.Revit.DB.XYZ side = Autodesk.Revit.DB.XYZ.BasisZ.CrossProduct(direction).Normalize() * part.Wall.Width / 2.0;
            var goldMesh = new System.Windows.Media.Media3D.MeshGeometry3D();
            // The bar's half-width is 0.4% of the plan length, clamped between ToFeet(16) and
            // ToFeet(50), so it follows the plan length only inside those bounds.
            AddBar(goldMesh, along - side, along + side, System.Math.Max(LandscapeBuilder.ToFeet(16.0), System.Math.Min(this.state.SculptPlan.Length * 0.004, LandscapeBuilder.ToFeet(50.0))));
            System.Windows.Media.Media3D.GeometryModel3D g = CreateModel(goldMesh, System.Windows.Media.Color.FromRgb(235, 177, 36));
            // An emissive material replaces the diffuse one from CreateModel, so the bar shows its
            // colour at full strength whatever the lighting.
            System.Windows.Media.Media3D.EmissiveMaterial mat = new(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 177, 36)));
            g.Material = mat;
            g.BackMaterial = mat;
            this.sculptGold.Add(g);
            group.Children.Add(g);
            // The arrow is 8% of the plan length, clamped between ToFeet(500) and ToFeet(1500);
            // its shaft radius is 4% of that length.
            double arrowLength = System.Math.Max(LandscapeBuilder.ToFeet(500.0), System.Math.Min(this.state.SculptPlan.Length * 0.08, LandscapeBuilder.ToFeet(1500.0)));
            double radius = arrowLength * 0.04;
            var mesh = new System.Windows.Media.Media3D.MeshGeometry3D();
            // The shaft rises to 72% of the arrow length while the head's base sits at 68%, so the
            // top of the shaft ends inside the head.
            AddBar(mesh, along, along + Autodesk.Revit.DB.XYZ.BasisZ * arrowLength * 0.72, radius);
            // AddBar has already added eight positions for the shaft, so the head's indices are
            // offset by start.
            int start = mesh.Positions.Count;
            // Square base with a half-side of three shaft radii, then the apex at full length as
            // the fifth point.
            Autodesk.Revit.DB.XYZ[] points =
            [
                along + new Autodesk.Revit.DB.XYZ(-radius * 3.0, -radius * 3.0, arrowLength * 0.68),
                along + new Autodesk.Revit.DB.XYZ(radius * 3.0, -radius * 3.0, arrowLength * 0.68),
                along + new Autodesk.Revit.DB.XYZ(radius * 3.0, radius * 3.0, arrowLength * 0.68),
                along + new Autodesk.Revit.DB.XYZ(-radius * 3.0, radius * 3.0, arrowLength * 0.68),
                along + Autodesk.Revit.DB.XYZ.BasisZ * arrowLength,
            ];
            foreach (Autodesk.Revit.DB.XYZ point in points)
                mesh.Positions.Add(ToPoint3D(point));
            // Four side triangles meet at the apex (index 4), and two more triangles close the
            // square base.
            foreach (int i in new[] { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4, 0, 3, 2, 0, 2, 1 })
                mesh.TriangleIndices.Add(start + i);
            System.Windows.Media.Media3D.GeometryModel3D arrow = CreateModel(mesh, System.Windows.Media.Color.FromRgb(0, 101, 225));
            // The arrow's list index equals its end number, and BeginSculptDrag relies on that
            // when it reads sculptArrows[updater.index].
            this.sculptArrows.Add(arrow);
            group.Children.Add(arrow);
        }
    }

    /// <summary>
    /// Starts a height drag when the point hits a sculpt arrow. A miss returns false, so the caller
    /// can handle the click another way; a hit returns true even when no drag starts.
    /// </summary>
    private bool BeginSculptDrag(System.Windows.Point point)
    {
        SculptMeshUpdater updater = new() { owner = this, index = -1 };
        System.Windows.Media.VisualTreeHelper.HitTest(this.viewport, null, updater.HitTestSculptArrows, new System.Windows.Media.PointHitTestParameters(point));
        if (updater.index < 0)
        {
            return false;
        }
        // ApplyChanges runs before the end height is read into sculptOriginal.
        this.ApplyChanges();
        this.sculptEnd = updater.index;
        this.sculptMouse = point;
        this.sculptOriginal = updater.index == 0 ? this.state.SculptFirstMm : this.state.SculptLastMm;
        Autodesk.Revit.DB.XYZ along = updater.index == 0 ? this.state.SculptPlan.First : this.state.SculptPlan.Last;
        along = new Autodesk.Revit.DB.XYZ(along.X, along.Y, this.sculptOriginal / 304.8);
        // Screen vector covered by one foot of rise at the handle; DragSculpt measures mouse
        // motion along it.
        this.sculptAxis = this.ProjectToScreen(along + Autodesk.Revit.DB.XYZ.BasisZ) - this.ProjectToScreen(along);
        // Below 2 pixels per foot the view looks almost straight along the arrow. The drag is
        // refused with a message, but the click still counts as handled.
        if (this.sculptAxis.Length < 2.0)
        {
            this.message.Text = Localization.Messages.bI();
            return true;
        }
        // Copy of the arrow's vertex positions at drag start.
        this.sculptOriginalMesh = [.. ((System.Windows.Media.Media3D.MeshGeometry3D)this.sculptArrows[updater.index].Geometry).Positions];
        // The meshes to move are collected afresh from every ModelVisual3D in the viewport, each
        // with its start positions and weights.
        this.sculptMovingMeshes.Clear();
        foreach (System.Windows.Media.Media3D.ModelVisual3D visual in this.viewport.Children.OfType<System.Windows.Media.Media3D.ModelVisual3D>())
            updater.UpdateSculptMeshes(visual.Content);
        this.sculptDragging = true;
        // Capturing the mouse keeps move and release events coming to the viewport after the
        // pointer leaves it.
        this.viewport.CaptureMouse();
        return true;
    }

    /// <summary>
    /// Turns mouse motion into a height change by projecting the offset from the drag start onto
    /// sculptAxis, so sideways motion has no effect. With an axis of (0, -40) pixels per foot and a
    /// move of (0, -20), the change is 800 / 1600 = 0.5 ft, which adds 152.4 mm to the start
    /// height. Relies on BeginSculptDrag having set an axis at least 2 pixels long.
    /// </summary>
    private void DragSculpt(System.Windows.Point point)
    {
        var heightChange = System.Windows.Vector.Multiply(point - this.sculptMouse, this.sculptAxis) / this.sculptAxis.LengthSquared;
        var value = this.sculptOriginal + heightChange * 304.8;
        if (this.sculptEnd == 0)
        {
            this.state.SculptFirstMm = value;
        }
        else
        {
            this.state.SculptLastMm = value;
        }
        // Updates the text box for the dragged end; the key must exist in numbers, or the indexer
        // throws.
        this.numbers[this.sculptEnd == 0 ? Localization.Messages.bJ() : Localization.Messages.bi()].Text = this.FormatSculptHeight(value, this.sculptEnd == 1);
        foreach ((System.Windows.Media.Media3D.MeshGeometry3D mesh, System.Windows.Media.Media3D.Point3D[] positions, var weights) in this.sculptMovingMeshes)
        {
            // Each vertex is set from its drag-start position, so changes do not pile up across
            // move events. A weight of 0 leaves a vertex fixed, and a weight of 1 moves it by the
            // full change in feet.
            for (var i = 0; i < positions.Length; i++)
            {
                System.Windows.Media.Media3D.Point3D original = positions[i];
                mesh.Positions[i] = new System.Windows.Media.Media3D.Point3D(original.X, original.Y, original.Z + heightChange * weights[i]);
            }
        }
        this.UpdateSculptHints();
        this.message.Text = Localization.Messages.bj() + this.FormatSculptHeight(value, this.sculptEnd == 1) + Localization.Messages.bK();
    }

    /// <summary>
    /// Ends a drag once; any further call returns at the guard. Mouse capture is released and the
    /// moved meshes are dropped before RebuildScene runs with the heights that DragSculpt wrote
    /// into state.
    /// </summary>
    private void EndSculptDrag()
    {
        if (!this.sculptDragging)
        {
            return;
        }
        this.sculptDragging = false;
        this.viewport.ReleaseMouseCapture();
        this.sculptMovingMeshes.Clear();
        this.RebuildScene();
    }

    /// <summary>
    /// Sets the viewport tooltip from whatever the hint hit test finds at the point; with no hit
    /// the hint stays null and the tooltip is cleared.
    /// </summary>
    private void UpdateViewTooltip(System.Windows.Point point)
    {
        HintHitTester tester = new() { owner = this, hint = null };
        System.Windows.Media.VisualTreeHelper.HitTest(this.viewport, null, tester.HitTestHint, new System.Windows.Media.PointHitTestParameters(point));
        this.viewport.ToolTip = tester.hint;
    }

    /// <summary>
    /// Rounds plan X and Y from feet to hundredths of a millimetre (1 ft = 30480), so points match
    /// by value: X = 1.5 ft gives 45720, and points closer than 0.005 mm share a key. Z is ignored.
    /// </summary>
    private static (long, long) ToGridKey(Autodesk.Revit.DB.XYZ point)
    {
        return ((long)System.Math.Round(point.X * 30480.0), (long)System.Math.Round(point.Y * 30480.0));
    }

    /// <summary>
    /// Refills the offset map from the pending terrain changes. The map is left empty outside the
    /// Bp mode, when there is no terrain element, or when the element's stored grid settings differ
    /// from the current ones.
    /// </summary>
    private void RebuildTerrainPreview()
    {
        this.terrainPreviewDelta.Clear();
        if (this.mode != Localization.Messages.Bp() || this.state.TerrainElement == null || !SlabPlanner.SettingsMatch(SlabPlanner.ReadSettings(this.state.TerrainElement), this.state.Terrain.Grid))
        {
            return;
        }
        foreach ((Autodesk.Revit.DB.XYZ point, var displayZ) in BrushHelpers.CollectHeightChanges(this.state.TerrainElement, this.state.StartPoint, this.state.EndPoint, this.state.Terrain))
        {
            // The offset is the previewed height minus the existing height; a later change with
            // the same key overwrites an earlier one.
            this.terrainPreviewDelta[ToGridKey(point)] = displayZ - point.Z;
        }
    }

    /// <summary>
    /// Lifts a point by the stored offset for its plan key, so an offset of 0.25 ft raises Z = 10.0
    /// to 10.25. Points with no entry, and every point outside the Bp mode, come back unchanged.
    /// </summary>
    private Autodesk.Revit.DB.XYZ ApplyTerrainPreview(Autodesk.Revit.DB.XYZ point)
    {
        return this.mode == Localization.Messages.Bp() && this.terrainPreviewDelta.TryGetValue(ToGridKey(point), out var delta)
            ? point + Autodesk.Revit.DB.XYZ.BasisZ * delta : point;
    }

    private static System.Windows.Media.Media3D.Point3D ToPoint3D(Autodesk.Revit.DB.XYZ point) => new(point.X, point.Y, point.Z);

    /// <summary>
    /// Appends to mesh a box-shaped bar from from to to, with a square cross-section 2 × halfWidth
    /// wide. Indices are offset by the existing vertex count, so many bars can share one mesh.
    /// </summary>
    private static void AddBar(System.Windows.Media.Media3D.MeshGeometry3D mesh, Autodesk.Revit.DB.XYZ from, Autodesk.Revit.DB.XYZ to, double halfWidth)
    {
        Autodesk.Revit.DB.XYZ direction = (to - from).Normalize();
        Autodesk.Revit.DB.XYZ side = direction.CrossProduct(Autodesk.Revit.DB.XYZ.BasisZ);
        // For a vertical bar the cross product with Z is zero, so X serves as the side direction
        // instead.
        if (side.GetLength() < 1e-8)
        {
            side = Autodesk.Revit.DB.XYZ.BasisX;
        }
        side = side.Normalize() * halfWidth;
        // depth is perpendicular to both the bar direction and side, which completes the square
        // cross-section.
        Autodesk.Revit.DB.XYZ depth = direction.CrossProduct(side).Normalize() * halfWidth;
        var start = mesh.Positions.Count;
        // The first four corners ring the from end and the last four ring the to end, in the same
        // order, matching BoxTriangles.
        foreach (Autodesk.Revit.DB.XYZ point in new[] { from - side - depth, from + side - depth, from + side + depth, from - side + depth,
            to - side - depth, to + side - depth, to + side + depth, to - side + depth })
        {
            mesh.Positions.Add(ToPoint3D(point));
        }
        foreach (var index in BoxTriangles)
        {
            mesh.TriangleIndices.Add(start + index);
        }
    }

    /// <summary>
    /// The same diffuse material goes on both faces, so triangles show from either side whatever
    /// their winding.
    /// </summary>
    private static System.Windows.Media.Media3D.GeometryModel3D CreateModel(System.Windows.Media.Media3D.MeshGeometry3D mesh, System.Windows.Media.Color color)
    {
        System.Windows.Media.Media3D.DiffuseMaterial material = new(new System.Windows.Media.SolidColorBrush(color));
        return new System.Windows.Media.Media3D.GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    /// <summary>
    /// Draws the terrain grid into group. It records whether the element's stored settings match
    /// the current ones and takes a grid snapshot, lifting the snapshot's nodes by the pending
    /// offsets. It then adds links, node posts, optional labels, the start marker, pending markers
    /// and the arrow model, and reports node count and steps in the message.
    /// </summary>
    private void BuildGridPreview(System.Windows.Media.Media3D.Model3DGroup group)
    {
        GridOptions grid = SlabPlanner.ReadSettings(this.state.TerrainElement);
        this.gridActive = SlabPlanner.SettingsMatch(grid, this.state.Terrain.Grid);
        this.previewGrid = this.BuildGridSnapshot();
        // Each node point is replaced by its lifted point and written back into the list, so every
        // later drawing step uses lifted positions.
        for (int index = 0; index < this.previewGrid.Nodes.Count; index++)
        {
            GridNode node = this.previewGrid.Nodes[index].Copy();
            node.Point = this.ApplyTerrainPreview(this.previewGrid.Nodes[index].Point);
            this.previewGrid.Nodes[index] = node;
        }
        // Sizes scale with the smaller grid step: steps of 3500 and 2000 give a radius of
        // ToFeet(2000 / 35), about ToFeet(57.1).
        var radius = LandscapeBuilder.ToFeet(System.Math.Min(this.state.Terrain.Grid.StepX, this.state.Terrain.Grid.StepY) / 35.0);
        var lines = new System.Windows.Media.Media3D.MeshGeometry3D();
        foreach ((var from, var to) in this.previewGrid.Links)
        {
            // Link bars are raised by one radius and have a half-width of 0.12 radius, so they sit
            // above the surface.
            AddBar(lines, this.previewGrid.Nodes[from].Point + Autodesk.Revit.DB.XYZ.BasisZ * radius,
                this.previewGrid.Nodes[to].Point + Autodesk.Revit.DB.XYZ.BasisZ * radius, radius * 0.12);
        }
        group.Children.Add(CreateModel(lines, System.Windows.Media.Color.FromRgb(65, 130, 190)));
        var nodes = new System.Windows.Media.Media3D.MeshGeometry3D();
        foreach (GridNode node in this.previewGrid.Nodes)
        {
            // Node posts stand from 0.2 to 2.2 radii above each node.
            AddBar(nodes, node.Point + Autodesk.Revit.DB.XYZ.BasisZ * (radius * 0.2),
                node.Point + Autodesk.Revit.DB.XYZ.BasisZ * (radius * 2.2), radius);
        }
        if (this.state.Terrain.Grid.Labels)
        {
            System.Windows.Media.Media3D.MeshGeometry3D labelMesh = new();
            foreach (GridNode node in this.previewGrid.Nodes)
            {
                foreach ((Autodesk.Revit.DB.XYZ start, Autodesk.Revit.DB.XYZ end) in WireframeText.StrokeSegments(this.doc, node, this.state.Terrain.Grid))
                {
                    AddBar(labelMesh, start, end, radius * 0.09);
                }
            }
            group.Children.Add(CreateModel(labelMesh, System.Windows.Media.Color.FromRgb(25, 70, 120)));
        }
        this.gridNodeModel = CreateModel(nodes, System.Windows.Media.Color.FromRgb(0, 100, 225));
        group.Children.Add(this.gridNodeModel);
        // Only the start point gets a marker, and a null start point is skipped.
        foreach ((Autodesk.Revit.DB.XYZ point, System.Windows.Media.Color color) in new (Autodesk.Revit.DB.XYZ, System.Windows.Media.Color)[]
        {
            (this.state.StartPoint, System.Windows.Media.Colors.OrangeRed),
        })
        {
            if (point == null) continue;
            System.Windows.Media.Media3D.MeshGeometry3D mesh = new();
            // The marker is lifted by the same offsets as the nodes, so it sits on the previewed
            // surface.
            AddBar(mesh, this.ApplyTerrainPreview(point) + Autodesk.Revit.DB.XYZ.BasisZ * (radius * 0.1),
                this.ApplyTerrainPreview(point) + Autodesk.Revit.DB.XYZ.BasisZ * (radius * 3.0), radius * 1.4);
            group.Children.Add(CreateModel(mesh, color));
        }
        // Goldenrod posts mark nodes for which the Pending check returns true. They are taller
        // (2.7 radii) and wider (1.15 radii) than node posts and use the already lifted points.
        foreach (GridNode point in this.previewGrid.Nodes)
        {
            if (!this.state.Terrain.Pending.TryGet(point.Point.X, point.Point.Y, out _))
            {
                continue;
            }
            System.Windows.Media.Media3D.MeshGeometry3D mesh = new();
            AddBar(mesh, point.Point + Autodesk.Revit.DB.XYZ.BasisZ * (radius * 0.1),
                point.Point + Autodesk.Revit.DB.XYZ.BasisZ * (radius * 2.7), radius * 1.15);
            group.Children.Add(CreateModel(mesh, System.Windows.Media.Colors.Goldenrod));
        }
        this.BuildArrowModel(group);
        // The status shows the node count, both grid steps, and one of two texts chosen by whether
        // the stored and current grid settings match.
        this.message.Text = this.previewGrid.Nodes.Count.ToString() + Localization.Messages.bk()
            + this.state.Terrain.Grid.StepX.ToString(Localization.Messages.bL()) + Localization.Messages.bl()
            + this.state.Terrain.Grid.StepY.ToString(Localization.Messages.bL()) + Localization.Messages.bM()
            + (this.gridActive ? Localization.Messages.bN() : Localization.Messages.bm());
    }
}
