/*
 * Checks a product license against a remote service, keyed by a per-machine fingerprint.
 * ComputeFingerprint hashes the product name with a value read from the 64-bit local-machine
 * registry. TryVerifyLicense sends that fingerprint through RequestLicense and judges the JSON
 * reply with IsStillValid. If the reply is not valid and prompting is allowed, the user is asked
 * to confirm before a second request is sent. Every network call blocks the calling thread and
 * uses one shared HttpClient.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Licensing
{
    internal static class LicenseClient
    {
        /// <summary>
        /// Shared by every request. A call that runs past ten seconds throws, and TryVerifyLicense
        /// turns that into a false result.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        internal static string ComputeFingerprint(string product)
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(Resources.Messages.h());
            
            // A missing subkey leaves key null, so this read yields null and throws the same
            // exception as an empty value.
            var machineGuid = key?.GetValue(Resources.Messages.I()) as string;
            if (string.IsNullOrWhiteSpace(machineGuid))
                throw new InvalidOperationException(Resources.Messages.i());

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Resources.Messages.J() + product + Resources.Messages.j() + machineGuid));
            // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters, and the
            // same product on the same machine gives the same string.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        internal static JsonElement RequestLicense(string action, string product, string fingerprint)
        {
            var req = new { action, product, fingerprint };
            using var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, Resources.Messages.K());
            
            // Blocks until the response arrives. A non-2xx status throws on the next line instead
            // of being parsed.
            using var resMsg = Client.PostAsync(Resources.Messages.k(), content).GetAwaiter().GetResult();
            resMsg.EnsureSuccessStatusCode();
            
            var resContent = resMsg.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(resContent);
            // Clone detaches the root from the document, which is disposed when this method
            // returns.
            return doc.RootElement.Clone();
        }

        internal static bool IsStillValid(JsonElement root, DateTimeOffset now, out string message)
        {
            // Both properties must exist, because GetProperty throws if either is missing. The
            // expiry must be strictly later than now, so an expiry of 1000 seconds checked at 1000
            // is not valid.
            var exp = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty(Resources.Messages.L()).GetInt64());
            
            if (root.GetProperty(Resources.Messages.l()).GetBoolean() && exp > now)
            {
                message = Resources.Messages.M() + exp.ToString(Resources.Messages.m()) + Resources.Messages.N();
                return true;
            }

            message = Resources.Messages.n();
            return false;
        }

        internal static bool TryVerifyLicense(string product, string fingerprint, out string message, bool canPrompt = false)
        {
            try
            {
                var root = RequestLicense(Resources.Messages.O(), product, fingerprint);
                if (IsStillValid(root, DateTimeOffset.UtcNow, out message)) return true;

                // The prompt appears only when it is allowed and the expiry value is exactly zero.
                // Any other invalid reply returns with the message IsStillValid set.
                if (!canPrompt || root.GetProperty(Resources.Messages.L()).GetInt64() != 0) return false;

                var prod = product == Resources.Messages.o() ? Resources.Messages.r() : product == Resources.Messages.P() ? Resources.Messages.R() : product == Resources.Messages.p() ? Resources.Messages.q() : Resources.Messages.Q();
                
                // No is the default button, so only an explicit Yes leads to the second request.
                if (System.Windows.Forms.MessageBox.Show(Resources.Messages.S() + prod + Resources.Messages.s(), Resources.Messages.T(),
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
                {
                    message = Resources.Messages.t();
                    return false;
                }

                var started = RequestLicense(Resources.Messages.U(), product, fingerprint);
                return IsStillValid(started, DateTimeOffset.UtcNow, out message);
            }
            catch (Exception)
            {
                // Any failure above, such as a timeout, an HTTP error or a missing property,
                // replaces whatever message was set with this fixed one.
                message = Resources.Messages.u();
                return false;
            }
        }
    }
}
