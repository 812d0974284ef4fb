/*
 * Stand-in for the TORNERA release signing, which can't be had here. Run by the Centre's build, it
 * writes beside the add-in, signed with the key whose public half ships as TORNERA.SuitePublicKey:
 * TORNERA.Integrity.json, the SHA-256 of every .dll and .exe in the folder, as BinaryIntegrity
 * reads it; and catalogue.signed.json, the catalogue a release ships beside the add-in, listing no
 * packages, which the update manager falls back to.
 *   mono TORNERA.StandIn.SignPackage.exe <add-in folder> <assembly name> <private key .pem>
 */
using System.Security.Cryptography;
using System.Text.Json;

static class Program
{
    static void Main(string[] args)
    {
        var folder = Path.GetFullPath(args[0]);
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(args[2]));
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in Directory.GetFiles(folder).Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            using (var stream = File.OpenRead(file)) files[Path.GetFileName(file)] = BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "");
        Write(key, Path.Combine(folder, "TORNERA.Integrity.json"), new { assembly = args[1], files });
        Write(key, Path.Combine(folder, "catalogue.signed.json"), new { Schema = 2, IssuedUtc = DateTimeOffset.UtcNow, ExpiresUtc = DateTimeOffset.UtcNow.AddDays(30), Packages = new object[0] });
        Console.WriteLine("Signed " + files.Count + " files in " + folder);
    }

    static void Write(RSA key, string path, object value)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        File.WriteAllText(path, JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
    }
}
