/*
 * Checks signed licence files bound to this computer and offers a window to view and import them.
 * DeviceId hashes the Windows machine GUID together with the product constant. Validate verifies
 * an RSA signature over a JSON payload, then checks its product, device, add-in list and validity
 * window. TryRead tries the suite-wide file first and the per-add-in file second; Check,
 * GetStatusJson and the licence window all build on it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TORNERA.Shared;

/// <summary>Signed suite licence for all Revit 2026 add-ins. The public key is embedded.</summary>
public static class SuiteLicence
{
    public const string Product = "TORNERA.SUITE.REVIT2026";
    public static string FilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORNERA", "Licensing", "Revit2026", "suite-licence.json");
    /// <summary>
    /// Returns the upper-case hex SHA-256 of Product + "|" + MachineGuid, which is 64 characters.
    /// The 64-bit registry view gives 32- and 64-bit processes the same GUID. Throws when the GUID
    /// is missing or blank.
    /// </summary>
    public static string DeviceId()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machine = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machine)) throw new InvalidOperationException("Windows device identity is unavailable.");
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Product + "|" + machine)));
    }
    /// <summary>
    /// The envelope holds a base64 payload and a base64 signature, and the signature is checked
    /// over the raw payload bytes before the payload is parsed. Any exception, including malformed
    /// JSON, turns into false with its message as detail. expiry keeps its parsed value when only
    /// the date check fails.
    /// </summary>
    public static bool Validate(string text, string addon, out DateTimeOffset expiry, out string detail)
    {
        expiry = default; if (addon == "walls-exchange") addon = "walls";
        try
        {
            using var envelope = JsonDocument.Parse(text);
            var payload = Convert.FromBase64String(envelope.RootElement.GetProperty("payload").GetString()!);
            var signature = Convert.FromBase64String(envelope.RootElement.GetProperty("signature").GetString()!);
            using var rsa = RSA.Create();
            using (var key = typeof(SuiteLicence).Assembly.GetManifestResourceStream("TORNERA.SuitePublicKey") ?? throw new InvalidOperationException("Suite public key is missing.")) using (var reader = new StreamReader(key)) rsa.ImportFromPem(reader.ReadToEnd());
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidOperationException("Invalid suite licence signature.");
            using var p = JsonDocument.Parse(payload); var root = p.RootElement;
            // The device field must equal DeviceId ordinally, so only the exact upper-case hex
            // form matches.
            if (root.GetProperty("product").GetString() != Product || !string.Equals(root.GetProperty("device").GetString(), DeviceId(), StringComparison.Ordinal)) throw new InvalidOperationException("This suite licence belongs to another computer or Revit version.");
            if (!root.GetProperty("addons").EnumerateArray().Any(a => a.GetString() == addon)) throw new InvalidOperationException("This add-in is not included in the suite licence.");
            var issued = root.GetProperty("issuedUtc").GetDateTimeOffset(); expiry = root.GetProperty("expiresUtc").GetDateTimeOffset();
            // Allows 5 minutes of clock skew before the issue time. For example, with issuedUtc at
            // 12:00, a current time of 11:56 passes but 11:54 fails. At exactly expiresUtc the
            // licence already counts as expired.
            if (DateTimeOffset.UtcNow < issued.AddMinutes(-5) || DateTimeOffset.UtcNow >= expiry) throw new InvalidOperationException("Suite licence is outside its validity period.");
            detail = "Active on this PC only · expires UTC " + expiry.ToString("u") + "\r\nIncluded products: " + string.Join(", ", root.GetProperty("addons").EnumerateArray().Select(a => a.GetString()));
            return true;
        }
        catch (Exception ex) { detail = ex.Message; return false; }
    }
    public static string ProductFile(string addon)
    {
        if (addon == "walls-exchange") addon = "walls";
        if (!new[] { "doors", "bwic", "walls", "landscape" }.Contains(addon)) throw new ArgumentException("Unsupported licence product.");
        return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FilePath)!, addon + "-licence.json");
    }
    public static bool TryRead(string addon, out DateTimeOffset expiry, out string detail)
    {
        expiry = default; detail = "No signed product licence installed.";
        // The path array is built before the try, so an unsupported add-in throws
        // ArgumentException out of TryRead. A valid suite file wins. Otherwise detail keeps the
        // last failure, and a missing file leaves the previous text, so with both files absent
        // detail keeps its default message.
        foreach (var path in new[] { FilePath, ProductFile(addon) })
        try
        {
            var result = Validate(File.ReadAllText(path), addon, out expiry, out detail);
            if (result) return true;
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (Exception ex) { detail = ex.Message; }
        return false;
    }
    public static bool Check(string addon, out string detail) => TryRead(addon, out _, out detail);
    public static string GetStatusJson(string addon)
    {
        bool valid = false; DateTimeOffset expiry = default; string detail;
        // Catches the ArgumentException that TryRead raises for an unsupported add-in.
        try { valid = TryRead(addon, out expiry, out detail); }
        catch (Exception ex) { detail = ex.Message; }
        var remaining = expiry - DateTimeOffset.UtcNow;
        // Example: 3 days, 5 hours and 20 minutes left give 3d 5h. Days come from the whole
        // TotalDays and hours from the Hours component.
        return JsonSerializer.Serialize(new { status = valid ? "Active · this PC" : "Not verified", remaining = valid ? $"{Math.Max(0, (int)remaining.TotalDays)}d {remaining.Hours}h" : "—", access = valid ? "All commands" : "Licence required", detail });
    }
    /// <summary>Offline licence manager.</summary>
    public static void Show(System.Windows.Forms.IWin32Window? owner, string addon = "walls")
    {
        // Called only for its check, so an unsupported add-in throws before any window is built.
        ProductFile(addon);
        using Form form = new() { Text = "Add-in Centre — Signed " + addon + " licence", Width = 760, Height = 360, StartPosition = FormStartPosition.CenterParent, Font = new System.Drawing.Font("Segoe UI", 10f), BackColor = System.Drawing.Color.White };
        var status = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BackColor = System.Drawing.Color.White }; Check(addon, out var detail); status.Text = detail;
        var id = new TextBox { Text = DeviceId(), Dock = DockStyle.Top, ReadOnly = true };
        var label = new Label { Text = "Computer ID · Revit 2026 · " + addon, Dock = DockStyle.Top, Height = 35 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(12) };
        var copy = new Button { Text = "Copy computer ID", AutoSize = true }; copy.Click += (_, _) => System.Windows.Forms.Clipboard.SetText(id.Text);
        var import = new Button { Text = "Import signed licence…", AutoSize = true }; import.Click += (_, _) =>
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog { Filter = "Signed licence (*.json)|*.json" }; if (dialog.ShowDialog(form) != DialogResult.OK) return;
            try
            {
                var text = File.ReadAllText(dialog.FileName);
                if (!Validate(text, addon, out _, out var validationDetail))
                {
                    System.Windows.Forms.MessageBox.Show(form, validationDetail, "Licence not imported");
                    return;
                }
                var target = ProductFile(addon);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The text is written to a uniquely named temporary file and then moved over the
                // target, so the licence file is never left half-written. The finally block
                // removes the temporary copy if the move failed.
                var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporary, text);
                    File.Move(temporary, target, true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                // Re-runs the full lookup, so the status shows the suite file's result whenever
                // that file is valid.
                Check(addon, out var imported); status.Text = imported;
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(form, ex.Message, "Licence not imported"); }
        };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Docking is laid out from the last-added control backwards. The buttons therefore take
        // the bottom, then label and id stack at the top, and status, added first, fills the rest.
        buttons.Controls.AddRange(new Control[] { copy, import, close }); form.Controls.Add(status); form.Controls.Add(id); form.Controls.Add(label); form.Controls.Add(buttons);
        form.ShowDialog(owner);
    }
}
