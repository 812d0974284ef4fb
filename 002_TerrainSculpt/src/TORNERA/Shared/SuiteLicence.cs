/*
 * Checks signed licence files that are bound to this machine and to one add-on. A file is JSON
 * holding a base64 payload and signature. The signature is verified with an RSA public key
 * embedded in the assembly, and the payload is then checked for product, device id, add-on list
 * and time window. TryRead tries the suite-wide file before the per-add-on file, and GetStatusJson
 * and Show report the result. Show also imports a file, validating it before replacing the
 * per-add-on file in one move. The add-on "footprint" is treated as "landscape" throughout.
 */
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TORNERA.Shared;

public static class SuiteLicence
{
    public const string Product = "TORNERA.SUITE.REVIT2026";
    /// <summary>
    /// The suite-wide file; ProductFile puts the per-add-on files in this same directory.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TORNERA",
        "Suite",
        "Revit2026",
        "suite-licence.bal");

    public static string DeviceId()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")
            ?? throw new InvalidOperationException(string.Empty);
        if (key.GetValue("MachineGuid") is not string machine || string.IsNullOrWhiteSpace(machine))
            throw new InvalidOperationException(string.Empty);
        // This yields uppercase hex without the product, so it differs from LicenceActivator's key
        // for the same machine. The payload's machine value must match it exactly.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Empty + machine)));
    }

    public static bool Validate(string text, string addon, out DateTimeOffset expiry, out string detail)
    {
        expiry = default;
        // Mapped before any check, so a footprint request needs "landscape" in the payload's
        // addons.
        if (addon == "footprint") addon = "landscape";
        try
        {
            using var document = JsonDocument.Parse(text);
            // A null string makes FromBase64String throw, which the catch turns into false.
            var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
            var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
            using var rsa = RSA.Create();
            var assembly = typeof(SuiteLicence).Assembly;
            using var publicKeyStream = assembly.GetManifestResourceStream("TORNERA.Shared.licence-public-key.pem")
                ?? throw new InvalidOperationException(string.Empty);
            using var publicKeyReader = new StreamReader(publicKeyStream);
            rsa.ImportFromPem(publicKeyReader.ReadToEnd());
            // The PKCS#1 v1.5 SHA-256 signature covers only the raw payload bytes, so any change
            // to the payload fails here.
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidOperationException(string.Empty);
            using var licence = JsonDocument.Parse(payload);
            var root = licence.RootElement;
            // The ordinal comparison is case-sensitive, so the payload must carry DeviceId's
            // uppercase hex.
            if (root.GetProperty("product").GetString() != Product || !string.Equals(root.GetProperty("machine").GetString(), DeviceId(), StringComparison.Ordinal))
                throw new InvalidOperationException(string.Empty);
            if (!root.GetProperty("addons").EnumerateArray().Any(x => x.GetString() == addon))
                throw new InvalidOperationException(string.Empty);
            var valid = root.GetProperty("valid_from").GetDateTimeOffset();
            expiry = root.GetProperty("expires").GetDateTimeOffset();
            // There is a five-minute allowance before valid_from, and expiry is exclusive. With
            // valid_from at 12:00, a check at 11:56 passes and one at 11:54 fails.
            if (DateTimeOffset.UtcNow < valid.AddMinutes(-5) || DateTimeOffset.UtcNow >= expiry)
                throw new InvalidOperationException(string.Empty);
            detail = string.Empty + expiry.ToString("yyyy-MM-dd") + string.Empty +
                string.Join(", ", root.GetProperty("addons").EnumerateArray().Select(x => x.GetString()!));
            return true;
        }
        catch (Exception ex)
        {
            // Many checks throw with an empty message, so detail is often blank on failure. expiry
            // may already hold the payload value even when false is returned.
            detail = ex.Message;
            return false;
        }
    }

    /// <summary>Each add-on uses its own product-bound file so installing one add-on cannot unlock another.</summary>
    public static string ProductFile(string addon)
    {
        if (addon == "footprint") addon = "landscape";
        // After the mapping, "footprint" never reaches this test; any name outside the list
        // throws.
        if (addon is not ("footprint" or "furniture" or "landscape" or "walls")) throw new ArgumentException(string.Empty);
        return Path.Combine(Path.GetDirectoryName(FilePath)!, addon + "-licence.bal");
    }

    public static bool TryRead(string addon, out DateTimeOffset expiry, out string detail)
    {
        expiry = default;
        detail = string.Empty;
        // The first file that validates wins. Missing files or directories are skipped without
        // touching detail, so detail keeps the last real failure.
        foreach (var candidate in new[] { FilePath, ProductFile(addon) })
        {
            try
            {
                if (Validate(File.ReadAllText(candidate), addon, out expiry, out var valid)) { detail = valid; return true; }
                detail = valid;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception ex) { detail = ex.Message; }
        }
        return false;
    }

    public static bool Check(string addon, out string detail) => TryRead(addon, out _, out detail);

    public static string GetStatusJson(string addon)
    {
        var valid = false;
        var expiry = DateTimeOffset.MinValue;
        var detail = string.Empty;
        try { valid = TryRead(addon, out expiry, out detail); }
        catch (Exception ex) { detail = ex.Message; }
        // This is computed even when invalid but used only when valid. With 3 days 5 hours left,
        // TotalDays 3.2 truncates to 3 and Hours gives 5, and Math.Max stops a negative day count.
        var remaining = expiry - DateTimeOffset.UtcNow;
        return JsonSerializer.Serialize(new
        {
            status = valid ? string.Empty : string.Empty,
            remaining = valid ? string.Empty + Math.Max(0, (int)remaining.TotalDays) + string.Empty + remaining.Hours + string.Empty : string.Empty,
            access = valid ? string.Empty : string.Empty,
            detail
        });
    }

    public static void Show(System.Windows.Forms.IWin32Window owner, string addon = "walls")
    {
        // The call only checks the add-on name, so an unknown name throws before any window is
        // built.
        ProductFile(addon);
        using var form = new System.Windows.Forms.Form();
        form.Text = string.Empty + addon + string.Empty;
        form.Width = 760; form.Height = 360; form.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        form.Font = new System.Drawing.Font("Segoe UI Variable Text", 10);
        form.BackColor = System.Drawing.Color.White;
        var status = new System.Windows.Forms.TextBox { Dock = System.Windows.Forms.DockStyle.Fill, Multiline = true, ReadOnly = true, BackColor = System.Drawing.Color.White };
        Check(addon, out var detail);
        status.Text = detail;
        var id = new System.Windows.Forms.TextBox { Text = DeviceId(), Dock = System.Windows.Forms.DockStyle.Top, ReadOnly = true };
        var scope = new System.Windows.Forms.Label { Text = string.Empty + addon, Dock = System.Windows.Forms.DockStyle.Top, Height = 35 };
        var copy = new System.Windows.Forms.Button { Text = string.Empty, AutoSize = true };
        copy.Click += (_, _) => System.Windows.Forms.Clipboard.SetText(id.Text);
        var import = new System.Windows.Forms.Button { Text = string.Empty, AutoSize = true };
        import.Click += (_, _) =>
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog { Filter = "TORNERA licence|*.bal|All files|*.*" };
            if (dialog.ShowDialog(form) != System.Windows.Forms.DialogResult.OK) return;
            try
            {
                var text = File.ReadAllText(dialog.FileName);
                // The file is validated for this add-on and machine before anything is written, so
                // a rejected file leaves the installed one untouched.
                if (!Validate(text, addon, out _, out var valid)) { System.Windows.Forms.MessageBox.Show(form, valid, string.Empty); return; }
                var installed = ProductFile(addon);
                Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
                // The text is written under a unique temporary name and then moved over the target
                // with overwrite, so the installed file is replaced in one step. finally removes
                // the temporary file if the move did not happen.
                var temporary = installed + string.Empty + Guid.NewGuid().ToString("N") + string.Empty;
                try { File.WriteAllText(temporary, text); File.Move(temporary, installed, true); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                // The status is re-read through TryRead, so a valid suite-wide file is still
                // checked first and may be what gets reported.
                Check(addon, out var updated);
                status.Text = updated;
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(form, ex.Message, string.Empty); }
        };
        // Its Cancel DialogResult closes the modal form without a click handler.
        var close = new System.Windows.Forms.Button { Text = string.Empty, AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        var buttons = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 70, Padding = new System.Windows.Forms.Padding(12) };
        buttons.Controls.AddRange(new System.Windows.Forms.Control[] { copy, import, close });
        // status is added first, so its Fill docking takes the space left by the docked controls
        // added after it.
        form.Controls.Add(status); form.Controls.Add(id); form.Controls.Add(scope); form.Controls.Add(buttons);
        form.ShowDialog(owner);
    }
}
