/*
 * Builds licence status JSON for the add-in and runs an activation dialog. GetStatusJson first
 * tries the local licence check and falls back to an online licence request, then maps the outcome
 * to one of four status strings. ActivateLicenseCommand shows a licence dialog whose callback
 * opens a Windows Forms window. That window shows the machine ID and imports a validated offline
 * licence file into the licence folder.
 */
using System;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Velrivia.WallsExchange;

public static class CentreStatus
{
    public static string GetStatusJson()
    {
        // The message from Check serves as detail and as ParseExpiry's input, so its text must
        // keep the expiry format ParseExpiry expects.
        string? error;
        if (Licensing.Check(out error))
            return JsonSerializer.Serialize(new { status = "Valid", remaining = global::Licensing.LicenseClient2.ParseExpiry(error), access = "Ready for PB extraction.", detail = error });

        try
        {
            // Any exception from the request, a missing expires_utc property or a bad value jumps
            // to the catch and reports Missing.
            var doc = global::Licensing.LicenseClient.RequestLicense("https://licensing.example/api/license", Licensing.Product, global::Licensing.LicenseClient.ComputeFingerprint(Licensing.Product));
            var check = global::Licensing.LicenseClient.IsStillValid(doc, DateTimeOffset.UtcNow, out error);
            var expiry = DateTimeOffset.FromUnixTimeSeconds(doc.GetProperty("expires_utc").GetInt64());
            // When grace_days is absent, days is 0 and a valid result shows "0 days".
            int days = doc.TryGetProperty("grace_days", out var graceDays) ? graceDays.GetInt32() : 0;
            // A failed IsStillValid gives NotLicensed with empty remaining, and detail carries its
            // error text.
            return JsonSerializer.Serialize(new
            {
                status = check ? "Grace" : "NotLicensed",
                remaining = check ? global::Licensing.LicenseClient2.FormatTimeLeft(expiry) : "",
                access = check ? days + " days" : "NotLicensed",
                detail = error
            });
        }
        catch
        {
            return JsonSerializer.Serialize(new { status = "Missing", remaining = "", access = "NotLicensed", detail = "Activate a license." });
        }
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class ActivateLicenseCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // The callback discards dialogMessage, so a failure inside the form does not reach Revit's
        // message.
        try { global::Licensing.LicenseClient2.ShowLicenseDialog(Licensing.Product, new global::Licensing.OwnerWindow(data.Application.MainWindowHandle), () => { var dialogMessage = ""; Execute(data, ref dialogMessage); }); return Result.Succeeded; }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }

    private Result Execute(ExternalCommandData data, ref string message)
    {
        try
        {
            using var form = new System.Windows.Forms.Form { Text = "Activate Velrivia Centre", Width = 730, Height = 340, StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, Font = new System.Drawing.Font("Segoe UI", 10) };
            // The boolean result is ignored and only the status text is shown.
            Licensing.Check(out var status);
            var statusBox = new System.Windows.Forms.TextBox { Text = status + "\r\n\r\nImport a signed .aeronlic file." , ReadOnly = true, Multiline = true, Dock = System.Windows.Forms.DockStyle.Top, Height = 105 };
            var id = new System.Windows.Forms.TextBox { Text = Licensing.MachineId(), ReadOnly = true, Dock = System.Windows.Forms.DockStyle.Top };
            var panel = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 70, Padding = new System.Windows.Forms.Padding(12) };
            var copy = new System.Windows.Forms.Button { Text = "Copy ID", AutoSize = true }; copy.Click += (s, b) => System.Windows.Forms.Clipboard.SetText(id.Text);
            // The file is validated before anything is written. The copy is skipped when the
            // chosen file already is the target, since copying a file onto itself would fail. An
            // existing licence is overwritten.
            var import = new System.Windows.Forms.Button { Text = "Import Offline License", AutoSize = true }; import.Click += (s, b) => { using var dialog = new System.Windows.Forms.OpenFileDialog { Filter = "Velrivia license|*.aeronlic" }; if (dialog.ShowDialog(form) != System.Windows.Forms.DialogResult.OK) return; if (!Licensing.Validate(dialog.FileName, out var licenseMessage)) { System.Windows.Forms.MessageBox.Show(form, licenseMessage); return; } System.IO.Directory.CreateDirectory(Licensing.Folder); var target = System.IO.Path.Combine(Licensing.Folder, "license.aeronlic"); if (!System.IO.Path.GetFullPath(target).Equals(System.IO.Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase)) System.IO.File.Copy(dialog.FileName, target, true); statusBox.Text = licenseMessage; };
            var close = new System.Windows.Forms.Button { Text = "Close", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            // The order in which the two top-docked boxes are added decides how they stack.
            panel.Controls.AddRange(new System.Windows.Forms.Control[] { copy, import, close }); form.Controls.Add(id); form.Controls.Add(statusBox); form.Controls.Add(panel);
            // Revit's main window owns the dialog, so it stays modal over Revit until Close sets
            // Cancel.
            form.ShowDialog(new global::Licensing.OwnerWindow(data.Application.MainWindowHandle)); return Result.Succeeded;
        }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }
}
