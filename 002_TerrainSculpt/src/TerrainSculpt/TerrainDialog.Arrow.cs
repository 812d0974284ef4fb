/*
 * Builds and runs the terrain-shaping dialog: the constructor lays out the options column, a 3D
 * viewport with its rotation slider and message line, and the action buttons, then fills the
 * options for the chosen tool. In the viewport, a click on a grid node snaps the start point to
 * the nearest terrain vertex, and a press on the blue arrow starts a drag. During the drag, cached
 * mesh vertices are offset in place every frame, and StartMm (EndMm for the second arrow) is
 * updated as the mouse moves.
 * Preview solids and the control grid are cached under string keys, so they are rebuilt only when
 * their inputs change. RebuildScene redraws everything from the shared state after each committed
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using App.Railings;
using Autodesk.Revit.DB;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using Point = System.Windows.Point;

namespace TerrainSculpt
{
    internal sealed partial class TerrainDialog : Window
    {
        internal TerrainDialog(Document d, string tool, SculptState value)
        {
            doc = d;
            mode = tool;
            state = value;
            // Normalizing runs before anything below reads the state, so the option panels are
            // built from the corrected values.
            NormalizeState(doc, state);
            profiles = LandscapeBuilder.GetEdgingOptions(d);
            Title = Localization.Messages.bT();
            // The size is the work area less a 30-pixel margin, capped at 1400 by 900; on small
            // screens the MinWidth and MinHeight below win over this.
            Width = Math.Min(1400, SystemParameters.WorkArea.Width - 30);
            Height = Math.Min(900, SystemParameters.WorkArea.Height - 30);
            MinWidth = 1000;
            MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;
            FontFamily = new FontFamily(Localization.Messages.aH());
            FontSize = 13;
            Foreground = new SolidColorBrush(Color.FromRgb(32, 36, 42));
            ApplyStyles();
            // Any implicit TextBox and ComboBox styles at window level are removed before the
            // shared styles are merged in.
            Resources.Remove(typeof(TextBox));
            Resources.Remove(typeof(ComboBox));
            WpfControls.MergeStyles(this);
            Icon = WpfControls.LoadIcon(Localization.Messages.bt(), 32);

            // In a DockPanel the last child fills the remaining space, so the title, tool tabs and
            // bottom bar are added before the body grid.
            var root = new DockPanel { Background = Brushes.White, Margin = new Thickness(22, 8, 22, 14) };
            Content = new Border { BorderBrush = WpfControls.Blue, BorderThickness = new Thickness(2), Child = root };

            var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            title.Children.Add(WpfControls.CreateIconImage(Localization.Messages.bt(), 34));
            title.Children.Add(new TextBlock { Text = Localization.Messages.bU(), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);

            var toolTabs = WpfControls.BuildChoicePanel(tool, this.CompleteDialog);
            DockPanel.SetDock(toolTabs, Dock.Top);
            root.Children.Add(toolTabs);

            // The bottom bar holds the action buttons on the right and the support link in the
            // remaining space.
            var bottom = new Border { BorderBrush = WpfControls.Line, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            var bottomBar = new DockPanel();
            bottom.Child = bottomBar;
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(actions, Dock.Right);
            bottomBar.Children.Add(actions);
            var diagnostic = new Button { Content = Localization.Messages.bu(), Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 8, 0) };
            diagnostic.Click += this.OnOkClick;
            actions.Children.Add(diagnostic);
            actions.Children.Add(CreateActionButton(Localization.Messages.aJ(), Localization.Messages.bs()));
            // The label of this primary button depends on which tool opened the dialog; its result
            // value is the same for every tool.
            actions.Children.Add(CreateActionButton(tool == Localization.Messages.Bp() ? Localization.Messages.bW() : tool == Localization.Messages.BQ() ? Localization.Messages.bv() : Localization.Messages.bV(), Localization.Messages.bw(), true));
            bottomBar.Children.Add(WpfControls.BuildSupportLink());

            var body = new Grid();
            // Three columns: a fixed 370-pixel options column, a 20-pixel gap with a divider line,
            // and the viewport taking the rest.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(body);
            body.Children.Add(new ScrollViewer { Content = options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 15, 0) });
            var frameDivider = new Border { BorderBrush = WpfControls.Line, BorderThickness = new Thickness(1, 0, 0, 0) };
            Grid.SetColumn(frameDivider, 1);
            body.Children.Add(frameDivider);
            var view = new DockPanel();
            Grid.SetColumn(view, 2);
            body.Children.Add(view);
            message.Foreground = Brushes.SlateGray;
            message.FontSize = 11;
            message.Margin = new Thickness(0, 8, 0, 0);
            // The message line and the control row are docked to the bottom before the viewport
            // border is added, so the viewport fills what is left.
            DockPanel.SetDock(message, Dock.Bottom);
            view.Children.Add(message);
            var controls = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var reset = new Button { Content = Localization.Messages.bX(), Padding = new Thickness(9, 4, 9, 4) };
            reset.Click += this.OnResetViewClick;
            DockPanel.SetDock(reset, Dock.Right);
            controls.Children.Add(reset);
            var rotation = new Slider { Minimum = 0, Maximum = 360, Value = Yaw, Margin = new Thickness(4, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = Localization.Messages.bx() };
            // Dragging the slider overwrites Yaw and redraws the whole scene on every value
            // change.
            rotation.ValueChanged += (s, c) => { Yaw = c.NewValue; RebuildScene(); };
            controls.Children.Add(rotation);
            DockPanel.SetDock(controls, Dock.Bottom);
            view.Children.Add(controls);

            WireViewportEvents();
            viewport.ToolTip = Localization.Messages.bY();
            view.Children.Add(new Border { Child = viewport, Background = Brushes.White, ClipToBounds = true });
            // Exactly one options panel is built, chosen by the tool string; any tool not listed
            // gets the terrain panel.
            if (tool == Localization.Messages.BQ()) BuildSculptPanel();
            else if (tool == Localization.Messages.BU()) BuildWallOptions();
            else if (tool == Localization.Messages.by()) BuildRailPanel();
            else if (tool == Localization.Messages.By()) BuildKerbPanel();
            else if (tool == Localization.Messages.ba()) BuildCapPanel();
            else BuildTerrainPanel();
            BuildOptionPanels(root, body);
            Loaded += this.OnCancelClick;
        }

        /// <summary>
        /// Creates a footer button whose click completes the dialog with the given result string;
        /// primary buttons are drawn blue with white text.
        /// </summary>
        Button CreateActionButton(string t, string result, bool primary = false)
        {
            var b = new Button
            {
                Content = t,
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 3, 8, 3),
                Background = primary ? WpfControls.Blue : Brushes.White,
                Foreground = primary ? Brushes.White : Brushes.Black,
                BorderBrush = Brushes.LightGray
            };
            // Only these three result values register as commit buttons: they carry the result in
            // Tag and start enabled or disabled according to IsActionAvailable.
            if (result == Localization.Messages.bw() || result == Localization.Messages.bZ() || result == Localization.Messages.bz())
            {
                b.Tag = result;
                b.IsEnabled = IsActionAvailable(result);
                commitButtons.Add(b);
            }
            b.Click += (s, e) => CompleteDialog(result);
            return b;
        }



        /// <summary>
        /// Handles a click on the node grid; it returns true whenever the click was consumed, even
        /// if the grid is inactive.
        /// </summary>
        private bool SelectPreviewNodeAt(Point position)
        {
            if (gridNodeModel == null || previewGrid == null) return false;
            var index = -1;
            VisualTreeHelper.HitTest(viewport, null, result =>
            {
                if (result is RayMeshGeometry3DHitTestResult rayHit && ReferenceEquals(rayHit.ModelHit, gridNodeModel))
                {
                    // The ray hit gives a model point, so the node shown closest to it (by squared
                    // 3D distance) is taken as the clicked node.
                    index = previewGrid.Nodes
                        .Select((node, i) => (Distance: (ToPoint3D(node.Point) - rayHit.PointHit).LengthSquared, Index: i))
                        .OrderBy(candidate => candidate.Distance)
                        .Select(candidate => candidate.Index)
                        .DefaultIfEmpty(-1)
                        .First();
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(position));
            if (index < 0 || index >= previewGrid.Nodes.Count) return false;
            // With the grid inactive the click is still consumed, but only a hint is shown.
            if (!gridActive) { message.Text = Localization.Messages.bn(); return true; }
            ApplyChanges();

            // Heights pending for the previous start point are written into the state before the
            // start point moves.
            if (state.StartPoint != null) BrushHelpers.ApplyPendingHeights(state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain);
            var shown = previewGrid.Nodes[index].Point;
            // The shown node is snapped to the nearest real terrain vertex by XY distance only, so
            // Z differences don't affect the choice.
            var hit = BrushHelpers.GetVertices(BrushHelpers.GetShapeEditor(state.TerrainElement)).OrderBy(v => Math.Pow(v.Position.X - shown.X, 2) + Math.Pow(v.Position.Y - shown.Y, 2)).First().Position;
            state.StartPoint = hit;
            // A pending elevation at that vertex wins over its stored Z; the value in feet becomes
            // millimetres, e.g. 2.5 ft × 304.8 = 762 mm.
            state.Terrain.StartMm = (state.Terrain.Pending.TryGet(hit.X, hit.Y, out var elevation) ? elevation : hit.Z) * 304.8;
            numbers[Localization.Messages.bO()].Text = FormatMm(state.Terrain.StartMm, null);
            RebuildScene();
            // The node id is prefixed to whatever message RebuildScene left, rather than replacing
            // it.
            message.Text = Localization.Messages.bo() + previewGrid.Nodes[index].Id + Localization.Messages.bP() + message.Text;
            return true;
        }

        // scratch node positions the window may shift — the doc stays untouched
        ControlGrid BuildGridSnapshot()
        {
            // Cache key built from the five grid settings; changing any of them forces the grid to
            // be read or planned again.
            var rotationKey = state.Terrain.Grid.StepX + Localization.Messages.at() + state.Terrain.Grid.StepY + Localization.Messages.at() + state.Terrain.Grid.Rotation + Localization.Messages.at() + state.Terrain.Grid.OffsetX + Localization.Messages.at() + state.Terrain.Grid.OffsetY;
            if (cachedTerrainGrid == null || cachedTerrainGridKey != rotationKey)
            {
                // Counts how often the grid is actually read or built, as opposed to served from
                // the cache.
                GridSnapshotReads++;
                // Reuse the stored grid only while its settings still match.
                cachedTerrainGrid = SlabPlanner.SettingsMatch(SlabPlanner.ReadSettings(state.TerrainElement), state.Terrain.Grid) ? SlabPlanner.LoadPlan(state.TerrainElement) : SlabPlanner.BuildPlan(state.TerrainElement, state.Terrain.Grid);
                cachedTerrainGridKey = rotationKey;
            }
            // Each call returns fresh node copies with new XYZ points, so moving nodes in the
            // preview never touches the cached grid.
            var nodes = cachedTerrainGrid.Nodes.Select(node => new GridNode
            {
                Id = node.Id,
                Point = new XYZ(node.Point.X, node.Point.Y, node.Point.Z),
                OriginalZ = node.OriginalZ
            }).ToList();
            return new ControlGrid { Nodes = nodes, Links = cachedTerrainGrid.Links };
        }

        // native solids are reusable, while overlay solids change with each preview edit
        List<Solid> GetTerrainSolids()
        {
            // The element's own solids are cloned once and then kept for the life of the window.
            if (nativeTerrainSolids == null)
            {
                nativeTerrainSolids = SolidExtractor.CollectSolids(state.TerrainElement.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })).Select(solid => SolidUtils.Clone(solid)).ToList();
            }
            // With no pending height changes, the unmodified solids are enough and no preview
            // geometry is built.
            if (BrushHelpers.CollectHeightChanges(state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain).Count == 0) return nativeTerrainSolids;
            // repeated isolation redraws reuse the overlay until a control changes
            var key = state.Terrain.Pending.Version + Localization.Messages.at() + state.StartPoint + Localization.Messages.at() + state.EndPoint + Localization.Messages.at() + state.Terrain.StartMm + Localization.Messages.at() + state.Terrain.EndMm + Localization.Messages.at() + state.Terrain.TwoPoints + Localization.Messages.at() + state.Terrain.Smooth + Localization.Messages.at() + state.Terrain.CorridorMm + Localization.Messages.at() + state.Terrain.PreserveBoundary + Localization.Messages.at() + state.Terrain.BrushEdit + Localization.Messages.at() + state.Terrain.BrushControl2 + Localization.Messages.at() + state.Terrain.BrushNeighbours + Localization.Messages.at() + state.Terrain.BrushRadiusMm;
            // The key joins every input that affects the preview, so a redraw with unchanged
            // inputs reuses the previous solids.
            if (pendingTerrainKey != key)
            {
                pendingTerrainSolids = BrushHelpers.PreviewSolids(doc, state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain);
                pendingTerrainKey = key;
            }
            return pendingTerrainSolids;
        }

        bool ArrowSecond => false;
        XYZ ArrowPoint => ArrowSecond ? state.EndPoint : state.StartPoint;


        /// <summary>
        /// Adds a raise button and a lower button that move the start height by plus or minus 10
        /// mm.
        /// </summary>
        void BuildStepButtons()
        {
            var pair = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var item in new[] { (Localization.Messages.bp(), 1), (Localization.Messages.bQ(), -1) })
            {
                var b = new Button { Content = item.Item1, Margin = new Thickness(0, 5, 8, 5), Padding = new Thickness(16, 6, 16, 6) };
                // ApplyChanges runs first and brush mode is set next, so the 10 mm step is added
                // to the StartMm held after both calls.
                b.Click += (sender, args) => { ApplyChanges(); EnterBrushMode(); SetStartMm(state.Terrain.StartMm + item.Item2 * 10); RebuildScene(); };
                pair.Children.Add(b);
            }
            options.Children.Add(pair);
        }

        // any edit-brush arrow enables the brush
        void EnterBrushMode()
        {
            state.Terrain.BrushEdit = true;
            // The second control flag follows ArrowSecond, and two-point mode is switched off, so
            // the edit is driven by a single point.
            state.Terrain.BrushControl2 = ArrowSecond;
            state.Terrain.TwoPoints = false;
        }

        void SetStartMm(double mm)
        {
            state.Terrain.StartMm = mm;
            // The text box is updated along with the state, so later reads of the box agree with
            // the value set in code.
            numbers[Localization.Messages.bO()].Text = FormatMm(mm, null);
        }

        // An up-pointing indicator above the selected grid point.
        void BuildArrowModel(Model3DGroup group)
        {
            terrainArrow = null;
            if (!gridActive || ArrowPoint == null) return;
            var target = ApplyTerrainPreview(ArrowPoint);
            var bounds = state.TerrainElement.get_BoundingBox(null);
            // The arrow size is the larger of 350 mm and 8% of the terrain's wider plan extent;
            // for a 100 by 60 ft site, that is 8 ft, with a shaft width of 0.28 ft.
            var scale = Math.Max(LandscapeBuilder.ToFeet(350), Math.Max(bounds.Max.X - bounds.Min.X, bounds.Max.Y - bounds.Min.Y) * 0.08);
            var width = scale * 0.035;
            var arrowGeometry = new MeshGeometry3D();
            // The shaft runs from 4% to 72% of the arrow size above the preview surface, so it
            // overlaps the head base set at 68%.
            AddBar(arrowGeometry, target + XYZ.BasisZ * (scale * 0.04),
                target + XYZ.BasisZ * (scale * 0.72), width);
            // The bar has already added vertices, so the head's indices are offset by the current
            // count.
            var original = arrowGeometry.Positions.Count;
            // square-based head with its tip pointing up
            foreach (var corner in new[]
            {
                target + new XYZ(-width * 3, -width * 3, scale * 0.68),
                target + new XYZ(width * 3, -width * 3, scale * 0.68),
                target + new XYZ(width * 3, width * 3, scale * 0.68),
                target + new XYZ(-width * 3, width * 3, scale * 0.68),
                target + XYZ.BasisZ * scale
            })
                arrowGeometry.Positions.Add(ToPoint3D(corner));
            // Four side faces meet at the tip (vertex 4), and the last two triangles close the
            // square base.
            foreach (var index in new[] { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4, 0, 3, 2, 0, 2, 1 })
                arrowGeometry.TriangleIndices.Add(original + index);
            terrainArrow = CreateModel(arrowGeometry, Color.FromRgb(0, 100, 225));
            group.Children.Add(terrainArrow);
        }

        // project a model point straight to viewport pixels
        Point ProjectToScreen(XYZ point)
        {
            var camera = (PerspectiveCamera)viewport.Camera;
            var forward = (Vector3D)camera.LookDirection; forward.Normalize();
            var right = Vector3D.CrossProduct(forward, (Vector3D)camera.UpDirection); right.Normalize();
            var up = Vector3D.CrossProduct(right, forward); up.Normalize();
            var relative = (Vector3D)ToPoint3D(point) - (Vector3D)camera.Position;
            var depth = Vector3D.DotProduct(relative, forward);
            // Pixels per foot at that depth: with a 45° field of view, an 800-pixel width and a
            // depth of 10 ft, 800 / (2 × tan 22.5° × 10) ≈ 96.6. Depth is clamped to 0.001 to
            // avoid division by zero.
            var scale = viewport.ActualWidth / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360) * Math.Max(0.001, depth));
            return new Point(viewport.ActualWidth / 2 + Vector3D.DotProduct(relative, right) * scale,
                             viewport.ActualHeight / 2 - Vector3D.DotProduct(relative, up) * scale);
        }

        // press inside the arrow's body: map the screen axis to a model offset
        // and start following the mouse
        bool TryBeginArrowDrag(Point position)
        {
            // Returns true when the press lands on the arrow, even if the drag then fails to
            // start, so the caller does not treat it as a view rotation.
            if (terrainArrow == null) return false;
            var hitArrow = false;
            VisualTreeHelper.HitTest(viewport, null, result =>
            {
                if (result is RayHitTestResult rayHit && ReferenceEquals(rayHit.ModelHit, terrainArrow)) { hitArrow = true; return HitTestResultBehavior.Stop; }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(position));
            if (!hitArrow) return false;
            try
            {
                ApplyChanges();
                EnterBrushMode();
                arrowSecond = ArrowSecond;
                arrowAnchor = ArrowPoint;
                arrowMouseStart = position;
                // Both the start and current values begin at the stored height, so a press with no
                // movement changes nothing.
                arrowStartMm = arrowCurrentMm = arrowSecond ? state.Terrain.EndMm : state.Terrain.StartMm;
                var shaft = ApplyTerrainPreview(arrowAnchor);
                // The screen axis is the on-screen image of one foot straight up at the arrow, so
                // mouse movement along it maps to feet of height.
                arrowScreenAxis = ProjectToScreen(shaft + XYZ.BasisZ) - ProjectToScreen(shaft);
                // When viewed nearly straight down, the axis is under 2 pixels long and would blow
                // up the division later, so no drag starts.
                if (arrowScreenAxis.Length < 2) { message.Text = Localization.Messages.bq(); return true; }
                // confirmed or outside-boundary points stay fixed unless switched off
                brushBoundary = state.Terrain.PreserveBoundary
                    ? BrushHelpers.GetVertices(BrushHelpers.GetShapeEditor(state.TerrainElement)).Where(v => v.IsSetAsInputPoint).Select(v => ((long)Math.Round(v.Position.X * 30480), (long)Math.Round(v.Position.Y * 30480))).ToHashSet()
                    : new HashSet<(long, long)>();

                // Every mesh in every visual is snapshotted, so each frame can recompute positions
                // from the originals instead of adding up offsets.
                arrowMeshes.Clear();
                foreach (var mesh in viewport.Children.OfType<ModelVisual3D>()) CollectArrowMeshes(mesh.Content);
                arrowDragging = true;
                viewport.CaptureMouse();
                return true;
            }
            catch (Exception ex) { message.Text = ex.Message; return true; }

            void CollectArrowMeshes(Model3D model)
            {
                if (model is Model3DGroup group)
                {
                    foreach (var child in group.Children) CollectArrowMeshes(child);
                }
                else if (model is GeometryModel3D geometry && geometry.Geometry is MeshGeometry3D mesh)
                {
                    arrowMeshes.Add((mesh, mesh.Positions.ToArray()));
                }
            }
        }

        /// <summary>
        /// Moves the preview meshes to follow the mouse, throttled to about one update every 33 ms
        /// unless force is set.
        /// </summary>
        void UpdateArrowDrag(Point position, bool force = false)
        {
            var now = Environment.TickCount64;
            if (!force && now - arrowLastFrame < 33) return;
            arrowLastFrame = now;
            // The mouse offset is projected onto the screen axis; with an axis of (0, -40) and a
            // move of (0, -20), dot = 800 / 1600 = 0.5 ft, which adds 152.4 mm.
            var dot = Vector.Multiply(position - arrowMouseStart, arrowScreenAxis) / arrowScreenAxis.LengthSquared;
            // The result is rounded to 0.1 mm, and the vertex offset below uses the rounded value.
            arrowCurrentMm = Math.Round(arrowStartMm + dot * 304.8, 1);
            var amount = LandscapeBuilder.ToFeet(arrowCurrentMm - arrowStartMm);
            var radius = LandscapeBuilder.ToFeet(state.Terrain.BrushRadiusMm);
            foreach (var item in arrowMeshes)
            {
                var highlight = ReferenceEquals(item.Mesh, terrainArrow?.Geometry);
                for (var index = 0; index < item.Original.Length; index++)
                {
                    var point = item.Original[index];
                    var distance = Math.Sqrt(Math.Pow(point.X - arrowAnchor.X, 2) + Math.Pow(point.Y - arrowAnchor.Y, 2));
                    // The arrow's own mesh moves by the full amount; other vertices get the brush
                    // falloff when neighbours are on, or else move fully only within 2 ft of the
                    // anchor.
                    var weight = highlight ? 1 : state.Terrain.BrushNeighbours ? BrushHelpers.ComputeBrushWeight(distance, radius) : distance < LandscapeBuilder.ToFeet(2) ? 1 : 0;
                    // Pinned boundary vertices stay put unless they lie within 2 ft of the anchor.
                    if (!highlight && distance > LandscapeBuilder.ToFeet(2) && brushBoundary.Contains(((long)Math.Round(point.X * 30480), (long)Math.Round(point.Y * 30480)))) weight = 0;
                    item.Mesh.Positions[index] = new Point3D(point.X, point.Y, point.Z + amount * weight);
                }
            }
            // The state (and for the start, its text box) holds the live value, so ending the drag
            // needs no further write.
            if (arrowSecond) state.Terrain.EndMm = arrowCurrentMm; else SetStartMm(arrowCurrentMm);
            message.Text = Localization.Messages.bR() + FormatMm(arrowCurrentMm, null) + Localization.Messages.br() + state.Terrain.Grid.Reference + Localization.Messages.bS();
        }

        void EndArrowDrag()
        {
            // Ignores a mouse release when no drag is active.
            if (!arrowDragging) return;
            arrowDragging = false;
            viewport.ReleaseMouseCapture();
            // The snapshots are dropped and the scene is rebuilt from the state, which replaces
            // the temporary vertex moves.
            arrowMeshes.Clear();
            RebuildScene();
        }
    }
}
