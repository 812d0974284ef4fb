/*
 * A modal dialog that loads wall type groups from a chosen loaded linked model and, for each
 * group, records whether it is included and which host wall type it maps to. A target id of 0
 * means do not import, -1 means create a new type, and any other value is a host wall type id.
 * ReadTable fills Mappings from the link, and ToGrid draws the groups that pass the category
 * filter as rows tagged with their group. ReadGrid copies checkbox and combo values back into
 * those groups, and every bulk action calls it before rebuilding. The _updating flag stops grid
 * events from reading back values written during a rebuild, and Submit checks the choices before
 * closing with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Velrivia.WallsExchange;
using App.Revit;
using Autodesk.Revit.DB;
using Resources;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;

namespace Licensing;

internal sealed class WallMappingForm : Form
{
    private readonly Document _host;
    /// <summary>
    /// Host wall types offered as mapping targets and searched by MatchByName, first sorted by
    /// kind, then family, then name.
    /// </summary>
    private readonly List<WallType> _targets;
    private readonly ComboBox _links = new();
    private readonly ComboBox _category = new();
    private readonly DataGridView _grid = new();
    private readonly Label _summary = new();
    private readonly CheckBox _review = new();
    private readonly CheckBox _updates = new();
    private readonly CheckBox _sourceIds = new() { Text = Messages.SourceIds, Checked = true, AutoSize = true };
    private readonly TextBox _sourcePrefix = new() { Text = Messages.DefaultSourcePrefix, Width = 65, MaxLength = 16 };
    private readonly Button _ok = new();
    /// <summary>
    /// True while rows are rebuilt, so the CellValueChanged and DataError handlers and ReadGrid
    /// ignore values written by code rather than by the user.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// Holds every group from the link, not only the rows on screen, so groups hidden by the
    /// category filter keep their choices.
    /// </summary>
    internal List<WallTypeGroup> Mappings = [];
    /// <summary>
    /// Builds a fresh options object from the checkbox and prefix box each time it is read, so it
    /// always reflects the current controls.
    /// </summary>
    internal SourceIdOptions SourceIds => new() { Enabled = _sourceIds.Checked, Prefix = _sourcePrefix.Text };
    /// <summary>
    /// Null when no link is selected.
    /// </summary>
    internal RevitLinkInstance SelectedLink => (_links.SelectedItem as RevitLinkItem)?.Link;
    internal bool UpdateExisting => _updates.Checked;

    internal WallMappingForm(Document document)
    {
        _host = document;
        _targets = new FilteredElementCollector(_host).OfClass(typeof(WallType)).Cast<WallType>()
            .OrderBy(w => w.Kind).ThenBy(w => w.FamilyName).ThenBy(w => w.Name).ToList();
        Text = Messages.FormTitle;
        Font = new Font(Messages.Font, 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1320, 700);
        MinimumSize = new Size(1000, 540);
        StartPosition = FormStartPosition.CenterParent;
        using (var icon = typeof(WallMappingForm).Assembly.GetManifestResourceStream(Messages.IconResource))
        {
            if (icon != null) Icon = new Icon(icon);
        }

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // The layout has seven rows: title, source bar, the grid taking all spare height, then
        // actions, behaviour options, review box and buttons.
        for (var i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var title = new Label { AutoSize = true, Text = Messages.OpenTitle, Padding = new Padding(0, 0, 0, 8) };
        layout.Controls.Add(title, 0, 0);

        var source = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        source.Controls.Add(new Label { Text = Messages.DestinationModel, AutoSize = true, Margin = new Padding(0, 8, 5, 0) });
        _links.Width = 620;
        _links.DropDownStyle = ComboBoxStyle.DropDownList;
        // Only links whose document is loaded are listed, because ReadTable reads walls from
        // GetLinkDocument.
        foreach (var link in new FilteredElementCollector(_host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
            .Where(l => l.GetLinkDocument() != null).OrderBy(l => l.Name))
            _links.Items.Add(new RevitLinkItem { Link = link });
        source.Controls.Add(_links);
        source.Controls.Add(new Label { Text = Messages.Category, AutoSize = true, Margin = new Padding(15, 8, 5, 0) });
        _category.Width = 180;
        _category.DropDownStyle = ComboBoxStyle.DropDownList;
        // Index 0 shows every group; Visible compares the other entries' text with
        // WallKind.ToString(), so they only filter if they match the enum names.
        _category.Items.AddRange(new object[] { Messages.AllCategories, Messages.Curtain, Messages.Stacked, Messages.Basic });
        _category.SelectedIndex = 0;
        source.Controls.Add(_category);
        layout.Controls.Add(source, 0, 1);

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.MultiSelect = false;
        _grid.BackgroundColor = Color.White;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = Messages.GridSelected, HeaderText = Messages.GridSelectedHeader, FillWeight = 8, MinimumWidth = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Messages.GridSourceCategory, HeaderText = Messages.GridSourceCategoryHeader, ReadOnly = true, FillWeight = 17, MinimumWidth = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Messages.GridSourceGroup, HeaderText = Messages.GridSourceGroupHeader, ReadOnly = true, FillWeight = 18, MinimumWidth = 120 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Messages.GridSourceType, HeaderText = Messages.GridSourceTypeHeader, ReadOnly = true, FillWeight = 32, MinimumWidth = 180 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Messages.GridInstanceCount, HeaderText = Messages.GridInstanceCountHeader, ReadOnly = true, FillWeight = 10, MinimumWidth = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Messages.GridWidthMm, HeaderText = Messages.GridWidthMmHeader, ReadOnly = true, FillWeight = 10, MinimumWidth = 85 });
        var combo = new DataGridViewComboBoxColumn
        {
            Name = Messages.GridMappedType,
            HeaderText = Messages.GridMappedTypeHeader,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
            FillWeight = 55,
            MinimumWidth = 300,
            FlatStyle = FlatStyle.Flat
        };
        _grid.Columns.Add(combo);
        _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.Columns[Messages.GridSourceType].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // Commits checkbox and combo edits as soon as they change, so CellValueChanged fires at
        // once instead of when the user leaves the cell.
        _grid.CurrentCellDirtyStateChanged += (s, a) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (s, a) => { if (!_updating) ReadGrid(); };
        // Swallows grid data errors, such as a cell value missing from its combo options, and
        // reports them in the summary only outside a rebuild.
        _grid.DataError += (s, a) => { a.ThrowException = false; if (!_updating) _summary.Text = Messages.GridDataError; };
        layout.Controls.Add(_grid, 0, 2);

        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        void AddButton(string text, Action action) { var b = new Button { Text = text, AutoSize = true }; b.Click += (s, a) => action(); actions.Controls.Add(b); }
        AddButton(Messages.OpenDesigner, OpenDesigner);
        AddButton(Messages.CreateAllNew, CreateAllNew);
        AddButton(Messages.MatchByName, MatchByName);
        AddButton(Messages.SelectMapped, SelectMapped);
        // Reads the grid first so edits not yet saved survive, then resets only the groups under
        // the current filter.
        AddButton(Messages.ClearMappings, () => { ReadGrid(); foreach (var group in Visible()) { group.Selected = false; group.TargetId = 0; } ToGrid(); });
        _summary.AutoSize = true;
        _summary.Margin = new Padding(14, 8, 0, 0);
        actions.Controls.Add(_summary);
        layout.Controls.Add(actions, 0, 3);

        _updates.Text = Messages.UpdateExisting;
        _updates.AutoSize = true;
        _updates.Padding = new Padding(0, 6, 0, 4);
        var behaviour = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        behaviour.Controls.Add(_updates);
        behaviour.Controls.Add(_sourceIds);
        behaviour.Controls.Add(new Label { Text = Messages.SourceIdPrefix, AutoSize = true, Padding = new Padding(4, 8, 0, 0) });
        behaviour.Controls.Add(_sourcePrefix);
        layout.Controls.Add(behaviour, 0, 4);

        _review.Text = Messages.Review;
        _review.AutoSize = true;
        _review.Padding = new Padding(0, 4, 0, 4);
        // The exchange button stays disabled until the review box is ticked and is disabled again
        // when it is unticked.
        _review.CheckedChanged += (s, a) => _ok.Enabled = _review.Checked;
        layout.Controls.Add(_review, 0, 5);

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = Messages.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel);
        _ok.Text = Messages.AnalyzeExchange;
        _ok.AutoSize = true;
        _ok.Enabled = false;
        _ok.Click += (s, a) => Submit();
        buttons.Controls.Add(_ok);
        layout.Controls.Add(buttons, 0, 6);

        Controls.Add(layout);
        CancelButton = cancel;
        BackColor = Color.White;
        ForeColor = Color.FromArgb(30, 37, 48);
        layout.Padding = new Padding(22);
        title.Font = new Font(Messages.Font, 11f);
        title.Text = Messages.OpenIntro;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(239, 242, 247);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = ForeColor;
        _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(5, 8, 5, 8);
        _grid.DefaultCellStyle.Padding = new Padding(5, 6, 5, 6);
        _grid.GridColor = Color.FromArgb(222, 226, 233);
        _grid.RowTemplate.Height = 40;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 234, 255);
        _grid.DefaultCellStyle.SelectionForeColor = ForeColor;
        _ok.BackColor = Color.FromArgb(0, 75, 190);
        _ok.ForeColor = Color.White;
        _ok.FlatStyle = FlatStyle.Flat;
        _ok.Padding = new Padding(10, 6, 10, 6);
        // Choosing another link reloads all groups, dropping the choices made for the previous
        // link.
        _links.SelectedIndexChanged += (s, a) => ReadTable();
        // Saves edits before the filter hides their rows, then redraws with the new category.
        _category.SelectedIndexChanged += (s, a) => { ReadGrid(); ToGrid(); };
        Action fitText = () =>
        {
            // Caps label width so long texts wrap: a 1320-pixel client gives 1260, and anything
            // narrower than 560 still gets 500.
            var width = Math.Max(500, ClientSize.Width - 60);
            title.MaximumSize = new Size(width, 0);
            _review.MaximumSize = new Size(width, 0);
            _updates.MaximumSize = new Size(width, 0);
        };
        Resize += (s, a) => fitText();
        Shown += (s, a) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            // Keeps the window and its minimum size 32 pixels inside the screen's working area; on
            // a 600-pixel-high area Height is capped at 568 and the 540 minimum stays.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width - 32), Math.Min(MinimumSize.Height, area.Height - 32));
            Width = Math.Min(Width, area.Width - 32);
            Height = Math.Min(Height, area.Height - 32);
            fitText();
            CenterToParent();
        };
        fitText();
        // Setting the index raises SelectedIndexChanged, which runs ReadTable for the first link.
        if (_links.Items.Count > 0) _links.SelectedIndex = 0;
        else _summary.Text = Messages.NoModels;
    }

    private IEnumerable<WallTypeGroup> Visible() => Mappings.Where(group =>
        _category.SelectedIndex == 0 || group.SourceType.Kind.ToString() == _category.SelectedItem.ToString());

    private void ReadTable()
    {
        _updating = true;
        _grid.Rows.Clear();
        // Replaces Mappings outright with the groups from the link document, or with an empty list
        // when no link is selected.
        Mappings = SelectedLink == null ? [] : WallHelper.GroupWallsByType(SelectedLink.GetLinkDocument());
        _updating = false;
        ToGrid();
    }

    private void ReadGrid()
    {
        // Skips reading while a rebuild is writing cells.
        if (_updating) return;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is not WallTypeGroup group) continue;
            // A null or unticked cell counts as not selected.
            group.Selected = row.Cells[Messages.GridSelected].Value is bool selected && selected;
            // An empty combo counts as 0; otherwise the chosen NamedId id is converted with the
            // invariant culture, e.g. -1 for create new.
            group.TargetId = row.Cells[Messages.GridMappedType].Value == null
                ? 0
                : Convert.ToInt64(row.Cells[Messages.GridMappedType].Value, CultureInfo.InvariantCulture);
        }
        // Refreshes only the summary and does not rebuild rows, so the cell being edited is left
        // alone.
        ToGridOnly();
    }

    private void ToGrid()
    {
        _updating = true;
        _grid.Rows.Clear();
        foreach (var group in Visible())
        {
            var row = _grid.Rows[_grid.Rows.Add()];
            row.Tag = group;
            row.Cells[Messages.GridSelected].Value = group.Selected;
            row.Cells[Messages.GridSourceCategory].Value = group.Category;
            row.Cells[Messages.GridSourceGroup].Value = group.SourceType.FamilyName;
            row.Cells[Messages.GridSourceType].Value = group.SourceType.Name;
            row.Cells[Messages.GridInstanceCount].Value = group.Walls.Count;
            // Width is shown only for basic walls, converted from internal units to millimetres
            // and formatted with Messages.Width; other kinds show a placeholder.
            row.Cells[Messages.GridWidthMm].Value = group.SourceType.Kind == WallKind.Basic
                ? UnitUtils.ConvertFromInternalUnits(group.SourceType.Width, UnitTypeId.Millimeters).ToString(Messages.Width, CultureInfo.InvariantCulture)
                : Messages.NotApplicable;
            // The two fixed options carry the sentinel ids 0 and -1 that ClearMappings,
            // CreateAllNew, SelectMapped and InvalidBasic rely on.
            var options = new List<NamedId>
            {
                new() { Id = 0, Label = Messages.DoNotImport },
                new() { Id = -1, Label = Messages.CreateNew }
            };
            // Targets of the same kind as the source come first, then each part is sorted by
            // description; for a curtain source, curtain types are listed before basic ones.
            options.AddRange(_targets
                .OrderBy(target => target.Kind == group.SourceType.Kind ? 0 : 1)
                .ThenBy(target => WallHelper.DescribeType(target))
                .Select(target => new NamedId { Id = target.Id.Value, Label = WallHelper.DescribeType(target) }));
            var cell = (DataGridViewComboBoxCell)row.Cells[Messages.GridMappedType];
            // The cell's value is the option's Id rather than its label, which is what ReadGrid
            // converts back into TargetId.
            cell.ValueMember = Messages.TargetId;
            cell.DisplayMember = Messages.TargetName;
            cell.DataSource = options;
            cell.Value = group.TargetId;
            // The drop-down list can be wider than the column, up to 1100 pixels or the primary
            // screen width less 40.
            cell.DropDownWidth = Math.Min(1100, Screen.PrimaryScreen.WorkingArea.Width - 40);
            cell.ToolTipText = Messages.MappingTooltip;
        }
        _updating = false;
        ToGridOnly();
    }

    /// <summary>
    /// The counts cover all groups from the link, including those hidden by the category filter.
    /// </summary>
    private void ToGridOnly() => _summary.Text = $"{Mappings.Count}{Messages.GroupsSummary}{Mappings.Sum(g => g.Walls.Count)}{Messages.WallsSummary}{Mappings.Count(g => g.Selected)}{Messages.SelectedSummary}";

    private void Submit()
    {
        // Ends any edit still open so ReadGrid sees its value.
        _grid.EndEdit();
        ReadGrid();
        // Any exception from Validate is shown to the user and keeps the dialog open.
        try { SourceIds.Validate(); } catch (Exception ex) { MessageBox.Show(this, ex.Message); return; }
        // At least one group must be selected, and hidden groups also count.
        if (SelectedLink == null || !Mappings.Any(g => g.Selected))
        {
            MessageBox.Show(this, Messages.NeedsMappedGroup, Text);
            return;
        }
        if (Mappings.Any(g => InvalidBasic(g)))
        {
            MessageBox.Show(this, Messages.InvalidBasic, Text);
            return;
        }
        // Setting DialogResult to OK before Close lets the caller tell a submit from a cancel.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OpenDesigner()
    {
        ReadGrid();
        // Opens the designer as a modal window owned by this form; a true result reloads host
        // types and redraws, so new types become options. Edits are read first so the redraw keeps
        // them.
        if (new WallDesignerWindow(_host, Handle, false).ShowDialog().GetValueOrDefault())
        {
            _targets.Clear();
            // After reload the targets are sorted by kind then name, without the family step the
            // constructor uses.
            _targets.AddRange(new FilteredElementCollector(_host).OfClass(typeof(WallType)).Cast<WallType>()
                .OrderBy(w => w.Kind).ThenBy(w => w.Name));
            ToGrid();
        }
    }

    private void CreateAllNew()
    {
        ReadGrid();
        // Only groups under the current filter are set to create new and selected.
        foreach (var group in Visible())
        {
            group.TargetId = -1;
            group.Selected = true;
        }
        ToGrid();
    }

    private void MatchByName()
    {
        ReadGrid();
        foreach (var group in Visible())
        {
            // Needs the same kind and exact same name, and takes the first match; a group with no
            // match keeps its current target and selection.
            var target = _targets.FirstOrDefault(w => w.Kind == group.SourceType.Kind && w.Name == group.SourceType.Name);
            if (target != null) { group.TargetId = target.Id.Value; group.Selected = true; }
        }
        ToGrid();
    }

    private void SelectMapped()
    {
        ReadGrid();
        // Selects every group with a target, including create new, and deselects groups set to 0.
        foreach (var group in Visible()) group.Selected = group.TargetId != 0;
        ToGrid();
    }

    private bool InvalidBasic(WallTypeGroup group)
    {
        // True for a selected group that is not set to create new and whose target id no longer
        // resolves to a host WallType, for example a type removed in the designer.
        return group.Selected && group.TargetId != -1 && _host.GetElement(new ElementId(group.TargetId)) is not WallType;
    }
}
