/*
 * Builds the dialog's 3D preview and drives its terrain brush. RebuildScene picks one branch by
 * the current mode, gathers preview solids, adds overlays and fits the camera. It clears and
 * recreates the whole viewport on every call. BuildOptionsPanel creates the brush controls. During
 * a drag, PickZoneAt casts a ray from the mouse onto the triangles that LoadZoneSurface stored.
 * ApplyZoneDrag then deforms the terrain vertices, records changed heights as pending and patches
 * the existing meshes in place, until EndZoneDrag rebuilds the scene from the edited state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using App.Railings;
using Autodesk.Revit.DB;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Transform = Autodesk.Revit.DB.Transform;
namespace TerrainSculpt;

internal sealed partial class TerrainDialog : Window {
    /// <summary>
    /// Any exception thrown in a branch, including the deliberate multi-wall ArgumentException, is
    /// caught at the end and passed to ShowError. The early returns leave the viewport empty with
    /// only a message set, because the children are cleared before the branches run.
    /// </summary>
    private void RebuildScene() {
        try {
            NormalizeState(doc, state); message.Foreground = Brushes.SlateGray;
            ApplyChanges(); UpdateSculptHints();
            // Each commit button's Tag holds the action name, and IsActionAvailable decides its
            // enabled state again on every rebuild.
            foreach (var button in commitButtons) button.IsEnabled = IsActionAvailable((string)button.Tag);
            // These caches point into the old scene, so they are dropped with it before the new
            // one is built.
            viewport.Children.Clear(); gridNodeModel = null; previewGrid = null; gradeLetters.Clear();
            var scene = new Model3DGroup(); scene.Children.Add(new AmbientLight(Colors.LightGray)); scene.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1, -2)));
            var preview = new List<Solid>();
            if (mode == Localization.Messages.BU()) {
                if (state.TerrainElement is null || state.Paths.Count == 0) { message.Text = Localization.Messages.Ei(); return; }
                // The plan is kept in a field because AddGradeLetters uses it after the shared
                // rendering steps.
                gradePreviewPlan = WallProfileTools.BuildGroundProfile(state.TerrainElement, state.Paths, state.NewWall);
                preview.AddRange(WallProfileTools.BuildSolidsPreview(doc, state.TerrainElement, state.Paths, state.NewWall));
                NormalizeState(doc, state);
                // Top holds heights in feet, and 0.3048 turns them into metres. The first and last
                // entries give the start and end heights, so Top must not be empty here.
                message.Text = Localization.Messages.EJ() + ElevationGrid.FormatLength(gradePreviewPlan.Top[0] * 0.3048) + Localization.Messages.Ej() + ElevationGrid.FormatLength(gradePreviewPlan.Top[^1] * 0.3048) + Localization.Messages.EK();
            } else if (mode == Localization.Messages.BQ()) {
                if (!state.SculptReady || state.Walls.Count == 0) { message.Text = Localization.Messages.Ek(); return; }
                // When multiple walls are not allowed, more than one selected wall is treated as
                // an error rather than previewing just the first.
                if (!state.SculptMultiple && state.Walls.Count != 1) throw new ArgumentException(Localization.Messages.EL());
                preview.AddRange(BuildSculptSolids()); message.Text = Localization.Messages.El() + FormatSculptHeight(state.SculptFirstMm, false) + Localization.Messages.EM() + FormatSculptHeight(state.SculptLastMm, true) + Localization.Messages.br() + state.Terrain.Grid.Reference + Localization.Messages.Em();
            } else if (mode == Localization.Messages.ba()) {
                // Without a profile element the section curves are generated from the cap's own
                // settings. Otherwise they are read from the chosen profile.
                var profile = state.ActiveCap.Profile == ElementId.InvalidElementId ? WallBuilder.CreateSectionCurves(state.ActiveCap) : LandscapeBuilder.ExtractProfileCurves(doc, state.ActiveCap.Profile);
                // Swept caps lower their vertical offset by the cap height when Bottom is set. For
                // example, Vertical 500 with Height 200 becomes 300.
                if (state.NativeCapping && state.Paths.Count > 0)
                    preview.AddRange(RailingFactory.SweepAlongCurves(state.Paths, new() { Offset = state.ActiveCap.Offset, Vertical = state.ActiveCap.Vertical - (state.ActiveCap.Bottom ? state.ActiveCap.Height : 0) }, profile));
                else if (state.Walls.Count > 0) {
                    foreach (var wall in state.Walls) {
                        // The existing wall geometry is previewed together with the cap solids, so
                        // the cap is shown in context.
                        preview.AddRange(EnumerateSolids(wall.get_Geometry(new() { DetailLevel = ViewDetailLevel.Fine })));
                        preview.AddRange(WallBuilder.BuildWallSolids(wall, state.ActiveCap, profile));
                    }
                } else preview.Add(LandscapeBuilder.CreateRotatedExtrusion(profile, XYZ.Zero, new(10, 0, 0), 0));
                message.Text = state.BottomEdge ? Localization.Messages.En() : Localization.Messages.EN();
            } else if (mode == Localization.Messages.By()) {
                var kerb = state.Kerb; var profile = kerb.Profile == ElementId.InvalidElementId ? LandscapeBuilder.SectionToCurves(kerb) : LandscapeBuilder.ExtractProfileCurves(doc, kerb.Profile);
                // Without paths, a straight sample line is used. Its length is ToFeet(StartOffset
                // + EndOffset + 3000), but never less than 10.
                List<Curve> paths = state.Paths.Count > 0 ? state.Paths : [Line.CreateBound(XYZ.Zero, new(Math.Max(10, LandscapeBuilder.ToFeet(kerb.StartOffset + kerb.EndOffset + 3000)), 0, 0))];
                // This assignment replaces the list instead of appending to it.
                preview = GetKerbPreview(paths, kerb, profile);
            } else if (mode == Localization.Messages.by() && doc.GetElement(state.RailPathId) is Autodesk.Revit.DB.Architecture.Railing selectedRailing) {
                preview.AddRange(EnumerateSolids(selectedRailing.get_Geometry(new() { DetailLevel = ViewDetailLevel.Fine })));
                message.Text = Localization.Messages.EO();
            } else if (mode == Localization.Messages.by() && state.Walls.Count > 0) { preview.AddRange(KerbOperations.GetRailingSolids(doc, state.Walls, state.Rail)); message.Text = Localization.Messages.Eo(); } else if (mode == Localization.Messages.by()) {
                var profile = LandscapeBuilder.SectionToCurves(new() { Kind = Localization.Messages.EP(), Width = 35, Height = 35 });
                // Each enabled rail row becomes a 10-unit extrusion at its own height, using the
                // default 35 by 35 section when the row has no profile.
                foreach (var rail in state.Rail.Rails.Where(Converters.Instance.IsEnabledRow)) {
                    var railProfile = rail.Profile == null || rail.Profile.Id == ElementId.InvalidElementId ? profile : LandscapeBuilder.ExtractProfileCurves(doc, rail.Profile.Id);
                    var railHeight = LandscapeBuilder.ToFeet(rail.Height);
                    preview.Add(LandscapeBuilder.CreateRotatedExtrusion(railProfile, new(0, 0, railHeight), new(10, 0, railHeight), 0));
                }
                // Posts are placed from x = 0 while x < 10. A spacing of 1 gives ten posts, at 0
                // through 9. The 0.1 floor keeps a zero or negative spacing from looping forever.
                for (var x = 0.0; x < 10; x += Math.Max(.1, LandscapeBuilder.ToFeet(state.Rail.PostSpacing))) preview.Add(SolidUtils.CreateTransformed(GeometryCreationUtilities.CreateExtrusionGeometry([CurveLoop.Create(LandscapeBuilder.SectionToCurves(new() { Kind = Localization.Messages.EP(), Width = 20, Height = 20 }))], XYZ.BasisZ, LandscapeBuilder.ToFeet(state.Rail.Height)), Transform.CreateTranslation(new(x, 0, 0))));
                message.Text = Localization.Messages.Ep();
            } else {
                message.Text = Localization.Messages.EQ(); if (state.TerrainElement is null) { message.Text = Localization.Messages.Eq(); return; }
                preview.AddRange(GetTerrainSolids());
            }
            // The terrain itself is shown only in the ground-profile branch and for kerbs with a
            // controlled slope.
            if (mode == Localization.Messages.BU() || (mode == Localization.Messages.By() && state.Kerb.ControlledSlope)) AddTerrainGeometry(scene);
            RebuildTerrainPreview();
            // The returned mesh feeds the camera fit below and, in the terrain mode, the stored
            // surface mesh. The element passed is the terrain in that mode, a single selected
            // wall, or null.
            var mesh = SurfaceRenderer.Add(scene, preview, doc, mode == Localization.Messages.Bp() ? state.TerrainElement : state.Walls.Count == 1 ? state.Walls[0] : null, IsFaceUpward, ToDisplayPoint, 1);
            viewport.Children.Add(new ModelVisual3D { Content = scene });
            if (mode == Localization.Messages.BU() && gradePreviewPlan is not null) AddGradeLetters(scene, gradePreviewPlan);
            // For controlled-slope kerbs, every Top value is passed through ApplyVertical before
            // the letters and the metre readout are produced. The readout also includes the slope
            // limits and the departure.
            if (mode == Localization.Messages.By() && state.Kerb.ControlledSlope && state.Paths.Count > 0) { gradePreviewPlan = global::App.Railings.RailingFactory.BuildRailingProfile(doc.GetElement(state.KerbHost), state.Paths, state.Kerb); gradePreviewPlan.Top = Array.ConvertAll(gradePreviewPlan.Top, ApplyVertical); AddGradeLetters(scene, gradePreviewPlan); message.Text = Localization.Messages.ER() + ElevationGrid.FormatLength(gradePreviewPlan.Top[0] * 0.3048) + Localization.Messages.Er() + ElevationGrid.FormatLength(gradePreviewPlan.Top[^1] * 0.3048) + Localization.Messages.ES() + state.Kerb.MinimumSlope.ToString(Localization.Messages.Ca()) + Localization.Messages.Es() + state.Kerb.MaximumSlope.ToString(Localization.Messages.Ca()) + Localization.Messages.ET() + state.Kerb.DepartureMm.ToString(Localization.Messages.Ca()) + Localization.Messages.Et(); }
            // The terrain's preview solids also serve as the brush's pick surface.
            if (mode == Localization.Messages.Bp()) LoadZoneSurface(scene, preview);
            if (mode == Localization.Messages.BQ()) BuildSculptHandles(scene);
            if (mode == Localization.Messages.Bp()) terrainSurfaceMesh = mesh;
            if (mode == Localization.Messages.Bp() && state.TerrainElement is not null) BuildGridPreview(scene);
            // The sculpt mode fits the camera to every mesh in the scene, handles included. This
            // cast assumes each model there uses a MeshGeometry3D.
            var points = mode == Localization.Messages.BQ() ? scene.Children.OfType<GeometryModel3D>().SelectMany(m => ((MeshGeometry3D)m.Geometry).Positions).ToList() : [.. mesh.Positions];
            if (points.Count > 0) {
                // In the terrain mode the camera is fitted only once, so brushing and rebuilding
                // keep the user's view. Every other mode refits on each rebuild and clears the
                // flag.
                if (!terrainCameraFitted || mode != Localization.Messages.Bp()) {
                    terrainCameraFitted = mode == Localization.Messages.Bp(); var minimumX = points.Min(p => p.X); var maximumX = points.Max(p => p.X); var minimumY = points.Min(p => p.Y); var maximumY = points.Max(p => p.Y); var minimumZ = points.Min(p => p.Z); var maximumZ = points.Max(p => p.Z);
                    centre = new((minimumX + maximumX) / 2, (minimumY + maximumY) / 2, (minimumZ + maximumZ) / 2);
                    // The radius is 2.5 times the largest extent, with a floor of 1. Extents of
                    // 40, 20 and 5 give 100.
                    fitCentre = centre; sceneRadius = Math.Max(1, Math.Max(maximumX - minimumX, Math.Max(maximumY - minimumY, maximumZ - minimumZ))) * 2.5;
                }
            }
            UpdateCamera();
            // This overrides every earlier message for kerbs without a controlled slope.
            if (mode == Localization.Messages.By() && !state.Kerb.ControlledSlope) message.Text = Localization.Messages.EU();
        } catch (Exception ex) { ShowError(ErrorMessageTranslator.TranslateMessage(ex, mode)); }
    }

    private void BuildOptionsPanel() {
        var handler = new ZoneSliderHandler { owner = this };
        AddSectionHeader(Localization.Messages.Eu());
        AddChoiceRow(Localization.Messages.EH(), Localization.Messages.EV(), new object[] { Localization.Messages.Ev(), Localization.Messages.EW(), Localization.Messages.Ew() }, state.Terrain.ZoneOperation);
        AddNumberRow(Localization.Messages.Eh(), Localization.Messages.EX(), state.Terrain.ZoneStepMm);
        zoneSizeText = new();
        options.Children.Add(zoneSizeText);
        // The slider holds the diameter, twice ZoneRadiusMm, snapped to 100-step ticks between 100
        // and 100000.
        zoneRadius = new Slider { Minimum = 100, Maximum = 100000, Value = state.Terrain.ZoneRadiusMm * 2, TickFrequency = 100, IsSnapToTickEnabled = true, Margin = new(0, 8, 0, 8) };
        options.Children.Add(zoneRadius);
        zoneLevelText = new();
        options.Children.Add(zoneLevelText);
        zoneStrength = new Slider { Minimum = 0, Maximum = 100, Value = state.Terrain.ZoneStrength, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new(0, 8, 0, 8) };
        options.Children.Add(zoneStrength);
        // The handlers are attached after the initial values are set, so building the panel raises
        // no change events. ApplyZoneSettings is then called once by hand to sync the labels and
        // state.
        zoneRadius.ValueChanged += handler.OnZoneRadiusChanged;
        zoneStrength.ValueChanged += handler.OnZoneStrengthChanged;
        handler.ApplyZoneSettings();
        var preview = new CheckBox { Content = Localization.Messages.Ex(), IsChecked = state.Terrain.ZonePicking, Margin = new(0, 6, 0, 6) };
        zonePreviewToggle = preview;
        handler.brush = preview;
        handler.brush.Click += handler.OnZonePickingChanged;
        options.Children.Add(handler.brush);
        options.Children.Add(CreateActionButton(Localization.Messages.BY(), Localization.Messages.EY(), false));
        AddHint(Localization.Messages.Ey());
    }
    private void LoadZoneSurface(Model3DGroup scene, List<Solid> solids) {
        // The brush picks against these triangles rather than the WPF meshes, and ApplyZoneDrag
        // keeps them in step with the edited heights.
        zoneTriangles = GeometryConverter.TrianglesFromSolids(solids);
        // The highlight model joins each newly built scene and is redrawn at once, so an existing
        // hover survives a rebuild.
        zoneHighlight = new(); scene.Children.Add(zoneHighlight); RefreshZoneHighlight();
    }
    private MeshDeform.Vector3? PickZoneAt(Point position) {
        // Returns null, meaning nothing was hit, when the camera is not perspective or the
        // viewport has no size yet.
        if (viewport.Camera is not PerspectiveCamera camera || viewport.ActualWidth < 1 || viewport.ActualHeight < 1) return null;
        var look = camera.LookDirection; look.Normalize();
        var right = Vector3D.CrossProduct(look, camera.UpDirection); right.Normalize();
        var up = Vector3D.CrossProduct(right, look); up.Normalize();
        // WPF's FieldOfView is the horizontal angle in degrees, and fov·π/360 is half of it in
        // radians.
        var half = Math.Tan(camera.FieldOfView * Math.PI / 360);
        // Pixel coordinates are mapped to the range −1 to 1. The centre pixel gives just the look
        // direction, and the right edge adds right·half. The vertical term is scaled by
        // height/width because the field of view is horizontal.
        var direction = look + right * ((2 * position.X / viewport.ActualWidth - 1) * half) + up * ((1 - 2 * position.Y / viewport.ActualHeight) * half * viewport.ActualHeight / viewport.ActualWidth);
        return MeshDeform.RayTriangleHit(zoneTriangles, new(camera.Position.X, camera.Position.Y, camera.Position.Z), new(direction.X, direction.Y, direction.Z));
    }
    private void HoverZone(Point position) {
        if (!state.Terrain.ZonePicking) return;
        zoneHover = PickZoneAt(position); RefreshZoneHighlight();
    }
    private void RefreshZoneHighlight() {
        // The old ring is cleared first, so turning picking off or moving off the terrain leaves
        // nothing drawn.
        if (zoneHighlight is null) return; zoneHighlight.Geometry = null;
        if (!state.Terrain.ZonePicking || zoneHover is null) return;
        // Lifting every point by ToFeet(1) keeps the ring just above the surface rather than
        // coinciding with it.
        var mesh = new MeshGeometry3D(); var offset = LandscapeBuilder.ToFeet(1);
        // Each clipped polygon is fanned from its first point, so n points give n − 2 triangles.
        // Every corner gets its own vertex, with none shared.
        foreach (var fan in MeshDeform.ClipTrianglesToCircle(zoneTriangles, zoneHover.Value, LandscapeBuilder.ToFeet(state.Terrain.ZoneRadiusMm))) for (var index = 1; index + 1 < fan.Count; index++) foreach (var point in new[] { fan[0], fan[index], fan[index + 1] }) {
            mesh.TriangleIndices.Add(mesh.Positions.Count); mesh.Positions.Add(new(point.X, point.Y, point.Z + offset));
        }
        // The emissive, partly transparent red (alpha 85 of 255) is not darkened by the lights.
        // The back material keeps it visible from below.
        var material = new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(85, 255, 0, 0))); zoneHighlight.Geometry = mesh; zoneHighlight.Material = material; zoneHighlight.BackMaterial = material;
    }
    private bool BeginZoneDrag(Point position) {
        // Returns false only when picking is off. A miss still returns true, so the click is
        // consumed without starting a drag.
        if (!state.Terrain.ZonePicking) return false;
        ApplyChanges(); zoneHover = PickZoneAt(position); if (zoneHover is null) return true;
        // Heights left from an earlier start and end point pick are written to the terrain before
        // that pick is cleared.
        if (state.StartPoint is not null) BrushHelpers.ApplyPendingHeights(state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain);
        // zoneControls is rebuilt from the terrain's current vertices. ApplyZoneDrag compares them
        // by index with zoneOriginal, so the two lists must line up.
        state.StartPoint = state.EndPoint = null; zoneOriginal.Clear(); zoneControls = [.. BrushHelpers.GetVertices(BrushHelpers.GetShapeEditor(state.TerrainElement)).Select(ToZoneVertex)]; zoneDragging = true;
        viewport.CaptureMouse(); ApplyZoneDrag();
        // A new 120 ms timer is created for each drag. ApplyZoneDrag stops it once a pass changes
        // almost nothing, and EndZoneDrag discards it.
        zoneTimer = new() { Interval = TimeSpan.FromMilliseconds(120) }; zoneTimer.Tick += OnZoneTimerTick; zoneTimer.Start();
        return true;
    }
    private void ApplyZoneDrag() {
        if (zoneHover is null || zoneControls is null) return;
        // The deformation starts from the current control positions, so repeated passes add up
        // while the mouse is held.
        var edited = MeshDeform.ApplyDeformation(zoneControls, zoneHover.Value, LandscapeBuilder.ToFeet(state.Terrain.ZoneRadiusMm), state.Terrain.ZoneStrength, state.Terrain.ZoneOperation, LandscapeBuilder.ToFeet(state.Terrain.ZoneStepMm));
        var maximumTotalChange = 0.0;
        for (var index = 0; index < edited.Count; index++) {
            maximumTotalChange = Math.Max(maximumTotalChange, Math.Abs(edited[index].Z - zoneControls[index].Position.Z));
            // A vertex goes into Pending only while it differs from its pre-drag height. A vertex
            // that returns within 1E-07 is removed, so it is not written back.
            if (Math.Abs(edited[index].Z - zoneOriginal[index].Item3) > 1E-07) state.Terrain.Pending.Set(edited[index].X, edited[index].Y, edited[index].Z); else state.Terrain.Pending.Remove(edited[index].X, edited[index].Y);
            // Storing the new position makes the next pass build on this one.
            zoneControls[index] = zoneControls[index] with { Position = edited[index] };
        }
        // Heights are keyed by plan position, and ToDictionary throws if two edited vertices share
        // a key.
        var lookup = edited.ToDictionary(p => ElevationGrid.ToKey(p.X, p.Y), p => p.Z);
        zoneTriangles = GeometryConverter.ApplyHeights(zoneTriangles, lookup);
        RefreshZoneHighlight();
        // The meshes already shown are patched in place instead of rebuilding the scene. Every
        // vertex at an edited plan position takes the new height, except the overlay models, which
        // keep their shape.
        foreach (var visual in viewport.Children.OfType<ModelVisual3D>()) if (visual.Content is Model3DGroup scene) foreach (var model in scene.Children.OfType<GeometryModel3D>()) {
                    if (model == zoneHighlight || model == gridNodeModel || model == terrainArrow || model.Geometry is not MeshGeometry3D mesh) continue;
                    for (var index = 0; index < mesh.Positions.Count; index++) { var point = mesh.Positions[index]; if (lookup.TryGetValue(ElevationGrid.ToKey(point.X, point.Y), out var z)) mesh.Positions[index] = new(point.X, point.Y, z); }
                }
        message.Text = Localization.Messages.EZ() + state.Terrain.ZoneOperation + Localization.Messages.Ez() + (state.Terrain.ZoneRadiusMm * 2).ToString(Localization.Messages.eA()) + Localization.Messages.ea() + state.Terrain.ZoneStrength.ToString(Localization.Messages.eA()) + Localization.Messages.eB();
        // When the largest change in a pass falls below ToFeet(.01), the timer stops.
        if (maximumTotalChange < LandscapeBuilder.ToFeet(.01)) zoneTimer?.Stop();
    }
    /// <summary>
    /// The flag guard makes repeated releases harmless. The full rebuild replaces the patched
    /// meshes with ones built from the edited state.
    /// </summary>
    private void EndZoneDrag() { if (!zoneDragging) return; zoneDragging = false; zoneTimer?.Stop(); zoneTimer = null; viewport.ReleaseMouseCapture(); RebuildScene(); }
}
