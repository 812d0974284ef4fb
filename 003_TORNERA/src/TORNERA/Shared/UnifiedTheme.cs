/*
 * Gives this assembly's own Windows Forms and WPF windows a common font, colours and shortened
 * titles. Register hooks two global events once. One is a Forms idle handler that passes any
 * not-yet-styled form from this assembly to Apply; the other is a WPF Loaded class handler for
 * windows. Apply records each form in the shared styled set and walks its control tree, restyling
 * labels, grids and buttons.
 */
using System.Diagnostics; using System.Windows;
namespace TORNERA.Shared;
static class UnifiedTheme
{
    static bool registered;
    internal static void Register()
    {
        // The static flag stops repeated calls from attaching duplicate handlers.
        if (registered) return; registered = true;
        // Forms are matched by their defining assembly. The open-form list is copied first so each
        // pass runs over a fixed snapshot.
        System.Windows.Forms.Application.Idle += (_, _) => { foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray()) if (form.GetType().Assembly == typeof(UnifiedTheme).Assembly && !styled.Contains(form)) Apply(form); };
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => { if (s is Window w && w.GetType().Assembly == typeof(UnifiedTheme).Assembly) { w.FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); w.Title = Clean(w.Title); } }));
    }
    /// <summary>
    /// The replacements run in sequence. Longer phrases are rewritten before the shorter texts they
    /// contain, and the bare name is removed last, so the earlier patterns still match. The variant
    /// with a trailing space comes before the one without, so the space goes too. A null input
    /// gives an empty string.
    /// </summary>
    static string Clean(string? text) => (text ?? "").Replace(" | Velrivia Consulting Limited", "").Replace("Velrivia Consulting Limited · TORNERA · hello@tornera.example", "www.tornera.example").Replace("Velrivia Consulting Limited · TORNERA", "www.tornera.example").Replace("TORNERA Centre", "Add-in Centre").Replace("TORNERA — ", "").Replace("TORNERA · ", "").Replace("TORNERA Door Framing", "Door Framing").Replace("TORNERA —", "").Replace("Velrivia Consulting Limited", "");
    internal static void Apply(System.Windows.Forms.Form form)
    {
        // Add returns false for a form that is already styled, so each form is processed once.
        // Disposed removes it from the set. Controls added after this pass are not revisited.
        if (!styled.Add(form)) return;
        form.Disposed += (_, _) => styled.Remove(form);
        form.Text = Clean(form.Text); form.Font = new System.Drawing.Font("Segoe UI", 10F); form.BackColor = System.Drawing.Color.White; ApplyControls(form);
    }
    static void ApplyControls(System.Windows.Forms.Control parent)
    {
        foreach (System.Windows.Forms.Control child in parent.Controls)
        {
            // A label whose cleaned, trimmed text equals the web address text becomes a
            // hand-cursor link that opens through the shell.
            if (child is System.Windows.Forms.Label label) { label.Text = Clean(label.Text); if (label.Text.Trim() == "www.tornera.example") { label.ForeColor = System.Drawing.Color.FromArgb(0, 75, 190); label.Cursor = System.Windows.Forms.Cursors.Hand; label.Click += (_, _) => Process.Start(new ProcessStartInfo("https://www.tornera.example") { UseShellExecute = true }); } }
            if (child is System.Windows.Forms.DataGridView grid) { grid.EnableHeadersVisualStyles = false; grid.BackgroundColor = System.Drawing.Color.White; grid.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(239, 242, 247); grid.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(30, 37, 48); grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold); grid.DefaultCellStyle.Font = new System.Drawing.Font("Segoe UI", 9F); grid.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(222, 234, 255); grid.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(30, 37, 48); grid.GridColor = System.Drawing.Color.FromArgb(222, 226, 233); }
            // Buttons whose caption is in the listed primary actions become blue with white text;
            // all other buttons keep the flat grey look.
            if (child is System.Windows.Forms.Button button) { button.Font = new System.Drawing.Font("Segoe UI", 9F); button.FlatStyle = System.Windows.Forms.FlatStyle.Flat; button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(194, 201, 211); button.BackColor = System.Drawing.Color.FromArgb(247, 248, 251); button.ForeColor = System.Drawing.Color.FromArgb(30, 37, 48); if (new[] { "Place frame", "Place frames", "Create reviewed replacements", "Create reviewed replacement", "Apply reviewed mappings", "Apply", "Manage licence", "Import suite licence…" }.Contains(button.Text)) { button.BackColor = System.Drawing.Color.FromArgb(0, 75, 190); button.ForeColor = System.Drawing.Color.White; } }
            ApplyControls(child);
        }
    }
    /// <summary>
    /// Shared by the idle handler and Apply to record which forms have already been styled.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<System.Windows.Forms.Form> styled = new();
}
