/*
 * Supplies the small handler objects that the terrain dialog attaches to WPF events and viewport
 * hit tests, each holding the dialog and its own values in public fields that must be set before
 * use. Choice buttons set a combo box selection and repaint their group; the hit testers report
 * which grid node, or whether the terrain arrow, lies under a ray. The arrow-step, rotation and
 * action handlers push edits into the dialog, rebuild or re-aim the view, or close the window with
 * a result. The last helpers flatten curve points and gather solids from Revit geometry, recursing
 * into instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using App.Railings;
using Autodesk.Revit.DB;
using Messages = Localization.Messages;

namespace TerrainSculpt;

internal sealed partial class TerrainDialog : Window
{
    private sealed partial class ChoiceButtonBuilder
    {
        /// <summary>
        /// Checks run in order (semibold heading text, then the slope and check controls, then grid
        /// rows holding registered boxes) and the first match wins, so a heading containing two of
        /// the texts gets the earlier label; anything unmatched gets the fallback.
        /// </summary>
        internal string ResolveLabel(UIElement element, string fallback)
        {
            if (element is TextBlock heading && heading.FontWeight == FontWeights.SemiBold)
            {
                if (heading.Text.Contains(Messages.LC())) return Messages.Lc();
                if (heading.Text.Contains(Messages.LD())) return Messages.er();
                if (heading.Text.Contains(Messages.Ld()) || heading.Text.Contains(Messages.LE())) return Messages.kZ();
                if (heading.Text.Contains(Messages.Le())) return Messages.LF();
            }
            // GetValueOrDefault yields null for an absent key, so a missing check entry never
            // matches a real element.
            if (element == dialog.wallTopSlope || element == dialog.wallBottomSlope || element == dialog.checks.GetValueOrDefault(Messages.eJ()))
                return Messages.Lf();
            if (element == dialog.checks.GetValueOrDefault(Messages.LG()))
                return Messages.Lg();
            if (element is System.Windows.Controls.Grid row)
            {
                // A row is recognised when any child is the registered control itself, compared by
                // reference, not by its text.
                if (row.Children.OfType<TextBox>().Any(MatchesNumberBox)) return Messages.LH();
                if (row.Children.OfType<ComboBox>().Any(MatchesChoiceBox)) return Messages.Cx();
                if (row.Children.OfType<ComboBox>().Any(MatchesSecondaryChoice)) return Messages.er();
            }
            return fallback;
        }

        internal bool MatchesNumberBox(TextBox box) => dialog.numbers.GetValueOrDefault(Messages.Dg()) == box;

        internal bool MatchesChoiceBox(ComboBox box) => dialog.choices.GetValueOrDefault(Messages.DC()) == box;

        internal bool MatchesSecondaryChoice(ComboBox box) => dialog.choices.GetValueOrDefault(Messages.cd()) == box;
    }

    private sealed class ButtonLabelMatcher
    {
        public string label;

        internal bool MatchesLabel(Button button) => button.Content as string == label;
    }

    private sealed class ChoiceSelectionHandler
    {
        public string key;
        public string value;
        public string label;
        public ChoiceButtonBuilder resolver;
        public Func<Button, bool> buttonFilter;

        internal void OnChoiceSelected(object sender, RoutedEventArgs e)
        {
            resolver.dialog.choices[key].SelectedItem = value;
            // The filter defaults to MatchesKey on the first click and is stored for later clicks;
            // only buttons tagged with this key are repainted, so other choice groups keep their
            // colours.
            foreach (Button button in resolver.fast.Children.OfType<Button>().Where(buttonFilter ??= MatchesKey))
            {
                // The button whose text equals this handler's label turns blue with white text,
                // and every other button in the group reverts to white with black text.
                bool selected = (string)button.Content == label;
                button.Background = selected ? WpfControls.Blue : Brushes.White;
                button.Foreground = selected ? Brushes.White : Brushes.Black;
            }
        }

        internal bool MatchesKey(Button button) => button.Tag as string == key;
    }

    private sealed class GridHitTester
    {
        public TerrainDialog dialog;
        public int index;
        public XYZ shown;

        internal HitTestResultBehavior TestGridNode(HitTestResult result)
        {
            if (result is RayMeshGeometry3DHitTestResult hit && hit.ModelHit == dialog.gridNodeModel)
            {
                // Integer division groups vertex indices in blocks of eight: vertices 0 to 7 give
                // node 0, and vertex 19 gives node 2.
                index = hit.VertexIndex1 / 8;
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// Only plan distance counts, so two vertices at the same X and Y but different heights
        /// measure zero apart.
        /// </summary>
        internal double MeasureVertexDistance(SlabShapeVertex vertex) => SlabPlanner.Distance2D(vertex.Position, shown);
    }

    private sealed class ArrowStepHandler
    {
        public (string, int) item;
        public TerrainDialog dialog;

        internal void OnArrowStep(object sender, RoutedEventArgs e)
        {
            try
            {
                // Pending edits are committed first so the step and the start or end values read
                // below are current.
                dialog.ApplyChanges();
                if (dialog.ArrowPoint is null)
                    throw new ArgumentException(Messages.Lh());
                double step = dialog.state.Terrain.ArrowStepMm;
                if (step <= 0d)
                    throw new ArgumentException(Messages.LI());
                dialog.EnterBrushMode();
                // The base is the end value when the second arrow is active, otherwise the start:
                // with a base of 1000, a step of 50 and a direction of -1 the new value is 950. The
                // new value goes back to the same end or start.
                if (dialog.ArrowSecond) dialog.state.Terrain.EndMm += item.Item2 * step;
                else dialog.SetStartMm(dialog.state.Terrain.StartMm + item.Item2 * step);
                dialog.RebuildScene();
            }
            catch (Exception ex)
            {
                // Any failure, including the two checks above, is shown in the dialog's message
                // text instead of leaving the handler.
                dialog.message.Text = ex.Message;
            }
        }
    }

    private sealed class ArrowHitTester
    {
        public TerrainDialog dialog;
        public bool hitArrow;

        internal HitTestResultBehavior TestArrowHit(HitTestResult result)
        {
            if (result is RayMeshGeometry3DHitTestResult hit && hit.ModelHit == dialog.terrainArrow)
            {
                hitArrow = true;
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }

        internal void CollectArrowMeshes(Model3D model)
        {
            if (model is Model3DGroup group)
            {
                foreach (Model3D child in group.Children)
                    CollectArrowMeshes(child);
            }
            else if (model is GeometryModel3D geometryModel && geometryModel.Geometry is MeshGeometry3D mesh)
            {
                // Each mesh is stored with an array copy of its positions taken now, so later
                // edits to the mesh do not change the stored points.
                dialog.arrowMeshes.Add((mesh, mesh.Positions.ToArray()));
            }
        }
    }

    private sealed class RotationChangedHandler
    {
        public Slider rotation;
        public TerrainDialog dialog;

        internal void OnRotationChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            dialog.Yaw = rotation.Value;
            dialog.UpdateCamera();
        }
    }

    private sealed class ActionClickHandler
    {
        public string action;
        public TerrainDialog dialog;

        internal void OnActionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // This action closes the dialog with a false result and skips applying pending
                // edits.
                if (action == Messages.bs())
                {
                    dialog.Action = Messages.bs();
                    dialog.DialogResult = false;
                    return;
                }
                // Other actions apply edits first; when the action is unavailable, no result is
                // set and the window stays open.
                dialog.ApplyChanges();
                if (!dialog.IsActionAvailable(action))
                    return;
                dialog.Action = action;
                dialog.DialogResult = true;
            }
            catch (Exception ex)
            {
                // Errors are translated according to the dialog's mode before they are shown.
                dialog.ShowError(ErrorMessageTranslator.TranslateMessage(ex, dialog.mode));
            }
        }
    }

    private sealed class CurvePointSampler
    {
        public Curve curve;

        /// <summary>
        /// The parameter is normalized, so 0 is the curve start and 1 its end; the point comes back
        /// as X, Y and Z in that order.
        /// </summary>
        internal IEnumerable<double> SampleCoordinates(double parameter)
        {
            XYZ point = curve.Evaluate(parameter, true);
            return new double[] { point.X, point.Y, point.Z };
        }
    }

    private sealed class SolidEnumerator : IEnumerable<Solid>
    {
        public GeometryElement sourceGeometry;

        public SolidEnumerator(int initialState)
        {
        }

        /// <summary>
        /// Solids with a volume of 1e-9 or less are skipped, and geometry instances are expanded
        /// through EnumerateSolids using their placed instance geometry; a null source yields
        /// nothing.
        /// </summary>
        public IEnumerator<Solid> GetEnumerator()
        {
            if (sourceGeometry == null)
                yield break;
            foreach (GeometryObject item in sourceGeometry)
            {
                if (item is Solid solid && solid.Volume > 1e-09)
                {
                    yield return solid;
                    continue;
                }
                if (item is GeometryInstance instance)
                {
                    foreach (Solid nested in EnumerateSolids(instance.GetInstanceGeometry()))
                        yield return nested;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
