/*
 * Stand-in for the TORNERA update server, which can't be had here. It serves, over plain HTTP on
 * this machine, the files of one folder under /downloads/TORNERA/Revit2026/ and a catalogue of
 * them at catalogue-v2.signed.json, signed afresh on each request with the key whose public half
 * the Centre ships as TORNERA.SuitePublicKey. Each package's release (Id, Name, ReleaseSequence,
 * Version, DisplayVersion) is the JSON on its last line, as the installer stand-in reads it; the
 * folder's installers (*.exe) are listed as Kind "installer" and its pattern libraries (*.pat, whose
 * last line is a ';' comment holding that JSON) as Kind "content-pat".
 * The program reaches it through the TORNERA_UPDATE_SERVER setting.
 *   mono TORNERA.StandIn.UpdateServer.exe <packages folder> [http://127.0.0.1:8765/]
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

static class Program
{
    const string Path0 = "/downloads/TORNERA/Revit2026/";

    static void Main(string[] args)
    {
        var folder = Path.GetFullPath(args[0]);
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://127.0.0.1:8765/");
        listener.Start();
        Console.WriteLine("Update server stand-in serving " + folder + " at " + string.Join(" ", listener.Prefixes));
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context, folder); }
            catch (Exception ex) { Console.WriteLine(ex.Message); context.Response.StatusCode = 500; }
            context.Response.Close();
        }
    }

    static void Answer(HttpListenerContext context, string folder)
    {
        var path = context.Request.Url.AbsolutePath;
        var name = path.StartsWith(Path0, StringComparison.Ordinal) ? path.Substring(Path0.Length) : "";
        byte[] body;
        if (name == "catalogue-v2.signed.json") body = Encoding.UTF8.GetBytes(Catalogue(folder));
        else if (name.Length > 0 && name.IndexOfAny(['/', '\\']) < 0 && File.Exists(Path.Combine(folder, name))) body = File.ReadAllBytes(Path.Combine(folder, name));
        else { context.Response.StatusCode = 404; return; }
        Console.WriteLine("GET " + path);
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
    }

    /// <summary>Lists every package in the folder and signs the payload with the suite key.</summary>
    static string Catalogue(string folder)
    {
        var packages = new List<object>();
        foreach (var file in Directory.GetFiles(folder, "*.exe").Concat(Directory.GetFiles(folder, "*.pat")).OrderBy(f => f, StringComparer.Ordinal))
        {
            var bytes = File.ReadAllBytes(file);
            var pat = Path.GetExtension(file) == ".pat";
            var release = Release(bytes, pat);
            packages.Add(new
            {
                Id = release.GetProperty("Id").GetString(), Name = release.GetProperty("Name").GetString(), Kind = pat ? "content-pat" : "installer", Revit = "2026",
                ReleaseSequence = release.GetProperty("ReleaseSequence").GetInt64(), Version = release.GetProperty("Version").GetString(),
                DisplayVersion = release.GetProperty("DisplayVersion").GetString(),
                Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", ""),
                Url = "https://www.tornera.com" + Path0 + Uri.EscapeDataString(Path.GetFileName(file))
            });
        }
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { Schema = 2, IssuedUtc = DateTimeOffset.UtcNow, ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1), Packages = packages });
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "suite-private-key.pem")));
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    /// <summary>The JSON object on the package's last line, after the ';' that starts a comment in a PAT file.</summary>
    static JsonElement Release(byte[] bytes, bool pat)
    {
        var text = Encoding.UTF8.GetString(bytes, 0, bytes.Length).TrimEnd();
        var line = text.Substring(text.LastIndexOf('\n') + 1);
        return JsonDocument.Parse(pat ? line.TrimStart().TrimStart(';') : line).RootElement.Clone();
    }
}
