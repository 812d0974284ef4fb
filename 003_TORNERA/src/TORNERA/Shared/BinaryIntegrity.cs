/*
 * Checks the installed package against a signed manifest stored beside this assembly. The manifest
 * signature is verified with the embedded public key, and the manifest's assembly name must match
 * this one. Every listed file's SHA-256 must also match its hex value. Any failure returns false
 * with a repair message followed by the cause.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Reflection;

namespace TORNERA.Shared;

/// <summary>Verifies the signed package manifest and the hashes of the installed files.</summary>
internal static class BinaryIntegrity
{
    internal static bool Verify(out string detail)
    {
        try
        {
            var asm = typeof(BinaryIntegrity).Assembly;
            var folder = Path.GetDirectoryName(asm.Location)!;
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "TORNERA.Integrity.json")));
            var payload = Convert.FromBase64String(doc.RootElement.GetProperty("payload").GetString()!);
            var signature = Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString()!);
            using var rsa = RSA.Create();
            using (var key = asm.GetManifestResourceStream("TORNERA.SuitePublicKey")!)
            using (var reader = new StreamReader(key)) rsa.ImportFromPem(reader.ReadToEnd());
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Invalid package signature.");
            using var manifest = JsonDocument.Parse(payload);
            if (manifest.RootElement.GetProperty("assembly").GetString() != asm.GetName().Name) throw new InvalidDataException("Package manifest belongs to another add-in.");
            // The trailing separator makes the prefix test exact. With a root of C:\A\, a path
            // under C:\AB\ fails, and entries that resolve outside the folder, such as ..\x.dll,
            // are rejected.
            var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            bool runningBinaryListed = false;
            foreach (var entry in manifest.RootElement.GetProperty("files").EnumerateObject())
            {
                var path = Path.GetFullPath(Path.Combine(folder, entry.Name));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid package file path.");
                using var stream = File.OpenRead(path);
                // Hashes are compared as hex text without regard to case.
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(entry.Value.GetString(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Installed file changed: " + entry.Name);
                // The running binary is matched by file name only. An empty files object leaves
                // the flag false, so the check below fails.
                if (Path.GetFileName(path) == Path.GetFileName(asm.Location)) runningBinaryListed = true;
            }
            if (!runningBinaryListed) throw new InvalidDataException("The running add-in is absent from its package manifest.");
            detail = "Package signature and file hashes verified.";
            return true;
        }
        catch (Exception ex) { detail = "Installation verification failed. Repair this add-in. " + ex.Message; return false; }
    }
}
