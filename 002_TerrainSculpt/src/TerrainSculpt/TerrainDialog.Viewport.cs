/*
 * Builds the wall and kerb option panels into the options container and later copies the controls'
 * values back into the shared state, so each Read method must run after its Build method has
 * created the sliders and keyed rows it reads. It also adds preview geometry to a Model3DGroup:
 * grade markers with camera-facing text labels, grid links and node handles. NormalizeState
 * reconciles live Revit objects in a SculptState with their stored ids and coordinates. The
 * viewport mouse handlers share the orbiting, panning and drag flags and the yaw, pitch, zoom and
 * centre fields, which UpdateCamera turns into a camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using App.Railings;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;

namespace TerrainSculpt
{
    internal sealed partial class TerrainDialog : System.Windows.Window
    {
        /// <summary>
        /// Rows are added to options in display order. The label text passed as each row's first
        /// argument is also its lookup key, so ReadWallOptions must use the same Messages calls.
        /// </summary>
        private void BuildWallOptions()
        {
            WallOffsetSettings wall = state.NewWall;
            options.Children.Add(CreateActionButton(Localization.Messages.Bu(), Localization.Messages.eb(), false));
            options.Children.Add(CreateActionButton(Localization.Messages.BV(), Localization.Messages.eC(), false));
            AddSectionHeader(Localization.Messages.ec());
            options.Children.Add(CreateActionButton(Localization.Messages.Bv(), Localization.Messages.eD(), false));
            // Falls back to a placeholder message when no terrain element is picked yet.
            AddHint(state.TerrainElement == null ? Localization.Messages.ed() : state.TerrainElement.Name);
            AddChoiceRow(Localization.Messages.co(), Localization.Messages.cP(),
                new object[] { Localization.Messages.cR(), Localization.Messages.cp(), Localization.Messages.cQ(), Localization.Messages.cq() },
                state.Kerb.Source);
            options.Children.Add(CreateActionButton(Localization.Messages.BW(), Localization.Messages.Cd(), false));
            // The path count is concatenated directly in front of the message text.
            AddHint(state.Paths.Count + Localization.Messages.Dq());
            // Each type is fetched again from the document so that only basic walls are offered;
            // WallKind.Curtain and WallKind.Stacked types are dropped.
            var types = LoadElementTypes<WallType>().Where(t => doc.GetElement(t.Id) is WallType wallType && wallType.Kind == WallKind.Basic).ToList();
            // An unset wall type defaults to the first basic type, so the choice row opens with a
            // valid selection. With no basic types the id stays invalid and nothing is
            // preselected.
            if (wall.WallType == ElementId.InvalidElementId && types.Count > 0)
            {
                wall.WallType = types[0].Id;
            }
            AddChoiceRow(Localization.Messages.eE(), Localization.Messages.ee(), types.Cast<object>(), types.FirstOrDefault(t => t.Id == wall.WallType));
            AddNumberRow(Localization.Messages.eF(), Localization.Messages.ef(), wall.AboveMm);
            AddNumberRow(Localization.Messages.eG(), Localization.Messages.eg(), wall.BelowMm);
            options.Children.Add(CreateActionButton(Localization.Messages.Bw(), Localization.Messages.eH(), false));
            options.Children.Add(CreateActionButton(Localization.Messages.eh(), Localization.Messages.eI(), false));
            AddHint(Localization.Messages.ei());
            AddCheckRow(Localization.Messages.eJ(), Localization.Messages.ej(), wall.Limited);
            wallTopSlope = new RangeSlider(Localization.Messages.eK(), wall.TopMinimum, wall.TopMaximum);
            wallBottomSlope = new RangeSlider(Localization.Messages.ek(), wall.BottomMinimum, wall.BottomMaximum);
            // Moving either slider rebuilds the preview at once, without waiting for the read
            // pass.
            wallTopSlope.Changed += RebuildScene;
            wallBottomSlope.Changed += RebuildScene;
            options.Children.Add(wallTopSlope);
            options.Children.Add(wallBottomSlope);
            AddNumberRow(Localization.Messages.eL(), Localization.Messages.el(), wall.DepartureMm);
            AddHint(Localization.Messages.eM());
        }
        /// <summary>
        /// Copies every wall control back into state.NewWall and the kerb source. It relies on the
        /// rows and sliders that BuildWallOptions created.
        /// </summary>
        private void ReadWallOptions()
        {
            WallOffsetSettings wall = state.NewWall;
            state.Kerb.Source = (string)choices[Localization.Messages.co()].SelectedItem;
            wall.WallType = ReadProfileId(Localization.Messages.eE());
            wall.AboveMm = ReadNumber(Localization.Messages.eF());
            wall.BelowMm = ReadNumber(Localization.Messages.eG());
            wall.DepartureMm = ReadNumber(Localization.Messages.eL());
            wall.Limited = ReadCheck(Localization.Messages.eJ());
            // The slope sliders are enabled only while the limit checkbox is ticked. Their values
            // are still committed and stored either way.
            wallTopSlope.IsEnabled = wallBottomSlope.IsEnabled = wall.Limited;
            // CommitEdits returns a pair: Item1 is stored as the minimum and Item2 as the maximum.
            var top = wallTopSlope.CommitEdits();
            var bottom = wallBottomSlope.CommitEdits();
            wall.TopMinimum = top.Item1;
            wall.TopMaximum = top.Item2;
            wall.BottomMinimum = bottom.Item1;
            wall.BottomMaximum = bottom.Item2;
        }
        private void BuildKerbOptions()
        {
            AddCheckRow(Localization.Messages.em(), Localization.Messages.eN(), state.Kerb.ControlledSlope);
            // The slider starts from the stored kerb slope range and rebuilds the scene whenever
            // it changes.
            kerbSlope = new RangeSlider(Localization.Messages.en(), state.Kerb.MinimumSlope, state.Kerb.MaximumSlope);
            kerbSlope.Changed += RebuildScene;
            options.Children.Add(kerbSlope);
            AddNumberRow(Localization.Messages.eO(), Localization.Messages.eo(), state.Kerb.DepartureMm);
            options.Children.Add(CreateActionButton(Localization.Messages.Bw(), Localization.Messages.eP(), false));
            AddHint(Localization.Messages.ep());
        }
        /// <summary>
        /// Mirrors BuildKerbOptions by reading the same label keys. kerbSlope must already exist,
        /// so BuildKerbOptions has to run first.
        /// </summary>
        private void ReadKerbOptions()
        {
            state.Kerb.ControlledSlope = ReadCheck(Localization.Messages.em());
            kerbSlope.IsEnabled = state.Kerb.ControlledSlope;
            var range = kerbSlope.CommitEdits();
            state.Kerb.MinimumSlope = range.Item1;
            state.Kerb.MaximumSlope = range.Item2;
            state.Kerb.DepartureMm = ReadNumber(Localization.Messages.eO());
        }
        /// <summary>
        /// Adds one marker and one text label for the first ground point and one for the last. Each
        /// label quad is recorded in gradeLetters so that UpdateLetterOrientation can later place
        /// its corners.
        /// </summary>
        private void AddGradeLetters(System.Windows.Media.Media3D.Model3DGroup group, TerrainProfile ramp)
        {
            // Clearing first drops quads from an earlier build, so only the current group's labels
            // are repositioned.
            gradeLetters.Clear();
            // The index array is {0, Count-1}. With five ground points the markers go at indices 0
            // and 4. With one point both markers sit at index 0.
            foreach (int i in new[] { 0, ramp.Ground.Count - 1 })
            {
                XYZ p = ramp.Ground[i];
                // Keeps the plan position of the ground point and takes its height from the
                // matching Top value.
                p = new XYZ(p.X, p.Y, ramp.Top[i]);
                double radius = LandscapeBuilder.ToFeet(60d);
                var mesh = new System.Windows.Media.Media3D.MeshGeometry3D();
                // The marker is a vertical bar centred on the point, extending one radius above
                // and one below it.
                AddBar(mesh, p - XYZ.BasisZ * radius, p + XYZ.BasisZ * radius, radius);
                // The first marker is goldenrod and the last is dodger blue, matching the two
                // label texts chosen below.
                group.Children.Add(CreateModel(mesh, i == 0 ? MediaColors.Goldenrod : MediaColors.DodgerBlue));
                var visual = new System.Windows.Media.DrawingVisual();
                using (var drawing = visual.RenderOpen())
                {
                    drawing.DrawRoundedRectangle(MediaBrushes.White, null, new System.Windows.Rect(0, 0, 120, 64), 5, 5);
                    drawing.DrawText(new System.Windows.Media.FormattedText(i == 0 ? Localization.Messages.eq() : Localization.Messages.eQ(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(Localization.Messages.aH()), 19,
                        MediaBrushes.DarkBlue, 1), new System.Windows.Point(7, 20));
                }
                // The 120 × 64 pixel bitmap matches the rounded rectangle drawn above.
                // UpdateLetterOrientation reuses that 64/120 ratio for the quad height.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(120, 64, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var material = new System.Windows.Media.Media3D.EmissiveMaterial(new System.Windows.Media.ImageBrush(bitmap));
                // All four positions start at the origin. They are placeholders until
                // UpdateLetterOrientation computes the real corners.
                var plane = new System.Windows.Media.Media3D.MeshGeometry3D
                {
                    Positions = new System.Windows.Media.Media3D.Point3DCollection { new(), new(), new(), new() },
                    TextureCoordinates = new System.Windows.Media.PointCollection { new(0, 1), new(1, 1), new(1, 0), new(0, 0) },
                    TriangleIndices = new System.Windows.Media.Int32Collection { 0, 1, 2, 0, 2, 3 }
                };
                // Using the same material on the back face keeps the label visible from either
                // side of the quad.
                group.Children.Add(new System.Windows.Media.Media3D.GeometryModel3D(plane, material) { BackMaterial = material });
                // Each entry stores the quad, a centre lifted ToFeet(200) above the marker, and a
                // width. The width is the larger of ToFeet(300) and 4% of the last station, so
                // longer profiles get wider labels.
                gradeLetters.Add((plane, p + XYZ.BasisZ * LandscapeBuilder.ToFeet(200d), Math.Max(LandscapeBuilder.ToFeet(300d), ramp.Stations[ramp.Stations.Count - 1] * .04)));
            }
        }
        /// <summary>
        /// Turns every stored label quad to face the camera by rebuilding its corners in the
        /// camera's screen plane. It does nothing unless the viewport uses a perspective camera.
        /// </summary>
        private void UpdateLetterOrientation()
        {
            if (!(viewport.Camera is System.Windows.Media.Media3D.PerspectiveCamera camera))
            {
                return;
            }
            System.Windows.Media.Media3D.Vector3D look = camera.LookDirection;
            look.Normalize();
            // Crossing look with up gives the screen's right axis. Crossing right back with look
            // gives an up axis that is exactly perpendicular to the view, even when the camera's
            // UpDirection is not.
            System.Windows.Media.Media3D.Vector3D right = System.Windows.Media.Media3D.Vector3D.CrossProduct(look, camera.UpDirection);
            right.Normalize();
            System.Windows.Media.Media3D.Vector3D upward = System.Windows.Media.Media3D.Vector3D.CrossProduct(right, look);
            upward.Normalize();
            foreach (var letter in gradeLetters)
            {
                var point = new System.Windows.Media.Media3D.Point3D(letter.Item2.X, letter.Item2.Y, letter.Item2.Z);
                // The height keeps the bitmap's aspect ratio. For example, a width of 1.2 gives a
                // height of 1.2 × 64 / 120 = 0.64.
                double w = letter.Item3, h = w * 64 / 120;
                // The corners run bottom-left, bottom-right, top-right, top-left, matching the
                // texture coordinates set in AddGradeLetters.
                letter.Item1.Positions[0] = point - right * w / 2 - upward * h / 2;
                letter.Item1.Positions[1] = point + right * w / 2 - upward * h / 2;
                letter.Item1.Positions[2] = point + right * w / 2 + upward * h / 2;
                letter.Item1.Positions[3] = point - right * w / 2 + upward * h / 2;
            }
        }
        private void AddTerrainGeometry(System.Windows.Media.Media3D.Model3DGroup group)
        {
            // When mode equals Messages.BU() the terrain element is drawn, otherwise the kerb host
            // is. A missing element adds nothing.
            var element = mode == Localization.Messages.BU() ? state.TerrainElement : doc.GetElement(state.KerbHost);
            if (element == null)
            {
                return;
            }
            // In any other mode the element is drawn as a control grid, and no solid surfaces are
            // added.
            if (mode != Localization.Messages.BU())
            {
                AddKerbGeometry(group, element);
                return;
            }
            double opacity = mode == Localization.Messages.BU() ? 1 - state.NewWall.TerrainTransparency / 100.0 : .35;
            // Every fine-detail solid of the element is passed to SurfaceRenderer with a face
            // filter that accepts all faces.
            SurfaceRenderer.Add(group, EnumerateSolids(element.get_Geometry(new Autodesk.Revit.DB.Options { DetailLevel = ViewDetailLevel.Fine })), doc, element, f => true, null, opacity);
        }
        /// <summary>
        /// Draws the element's control grid as three batched meshes: one for links, one for node
        /// handles and one for stroke segments. Each mesh becomes a single coloured model.
        /// </summary>
        private void AddKerbGeometry(System.Windows.Media.Media3D.Model3DGroup group, Autodesk.Revit.DB.Element element)
        {
            // Stored grid settings are used when present, otherwise default GridOptions.
            GridOptions surface = SlabPlanner.ReadSettings(element) ?? new GridOptions();
            ControlGrid mesh = SlabPlanner.BuildPlan(element, surface);
            // Bar thickness scales with the finer grid step. For example, steps of 3500 and 1750
            // give ToFeet(1750 / 350) = ToFeet(5).
            double thickness = LandscapeBuilder.ToFeet(Math.Min(surface.StepX, surface.StepY) / 350d);
            var links = new System.Windows.Media.Media3D.MeshGeometry3D();
            foreach ((int start, int end) in mesh.Links)
            {
                XYZ a = mesh.Nodes[start].Point;
                XYZ b = mesh.Nodes[end].Point;
                // Links whose ends coincide within 1e-8 are skipped, so no bar is built for a
                // zero-length segment.
                if (a.DistanceTo(b) > 1e-8)
                {
                    AddBar(links, a, b, thickness);
                }
            }
            group.Children.Add(CreateModel(links, MediaColors.DodgerBlue));
            var handles = new System.Windows.Media.Media3D.MeshGeometry3D();
            var links2 = new System.Windows.Media.Media3D.MeshGeometry3D();
            foreach (GridNode node in mesh.Nodes)
            {
                // Each handle is a short upright bar three thicknesses tall and 1.8 thicknesses
                // wide, standing on its node.
                AddBar(handles, node.Point, node.Point + XYZ.BasisZ * thickness * 3, thickness * 1.8);
                foreach ((XYZ a, XYZ b) in WireframeText.StrokeSegments(doc, node, surface))
                {
                    if (a.DistanceTo(b) > 1e-8)
                    {
                        AddBar(links2, a, b, thickness * .7);
                    }
                }
            }
            group.Children.Add(CreateModel(handles, MediaColors.DodgerBlue));
            group.Children.Add(CreateModel(links2, MediaColors.RoyalBlue));
        }
        /// <summary>
        /// Reconciles a run's live Revit objects with the ids and coordinates stored beside them.
        /// Valid objects refresh the stored data, and stored data rebuilds the objects.
        /// </summary>
        internal static void NormalizeState(Autodesk.Revit.DB.Document document, SculptState run)
        {
            // A live terrain element refreshes the stored id. The element is then fetched again
            // from that id, which gives null if the document no longer holds it.
            if (run.TerrainElement?.IsValidObject ?? false)
            {
                run.TerrainReference = run.TerrainElement.Id;
            }
            if (run.TerrainReference != ElementId.InvalidElementId)
            {
                run.TerrainElement = document.GetElement(run.TerrainReference);
            }

            // Paths are written as coordinate arrays: six numbers for a line, nine for an arc. The
            // arc's extra three are its midpoint at normalized parameter 0.5.
            var coordinates = new List<double[]>();
            bool cached = true;
            try
            {
                foreach (Curve curve in run.Paths)
                {
                    XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
                    if (curve is Line)
                    {
                        coordinates.Add(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z });
                    }
                    else if (curve is Arc)
                    {
                        XYZ middle = curve.Evaluate(.5, true);
                        coordinates.Add(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z, middle.X, middle.Y, middle.Z });
                    }
                    else
                    {
                        cached = false;
                        break;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException)
            {
                // A deleted curve also leaves the previous cache untouched.
                cached = false;
            }
            // The cache is replaced only when every path was written and there was at least one.
            if (cached && coordinates.Count > 0)
            {
                run.PathCoordinates = coordinates;
            }
            if (run.PathCoordinates.Count > 0)
            {
                // Paths are always recreated from the cache. The array length decides the curve
                // type, and Arc.Create takes the two ends plus a point on the arc.
                run.Paths = run.PathCoordinates.Select(v => v.Length == 6
                    ? (Curve)Line.CreateBound(new XYZ(v[0], v[1], v[2]), new XYZ(v[3], v[4], v[5]))
                    : Arc.Create(new XYZ(v[0], v[1], v[2]), new XYZ(v[3], v[4], v[5]), new XYZ(v[6], v[7], v[8]))).ToList();
            }
            // All returns true on an empty list, so no walls simply records an empty id list.
            if (run.Walls.All(w => w.IsValidObject))
            {
                run.WallReferences = run.Walls.Select(w => w.Id).ToList();
            }
            else
            {
                // Ids that no longer resolve to a wall are dropped. The sculpt plan is also reset,
                // since it was based on the old set of walls.
                run.Walls = run.WallReferences.Select(id => document.GetElement(id)).OfType<Autodesk.Revit.DB.Wall>().ToList();
                run.WallReferences = run.Walls.Select(w => w.Id).ToList();
                run.SculptReady = false;
                run.SculptPlan = null;
            }
            // A null end wall compares as null rather than false, so only an invalid one is
            // cleared.
            if (run.EndWall?.IsValidObject == false)
            {
                run.EndWall = null;
                run.EndDelta = 0;
            }
            run.ModelPaths = run.ModelPaths.Where(curve => curve.IsValidObject).ToList();
        }

        /// <summary>
        /// Index triples for a box whose corners 0–3 form one end and 4–7 the other: two triangles
        /// per face, twelve in all.
        /// </summary>
        private static readonly int[] BoxTriangles = { 0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4,
            1,2,6, 1,6,5, 2,3,7, 2,7,6, 3,0,4, 3,4,7 };
        /// <summary>
        /// ApplyChanges runs first, so a failure leaves Action and DialogResult unset and the
        /// window stays open showing the translated error. Setting DialogResult to true closes a
        /// window opened with ShowDialog.
        /// </summary>
        private void CompleteDialog(string value)
        {
            try
            {
                ApplyChanges();
                Action = Localization.Messages.eR() + value;
                DialogResult = true;
            }
            catch (Exception exception)
            {
                ShowError(ErrorMessageTranslator.TranslateMessage(exception, mode));
            }
        }
        private void OnOkClick(object sender, System.Windows.RoutedEventArgs e)
        {
            RebuildScene();
        }
        private void OnResetViewClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Restores the default view angles and zoom and recentres on fitCentre.
            Yaw = 315;
            pitch = 25;
            zoom = 1;
            centre = fitCentre;
            UpdateCamera();
        }
        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            RebuildScene();
            // The stored error is shown once and then cleared, so a later rebuild does not show it
            // again.
            if (!string.IsNullOrWhiteSpace(state.ErrorMessage))
            {
                ShowError(state.ErrorMessage);
                state.ErrorMessage = null;
            }
        }
        private void OnFocusChanged(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // In this mode the rebuild is queued at Background priority so it runs after the focus
            // change finishes. CloseIfVisible then skips the rebuild if the window has been hidden
            // in the meantime.
            if (mode == Localization.Messages.BQ())
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(CloseIfVisible));
            }
            else
            {
                RebuildScene();
            }
        }
        private void CloseIfVisible()
        {
            if (IsVisible)
            {
                RebuildScene();
            }
        }
        private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
        {
            RebuildScene();
        }
        /// <summary>
        /// Each of these predicates compares an entry's Id with one id stored in the state.
        /// </summary>
        private bool IsBaseType(ElementLabel family)
        {
            return family.Id == state.Rail.BaseType;
        }
        private bool IsTopRail(ElementLabel family)
        {
            return family.Id == state.Rail.TopRail;
        }
        private bool IsHandrail(ElementLabel family)
        {
            return family.Id == state.Rail.Handrail;
        }
        private bool IsTopProfile(ElementLabel family)
        {
            return family.Id == state.Rail.TopProfile;
        }
        private bool IsHandProfile(ElementLabel family)
        {
            return family.Id == state.Rail.HandProfile;
        }
        private bool IsBaluster(ElementLabel family)
        {
            return family.Id == state.Rail.Baluster;
        }
        private bool IsActiveCapProfile(ElementLabel family)
        {
            return family.Id == state.ActiveCap.Profile;
        }
        private bool IsKerbProfile(ElementLabel family)
        {
            return family.Id == state.Kerb.Profile;
        }
        /// <summary>
        /// Only the middle button starts a camera drag. Without Shift it pans, and with Shift it
        /// orbits.
        /// </summary>
        private void BeginOrbit(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Middle)
            {
                return;
            }
            orbiting = true;
            panning = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == 0;
            mouse = e.GetPosition(viewport);
            // Capturing the mouse keeps move events arriving after the cursor leaves the viewport.
            viewport.CaptureMouse();
            e.Handled = true;
        }
        private void EndOrbit(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Middle)
            {
                return;
            }
            orbiting = false;
            panning = false;
            viewport.ReleaseMouseCapture();
            e.Handled = true;
        }
        /// <summary>
        /// Acts as a one-shot timer: it stops itself and clears the zone-drag flag.
        /// </summary>
        private void OnZoneTimerTick(object s, System.EventArgs e)
        {
            zoneTimer?.Stop();
            zoneDragging = false;
        }
        /// <summary>
        /// Tries handlers in a fixed order: sculpt drag, zone drag, arrow drag, then node
        /// selection, each only in its mode. The first that accepts consumes the press, and
        /// anything left starts an orbit.
        /// </summary>
        private void OnViewportDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (mode == Localization.Messages.BQ() && BeginSculptDrag(e.GetPosition(viewport)))
            {
                e.Handled = true;
                return;
            }
            if (mode == Localization.Messages.Bp() && BeginZoneDrag(e.GetPosition(viewport)))
            {
                e.Handled = true;
                return;
            }
            if (mode == Localization.Messages.Bp() && activeShapeCategory == Localization.Messages.er() && TryBeginArrowDrag(e.GetPosition(viewport)))
            {
                e.Handled = true;
                return;
            }
            if (mode == Localization.Messages.Bp() && activeShapeCategory == Localization.Messages.er() && SelectPreviewNodeAt(e.GetPosition(viewport)))
            {
                e.Handled = true;
                return;
            }
            orbiting = true;
            panning = false;
            mouse = e.GetPosition(viewport);
            viewport.CaptureMouse();
            e.Handled = true;
        }
        private void OnViewportMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Zone hovering and tooltips update only while no drag or orbit is running.
            if (mode == Localization.Messages.Bp() && !arrowDragging && !orbiting)
            {
                HoverZone(e.GetPosition(viewport));
            }
            if (!sculptDragging && !arrowDragging && !orbiting)
            {
                UpdateViewTooltip(e.GetPosition(viewport));
            }
            if (sculptDragging)
            {
                DragSculpt(e.GetPosition(viewport));
                e.Handled = true;
                return;
            }
            if (arrowDragging)
            {
                UpdateArrowDrag(e.GetPosition(viewport), false);
                e.Handled = true;
                return;
            }
            if (!orbiting)
            {
                return;
            }
            // While the middle button is held, Shift is read on every move, so pressing or
            // releasing it switches between orbit and pan mid-drag.
            if (e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                panning = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == 0;
            }
            System.Windows.Point next = e.GetPosition(viewport);
            if (panning && viewport.Camera is System.Windows.Media.Media3D.PerspectiveCamera projection)
            {
                System.Windows.Media.Media3D.Vector3D right = System.Windows.Media.Media3D.Vector3D.CrossProduct(projection.LookDirection, projection.UpDirection);
                right.Normalize();
                System.Windows.Media.Media3D.Vector3D upward = System.Windows.Media.Media3D.Vector3D.CrossProduct(right, projection.LookDirection);
                upward.Normalize();
                // The pan scales pixels by sceneRadius × zoom / width, with width at least 100.
                // For example, 80 px with radius 50, zoom 1 and width 800 moves the centre 5
                // units. The signs move the scene with the cursor.
                centre += (-right * (next.X - mouse.X) + upward * (next.Y - mouse.Y)) * sceneRadius * zoom / Math.Max(100, viewport.ActualWidth);
            }
            else
            {
                // Each pixel adds 0.5 to yaw and 0.4 to pitch, and pitch is kept within -80..80.
                Yaw += (next.X - mouse.X) * .5;
                pitch = Math.Clamp(pitch + (next.Y - mouse.Y) * .4, -80, 80);
            }
            mouse = next;
            UpdateCamera();
        }
        private void OnViewportUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A zone drag ends before the other drag kinds are checked.
            if (zoneDragging)
            {
                EndZoneDrag();
                e.Handled = true;
                return;
            }
            if (sculptDragging)
            {
                // The final pointer position is applied before the drag ends, so the last movement
                // is not lost.
                DragSculpt(e.GetPosition(viewport));
                EndSculptDrag();
                e.Handled = true;
                return;
            }
            if (arrowDragging)
            {
                UpdateArrowDrag(e.GetPosition(viewport), true);
                EndArrowDrag();
                e.Handled = true;
                return;
            }
            orbiting = false;
            viewport.ReleaseMouseCapture();
        }
        private void BeginPan(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            orbiting = true;
            panning = true;
            mouse = e.GetPosition(viewport);
            viewport.CaptureMouse();
            e.Handled = true;
        }
        private void EndPan(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            orbiting = false;
            viewport.ReleaseMouseCapture();
        }
        /// <summary>
        /// Leaving the viewport stops the orbit and ends any active drag.
        /// </summary>
        private void OnViewportLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            orbiting = false;
            if (zoneDragging)
            {
                EndZoneDrag();
            }
            if (sculptDragging)
            {
                EndSculptDrag();
            }
            if (arrowDragging)
            {
                EndArrowDrag();
            }
        }
        private void OnViewportWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // One notch (delta 120) divides zoom by 1.12; for example, 1 becomes about 0.893. A
            // delta of -240 multiplies it by about 1.254. The result is clamped to 0.15..8.
            zoom = Math.Clamp(zoom * Math.Pow(1.12, -e.Delta / 120.0), .15, 8);
            UpdateCamera();
            e.Handled = true;
        }
        /// <summary>
        /// Outside mode Bp every face counts. In that mode the normal is sampled at the centre of
        /// the face's UV bounding box, and its Z must be at least 0.05.
        /// </summary>
        private bool IsFaceUpward(Face face)
        {
            if (mode != Localization.Messages.Bp())
            {
                return true;
            }
            var box = face.GetBoundingBox();
            return face.ComputeNormal((box.Min + box.Max) * .5).Z >= .05;
        }
        /// <summary>
        /// Points pass through unchanged in mode Bp. In any other mode they get the terrain preview
        /// adjustment.
        /// </summary>
        private XYZ ToDisplayPoint(XYZ point)
        {
            if (mode != Localization.Messages.Bp())
            {
                return ApplyTerrainPreview(point);
            }
            return point;
        }
        /// <summary>
        /// Adds the kerb's Vertical value, converted with ToFeet, to the given height.
        /// </summary>
        private double ApplyVertical(double original)
        {
            return original + LandscapeBuilder.ToFeet(state.Kerb.Vertical);
        }
    }
}
