/*
 * Builds a code-only WPF dialog that edits one TileSettings design for a picked face mesh and
 * shows a 3D preview of the resulting panels. Any edit to the inputs restarts a 450 ms timer, so
 * the preview is rebuilt once, after typing pauses. UpdatePreview reads the controls back through
 * Design, builds the panel cells with ShellBuilder and loads up to 500 panel meshes into the
 * viewer. A successful rebuild stores the design in Result and enables the create button, which
 * closes the dialog with a true result only if one last rebuild succeeds. The loading flag stops
 * change handling while Apply writes a whole design into the controls. Save, load, sample and
 * report all go through Design as well, so they fail with the same messages, shown in the status
 * line.
 */
#nullable disable
#pragma warning disable CS8618

using Autodesk.Revit.DB;
using Licensing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Grid = System.Windows.Controls.Grid;
using Messages = Resources.Messages;
using WpfWindow = System.Windows.Window;

namespace App.Revit;

internal sealed class PatternDialog : WpfWindow
{
    private readonly Document doc;
    private readonly ModelViewer preview = new();
    /// <summary>
    /// Maps TileSettings property names to their text boxes. Apply and Design read and write these
    /// properties by reflection, so each key must name a double property.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly ComboBox pattern = new(), output = new(), family = new(), category = new(), materials = new();
    private readonly TextBox name = new(), colour = new(), bowParameter = new();
    private readonly CheckBox reverse = new() { Content = Messages.PatternReverse() }, doubleBow = new() { Content = Messages.PatternDoubleBow() }, whole = new() { Content = Messages.PatternWholeOnly() };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap }, count = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button create = new() { Content = Messages.CreatePanels(), Padding = new Thickness(18, 9, 18, 9) };
    /// <summary>
    /// Debounce timer. Changed restarts it, and the Tick handler stops it before rebuilding, so
    /// each pause in editing rebuilds at most once.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private readonly FaceUvMesh source;
    private readonly TileSettings initial;
    /// <summary>
    /// Starts true so that filling the controls in the constructor does not start the timer. The
    /// constructor clears it after the first Apply.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Set only by UpdatePreview. It holds the cells of the last successful build, or of a build
    /// that was later rejected by the family-instance limit.
    /// </summary>
    private List<TriangleCell> panels;
    /// <summary>
    /// Null whenever the last preview rebuild threw. Create relies on this to decide whether to
    /// close with a true result.
    /// </summary>
    internal TileSettings Result;
    internal List<TriangleCell> Panels => panels;

    internal PatternDialog(Document document, FaceUvMesh selected, TileSettings design)
    {
        doc = document; source = selected; initial = design;
        Title = Messages.PanelDesignerTitle();
        FontFamily = new FontFamily(Messages.FontFamily());
        FontSize = 13;
        Width = Math.Min(1280, SystemParameters.WorkArea.Width - 40); Height = Math.Min(900, SystemParameters.WorkArea.Height - 40); MinWidth = 900; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(22) };
        Content = root;
        var intro = new StackPanel(); DockPanel.SetDock(intro, Dock.Top); root.Children.Add(intro);
        intro.Children.Add(new TextBlock { Text = Messages.PanelDesigner(), FontSize = 26, FontWeight = FontWeights.SemiBold });
        intro.Children.Add(new TextBlock { Text = Messages.PanelIntro(), Margin = new Thickness(0, 5, 0, 16) });
        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        DockPanel.SetDock(create, Dock.Right); actions.Children.Add(create);
        var close = Button(Messages.Close(), Close);
        DockPanel.SetDock(close, Dock.Right);
        actions.Children.Add(close);
        actions.Children.Add(status);
        // A design with a non-empty Batch already has generated panels, so the button offers to
        // regenerate instead of create.
        create.Content = string.IsNullOrEmpty(initial.Batch) ? Messages.CreatePanels() : Messages.RegeneratePanels();
        create.Click += Create;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(grid);
        var controls = new StackPanel();
        var scroll = new ScrollViewer { Content = controls, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 18, 0) };
        grid.Children.Add(scroll);
        var side = new DockPanel(); Grid.SetColumn(side, 1); grid.Children.Add(side);
        var counts = new StackPanel { Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(counts, Dock.Bottom); side.Children.Add(counts);
        counts.Children.Add(count);
        counts.Children.Add(new TextBlock { Text = Messages.PanelListHint(), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 8, 0, 0) });
        side.Children.Add(preview);
        var presets = new ComboBox { ItemsSource = TilePresets.Names, SelectedIndex = 0 };
        Row(controls, Messages.PatternPreset(), presets);
        // Index 0 is never applied; choosing it leaves the current inputs as they are.
        presets.SelectionChanged += (_, _) => { if (presets.SelectedIndex > 0) { var p = TilePresets.Lookup(presets.SelectedItem as string); Apply(p); } };
        Row(controls, Messages.PanelName(), name);
        pattern.ItemsSource = new[] { Messages.PatternStack(), Messages.PatternRunningBond(), Messages.PatternSplitBond() };
        Row(controls, Messages.Pattern(), pattern);
        output.ItemsSource = new[] { Messages.OutputDirectShapes(), Messages.OutputFamilyInstance() };
        Row(controls, Messages.PanelOutput(), output);
        Row(controls, Messages.PanelFamily(), family);
        controls.Children.Add(Button(Messages.LoadGenericModelFamily(), LoadFamily));
        // The first entry has an empty id and stands for no material. Apply falls back to it when
        // a design's MaterialId is not in the model.
        materials.ItemsSource = new ElementChoice[] { new(Messages.Empty(), Messages.NoMaterial()) }.Concat(new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().OrderBy(x => x.Name).Select(x => new ElementChoice(x.UniqueId, x.Name))).ToList();
        Row(controls, Messages.PanelMaterial(), materials);
        Numeric(controls, nameof(TileSettings.ModuleWidth), Messages.PanelModuleWidth(), design.ModuleWidth);
        Numeric(controls, nameof(TileSettings.ModuleHeight), Messages.PanelModuleHeight(), design.ModuleHeight);
        Numeric(controls, nameof(TileSettings.Joint), Messages.PanelJoint(), design.Joint);
        Numeric(controls, nameof(TileSettings.Thickness), Messages.InteriorOffset(), design.Thickness);
        Numeric(controls, nameof(TileSettings.Offset), Messages.ExteriorOffset(), design.Offset);
        Numeric(controls, nameof(TileSettings.Bow), Messages.PanelBow(), design.Bow);
        controls.Children.Add(doubleBow);
        controls.Children.Add(reverse);
        controls.Children.Add(whole);
        var advanced = new Expander { Header = Messages.PanelBowParameter(), IsExpanded = true, Margin = new Thickness(0, 14, 0, 8) };
        var bows = new StackPanel(); advanced.Content = bows; controls.Children.Add(advanced);
        bows.Children.Add(Button(Messages.PanelLoadBowParameter(), LoadFamily));
        Row(bows, Messages.PanelBowParameterName(), bowParameter);
        bows.Children.Add(new TextBlock { Text = Messages.PanelBowParameterHint(), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
        bows.Children.Add(Button(Messages.PanelAddBowParameter(), SampleModel));
        var appearance = new Expander { Header = Messages.PanelAppearance(), Margin = new Thickness(0, 10, 0, 8) };
        var visual = new StackPanel(); appearance.Content = visual; controls.Children.Add(appearance);
        Row(visual, Messages.PanelColour(), colour);
        Numeric(visual, nameof(TileSettings.Transparency), Messages.PanelTransparency(), design.Transparency);
        // Offers only top-level model categories that DirectShape accepts for this document.
        category.ItemsSource = doc.Settings.Categories.Cast<Category>()
            .Where(x => x.Parent == null && x.CategoryType == CategoryType.Model && DirectShape.IsValidCategoryId(x.Id, doc))
            .Select(x => new CategoryChoice(x.Id.Value, x.Name)).OrderBy(x => x.Label).ToList();
        Row(visual, Messages.PanelCategory(), category);
        var workflow = new WrapPanel();
        workflow.Children.Add(Button(Messages.PanelSaveDesign(), SaveDesign));
        workflow.Children.Add(Button(Messages.PanelLoadDesign(), LoadDesign));
        workflow.Children.Add(Button(Messages.PanelWriteReport(), Report));
        controls.Children.Add(workflow);
        foreach (var box in new[] { pattern, output, family, category, materials }) box.SelectionChanged += Changed;
        foreach (var box in new[] { name, colour, bowParameter }) box.TextChanged += Changed;
        foreach (var box in new[] { reverse, doubleBow, whole }) { box.Checked += Changed; box.Unchecked += Changed; }
        // The timer runs once per burst of edits: it stops itself and then rebuilds.
        timer.Tick += (_, _) => { timer.Stop(); UpdatePreview(); };
        Closed += (_, _) => timer.Stop();
        // Must run before Apply, so that the family list exists when Apply selects the design's
        // SymbolId.
        RefreshFamilies();
        Apply(design);
        loading = false;
        // Builds the first preview as soon as the window appears, without waiting for the timer
        // that Apply has just started.
        Loaded += (_, _) => UpdatePreview();
    }

    private static Button Button(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 6, 8, 4) };
        button.Click += (_, _) => action();
        return button;
    }
    private static void Row(StackPanel parent, string label, Control control)
    {
        parent.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 9, 0, 4) });
        control.Padding = new Thickness(6);
        parent.Children.Add(control);
    }
    /// <summary>
    /// Adds a labelled text box showing the value in the current culture and registers it in
    /// fields. A second call with the same name throws from Dictionary.Add. Transparency gets no
    /// millimetre suffix; every other field does.
    /// </summary>
    private void Numeric(StackPanel parent, string name, string label, double value)
    {
        var box = new TextBox { Text = value.ToString(CultureInfo.CurrentCulture) };
        fields.Add(name, box);
        Row(parent, label + (name == nameof(TileSettings.Transparency) ? Messages.Empty() : Messages.Millimeter()), box);
        box.TextChanged += Changed;
    }

    /// <summary>
    /// Keeps the current selection across reloads by UniqueId, and otherwise falls back to the
    /// initial SymbolId and then to the first entry. The selection is null if the document has no
    /// adaptive symbols.
    /// </summary>
    private void RefreshFamilies()
    {
        string selected = (family.SelectedItem as ElementChoice)?.Id ?? initial.SymbolId;
        family.ItemsSource = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(AdaptiveComponentInstanceUtils.IsAdaptiveFamilySymbol)
            .Select(x => new ElementChoice(x.UniqueId, x.FamilyName + Messages.FamilyTypeSeparator() + x.Name)).OrderBy(x => x.Label).ToList();
        family.SelectedItem = family.Items.Cast<ElementChoice>().FirstOrDefault(x => x.Id == selected) ?? family.Items.Cast<ElementChoice>().FirstOrDefault();
    }

    /// <summary>
    /// Sets loading during the writes so that each control change does not restart the timer. It
    /// then schedules one rebuild with Changed at the end.
    /// </summary>
    private void Apply(TileSettings design)
    {
        loading = true;
        name.Text = design.Name; pattern.SelectedItem = design.Pattern; output.SelectedItem = design.Output;
        // The unboxing cast to double throws if a key names a property of another type.
        foreach (var item in fields) item.Value.Text = ((double)typeof(TileSettings).GetProperty(item.Key)!.GetValue(design)!).ToString(CultureInfo.CurrentCulture);
        reverse.IsChecked = design.Reverse; doubleBow.IsChecked = design.DoubleBow; whole.IsChecked = design.WholeOnly;
        colour.Text = design.Colour;
        materials.SelectedItem = materials.Items.Cast<ElementChoice>().FirstOrDefault(x => x.Id == design.MaterialId) ?? materials.Items.Cast<ElementChoice>().First();
        bowParameter.Text = design.BowParameter;
        // A category id that is missing or not offered falls back to Generic Models.
        category.SelectedItem = category.Items.Cast<CategoryChoice>().FirstOrDefault(x => x.Id == design.Category) ?? category.Items.Cast<CategoryChoice>().FirstOrDefault(x => x.Id == (long)BuiltInCategory.OST_GenericModel);
        // An empty SymbolId keeps the family chosen by RefreshFamilies. An id that no longer
        // exists clears the selection.
        if (!string.IsNullOrEmpty(design.SymbolId)) family.SelectedItem = family.Items.Cast<ElementChoice>().FirstOrDefault(x => x.Id == design.SymbolId);
        loading = false; Changed(null, null);
    }

    private TileSettings Design()
    {
        // A JSON round trip clones initial. Settings the dialog never shows, such as SourceId and
        // Batch, carry over into the result, and initial itself stays unchanged.
        var design = JsonSerializer.Deserialize<TileSettings>(JsonSerializer.Serialize(initial))!;
        design.Name = name.Text; design.Pattern = pattern.Text; design.Output = output.Text;
        foreach (var item in fields)
        {
            // Parses in the current culture, the same culture Apply uses to display the value. So
            // "12,5" reads as 12.5 where the comma is the decimal separator.
            if (!double.TryParse(item.Value.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)) throw new InvalidOperationException(item.Key + Messages.PanelNeedsNumber());
            typeof(TileSettings).GetProperty(item.Key)!.SetValue(design, value);
        }
        design.Reverse = reverse.IsChecked == true; design.DoubleBow = doubleBow.IsChecked == true; design.WholeOnly = whole.IsChecked == true;
        design.Colour = colour.Text; design.BowParameter = bowParameter.Text;
        design.MaterialId = (materials.SelectedItem as ElementChoice)?.Id ?? Messages.Empty(); design.SymbolId = (family.SelectedItem as ElementChoice)?.Id ?? Messages.Empty();
        design.Category = (category.SelectedItem as CategoryChoice)?.Id ?? (long)BuiltInCategory.OST_GenericModel;
        design.Validate();
        // A direct-shape design whose material id no longer resolves to a Material in this
        // document is rejected here, before any panels are built.
        if (design.Output == Messages.OutputDirectShapes() && !string.IsNullOrEmpty(design.MaterialId) && doc.GetElement(design.MaterialId) is not Material) throw new InvalidOperationException(Messages.PanelMaterialMissing());
        // The returned symbol is not used here. The call only lets a missing or unsuitable symbol
        // stop the build with its exception.
        if (design.Output == Messages.OutputFamilyInstance()) ShellBuilder.GetAdaptiveSymbol(doc, design);
        return design;
    }

    /// <summary>
    /// Stopping before starting resets the interval, so the rebuild waits 450 ms after the last
    /// edit.
    /// </summary>
    private void Changed(object sender, object e) { if (!loading) { timer.Stop(); timer.Start(); } }
    private void UpdatePreview()
    {
        // Disables create and clears Result first, so any exception below leaves both off and
        // shows its message in the status line.
        create.IsEnabled = false;
        Result = null;
        try
        {
            var design = Design();
            panels = ShellBuilder.BuildPanels(source, design);
            // Family-instance output is refused above 1500 panels. The cell list is still kept in
            // panels.
            if (design.Output == Messages.OutputFamilyInstance() && panels.Count > 1500)
                throw new InvalidOperationException(Messages.PanelFamilyLimit());
            var items = new List<(MeshGeometry Mesh, string HexRgba)>();
            var material = string.IsNullOrEmpty(design.MaterialId) ? null : doc.GetElement(design.MaterialId) as Material;
            // Without a material, the colour text is used as is. With a material, a hex string is
            // built from the material's red, green and blue bytes.
            string baseHex = material == null ? design.Colour : Messages.HexPrefix() + material.Color.Red.ToString(Messages.ByteHex()) + material.Color.Green.ToString(Messages.ByteHex()) + material.Color.Blue.ToString(Messages.ByteHex());
            int faces = 0;
            // Previews at most 500 cells and stops once the running face count passes 200000. The
            // mesh that crosses that limit is built but not shown.
            foreach (var cell in panels.Take(500))
            {
                var mesh = ShellBuilder.BuildPanelMesh(source, cell, design, true);
                faces += mesh.Faces.Count;
                if (faces > 200000) break;
                // Complete cells get an alpha byte in front of the colour, and the first character
                // of baseHex (its prefix) is dropped. For example, Transparency 25 gives 255 ×
                // 0.75 = 191.25, which rounds to 191. Incomplete cells all take the fixed
                // remainder colour.
                items.Add((mesh, (cell.Complete ? Messages.HexPrefix() + ((int)Math.Round(255d * (1 - design.Transparency / 100d))).ToString(Messages.ByteHex()) + baseHex.Substring(1) : Messages.PanelPreviewRemainder())));
            }
            preview.LoadMeshes(items);
            count.Text = panels.Count.ToString(Messages.NumberFormat()) + Messages.PanelCount() + panels.Count(x => !x.Complete).ToString(Messages.NumberFormat()) + Messages.PanelIncompleteSuffix() + items.Count.ToString(Messages.NumberFormat()) + Messages.PanelPreviewSuffix() + source.Width.ToString(Messages.NumberFormat()) + Messages.PanelByMillimeter() + source.Height.ToString(Messages.NumberFormat()) + Messages.PanelMillimeterSuffix();
            status.Text = design.Output == Messages.OutputFamilyInstance() ? Messages.PanelFamilyNoMaterial() : Messages.PanelDirectReady();
            Result = design; create.IsEnabled = true;
            // For small family layouts of 50 panels or fewer, the mesh preview is replaced at once
            // by real sampled instances.
            if (design.Output == Messages.OutputFamilyInstance() && panels.Count <= 50) SampleModel();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    /// <summary>
    /// Loads a family file inside a transaction. Any throw before Commit leaves the transaction
    /// uncommitted, and disposing it rolls the load back. Only a family with at least one adaptive
    /// symbol is kept.
    /// </summary>
    private void LoadFamily()
    {
        try
        {
            var picker = new Microsoft.Win32.OpenFileDialog { Filter = Messages.PanelFamilyFilter() };
            if (picker.ShowDialog(this) != true) return;
            using var transaction = new Transaction(doc, Messages.PanelLoadFamilyTransaction());
            transaction.Start();
            if (!doc.LoadFamily(picker.FileName, out Family? loaded)) throw new InvalidOperationException(Messages.PanelLoadFamilyFailed());
            if (!loaded!.GetFamilySymbolIds().Any(x => AdaptiveComponentInstanceUtils.IsAdaptiveFamilySymbol((FamilySymbol)doc.GetElement(x))))
                throw new InvalidOperationException(Messages.PanelAdaptiveMissing());
            if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Messages.PanelLoadFamilyCancelled());
            RefreshFamilies();
            // Selects the first listed adaptive symbol whose UniqueId belongs to the loaded
            // family. It then switches output to family instances so that the new choice takes
            // effect.
            family.SelectedItem = family.Items.Cast<ElementChoice>().FirstOrDefault(x => loaded.GetFamilySymbolIds().Any(id => doc.GetElement(id).UniqueId == x.Id));
            output.SelectedItem = Messages.OutputFamilyInstance();
            Changed(null, null);
        }
        catch (Exception e) { status.Text = e.Message; }
    }
    /// <summary>
    /// Places real adaptive instances for every cell and reads their geometry into the viewer. The
    /// transaction is always rolled back, so the model is left unchanged. It is limited to 250
    /// cells because each placement regenerates the document.
    /// </summary>
    private void SampleModel()
    {
        try
        {
            var design = Design();
            if (design.Output != Messages.OutputFamilyInstance()) throw new InvalidOperationException(Messages.PanelFamilyOutputOnly());
            var cells = ShellBuilder.BuildPanels(source, design); if (cells.Count > 250) throw new InvalidOperationException(Messages.PanelSampleLimit());
            var symbol = ShellBuilder.GetAdaptiveSymbol(doc, design);
            var items = new List<(MeshGeometry Mesh, string HexRgba)>();
            using (var transaction = new Transaction(doc, Messages.PanelSampleTransaction()))
            {
                transaction.Start();
                // Regenerate runs after each placement so that the instance geometry read next is
                // current.
                foreach (var cell in cells) { var instance = ShellBuilder.PlaceAdaptiveInstance(doc, symbol, cell, design); doc.Regenerate(); items.AddRange(WallsExchangeGeometry.Read(instance)); }
                transaction.RollBack();
            }
            preview.LoadMeshes(items);
            count.Text = Messages.PanelSamplePrefix() + items.Count + Messages.PanelSampleSuffix();
            status.Text = Messages.PanelSampleReady();
        }
        catch (Exception e) { status.Text = e.Message; }
    }
    private static void Write(GeometryElement geometry, MeshGeometry output)
    {
        foreach (GeometryObject item in geometry)
        {
            if (item is GeometryInstance instance) { Write(instance.GetInstanceGeometry(), output); continue; }
            if (item is Solid solid) foreach (object face in solid.Faces) Write(((Face)face).Triangulate(), output);
            else if (item is Mesh mesh) Write(mesh, output);
        }
    }
    private static void Write(Mesh mesh, MeshGeometry output)
    {
        for (int i = 0; i < mesh.NumTriangles; i++)
        {
            var triangle = mesh.get_Triangle(i);
            int offset = output.Vertices.Count;
            for (int n = 0; n < 3; n++) output.Vertices.Add(triangle.get_Vertex(n));
            output.Faces.Add((offset, offset + 1, offset + 2));
        }
    }

    /// <summary>
    /// Clears SourceId, Reference, Batch and LinkId before writing. The saved file then holds only
    /// the design and not the model links of this face.
    /// </summary>
    private void SaveDesign()
    {
        try
        {
            var design = Design(); design.SourceId = design.Reference = design.Batch = design.LinkId = Messages.Empty();
            var picker = new Microsoft.Win32.SaveFileDialog { Filter = Messages.PanelDesignFilter(), FileName = Messages.PanelDesignFileName() };
            if (picker.ShowDialog(this) == true) File.WriteAllText(picker.FileName, JsonSerializer.Serialize(design, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { status.Text = e.Message; }
    }
    /// <summary>
    /// Writes one CSV row per cell, starting with a header line. The rows carry the design values,
    /// whether the cell is complete, its area, the chosen family label and the source ids.
    /// </summary>
    private void Report()
    {
        try
        {
            var design = Design();
            var cells = ShellBuilder.BuildPanels(source, design);
            var picker = new Microsoft.Win32.SaveFileDialog { Filter = Messages.PanelCsvFilter(), FileName = Messages.PanelCsvFileName() }; if (picker.ShowDialog(this) != true) return;
            var lines = new List<string> { Messages.CsvHeader() };
            foreach (var cell in cells)
            {
                double area = 0;
                foreach (var tri in cell.Triangles)
                {
                    // Each corner is mapped to a 3D point with a second argument of zero.
                    var a = source.ToPoint3D(tri[0], 0); var b = source.ToPoint3D(tri[1], 0); var c = source.ToPoint3D(tri[2], 0);
                    // Half the cross-product length is the triangle area in square feet.
                    // Multiplying by 0.3048² gives square metres, so a right triangle with 1 ft
                    // legs adds 0.5 × 0.0929 ≈ 0.0465 m².
                    area += (b - a).CrossProduct(c - a).GetLength() * 0.5 * 0.3048 * 0.3048;
                }
                lines.Add(string.Join(Messages.CsvSeparator(), new[] { QuoteCsvField(cell.Cell.Mark), QuoteCsvField(design.Name), QuoteCsvField(design.Output), QuoteCsvField(design.Pattern), cell.Complete ? Messages.BooleanYes() : Messages.BooleanNo(), FormatDouble(design.ModuleWidth), FormatDouble(design.ModuleHeight), FormatDouble(design.Joint), FormatDouble(design.Thickness), FormatDouble(design.Offset), FormatDouble(design.Bow), FormatDouble(area), QuoteCsvField((family.SelectedItem as ElementChoice)?.Label), QuoteCsvField(source.SourceId), QuoteCsvField(source.LinkId) }));
            }
            // Writes UTF-8 with a byte-order mark.
            File.WriteAllLines(picker.FileName, lines, new System.Text.UTF8Encoding(true));
            status.Text = Messages.PanelReportWritten();
        }
        catch (Exception e) { status.Text = e.Message; }
    }
    private void LoadDesign()
    {
        // Refuses files over 1,000,000 bytes. It validates the parsed design before Apply, so a
        // rejected file leaves the controls unchanged.
        try { var picker = new Microsoft.Win32.OpenFileDialog { Filter = Messages.PanelDesignFilter() }; if (picker.ShowDialog(this) != true) return; if (new FileInfo(picker.FileName).Length > 1000000) throw new InvalidOperationException(Messages.PanelDesignFileLimit()); var d = JsonSerializer.Deserialize<TileSettings>(File.ReadAllText(picker.FileName))!; d.Validate(); Apply(d); }
        catch (Exception e) { status.Text = e.Message; }
    }

    /// <summary>
    /// Rebuilds once more before closing, so Result matches the current controls even if the timer
    /// has not fired yet. A failed rebuild keeps the dialog open.
    /// </summary>
    private void Create(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdatePreview();
        if (Result != null) DialogResult = true;
    }

    /// <summary>
    /// Null becomes an empty value. A value that starts with a spreadsheet formula marker gets an
    /// escape prefix. Embedded quotes are replaced by their escape form, and the whole value is
    /// wrapped in quotes.
    /// </summary>
    internal static string QuoteCsvField(string value)
    {
        value ??= Messages.Empty();
        if (value.Length > 0 && Messages.SpreadsheetFormulaMarkers().Contains(value[0])) value = Messages.SpreadsheetFormulaEscape() + value;
        return Messages.Quote() + value.Replace(Messages.Quote(), Messages.QuoteEscape()) + Messages.Quote();
    }
    /// <summary>
    /// Formats with the invariant culture, so the numbers in the report do not depend on the user's
    /// regional settings.
    /// </summary>
    internal static string FormatDouble(double value) => value.ToString(Messages.Number(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Combo-box entry for an element. ToString returns Label, which the list displays, and Id
    /// holds the element's UniqueId, or the empty value for no material.
    /// </summary>
    private sealed record ElementChoice(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Combo-box entry for a category, keyed by the numeric category id that Apply and Design
    /// compare with TileSettings.Category.
    /// </summary>
    private sealed record CategoryChoice(long Id, string Label)
    {
        public override string ToString() => Label;
    }
}
