/*
 * Lists the suite's add-ins and pattern libraries in a grid, comparing each installed release with
 * a signed update catalogue loaded through UpdateService, and lets the user download and apply
 * updates. Render rebuilds every row from the installed product list and the current catalogue.
 * RefreshCatalogue swaps in a new catalogue and re-renders. Act downloads a package inside a modal
 * dialog. A shared busy flag blocks grid actions and refreshes while either runs, and a lifetime
 * token cancels pending work when the page is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace TORNERA.Centre;
sealed internal class CataloguePage : UserControl {
    readonly DataGridView grid = new();
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 100 };
    readonly Button refresh = new() { Text = "Check updates", AutoSize = true };
    /// <summary>
    /// The caller's product list is kept by reference, so Find sees later changes to it; lifetime
    /// is cancelled and disposed in the Disposed handler.
    /// </summary>
    readonly List<Product> installed; readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// When updatesOnly is true, Render keeps only rows whose catalogue package is newer than the
    /// local release.
    /// </summary>
    UpdateCatalogue catalogue = new(); bool updatesOnly; bool busy;
    internal event Action<Product>? ManageLicence;
    internal CataloguePage(List<Product> products, bool updates = false) {
        installed = products; updatesOnly = updates; Dock = DockStyle.Fill; BackColor = Color.White;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48 };
        var history = new Button { Text = "Downloads / history", AutoSize = true };
        history.Click += (_, _) => { Directory.CreateDirectory(UpdateService.Root); Process.Start(new ProcessStartInfo(UpdateService.Root) { UseShellExecute = true }); };
        bar.Controls.Add(refresh); bar.Controls.Add(history); Controls.Add(grid); Controls.Add(status); Controls.Add(bar);
        grid.Dock = DockStyle.Fill; grid.BackgroundColor = Color.White; grid.ReadOnly = true; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.RowTemplate.Height = 68;
        grid.Columns.Add(new DataGridViewImageColumn { Name = "Icon", HeaderText = "", Width = 60, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ImageLayout = DataGridViewImageCellLayout.Zoom });
        foreach (var header in new[] { "Add-in", "Installed", "Available", "Licence / update mode" }) grid.Columns.Add(header, header);
        grid.Columns.Add(new DataGridViewButtonColumn { Name = "Action", HeaderText = "Action" }); grid.Columns.Add(new DataGridViewButtonColumn { Name = "Licence", HeaderText = "Licence" });
        // Column 0 is the icon and columns 1–4 are text, so 5 is the Action button and 6 the
        // Licence button. Rows whose Tag is not a string are ignored, and the centre row never
        // raises ManageLicence.
        grid.CellContentClick += async (_, e) => { if (e.RowIndex < 0 || busy) return; if (grid.Rows[e.RowIndex].Tag is not string id) return; if (e.ColumnIndex == 6) { var p = Find(id); if (p is not null && id != "centre") ManageLicence?.Invoke(p); } else if (e.ColumnIndex == 5) await Act(id); };
        refresh.Click += async (_, _) => await RefreshCatalogue();
        // The constructor render runs with an empty catalogue, so every Available cell reads
        // "Check online" until RefreshCatalogue completes. Disposal cancels any pending catalogue
        // load or download.
        Load += (_, _) => Render(); Disposed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
        Render();
    }
    /// <summary>
    /// The centre entry is built from this assembly rather than looked up. Other ids are matched by
    /// canonical key, and the result is null when the product is not in the installed list.
    /// </summary>
    Product? Find(string id) => id == "centre" ? new Product { Key = "centre", Name = "Add-in Centre", Assembly = typeof(CataloguePage).Assembly } : installed.FirstOrDefault(p => UpdateService.Canonical(p.Key) == id);
    ReleaseState Local(string id) => UpdateService.Installed(Find(id)?.Assembly, id);
    internal async Task RefreshCatalogue() {
        if (busy) return; busy = true; refresh.Enabled = false; status.Text = "Checking signed update catalogue…";
        // The page may be disposed during the await, so the result is dropped in that case. The
        // finally block also leaves busy untouched after disposal.
        try { var result = await UpdateService.Load(lifetime.Token); if (IsDisposed) return; catalogue = result.Item1; status.Text = result.Item2; Render(); }
        catch (OperationCanceledException) { } finally { if (!IsDisposed) { busy = false; refresh.Enabled = true; } }
    }
    void Render() {
        var oldIcons = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value as Image).ToList();
        grid.Rows.Clear();
        foreach (var oldIcon in oldIcons) oldIcon?.Dispose();
        var known = new[] { ("doors", "Door Framing", "door"), ("bwic", "BWIC Exchange", "bwic"), ("walls", "Walls Exchange", "walls"), ("landscape", "Landscape Studio", "landscape"), ("centre", "Add-in Centre", "centre") };
        foreach (var (id, name, icon) in known) {
            var p = Find(id); var local = Local(id);
            // SingleOrDefault throws if two catalogue packages canonicalise to the same id.
            var remote = catalogue.Packages.SingleOrDefault(x => UpdateService.Canonical(x.Id) == id);
            bool newer = remote is not null && UpdateService.IsNewer(remote, local);
            if (updatesOnly && !newer) continue;
            // Missing products read "Not installed", the centre reads "Included", and others
            // depend on the shared licence check for this PC.
            string licence = p is null ? "Not installed" : id == "centre" ? "Included" : TORNERA.Shared.SuiteLicence.Check(id, out _) ? "Active · this PC" : "Manage licence";
            if (updatesOnly && remote is not null) licence = "Program update · after Revit 2026 closes";
            // An installed product with no display version shows "1.00". Action text depends on
            // the catalogue: a newer package gives a download label, and no package gives "View
            // downloads", which Act turns into opening the downloads page.
            int row = grid.Rows.Add(Icon(icon), name, p is null ? "Not installed" : string.IsNullOrEmpty(local.DisplayVersion) ? "1.00" : local.DisplayVersion, remote?.DisplayVersion ?? "Check online", licence, newer ? (p is null ? "Download & install" : "Download update") : remote is null ? "View downloads" : "Up to date", id == "centre" ? "Included" : "Manage licence");
            grid.Rows[row].Tag = id;
        }
        // Pattern libraries come only from the catalogue, and their rows are tagged with the raw
        // package id rather than a canonical one.
        foreach (var remote in catalogue.Packages.Where(p => p.Kind == "content-pat")) {
            var local = UpdateService.ContentState(remote.Id); bool newer = UpdateService.IsNewer(remote, local);
            if (updatesOnly && !newer) continue;
            // A ReleaseSequence of 0 means no local copy, so the Installed cell reads "Not
            // installed".
            int row = grid.Rows.Add(Icon("walls"), remote.Name, local.ReleaseSequence == 0 ? "Not installed" : local.DisplayVersion, remote.DisplayVersion, "Apply now · no restart", newer ? "Update library" : "Up to date", "—");
            grid.Rows[row].Tag = remote.Id;
        }
        if (updatesOnly && grid.Rows.Count == 0 && !status.Text.StartsWith("No verified updates available. ")) status.Text = "No verified updates available. " + status.Text;
        string runner = UpdateService.RunnerSummary(); if (!string.IsNullOrEmpty(runner) && !status.Text.Contains(runner)) status.Text += "\r\n" + runner;
    }
    Image? Icon(string name) {
        var asm = typeof(CataloguePage).Assembly; string? res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("catalogue-" + name + ".png"));
        // The image is copied into a new Bitmap because an Image loaded from a stream needs that
        // stream open, and both the stream and the source image are disposed here.
        if (res is null) return null; using var s = asm.GetManifestResourceStream(res)!; using var image = Image.FromStream(s); return new Bitmap(image);
    }
    async Task Act(string id) {
         // Content rows carry raw ids and add-in rows carry canonical ids, so either form is
         // matched.
         var package = catalogue.Packages.SingleOrDefault(p => p.Id == id || UpdateService.Canonical(p.Id) == id);
        // With no catalogue package, the public downloads page opens in the default browser.
        if (package is null) { Process.Start(new ProcessStartInfo("https://www.addin-downloads.example/#downloads") { UseShellExecute = true }); return; }
        // Library state is read by raw id, and add-in state by canonical id.
        ReleaseState local = package.Kind == "content-pat" ? UpdateService.ContentState(id) : Local(UpdateService.Canonical(id));
        if (!UpdateService.IsNewer(package, local)) { status.Text = "This version is already installed."; return; }
        using var dialog = new Form { Text = "Download update — " + package.Name, Width = 650, Height = 260, Font = new Font("Segoe UI", 10F), BackColor = Color.White, StartPosition = FormStartPosition.CenterParent };
        var info = new Label { Text = package.Name + " · " + package.DisplayVersion + "\n" + (package.Kind == "content-pat" ? "PAT library · can apply now without restarting" : "Program update · applies after you close Revit 2026"), Dock = DockStyle.Top, Height = 80 };
        ProgressBar bar = new() { Dock = DockStyle.Top, Height = 25 };
        var cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom, Height = 38 };
        // Linking to lifetime means the Cancel button, closing the dialog or disposal of the page
        // stops the download.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        cancel.Click += (_, _) => { cancellation.Cancel(); dialog.Close(); };
        dialog.FormClosing += (_, _) => cancellation.Cancel();
        // busy is set before the dialog opens and is cleared only in the Shown handler's finally
        // block.
        dialog.Controls.Add(bar); dialog.Controls.Add(info); dialog.Controls.Add(cancel); busy = true;
        // The download starts once the dialog is visible. ShowDialog keeps its modal loop running
        // while this handler awaits.
        dialog.Shown += async (_, _) => {
            try {
                 // Progress reports are clamped to the bar's range, so a report of 120 shows as
                 // 100.
                 var progress = new Progress<int>(v => { if (!bar.IsDisposed) bar.Value = Math.Clamp(v, 0, 100); });
                string file = await UpdateService.Download(package, progress, cancellation.Token);
                 // The dialog closes before any follow-up, so the confirmation box belongs to the
                 // page.
                 dialog.Close();
                if (package.Kind == "content-pat") { UpdateService.ApplyContent(package, file); Render(); status.Text = "Library updated without restart. Reopen the PAT picker to read the new library."; }
                else if (MessageBox.Show(this, "Signed catalogue and downloaded file verified.\n\nSchedule installation after you save your projects and close Revit 2026? Revit will not be closed automatically.", "Update ready", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                    // A failed integrity check throws before the runner is prepared or anything is
                    // queued, and the catch shows its message in the status line.
                    if (!TORNERA.Shared.BinaryIntegrity.Verify(out string integrityMessage)) throw new InvalidDataException(integrityMessage);
                    string runner = UpdateService.PrepareRunner();
                    // The package is queued before the runner starts, so if the start fails the
                    // queue entry remains.
                    UpdateService.Queue(package, file);
                    using var requested = Process.Start(new ProcessStartInfo(runner) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(runner)! }) ?? throw new InvalidOperationException("The update manager could not be requested. The queue was kept; open Downloads / history.");
                    UpdateService.Log("Update manager requested (PID " + requested.Id + ")", package);
                    status.Text = "Queued. Save your projects and close Revit 2026 when convenient. The update manager will show the installer wizard; its recorded result is available in Downloads / history.";
                }
            } catch (OperationCanceledException) { status.Text = "Download cancelled."; }
            catch (Exception x) { dialog.Close(); status.Text = x.Message; }
            finally { busy = false; }
        };
        // This call blocks until the dialog closes, either after a download, on Cancel, or on
        // error.
        dialog.ShowDialog(this);
     }
}
