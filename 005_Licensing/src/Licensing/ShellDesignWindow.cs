/*
 * Builds a modal WPF dialog that edits a shell pattern design for a Revit wall and shows a live 3D
 * preview of it. The constructor builds the controls, fills them from the incoming design, and
 * routes every combo box, check box and number field change to ScheduleUpdate. ScheduleUpdate
 * restarts a 650 ms timer, so a burst of edits ends in a single UpdatePreview call. UpdatePreview
 * reads the form through ReadDesign, adds sweeps to the selected wall or to a temporary wall
 * inside a transaction that is then rolled back, and hands the resulting meshes to the viewer.
 * Save runs ReadDesign again, stores Result and closes with a true dialog result; Placement and
 * WallType are also exposed to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Velrivia.WallsExchange;
using App.Revit;
using Autodesk.Revit.DB;
using TORNERA.Connector.Core;
using Grid = System.Windows.Controls.Grid;

namespace Licensing
{
    internal sealed class ShellDesignWindow : Window
    {
        private readonly Document doc;

        private readonly Wall selected;

        /// <summary>
        /// ReadDesign starts each read from WallSync.CloneDesign of this design, then overwrites
        /// the properties the form edits.
        /// </summary>
        private readonly NativeShellDesign initial;

        private readonly ComboBox placement = new ComboBox();

        private readonly ComboBox pattern = new ComboBox();

        private readonly ComboBox profile = new ComboBox();

        private readonly ComboBox types = new ComboBox();

        private readonly CheckBox interior = new CheckBox
        {
            Content = global::Resources.Messages.hb()
        };

        private readonly CheckBox automatic = new CheckBox
        {
            Content = global::Resources.Messages.hC(),
            IsChecked = true
        };

        /// <summary>
        /// Each key must be the name of a settable double property of NativeShellDesign, because
        /// ReadDesign assigns the parsed value by reflection using the key. The pattern handler
        /// also looks boxes up by these keys.
        /// </summary>
        private readonly Dictionary<string, TextBox> fields = new Dictionary<string, TextBox>();

        private readonly ModelViewer preview = new ModelViewer();

        private readonly TextBlock status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };

        private readonly TextBlock counts = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };

        /// <summary>
        /// Debounce timer. Each tick stops it first, so one burst of edits gives one preview.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(650.0)
        };

        /// <summary>
        /// Stays true while the constructor fills the controls from the design. During that time
        /// ScheduleUpdate does nothing and the pattern handler writes no preset values.
        /// </summary>
        private bool loading = true;

        /// <summary>
        /// Set by Save, and also by every preview that succeeds. It can therefore hold a design
        /// even when the dialog is cancelled.
        /// </summary>
        internal NativeShellDesign Result;

        /// <summary>
        /// Index into the four placement entries. Index 1 makes the preview use the selected wall,
        /// and ReadDesign refuses index 1 when no wall was passed in.
        /// </summary>
        internal int Placement => placement.SelectedIndex;

        internal WallType WallType => types.SelectedItem as WallType;

        internal ShellDesignWindow(Document document, Wall wall, NativeShellDesign design)
        {
            doc = document;
            selected = wall;
            initial = design;
            base.Title = global::Resources.Messages.hc();
            base.FontFamily = new FontFamily(global::Resources.Messages.av());
            base.FontSize = 13.0;
            // The window is clamped to the work area less 40. For example, a 1100-wide work area
            // gives 1060 instead of 1260. MinWidth 950 still applies if the clamp goes below it.
            base.Width = Math.Min(1260.0, SystemParameters.WorkArea.Width - 40.0);
            base.Height = Math.Min(900.0, SystemParameters.WorkArea.Height - 40.0);
            base.MinWidth = 950.0;
            base.MinHeight = 650.0;
            base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            base.Background = Brushes.White;
            DockPanel root = new DockPanel
            {
                Margin = new Thickness(22.0)
            };
            base.Content = root;
            StackPanel header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            header.Children.Add(new TextBlock
            {
                Text = global::Resources.Messages.eD(),
                FontSize = 26.0,
                FontWeight = FontWeights.SemiBold
            });
            header.Children.Add(new TextBlock
            {
                Text = global::Resources.Messages.hD(),
                Margin = new Thickness(0.0, 5.0, 0.0, 15.0)
            });
            DockPanel footer = new DockPanel
            {
                Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            // ReadDesign throws on bad or invalid input. The message is shown in the status line
            // and the dialog stays open, so Result and DialogResult are only set for a design that
            // passed every check.
            Button saveButton = CreateButton(global::Resources.Messages.hd(), delegate
            {
                try
                {
                    Result = ReadDesign();
                    base.DialogResult = true;
                }
                catch (Exception ex)
                {
                    status.Text = ex.Message;
                }
            });
            DockPanel.SetDock(saveButton, Dock.Right);
            footer.Children.Add(saveButton);
            Button cancelButton = CreateButton(global::Resources.Messages.cP(), base.Close);
            DockPanel.SetDock(cancelButton, Dock.Right);
            footer.Children.Add(cancelButton);
            footer.Children.Add(status);
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(360.0)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(grid);
            StackPanel settings = new StackPanel();
            grid.Children.Add(new ScrollViewer
            {
                Content = settings,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0.0, 0.0, 18.0, 0.0)
            });
            DockPanel previewPanel = new DockPanel();
            Grid.SetColumn(previewPanel, 1);
            grid.Children.Add(previewPanel);
            DockPanel.SetDock(counts, Dock.Bottom);
            previewPanel.Children.Add(counts);
            previewPanel.Children.Add(preview);
            placement.ItemsSource = new string[4]
            {
                global::Resources.Messages.hE(),
                global::Resources.Messages.he(),
                global::Resources.Messages.hF(),
                global::Resources.Messages.hf()
            };
            // Defaults to index 1, which places on the selected wall, when a wall was given;
            // otherwise to index 0.
            placement.SelectedIndex = (wall != null) ? 1 : 0;
            AddLabeled(settings, global::Resources.Messages.fV(), placement);
            // Only basic wall types are listed, sorted by name, because the preview creates or
            // uses an ordinary wall of the chosen type.
            types.ItemsSource = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Where((WallType wallType) => wallType.Kind == WallKind.Basic).OrderBy((WallType wallType) => wallType.Name)
                .ToList();
            types.DisplayMemberPath = global::Resources.Messages.fy();
            // Preselects the selected wall's own type if it is in the list, otherwise the first
            // type. With no basic types the selection is null, and ReadDesign then rejects the
            // design.
            types.SelectedItem = (object)(from WallType wallType in (IEnumerable)types.Items
                                          where wall != null && wallType.Id == wall.GetTypeId()
                                          select wallType).FirstOrDefault() ?? (from WallType wallType in (IEnumerable)types.Items
                                                                                select wallType).FirstOrDefault();
            AddLabeled(settings, global::Resources.Messages.hG(), types);
            settings.Children.Add(CreateButton(global::Resources.Messages.hg(), delegate
            {
                // The designer gets this window's owner handle. Only an accepted dialog reloads
                // the type list, so a newly created type appears in it and is then selected by id.
                WallDesignerWindow designer = new WallDesignerWindow(doc, new WindowInteropHelper(this).Owner, true);
                if (designer.ShowDialog() == true)
                {
                    types.ItemsSource = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Where((WallType wallType) => wallType.Kind == WallKind.Basic).OrderBy((WallType wallType) => wallType.Name)
                        .ToList();
                    types.SelectedItem = (from WallType wallType in (IEnumerable)types.Items
                                          where wallType.Id == designer.SelectedTypeId
                                          select wallType).FirstOrDefault();
                    ScheduleUpdate();
                }
            }));
            pattern.ItemsSource = NativeShellDesign.Patterns;
            profile.ItemsSource = NativeShellDesign.Profiles;
            AddLabeled(settings, global::Resources.Messages.hH(), pattern);
            AddLabeled(settings, global::Resources.Messages.hh(), profile);
            AddNumberField(settings, global::Resources.Messages.hI(), global::Resources.Messages.hi(), design.PitchX);
            AddNumberField(settings, global::Resources.Messages.hJ(), global::Resources.Messages.hj(), design.PitchZ);
            AddNumberField(settings, global::Resources.Messages.EO(), global::Resources.Messages.hK(), design.Width);
            AddNumberField(settings, global::Resources.Messages.fX(), global::Resources.Messages.hk(), design.Depth);
            AddNumberField(settings, global::Resources.Messages.hL(), global::Resources.Messages.hl(), design.OriginX);
            AddNumberField(settings, global::Resources.Messages.hM(), global::Resources.Messages.hm(), design.OriginZ);
            settings.Children.Add(interior);
            settings.Children.Add(automatic);
            settings.Children.Add(CreateButton(global::Resources.Messages.hN(), delegate
            {
                UpdatePreview(force: true);
            }));
            settings.Children.Add(new TextBlock
            {
                Text = global::Resources.Messages.hn(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
            });
            // Pattern is left out of this loop because it has its own handler below, which may
            // also write preset values.
            foreach (ComboBox comboBox in new ComboBox[3] { placement, profile, types })
            {
                comboBox.SelectionChanged += delegate
                {
                    ScheduleUpdate();
                };
            }
            // For a pattern whose name starts with one resource prefix, four size fields are
            // replaced with preset values. For one other named pattern, three fields are replaced.
            // These writes fire TextChanged, which schedules again, but the timer restart merges
            // everything into one preview.
            pattern.SelectionChanged += delegate
            {
                if (!loading && ((pattern.SelectedItem as string)?.StartsWith(global::Resources.Messages.bY()) ?? false))
                {
                    fields[global::Resources.Messages.hI()].Text = global::Resources.Messages.os();
                    fields[global::Resources.Messages.hJ()].Text = global::Resources.Messages.mW();
                    fields[global::Resources.Messages.EO()].Text = global::Resources.Messages.oT();
                    fields[global::Resources.Messages.fX()].Text = global::Resources.Messages.ot();
                }
                else if (!loading && pattern.SelectedItem as string == global::Resources.Messages.gv())
                {
                    fields[global::Resources.Messages.hI()].Text = global::Resources.Messages.oU();
                    fields[global::Resources.Messages.EO()].Text = global::Resources.Messages.ou();
                    fields[global::Resources.Messages.fX()].Text = global::Resources.Messages.oV();
                }
                ScheduleUpdate();
            };
            foreach (CheckBox checkBox in new CheckBox[2] { interior, automatic })
            {
                checkBox.Checked += delegate
                {
                    ScheduleUpdate();
                };
                checkBox.Unchecked += delegate
                {
                    ScheduleUpdate();
                };
            }
            // Assigned after the handlers are attached, while loading is still true. The events
            // fire, but no preset overwrites the design's own numbers and no preview is queued.
            pattern.SelectedItem = design.Pattern;
            profile.SelectedItem = design.Profile;
            interior.IsChecked = design.Interior;
            automatic.IsChecked = design.AutoUpdate;
            timer.Tick += delegate
            {
                timer.Stop();
                UpdatePreview(force: false);
            };
            base.Closed += delegate
            {
                timer.Stop();
            };
            // Cleared before the Loaded hook, so later edits schedule previews. The first preview
            // waits until the window is loaded.
            loading = false;
            base.Loaded += delegate
            {
                UpdatePreview(force: false);
            };
        }

        private static Button CreateButton(string text, Action action)
        {
            Button button = new Button
            {
                Content = text,
                Padding = new Thickness(12.0, 7.0, 12.0, 7.0),
                Margin = new Thickness(0.0, 5.0, 8.0, 4.0)
            };
            button.Click += delegate
            {
                action();
            };
            return button;
        }

        /// <summary>
        /// Stop followed by Start restarts the full interval. For example, edits at 0, 300 and 500
        /// ms produce one tick at about 1150 ms.
        /// </summary>
        private void ScheduleUpdate()
        {
            if (!loading)
            {
                timer.Stop();
                timer.Start();
            }
        }

        private static void AddLabeled(StackPanel panel, string label, Control control)
        {
            panel.Children.Add(new TextBlock
            {
                Text = label,
                Margin = new Thickness(0.0, 9.0, 0.0, 4.0)
            });
            control.Padding = new Thickness(6.0);
            panel.Children.Add(control);
        }

        /// <summary>
        /// The value is written with the current culture, and ReadDesign parses with the same
        /// culture, so the round trip keeps decimal separators consistent. A repeated key makes
        /// Dictionary.Add throw.
        /// </summary>
        private void AddNumberField(StackPanel panel, string key, string label, double value)
        {
            TextBox textBox = new TextBox
            {
                Text = value.ToString(CultureInfo.CurrentCulture)
            };
            fields.Add(key, textBox);
            AddLabeled(panel, label + global::Resources.Messages.gi(), textBox);
            textBox.TextChanged += OnFieldTextChanged;
        }

        /// <summary>
        /// Order of checks: combo and check box values first, then every numeric field, then the
        /// design's own Validate, then the placement and wall type rules. The first failure throws,
        /// and its message ends up in the status line.
        /// </summary>
        private NativeShellDesign ReadDesign()
        {
            NativeShellDesign nativeShellDesign = WallSync.CloneDesign(initial);
            nativeShellDesign.Pattern = pattern.Text;
            nativeShellDesign.Profile = profile.Text;
            nativeShellDesign.Interior = interior.IsChecked == true;
            nativeShellDesign.AutoUpdate = automatic.IsChecked == true;
            foreach (KeyValuePair<string, TextBox> field in fields)
            {
                if (!double.TryParse(field.Value.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var result))
                {
                    // The message begins with the failing field's key, so the user can see which
                    // box did not parse.
                    throw new InvalidOperationException(field.Key + global::Resources.Messages.gJ());
                }
                typeof(NativeShellDesign).GetProperty(field.Key).SetValue(nativeShellDesign, result);
            }
            nativeShellDesign.Validate();
            if (Placement == 1 && selected == null)
            {
                throw new InvalidOperationException(global::Resources.Messages.hO());
            }
            if (WallType == null)
            {
                throw new InvalidOperationException(global::Resources.Messages.ho());
            }
            return nativeShellDesign;
        }

        /// <summary>
        /// WallSync.Suppress is saved here and restored in finally, so it returns to its earlier
        /// value even when reading or building throws.
        /// </summary>
        private void UpdatePreview(bool force = false)
        {
            bool suppress = WallSync.Suppress;
            try
            {
                NativeShellDesign design = ReadDesign();
                List<(MeshGeometry, string)> meshes;
                int sweepCount;
                XYZ direction;
                // Fast path, used only for an automatic preview on the selected wall. If the
                // layout would place more than 150 items, sweep creation is skipped and the wall's
                // own meshes are shown with the count. For example, 200 items gives a wall-only
                // preview. The preview button passes force and always builds the sweeps.
                if (!force && Placement == 1 && selected != null)
                {
                    var dimensions = WallShellTools.GetWallDimensions(selected);
                    int count = design.Layout(dimensions.Item1, dimensions.Item2, dimensions.Item3).Count;
                    if (count > 150)
                    {
                        preview.ViewFromDirection(WallsExchangeGeometry.FaceDirection(selected, design.Interior));
                        preview.LoadMeshes(WallsExchangeGeometry.Read(selected));
                        counts.Text = global::Resources.Messages.hP() + count + global::Resources.Messages.hp();
                        status.Text = global::Resources.Messages.hQ();
                        Result = design;
                        return;
                    }
                }
                // Suppress is raised before shell types and sweeps are created, and stays raised
                // until finally restores it.
                WallSync.Suppress = true;
                WallShellTools.CreateShellTypes(doc, design);
                meshes = new List<(MeshGeometry, string)>();
                sweepCount = 0;
                direction = XYZ.BasisY;
                using (Transaction transaction = new Transaction(doc, global::Resources.Messages.hq()))
                {
                    transaction.Start();
                    // Placement 1 uses the selected wall. Any other placement creates a straight
                    // temporary wall from the origin on the first level found, at offset zero. It
                    // is 1200 long and 900 high when Brick is set, otherwise 3000 by 2700; both
                    // values are converted with ToInternalLength.
                    Wall wall = ((Placement != 1) ? Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(WallTypeBuilder.ToInternalLength(design.Brick ? 1200 : 3000), 0.0, 0.0)), WallType.Id, new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId(), WallTypeBuilder.ToInternalLength(design.Brick ? 900 : 2700), 0.0, flip: false, structural: false) : selected);
                    // Regenerates so the new or selected wall has current geometry before sweeps
                    // are attached to it.
                    doc.Regenerate();
                    // The sweeps get their own clone, so anything CreateWallSweeps changes does
                    // not reach the design that is later stored in Result.
                    NativeShellDesign copy = WallSync.CloneDesign(design);
                    List<ElementId> sweepIds = WallShellTools.CreateWallSweeps(wall, copy);
                    sweepCount = sweepIds.Count;
                    direction = WallsExchangeGeometry.FaceDirection(wall, design.Interior);
                    // Collects meshes for the wall followed by each sweep. Elements that are
                    // FamilyInstance are skipped.
                    foreach (ElementId id in new ElementId[1] { wall.Id }.Concat(sweepIds))
                    {
                        Element element = doc.GetElement(id);
                        if (!(element is FamilyInstance))
                        {
                            meshes.AddRange(WallsExchangeGeometry.Read(element));
                        }
                    }
                    // Rolling back discards the temporary wall and sweeps made inside this
                    // transaction. The meshes were already extracted, so the preview keeps them.
                    transaction.RollBack();
                }
                preview.ViewFromDirection(direction);
                preview.LoadMeshes(meshes);
                counts.Text = global::Resources.Messages.hR() + sweepCount + global::Resources.Messages.hr();
                status.Text = global::Resources.Messages.hS();
                Result = design;
            }
            catch (Exception ex)
            {
                // Any failure, including validation, only updates the status text. The viewer
                // keeps showing the last good preview, and Result is left unchanged.
                status.Text = ex.Message;
            }
            finally
            {
                WallSync.Suppress = suppress;
            }
        }

        /// <summary>
        /// Flattens geometry into one triangle list. Instances are expanded recursively through
        /// their instance geometry, and each face of a solid is triangulated.
        /// </summary>
        internal static void AppendGeometry(GeometryElement geometry, MeshGeometry target)
        {
            if (!(geometry == null))
            {
                foreach (GeometryObject item in geometry)
                {
                    if (item is GeometryInstance geometryInstance)
                    {
                        AppendGeometry(geometryInstance.GetInstanceGeometry(), target);
                    }
                    else if (item is Solid { Faces: var faces })
                    {
                        foreach (Face face in faces)
                        {
                            Mesh mesh = face.Triangulate();
                            for (int i = 0; i < mesh.NumTriangles; i++)
                            {
                                MeshTriangle meshTriangle = mesh.get_Triangle(i);
                                // Every triangle appends three new vertices, with no sharing
                                // between triangles. For example, if target already holds 6
                                // vertices, the next face indexes 6, 7 and 8.
                                int count = target.Vertices.Count;
                                for (int j = 0; j < 3; j++)
                                {
                                    target.Vertices.Add(meshTriangle.get_Vertex(j));
                                }
                                target.Faces.Add((count, count + 1, count + 2));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each keystroke in a number box only restarts the timer. Parsing waits until the preview
        /// runs.
        /// </summary>
        private void OnFieldTextChanged(object sender, TextChangedEventArgs args)
        {
            ScheduleUpdate();
        }

    }
}
