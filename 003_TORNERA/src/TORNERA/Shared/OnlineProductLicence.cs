/*
 * Keeps a per-product device record, a random secret plus a server-issued device ID, encrypted
 * with Windows DPAPI under the user's local application data. That record is used to post JSON to
 * the licensing portal. Connect creates the secret and registers a hashed machine fingerprint on
 * first use, under a named mutex so concurrent processes do not race. Later calls send the device
 * ID in the body and the secret as a bearer token. CheckExisting asks for status, ParseStatus
 * turns the reply into an expiry and a message, and Show builds the dialog whose buttons drive all
 * of this.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TORNERA.Shared
{
    internal static class OnlineProductLicence
    {
        /// <summary>
        /// Created once in the static constructor with redirects disabled and a 15-second timeout,
        /// so a redirect reply reaches Call as a non-success response instead of being followed.
        /// </summary>
        private static readonly HttpClient Client;
        /// <summary>
        /// Only these two keys are recognised; Name, Price, Portal and Root throw ArgumentException
        /// for any other value, null included.
        /// </summary>
        internal static bool Supported(string product)
        { return product == "walls" || product == "landscape"; }
        internal static string Name(string product)
        {
            if (product == "walls") return "Walls Exchange";
            if (product == "landscape") return "Landscape Studio";
            throw new ArgumentException("Unsupported product");
        }
        internal static string Price(string product)
        {
            if (product == "walls") return "£59/month or £590/year";
            if (product == "landscape") return "£79/month or £390/year";
            throw new ArgumentException("Unsupported product");
        }
        /// <summary>
        /// Days are truncated and Hours is the leftover hour part, so 2 days 5 hours 40 minutes
        /// gives "2d 5h"; zero or less gives "Expired".
        /// </summary>
        internal static string Remaining(DateTimeOffset expiry)
        {
            TimeSpan remaining = expiry - DateTimeOffset.UtcNow;
            return remaining <= TimeSpan.Zero ? "Expired" : ((int)remaining.TotalDays) + "d " + remaining.Hours + "h";
        }
        /// <summary>
        /// Finds the first yyyy-MM-dd HH:mm:ss timestamp, with optional Z or offset, in a detail
        /// string such as the one ParseStatus builds. A timestamp without an offset is read as UTC;
        /// no match or a null detail gives the fixed hint.
        /// </summary>
        internal static string RemainingFromDetail(string detail)
        {
            string value = System.Text.RegularExpressions.Regex.Match(detail ?? "", @"\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(?:Z|[+-]\d{2}:\d{2})?").Value;
            DateTimeOffset expiry;
            return DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out expiry) ? Remaining(expiry) : "See expiry in details";
        }
        /// <summary>
        /// Name is called only to throw on an unsupported product before the URL is built.
        /// </summary>
        internal static string Portal(string product)
        { Name(product); return "https://tornera.example/licensing/" + product + "/"; }
        /// <summary>
        /// Sends a licensing request to the host that the TORNERA_LICENSING_SERVER setting names,
        /// such as a local stand-in, keeping its path and query.
        /// </summary>
        internal static string Address(string url)
        { string server = Environment.GetEnvironmentVariable("TORNERA_LICENSING_SERVER"); return string.IsNullOrEmpty(server) ? url : new Uri(new Uri(server), new Uri(url).PathAndQuery).ToString(); }
        private static string Root(string product)
        {
            Name(product);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORNERA", "OnlineLicensing", product);
        }
        private static string FilePath(string product) { return Path.Combine(Root(product), "device.dat"); }
        /// <summary>
        /// Product-specific entropy means one product's encrypted file cannot be unprotected with
        /// the other product's entropy.
        /// </summary>
        private static byte[] Entropy(string product) { return Encoding.UTF8.GetBytes("TORNERA.Paid." + product + ".v1"); }
        /// <summary>
        /// Returns null when no file exists; decryption or JSON errors propagate to the caller.
        /// </summary>
        private static Device Read(string product)
        {
            return File.Exists(FilePath(product)) ? JsonSerializer.Deserialize<Device>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath(product)), Entropy(product), DataProtectionScope.CurrentUser)) : null;
        }
        /// <summary>
        /// Writes to a uniquely named temp file and then moves it over device.dat, so the record is
        /// replaced by a rename rather than rewritten in place. The finally deletes the temp file
        /// if encrypting, writing or moving failed.
        /// </summary>
        private static void Save(string product, Device value)
        {
            Directory.CreateDirectory(Root(product));
            string tmp = FilePath(product) + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllBytes(tmp, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), Entropy(product), DataProtectionScope.CurrentUser)); File.Move(tmp, FilePath(product), true); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Hashes the MachineGuid from the 64-bit registry view, salted with the product key, so
        /// each product sends a different 64-character lowercase hex value for the same machine. A
        /// missing or blank value throws.
        /// </summary>
        private static string Fingerprint(string product)
        {
            using (RegistryKey crypto = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string machine = crypto?.GetValue("MachineGuid") as string;
                if (string.IsNullOrWhiteSpace(machine)) throw new InvalidOperationException("Windows device identity is unavailable.");
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TORNERA:paid:" + product + ":all-editions:" + machine))).ToLowerInvariant();
            }
        }
        /// <summary>
        /// Except when registering, adds deviceId into the caller's dictionary and sends the secret
        /// as a bearer token; the action goes in the query string.
        /// </summary>
        private static JsonElement Call(string product, string action, Device device, Dictionary<string, object> data, bool register = false)
        {
            if (!register) data["deviceId"] = device.deviceId;
            using (var request = new HttpRequestMessage(HttpMethod.Post, Address(Portal(product) + "?action=" + action)))
            {
                request.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                if (!register) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", device.secret);
                using (HttpResponseMessage response = Client.Send(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A missing Content-Length is null, which makes this test false, so the loop
                    // below also caps the bytes actually read at 65,536.
                    if (response.Content.Headers.ContentLength > 65536) throw new InvalidDataException("Licence response exceeds size limit.");
                    using (Stream stream = response.Content.ReadAsStream())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[4096];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (memory.Length + read > 65536) throw new InvalidDataException("Licence response exceeds size limit.");
                            memory.Write(buffer, 0, read);
                        }
                        using (JsonDocument document = JsonDocument.Parse(memory.ToArray()))
                        {
                            JsonElement value = document.RootElement;
                            // The body is parsed before the status check, so a JSON "error" string
                            // from a failed request becomes the exception message.
                            if (!response.IsSuccessStatusCode) { JsonElement error; throw new InvalidOperationException(value.TryGetProperty("error", out error) ? error.GetString() : "Licence request failed."); }
                            JsonElement returnedProduct;
                            // A successful reply must name the requested product, or it is
                            // rejected.
                            if (!value.TryGetProperty("product", out returnedProduct) || returnedProduct.GetString() != product) throw new InvalidDataException("Licence response belongs to a different product.");
                            // Clone keeps the element valid after the JsonDocument is disposed.
                            return value.Clone();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Asks for consent only when no device.dat exists; declining throws
        /// OperationCanceledException. The rest runs under a session-wide named mutex so two
        /// processes cannot both create a secret or register.
        /// </summary>
        private static Device Connect(string product, IWin32Window owner)
        {
            if (!File.Exists(FilePath(product)) && MessageBox.Show(owner,
                "Connect this computer to TORNERA " + Name(product) + " licensing?\n\n" + Price(product) + ". One subscription for this product covers all current and future supported Revit editions on this Windows computer while the subscription is active. Internet is required for checks.\n\n"
                + "A hashed device identifier,installation credential and billing references are sent to tornera.example. No Revit model or project contents are sent. Existing signed licences remain supported.\n\nContinue?", "TORNERA — Connect product", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                throw new OperationCanceledException("Connection cancelled.");
            using (Mutex mutex = new Mutex(false, "Local\\TORNERA.Paid.Connect." + product))
            {
                bool locked = false;
                try
                {
                    // An abandoned mutex still counts as acquired, so a process that died holding
                    // it does not block others; 20 seconds without it throws IOException.
                    try { locked = mutex.WaitOne(TimeSpan.FromSeconds(20)); }
                    catch (AbandonedMutexException) { locked = true; }
                    if (!locked) throw new IOException("Another Revit edition is connecting this product. Retry shortly.");
                    Device device = Read(product);
                    if (device == null)
                    {
                        // The secret is saved before registering, so a failed register call is
                        // retried later with the same secret.
                        device = new Device { secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) };
                        Save(product, device);
                    }
                    if (string.IsNullOrWhiteSpace(device.deviceId))
                    {
                        JsonElement registered = Call(product, "register", device, new Dictionary<string, object> { { "fingerprint", Fingerprint(product) }, { "secret", device.secret } }, true);
                        device.deviceId = registered.GetProperty("deviceId").GetString();
                        // A null ID also fails here, since null?.Length is not 64.
                        if (device.deviceId?.Length != 64) throw new InvalidDataException("Invalid installation response.");
                        Save(product, device);
                    }
                    return device;
                }
                finally { if (locked) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Succeeds only if the product is supported, the reply names it, paid is JSON true and
        /// expiresUtc is an integer of Unix seconds strictly after now. For example, with now at
        /// 1000, an expiry of 1000 fails and 1001 passes. On failure expiry stays at its default.
        /// </summary>
        internal static bool ParseStatus(string product, JsonElement response, DateTimeOffset now, out DateTimeOffset expiry, out string detail)
        {
            expiry = new DateTimeOffset();
            JsonElement responseProduct;
            if (!Supported(product) || !response.TryGetProperty("product", out responseProduct) || responseProduct.GetString() != product) { detail = "Licence belongs to a different product."; return false; }
            JsonElement paid, expires;
            long expiryUtc;
            if (!response.TryGetProperty("paid", out paid) || paid.ValueKind != JsonValueKind.True || !response.TryGetProperty("expiresUtc", out expires) || !expires.TryGetInt64(out expiryUtc) || expiryUtc <= now.ToUnixTimeSeconds()) { detail = Name(product) + " requires an active licence. Open Connect / Buy. " + Price(product) + "."; return false; }
            // Values outside DateTimeOffset's range make FromUnixTimeSeconds throw.
            try { expiry = DateTimeOffset.FromUnixTimeSeconds(expiryUtc); } catch (ArgumentOutOfRangeException) { detail = "Invalid licence expiry."; return false; }
            // The "u" format yields a UTC timestamp that RemainingFromDetail's pattern can find
            // again.
            detail = Name(product) + " subscription verified online; expires UTC " + expiry.ToString("u") + "."; return true;
        }
        internal static bool CheckExisting(string product, out string detail)
        {
            DateTimeOffset expiry; return CheckExisting(product, out expiry, out detail);
        }
        /// <summary>
        /// Never prompts or registers; without a device record or deviceId it returns false with
        /// the default message. Any exception becomes a generic can't-verify message and false.
        /// </summary>
        internal static bool CheckExisting(string product, out DateTimeOffset expiry, out string detail)
        {
            expiry = new DateTimeOffset(); detail = "No " + Name(product) + " online subscription connected.";
            try { var device = Read(product); return device != null && !string.IsNullOrWhiteSpace(device.deviceId) && ParseStatus(product, Call(product, "status", device, new Dictionary<string, object>(), false), DateTimeOffset.UtcNow, out expiry, out detail); }
            catch { detail = "Cannot verify " + Name(product) + " online. Check your connection and retry. No new operation was authorised."; return false; }
        }
        /// <summary>
        /// The legacy button appears only when importLegacy is given; the form is disposed after
        /// ShowDialog returns.
        /// </summary>
        internal static void Show(string product, IWin32Window owner, Action importLegacy = null)
        {
            Form form = new Form { Text = "TORNERA " + Name(product) + " — Manage licence", Width = 760, Height = 410, StartPosition = FormStartPosition.CenterParent, Font = new System.Drawing.Font("Segoe UI", 10f) };
            try
            {
                TextBox info = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = Name(product) + ": " + Price(product) + ".\r\nOne Windows computer, all current and future supported Revit editions while active. Separate product subscription.\r\n\r\nConnect / Buy displays a connection code and opens secure Stripe checkout on the website. After payment,return and choose Refresh. No card details are collected in Revit.\r\n\r\nExisting signed licences and trial dates are preserved by program updates." };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
                Button connect = new Button { Text = "Connect / Buy", AutoSize = true };
                // Connects, requests a pairing code, requires exactly 16 uppercase hex characters,
                // shows it and opens the portal in the default browser. Any failure, including
                // declined consent, shows the exception message.
                connect.Click += delegate
                {
                    try
                    {
                        Device device = Connect(product, form);
                        JsonElement code = Call(product, "pair", device, new Dictionary<string, object>(), false);
                        string value = code.GetProperty("code").GetString();
                        if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-F0-9]{16}$")) throw new InvalidDataException("Invalid connection code.");
                        info.Text = Name(product) + " connection code (30 minutes):\r\n" + value + "\r\n\r\nEnter it at " + Portal(product) + "\r\nAfter payment choose Refresh.";
                        Process.Start(new ProcessStartInfo { FileName = Portal(product), UseShellExecute = true });
                    }
                    catch (Exception ex) { info.Text = ex.Message; }
                };
                Button refresh = new Button { Text = "Refresh", AutoSize = true };
                refresh.Click += delegate
                {
                    string detail;
                    // A valid signed licence takes precedence over the online status check.
                    if (SuiteLicence.Check(product, out detail)) { info.Text = detail; return; }
                    CheckExisting(product, out detail); info.Text = detail;
                };
                Button signedLicence = new Button { Text = "Import signed licence", AutoSize = true };
                signedLicence.Click += delegate { SuiteLicence.Show(form, product); };
                Button close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.AddRange(new Control[] { connect, refresh, signedLicence });
                if (importLegacy != null)
                {
                    Button legacy = new Button { Text = "Import legacy Walls licence", AutoSize = true };
                    legacy.Click += delegate { importLegacy(); };
                    buttons.Controls.Add(legacy);
                }
                buttons.Controls.Add(close);
                form.Controls.Add(info); form.Controls.Add(buttons);
                form.ShowDialog(owner);
            }
            finally { form.Dispose(); }
        }
        static OnlineProductLicence()
        { Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) }; }
        /// <summary>
        /// Property names stay lowercase because they are the JSON keys stored in device.dat.
        /// </summary>
        internal sealed class Device { public string deviceId { get; set; } public string secret { get; set; } }
    }
}
