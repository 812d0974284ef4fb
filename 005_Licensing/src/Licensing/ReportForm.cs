/*
 * Builds a window that presents one Report: a summary label docked at the top, a read-only
 * wrapping grid bound to the report's result rows, and a bottom row of buttons to save the text
 * report, open the report folder or close. The saved text comes from BuildText, which
 * ReportWriter.Save also calls, so a manual save and the automatic report use the same formatter.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Licensing;

internal sealed class ReportForm : Form {
    /// <summary>
    /// Shared entry point for the report text, used by the save button here and by
    /// ReportWriter.Save.
    /// </summary>
    internal static string BuildText(Report report) {
        return ReportFormatter.BuildReport(report);
    }

    internal ReportForm(Report report) {

        Text = Resources.Messages.jq();
        Font = new Font(Resources.Messages.av(), 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1200, 650);
        MinimumSize = new Size(800, 440);
        StartPosition = FormStartPosition.CenterScreen;

        // The icon is read from an embedded resource; if that resource is absent the stream is
        // null and the form keeps its default icon.
        using (var iconStream = typeof(ReportForm).Assembly.GetManifestResourceStream(Resources.Messages.EF())) {
            if (iconStream != null) {
                Icon = new Icon(iconStream);
            }
        }

        // Results are grouped by Status and each group becomes "status + separator + count", so
        // rows with statuses A, A, B give two entries: A with 2 and B with 1. A null ReportPath
        // falls back to a resource text.
        var summary = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 115,
            Padding = new Padding(12),
            Text = Resources.Messages.jR() + report.Link + Resources.Messages.jr() +
                   (report.Committed ? Resources.Messages.js() : Resources.Messages.jS()) + Resources.Messages.jT() +
                   string.Join(Resources.Messages.jT(), report.Results.GroupBy(x => x.Status).Select(x => x.Key + Resources.Messages.aW() + x.Count())) + Resources.Messages.jt() +
                   (report.ReportPath ?? Resources.Messages.jU()) + Resources.Messages.ju()
        };

        // AutoGenerateColumns creates one column per public property of ResultRow once the Results
        // list is bound.
        var grid = new DataGridView()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoGenerateColumns = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            DataSource = report.Results,
            BackgroundColor = Color.White,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders
        };
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // Every column gets weight 80 and three named columns get 260, 140 and 180. Fill weights
        // are relative: with eleven columns all present, the 260 column takes 260 of 1220, about a
        // fifth of the width.
        Action formatGrid = () => {
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            foreach (DataGridViewColumn column in grid.Columns) {
                column.MinimumWidth = 60;
                column.FillWeight = 80;
            }
            if (grid.Columns.Contains(Resources.Messages.Pi())) {
                grid.Columns[Resources.Messages.Pi()].FillWeight = 260;
            }
            if (grid.Columns.Contains(Resources.Messages.PJ())) {
                grid.Columns[Resources.Messages.PJ()].FillWeight = 140;
            }
            if (grid.Columns.Contains(Resources.Messages.Pj())) {
                grid.Columns[Resources.Messages.Pj()].FillWeight = 180;
            }
        };
        // Columns are generated when binding completes, so the layout is applied again then; the
        // direct call covers columns that already exist.
        grid.DataBindingComplete += (_, _) => formatGrid();
        formatGrid();

        var buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        var save = new Button(){Text=Resources.Messages.jV(),AutoSize=true};
        save.Click += (_, _) => {
            using var dialog = new SaveFileDialog() { Title = Resources.Messages.PG(), Filter = Resources.Messages.Pg(), FileName = Resources.Messages.PH() + DateTime.Now.ToString(Resources.Messages.Ph()) + Resources.Messages.jX() };
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                try
                {
                    // UTF8Encoding(true) writes a byte order mark at the start of the file.
                    File.WriteAllText(dialog.FileName, BuildText(report), new UTF8Encoding(true));
                }
                catch (Exception ex)
                {
                    // A failed write is reported in a message box titled with the form's caption,
                    // and the window stays open.
                    MessageBox.Show(this, Resources.Messages.PI() + ex.Message, Text);
                }
            }
        };
        var folder = new Button(){Text=Resources.Messages.jv(),AutoSize=true};
        folder.Click += (_, _) => {
            // If the folder does not exist yet, the click does nothing.
            if (Directory.Exists(ReportWriter.Folder)) {
                // UseShellExecute is needed so the shell opens the folder path instead of treating
                // it as an executable.
                Process.Start(new ProcessStartInfo(ReportWriter.Folder) { UseShellExecute = true });
            }
        };
        var close = new Button(){Text=Resources.Messages.ay(),AutoSize=true,DialogResult=DialogResult.Cancel};
        buttons.Controls.Add(save);
        buttons.Controls.Add(folder);
        buttons.Controls.Add(close);
        // With CancelButton set, Escape triggers the close button, whose DialogResult closes the
        // form when it is shown modally.
        CancelButton = close;
        // Docked controls are laid out from the last added to the first, so adding the grid first
        // lets it fill only the space left by the summary and the buttons.
        Controls.Add(grid);
        Controls.Add(summary);
        Controls.Add(buttons);
    }
}
