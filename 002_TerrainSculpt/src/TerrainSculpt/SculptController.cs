/*
 * Runs a modeless brush over a 3D view that raises, lowers or smooths a terrain pad's
 * shape-editing vertices while the left mouse button is held, previewing each step on an overlay.
 * Mouse and timer events change only the in-memory vertex copy (controls) and the preview
 * triangles. Releasing the button raises an external event whose Execute checks that the model
 * still matches the loaded snapshot (original) and then commits the changed heights in one call.
 * The held and applying flags gate the mode, pause, done, mouse and key handlers, so none of them
 * act mid-stroke or mid-commit. Closing also runs through the external event, so detaching Idling
 * and disposing the event happen inside Revit's API context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using App.Railings;

namespace TerrainSculpt
{
	// Modeless, deferred brush that gathers Hold-sampled pad corners into one bounded Revit transaction.
	internal sealed class SculptController : IExternalEventHandler, IDisposable
	{
		/// <summary>
		/// The instance currently on screen; Execute clears it only while it still points at this
		/// instance, so a late teardown of a replaced brush leaves the newer one registered.
		/// </summary>
		static private SculptController current;
		readonly UIApplication app;
		readonly SculptState state;
		readonly Document document;
		readonly ViewOverlay frame;
		readonly ExternalEvent external;
		readonly System.Windows.Controls.TextBlock status = new System.Windows.Controls.TextBlock() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 8.0, 0.0, 8.0) };
		readonly DispatcherTimer timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(120.0) };
		/// <summary>
		/// Preview mesh drawn on the overlay; it is rebuilt from the element geometry on load and
		/// re-heighted after each Preview step.
		/// </summary>
		List<MeshDeform.Triangle> triangles;
		/// <summary>
		/// Working vertex copy in the same order as original; Preview overwrites it and Execute
		/// compares it index by index against original.
		/// </summary>
		List<MeshDeform.Vertex> controls;
		/// <summary>
		/// Model vertex positions as loaded, used by Execute both to detect outside edits and as
		/// the baseline for what changed.
		/// </summary>
		List<XYZ> original;
		/// <summary>
		/// Terrain point under the cursor, or null when the cursor is off the pad; null blocks
		/// starting a stroke and makes Preview do nothing.
		/// </summary>
		MeshDeform.Vector3? hover;
		bool held;
		bool applying;
		bool disposed;
		bool closing;
		/// <summary>
		/// Environment.TickCount64 at the last idle refresh, which throttles OnIdling to one redraw
		/// per 100 ms.
		/// </summary>
		long lastFrame;
		// Only one brush is open at a time; opening a new one disposes the previous brush.
		static internal void Show(UIApplication application, SculptState sculptState)
		{
			// The old brush finishes tearing down later through its own external event, while
			// current is replaced at once.
			current?.Dispose();
			current = new SculptController(application, sculptState);
			current.frame.Window.Show();
		}

		private SculptController(UIApplication app, SculptState state)
		{
			// Only a non-perspective 3D view is accepted; any other active view throws before any
			// state is touched.
			if (app.ActiveUIDocument.ActiveView is not View3D view || view.IsPerspective)
				throw new ArgumentException(Localization.Messages.ID());
			this.app = app;
			this.state = state;
			document = app.ActiveUIDocument.Document;
			if (state.TerrainElement?.IsValidObject != true)
				throw new ArgumentException(Localization.Messages.Gr());
			LicenceGuard.EnsureLicence();
			global::App.Railings.BrushHelpers.EnableShapeEditing(document, state.TerrainElement);
			// A pending two-point operation left in state is applied to the element first, then
			// its endpoints and both mode flags are cleared so the brush does not reapply them.
			if (state.StartPoint is not null)
				global::App.Railings.BrushHelpers.ApplyPendingHeights(state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain);
			state.StartPoint = state.EndPoint = null;
			state.Terrain.BrushEdit = false;
			state.Terrain.TwoPoints = false;
			frame = new ViewOverlay(app, Localization.Messages.Id());
			external = ExternalEvent.Create(this);
			// Heights already held in state.Terrain.Pending seed controls through CreateVertex,
			// while original keeps the model heights, so those pending differences are included in
			// the next commit.
			try
			{
				LoadShape();
			}
			catch
			{
				external.Dispose();
				frame.Window.Close();
				throw;
			}
			System.Windows.Controls.ComboBox brushMode = new System.Windows.Controls.ComboBox() { ItemsSource = new String[] { Localization.Messages.Ev(), Localization.Messages.EW(), Localization.Messages.Ew() }, SelectedItem = state.Terrain.ZoneOperation, Margin = new Thickness(0.0, 5.0, 0.0, 5.0) };
			frame.Panel.Children.Add(brushMode);
			System.Windows.Controls.TextBox stepBox = new System.Windows.Controls.TextBox() { Text = state.Terrain.ZoneStepMm.ToString(CultureInfo.InvariantCulture), Margin = new Thickness(0.0, 5.0, 0.0, 5.0) };
			frame.Panel.Children.Add(new System.Windows.Controls.TextBlock() { Text = Localization.Messages.EX() });
			frame.Panel.Children.Add(stepBox);
			TextBlock diameterText = new TextBlock();
			frame.Panel.Children.Add(diameterText);
			// The slider shows the diameter and snaps to steps of 100; RefreshSettings stores half
			// of it, so a value of 2500 becomes ZoneRadiusMm 1250.
			Slider diameter = new Slider() { Minimum = 100.0, Maximum = 100000.0, Value = state.Terrain.ZoneRadiusMm * 2.0, TickFrequency = 100.0, IsSnapToTickEnabled = true };
			frame.Panel.Children.Add(diameter);
			TextBlock levelText = new TextBlock() { Margin = new Thickness(0.0, 10.0, 0.0, 0.0) };
			frame.Panel.Children.Add(levelText);
			Slider level = new Slider() { Minimum = 0.0, Maximum = 100.0, Value = state.Terrain.ZoneStrength, TickFrequency = 1.0, IsSnapToTickEnabled = true };
			frame.Panel.Children.Add(level);
			// Copies every control back into state.Terrain and redraws; it runs on any slider
			// move, mode change or step-box focus loss, and once at setup so the labels start
			// filled.
			void RefreshSettings()
			{
				state.Terrain.ZoneOperation = (String)brushMode.SelectedItem;
				stepBox.IsEnabled = state.Terrain.ZoneOperation != Localization.Messages.Ev();
				// Text that doesn't parse in invariant culture, isn't finite or is negative is
				// replaced with the last stored step, so "-5" or "abc" leaves ZoneStepMm
				// unchanged.
				if (Double.TryParse(stepBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out Double step) && Double.IsFinite(step) && step >= 0.0)
					state.Terrain.ZoneStepMm = step;
				else
					stepBox.Text = state.Terrain.ZoneStepMm.ToString(CultureInfo.InvariantCulture);
				state.Terrain.ZoneRadiusMm = diameter.Value / 2.0;
				state.Terrain.ZoneStrength = level.Value;
				diameterText.Text = Localization.Messages.LV() + diameter.Value.ToString(Localization.Messages.eA()) + Localization.Messages.kx();
				levelText.Text = Localization.Messages.kY() + level.Value.ToString(Localization.Messages.eA()) + Localization.Messages.ky();
				Draw();
			}
			diameter.ValueChanged += new RoutedPropertyChangedEventHandler<Double>(delegate(Object sender, RoutedPropertyChangedEventArgs<Double> e) { RefreshSettings(); });
			level.ValueChanged += new RoutedPropertyChangedEventHandler<Double>(delegate(Object sender, RoutedPropertyChangedEventArgs<Double> e) { RefreshSettings(); });
			brushMode.SelectionChanged += delegate(Object sender, SelectionChangedEventArgs e)
			{
				// During a stroke or commit the selection snaps back to the stored mode, so one
				// stroke keeps one mode from press to commit.
				if (held || applying)
					brushMode.SelectedItem = state.Terrain.ZoneOperation;
				else
					RefreshSettings();
			};
			stepBox.LostKeyboardFocus += delegate(Object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) { RefreshSettings(); };
			RefreshSettings();
			frame.Panel.Children.Add(status);
			status.Text = Localization.Messages.IE();
			Button pause = new Button() { Content = Localization.Messages.Ie(), Margin = new Thickness(0.0, 5.0, 0.0, 5.0) };
			pause.Click += delegate(Object sender, RoutedEventArgs e)
			{
				if (held || applying)
					return;
				// With hit testing off the hit area stops receiving mouse input, so no stroke can
				// start until the brush is resumed.
				frame.HitArea.IsHitTestVisible = !frame.HitArea.IsHitTestVisible;
				pause.Content = frame.HitArea.IsHitTestVisible ? Localization.Messages.Ie() : Localization.Messages.Lv();
			};
			frame.Panel.Children.Add(pause);
			Button done = new Button() { Content = Localization.Messages.IF(), Margin = new Thickness(0.0, 5.0, 0.0, 5.0) };
			done.Click += delegate(Object sender, RoutedEventArgs e)
			{
				if (!held && !applying)
					Dispose();
			};
			frame.Panel.Children.Add(done);
			frame.HitArea.MouseMove += delegate(Object sender, System.Windows.Input.MouseEventArgs e)
			{
				if (applying)
					return;
				hover = frame.PickElementAt(triangles, e.GetPosition(frame.Canvas));
				Draw();
			};
			frame.HitArea.MouseLeftButtonDown += delegate(Object sender, System.Windows.Input.MouseButtonEventArgs e)
			{
				if (applying)
					return;
				hover = frame.PickElementAt(triangles, e.GetPosition(frame.Canvas));
				if (hover is null)
					return;
				held = true;
				// Capturing on the window keeps MouseMove and MouseLeftButtonUp arriving after the
				// cursor leaves the hit area, so a release outside it still ends the stroke.
				frame.Window.CaptureMouse();
				// One step is applied at once on press and the timer adds one every 120 ms, so a
				// one-second hold applies about nine steps.
				Preview();
				timer.Start();
				e.Handled = true;
			};
			frame.Window.MouseMove += delegate(Object sender, System.Windows.Input.MouseEventArgs e)
			{
				if (!held)
					return;
				hover = frame.PickElementAt(triangles, e.GetPosition(frame.Canvas));
				Draw();
			};
			frame.Window.MouseLeftButtonUp += delegate(Object sender, System.Windows.Input.MouseButtonEventArgs e) { Release(); };
			// Release's own ReleaseMouseCapture raises this event again, but held is already false
			// by then, so it does not recurse.
			frame.Window.LostMouseCapture += delegate(Object sender, System.Windows.Input.MouseEventArgs e) { if (held) Release(); };
			frame.Window.KeyDown += delegate(Object sender, System.Windows.Input.KeyEventArgs e)
			{
				if (e.Key != System.Windows.Input.Key.Escape || applying)
					return;
				held = false;
				timer.Stop();
				Dispose();
			};
			// Dispose closes the window, which raises Closed and calls Dispose again; the closing
			// flag makes that second call return.
			frame.Window.Closed += delegate(Object sender, EventArgs e) { Dispose(); };
			timer.Tick += delegate(Object sender, EventArgs e) { if (held) Preview(); };
			app.Idling += OnIdling;
		}

		private void LoadShape()
		{
			// original and controls come from two separate GetVertices calls and are paired by
			// index, so both calls must list the vertices in the same order.
			original = global::App.Railings.BrushHelpers.GetVertices(global::App.Railings.BrushHelpers.GetShapeEditor(state.TerrainElement)).Select(vertex => vertex.Position).ToList();
			// Pads with more than 20000 vertices are rejected before controls and triangles are
			// built.
			if (original.Count > 20000)
				throw new ArgumentException(Localization.Messages.If());
			controls = global::App.Railings.BrushHelpers.GetVertices(global::App.Railings.BrushHelpers.GetShapeEditor(state.TerrainElement)).Select(v => CreateVertex(v)).ToList();
			triangles = GeometryConverter.TrianglesFromSolids(SolidExtractor.CollectSolids(state.TerrainElement.get_Geometry(new Options() { DetailLevel = ViewDetailLevel.Fine })));
		}

		private void Preview()
		{
			if (hover is null) return;
			// Each step deforms the current controls rather than the loaded heights, so steps
			// accumulate over a hold.
			System.Collections.Generic.List<MeshDeform.Vector3> deformed = MeshDeform.ApplyDeformation(controls, hover.Value, LandscapeBuilder.ToFeet(state.Terrain.ZoneRadiusMm), state.Terrain.ZoneStrength, state.Terrain.ZoneOperation, LandscapeBuilder.ToFeet(state.Terrain.ZoneStepMm));
			double change = 0.0;
			for (int index = 0; index < deformed.Count; index++)
			{
				// change keeps the largest vertical move of this step in model feet; the status
				// line multiplies it by 304.8 to show millimetres.
				change = Math.Max(change, Math.Abs(deformed[index].Z - controls[index].Position.Z));
				controls[index] = controls[index] with { Position = deformed[index] };
			}
			// Heights are looked up by the X,Y key of each deformed point, so preview triangle
			// corners at a pad vertex's position move with it.
			triangles = GeometryConverter.ApplyHeights(triangles, deformed.ToDictionary(point => ElevationGrid.ToKey(point.X, point.Y), point => point.Z));
			Draw();
			status.Text = Localization.Messages.EZ() + state.Terrain.ZoneOperation + Localization.Messages.IG() + (change * 304.8).ToString(Localization.Messages.bL()) + Localization.Messages.Ig();
			// When a step moves no vertex by more than ToFeet(0.01), the timer stops and no more
			// steps run for the rest of this hold.
			if (change < LandscapeBuilder.ToFeet(0.01))
			{
				timer.Stop();
				status.Text = Localization.Messages.IH();
			}
		}

		private void Draw()
		{
			// Redraw requests can still arrive from UI events after teardown, so they are dropped
			// once disposed is set.
			if (!disposed)
				frame.DrawPolygons(triangles, hover, LandscapeBuilder.ToFeet(state.Terrain.ZoneRadiusMm));
		}

		// Latch so a second release cannot queue another gather before the event runs.
		private void Release()
		{
			if (!held || applying)
				return;
			held = false;
			timer.Stop();
			frame.Window.ReleaseMouseCapture();
			applying = true;
			status.Text = Localization.Messages.Ih();
			external.Raise();
		}

		private void OnIdling(Object sender, IdlingEventArgs e)
		{
			// Skipped during teardown, a stroke or a commit, and within 100 ms of the last refit;
			// idle events at 30 and 80 ms after a refresh do nothing.
			if (disposed || closing || held || applying || Environment.TickCount64 - lastFrame < 100L)
				return;
			try
			{
				frame.FitToView();
				lastFrame = Environment.TickCount64;
				Draw();
			}
			catch (Exception ex)
			{
				status.Text = ex.Message;
				// A failure to refit or draw shows its message and closes the brush.
				Dispose();
			}
		}

		public void Execute(UIApplication application)
		{
			// Close request raised by Dispose: teardown finishes here, inside the API context.
			if (closing)
			{
				disposed = true;
				app.Idling -= OnIdling;
				external.Dispose();
				if (current == this)
					current = null;
				return;
			}
			// A raise that doesn't follow a Release does nothing.
			if (disposed || !applying)
				return;
			try
			{
				frame.FitToView();
				// Fresh heights keyed by X,Y; a change in vertex count, or any loaded vertex
				// missing or off by more than ToFeet(0.01), means the pad was edited since load
				// and the commit is aborted.
				Dictionary<(Int64, Int64), Double> actual = global::App.Railings.BrushHelpers.GetVertices(global::App.Railings.BrushHelpers.GetShapeEditor(state.TerrainElement)).ToDictionary(v => ElevationGrid.ToKey(v.Position.X, v.Position.Y), v => v.Position.Z);
				if (actual.Count != original.Count || original.Any(v => !actual.TryGetValue(ElevationGrid.ToKey(v.X, v.Y), out Double height) || Math.Abs(height - v.Z) > LandscapeBuilder.ToFeet(0.01)))
					throw new InvalidOperationException(Localization.Messages.II());
				global::App.Railings.SurfaceToolSettings settings = new global::App.Railings.SurfaceToolSettings() { TwoPoints = false, BrushEdit = false };
				// Only vertices whose brushed height differs from the loaded one by more than 1e-7
				// are queued, keyed by their loaded X,Y.
				for (Int32 index = 0; index < original.Count; index++)
					if (Math.Abs(controls[index].Position.Z - original[index].Z) > 0.0000001)
						settings.Pending.Set(original[index].X, original[index].Y, controls[index].Position.Z);
				// With nothing queued the commit is skipped and 0 is reported.
				Int32 changed = settings.Pending.Count == 0 ? 0 : global::App.Railings.BrushHelpers.CommitBrushEdits(document, state.TerrainElement, null, null, settings, true);
				// Pending is cleared and the shape reloaded, so original becomes the committed
				// heights and the next stroke starts from the model.
				state.Terrain.Pending.Clear();
				LoadShape();
				application.ActiveUIDocument.RefreshActiveView();
				status.Text = changed.ToString() + Localization.Messages.Ii();
			}
			catch (Exception ex)
			{
				status.Text = ex.Message + Localization.Messages.IJ();
			}
			finally
			{
				// Runs on success and failure so the UI unblocks either way; after a failure
				// controls keep the brushed heights.
				applying = false;
			}
		}

		public String GetName() => Localization.Messages.Ij();

		// Close is used for Escape and Done.
		public void Dispose()
		{
			// Later calls return at once; the timer and window are handled here and the rest of
			// teardown waits for Execute.
			if (disposed || closing)
				return;
			closing = true;
			held = false;
			timer.Stop();
			if (frame.Window.IsVisible)
				frame.Window.Close();
			// This raise reaches Execute's closing branch, which detaches Idling and disposes the
			// event.
			external.Raise();
		}

		private MeshDeform.Vertex CreateVertex(SlabShapeVertex vertex)
		{
			// Non-interior vertices are pinned only when PreserveBoundary is set; interior
			// vertices are never pinned.
			Boolean pinned = state.Terrain.PreserveBoundary && vertex.VertexType != SlabShapeVertexType.Interior;
			// A height already queued in state.Terrain.Pending for this X,Y replaces the model
			// height.
			return new MeshDeform.Vertex(GeometryConverter.ToVertex(new XYZ(vertex.Position.X, vertex.Position.Y, state.Terrain.Pending.TryGet(vertex.Position.X, vertex.Position.Y, out Double z) ? z : vertex.Position.Z)), pinned);
		}
	}
}
