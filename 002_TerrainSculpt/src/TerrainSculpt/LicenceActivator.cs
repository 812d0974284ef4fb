/*
 * Derives a per-product machine key from the Windows MachineGuid and posts activation requests as
 * JSON through one shared HTTP client. TryActivate posts once and checks the reply through
 * IsLicenceActive. If that fails, prompting is allowed and the reply's expires is exactly 0, it
 * asks the user with a Yes/No box and posts a second time. Every exception inside TryActivate
 * becomes a false result with empty detail.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TerrainSculpt;

internal static class LicenceActivator
{
    /// <summary>
    /// The client is shared by all calls, and its 10-second timeout applies to each request. A
    /// timeout throws, and TryActivate turns that into false.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    internal static string ComputeMachineKey(string product)
    {
        // The 64-bit registry view is opened explicitly so the same key is read whatever the
        // bitness of the process.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var machine = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machine))
            throw new InvalidOperationException(string.Empty);
        // The product is part of the hashed text, so each product gets a different key on the same
        // machine. The hex is lowercased, unlike SuiteLicence.DeviceId.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Empty + product + string.Empty + machine))).ToLowerInvariant();
    }

    internal static JsonElement PostActivation(string action, string product, string fingerprint)
    {
        using var content = new StringContent(JsonSerializer.Serialize(new { action, product, fingerprint }), Encoding.UTF8, string.Empty);
        // This blocks the calling thread on the async post for up to the client timeout.
        using var response = Client.PostAsync(string.Empty, content).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        // Clone is needed because the parsed document is disposed when the method returns.
        return document.RootElement.Clone();
    }

    internal static bool IsLicenceActive(JsonElement response, DateTimeOffset now, out string detail)
    {
        // expires is Unix seconds, and a missing property throws. A value of 0 maps to 1970-01-01,
        // which is never later than now, so such a reply is always inactive.
        var expiry = DateTimeOffset.FromUnixTimeSeconds(response.GetProperty("expires").GetInt64());
        if (response.GetProperty(string.Empty).GetBoolean() && expiry > now)
        {
            detail = string.Empty + expiry.ToString("yyyy-MM-dd") + string.Empty;
            return true;
        }
        detail = string.Empty;
        return false;
    }

    internal static bool TryActivate(string product, string fingerprint, out string detail, bool prompt = false)
    {
        try
        {
            var response = PostActivation(string.Empty, product, fingerprint);
            if (IsLicenceActive(response, DateTimeOffset.UtcNow, out detail)) return true;
            // A second request is made only when prompting and expires is exactly 0.
            if (!prompt || response.GetProperty("expires").GetInt64() != 0) return false;
            var name = product == "footprint" ? string.Empty
                : product == "furniture" ? string.Empty
                : product == "landscape" ? string.Empty
                : string.Empty;
            // Button2 (No) is the default, so pressing Enter declines and returns false without a
            // second post.
            if (System.Windows.Forms.MessageBox.Show(string.Empty + name + string.Empty, string.Empty,
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
            {
                detail = string.Empty;
                return false;
            }
            return IsLicenceActive(PostActivation(string.Empty, product, fingerprint), DateTimeOffset.UtcNow, out detail);
        }
        catch (Exception)
        {
            detail = string.Empty;
            return false;
        }
    }
}
