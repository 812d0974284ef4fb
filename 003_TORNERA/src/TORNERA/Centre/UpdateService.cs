/*
 * Manages updates for a fixed set of product add-ins and one hatch-pattern library, working under
 * a per-user local data folder. Load fetches the signed catalogue with a short timeout and, when
 * that fails, falls back to the cached copy and then to the copy beside the assembly; every copy
 * passes through Parse, which verifies an RSA signature and each package's metadata before
 * anything is used. Download streams a file under a process-wide lock and keeps it only if its
 * SHA-256 matches the catalogue. Pattern libraries are applied at once by ApplyContent. Installers
 * go into a JSON queue that is changed only through ChangeQueue, which holds both an in-process
 * lock and a named mutex.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velrivia.WallsExchange;

namespace TORNERA.Centre;

internal static class UpdateService
{
    /// <summary>
    /// Canonical product ids accepted for installer packages; InstallationFolder maps the same five
    /// ids to folders.
    /// </summary>
    internal static readonly string[] Products = ["doors", "bwic", "walls", "landscape", "centre"];
    /// <summary>
    /// Read only by Load; what it returns is accepted only after Parse verifies the signature.
    /// </summary>
    internal static string Feed => "https://www.tornera.com/downloads/TORNERA/Revit2026/catalogue-v2.signed.json";
    /// <summary>
    /// Per-user working folder for the catalogue cache, downloads, pending queue, runner copies,
    /// runner status and history.
    /// </summary>
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORNERA", "Centre", "Revit2026");

    /// <summary>
    /// Receives applied pattern libraries; their release records live in the .tornera subfolder
    /// that ContentState reads.
    /// </summary>
    internal static string PatternRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORNERA", "WallsExchange", "Patterns");
    internal static string PendingPath => Path.Combine(Root, "pending-updates.json");
    /// <summary>
    /// Serialises queue changes between threads of this process; the named mutex from QueueMutex
    /// covers other processes, so ChangeQueue takes both.
    /// </summary>
    private static readonly object QueueLock = new();
    /// <summary>
    /// Allows one Download at a time in this process, so two calls never write the same .partial
    /// file together.
    /// </summary>
    private static readonly SemaphoreSlim DownloadLock = new(1);
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of leaving
    /// the origin that Trusted approved.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Maps the alias walls-exchange to walls and leaves other ids unchanged, so both spellings
    /// compare equal in the queue, Installed and InstallationFolder.
    /// </summary>
    internal static string Canonical(string id) => id == "walls-exchange" ? "walls" : id;

    /// <summary>
    /// Accepts only https on the default port to the two listed hosts, with no user info, query or
    /// fragment, and a path under the downloads prefix; a URL with port 8443 or a ?x=1 query is
    /// rejected.
    /// </summary>
    internal static bool Trusted(Uri uri) => uri.Scheme == "https" && (uri.Host == "www.tornera.com" || uri.Host == "tornera.com") &&
        uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) &&
        uri.AbsolutePath.StartsWith("/downloads/TORNERA/", StringComparison.Ordinal);

    /// <summary>
    /// The address a request goes to: the trusted URL itself, or the same path on the server that
    /// the TORNERA_UPDATE_SERVER setting names, such as a local stand-in.
    /// </summary>
    private static Uri Address(Uri uri) => Environment.GetEnvironmentVariable("TORNERA_UPDATE_SERVER") is { Length: > 0 } server ? new Uri(new Uri(server), uri.PathAndQuery) : uri;

    /// <summary>
    /// A missing key resource throws, so verification cannot go ahead without a key.
    /// </summary>
    private static string PublicKey()
    {
        using var s = typeof(UpdateService).Assembly.GetManifestResourceStream("TORNERA.SuitePublicKey") ?? throw new InvalidDataException("Missing update verification key.");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>
    /// The outer JSON holds a base64 payload and signature; the signature is checked over the raw
    /// payload bytes before they are deserialised. Any failed check throws InvalidDataException.
    /// </summary>
    internal static UpdateCatalogue Parse(string text)
    {
        // This is the only size check that cached and bundled files get; downloads are also
        // bounded by ReadBounded.
        if (text.Length > 1024 * 1024) throw new InvalidDataException("Update catalogue exceeds size limit.");
        using var document = JsonDocument.Parse(text);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using var key = RSA.Create();
        key.ImportFromPem(PublicKey());
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Invalid update catalogue signature.");

        var data = JsonSerializer.Deserialize<UpdateCatalogue>(payload) ?? throw new InvalidDataException("Empty update catalogue.");
        // The catalogue must be schema 2, list at most 40 packages, be issued no more than five
        // minutes ahead of the local clock, be unexpired, and expire after it was issued.
        if (data.Schema != 2 || data.Packages == null || data.Packages.Count > 40 || data.IssuedUtc > DateTimeOffset.UtcNow.AddMinutes(5) || data.ExpiresUtc <= DateTimeOffset.UtcNow || data.ExpiresUtc <= data.IssuedUtc)
            throw new InvalidDataException("Update catalogue is expired or incompatible.");
        // Ordinal set that rejects a catalogue listing the same id twice; walls and walls-exchange
        // count as distinct here.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in data.Packages)
        {
            // A package needs a lowercase id of 1 to 80 characters, the 2026 host, a sequence of
            // at least 1, a parseable version, a short non-empty display version and name, a
            // 64-character hex hash, and a URL that passes Trusted; one bad package rejects the
            // whole catalogue.
            if (p == null || !System.Text.RegularExpressions.Regex.IsMatch(p.Id ?? "", "^[a-z0-9-]{1,80}$") || !ids.Add(p.Id!) || p.Revit != "2026" || p.ReleaseSequence < 1 ||
                !Version.TryParse(p.Version, out _) || string.IsNullOrWhiteSpace(p.DisplayVersion) || p.DisplayVersion.Length > 32 || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 100 || p.Sha256?.Length != 64 || !p.Sha256.All(Uri.IsHexDigit) ||
                !Uri.TryCreate(p.Url, UriKind.Absolute, out var uri) || !Trusted(uri))
                throw new InvalidDataException("Unsupported update metadata.");
            // Runs only when a Verification block is present, and anything it throws propagates.
            p.Verification?.Validate(p);
            // Only two kinds are usable: an .exe installer for a known product, or the single .pat
            // library id. The extension is read from the URL path and compared without regard to
            // case.
            var productInstaller = p.Kind == "installer" && Products.Contains(Canonical(p.Id)) && Path.GetExtension(uri.AbsolutePath).Equals(".exe", StringComparison.OrdinalIgnoreCase);
            var externalPat = p.Kind == "content-pat" && p.Id == "tornera-model-library" && Path.GetExtension(uri.AbsolutePath).Equals(".pat", StringComparison.OrdinalIgnoreCase);
            // This is narrower than Trusted, because the path must lie under the 2026 downloads
            // folder.
            if (!uri.AbsolutePath.StartsWith("/downloads/TORNERA/Revit2026/", StringComparison.Ordinal)) throw new InvalidDataException("Download belongs to a different Revit host.");
            if (!productInstaller && !externalPat) throw new InvalidDataException("Unsupported update type.");
        }
        return data;
    }

    /// <summary>
    /// Accepts the release record only if it names the same canonical product and host 2026 and has
    /// a positive sequence and a parseable version. Any read failure or failed check gives a
    /// fallback with sequence 0, so IsNewer treats every catalogue release as newer.
    /// </summary>
    internal static ReleaseState Installed(string folder, string id, Version? assemblyVersion = null)
    {
        try
        {
            var s = JsonSerializer.Deserialize<ReleaseState>(File.ReadAllText(Path.Combine(folder, "TORNERA.Release.json")));
            if (s != null && Canonical(s.Id) == Canonical(id) && s.Revit == "2026" && s.ReleaseSequence > 0 && Version.TryParse(s.Version, out _)) return s;
        }
        catch { }
        return new ReleaseState { Id = Canonical(id), Version = assemblyVersion?.ToString() ?? "0.0.0", DisplayVersion = assemblyVersion == null ? "Not installed" : assemblyVersion.ToString(3), ReleaseSequence = 0 };
    }

    internal static ReleaseState Installed(Assembly? assembly, string id) => assembly == null ? new ReleaseState { Id = id } : Installed(Path.GetDirectoryName(assembly.Location)!, id, assembly.GetName().Version);
    /// <summary>
    /// Compares release sequences only and ignores the version strings.
    /// </summary>
    internal static bool IsNewer(UpdatePackage available, ReleaseState installed) => available.ReleaseSequence > installed.ReleaseSequence;
    /// <summary>
    /// Builds a key sorted by id, such as bwic:4|doors:7, so listing order does not matter but any
    /// change of id or sequence changes the key.
    /// </summary>
    internal static string Fingerprint(IEnumerable<UpdatePackage> packages) => string.Join("|", packages.OrderBy(p => p.Id).Select(p => p.Id + ":" + p.ReleaseSequence));

    /// <summary>
    /// Throws as soon as the running total would pass the limit, so an oversized body is never held
    /// in full.
    /// </summary>
    internal static async Task<string> ReadBounded(HttpContent content, int limit, CancellationToken token)
    {
        using var input = await content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await input.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            if (output.Length + count > limit) throw new InvalidDataException("Catalogue exceeds size limit.");
            output.Write(buffer, 0, count);
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// Caller cancellation propagates. Any other failure, the 12-second timeout included, falls
    /// back to stored copies and ends with a status line.
    /// </summary>
    internal static async Task<(UpdateCatalogue Catalogue, string Status)> Load(CancellationToken token)
    {
        try
        {
            // Linking lets either the 12-second limit or caller cancellation stop the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            using var response = await Client.GetAsync(Address(new Uri(Feed)), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            var text = await ReadBounded(response.Content, 1024 * 1024, timeout.Token);
            var fresh = Parse(text);
            Directory.CreateDirectory(Root);
            // The raw signed text is cached rather than the parsed object, so Parse re-verifies it
            // when it is read offline.
            AtomicText(Path.Combine(Root, "catalogue-cache.json"), text);
            return (fresh, "Online catalogue verified · " + DateTime.Now.ToString("g"));
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !token.IsCancellationRequested)
        {
            // The cache is tried first, then the bundled copy; the first that exists and passes
            // Parse wins, and an expired copy fails Parse and is skipped.
            foreach (var cache in new[] { Path.Combine(Root, "catalogue-cache.json"), Path.Combine(Path.GetDirectoryName(typeof(UpdateService).Assembly.Location)!, "catalogue.signed.json") })
            {
                try { if (File.Exists(cache)) return (Parse(File.ReadAllText(cache)), "Offline catalogue · online check unavailable"); } catch { }
            }
            // When neither copy is usable, an empty catalogue is returned with the original error
            // in the status.
            return (new UpdateCatalogue(), "No verified catalogue available. " + ex.Message);
        }
    }

    internal static async Task<bool> Verify(string file, string hash, CancellationToken token = default)
    {
        using var stream = File.OpenRead(file);
        var actual = await SHA256.HashDataAsync(stream, token);
        // Case is ignored because ToHexString produces uppercase.
        return Convert.ToHexString(actual).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reuses an earlier download if its hash still matches. Otherwise it streams to a .partial
    /// file, verifies the hash, and only then moves the file onto the final name, so this method
    /// never leaves unverified bytes under that name.
    /// </summary>
    internal static async Task<string> Download(UpdatePackage package, IProgress<int>? progress, CancellationToken token)
    {
        var uri = new Uri(package.Url);
        if (!Trusted(uri)) throw new InvalidDataException("Untrusted download origin.");
        await DownloadLock.WaitAsync(token);
        string? temporary = null;
        try
        {
            Directory.CreateDirectory(Path.Combine(Root, "Downloads"));
            // The name joins the id and the release sequence, for example doors-7.exe, so a new
            // release never reuses an older file.
            var destination = Path.Combine(Root, "Downloads", package.Id + "-" + package.ReleaseSequence + Path.GetExtension(uri.AbsolutePath));
            if (File.Exists(destination) && await Verify(destination, package.Sha256, token)) return destination;
            temporary = destination + ".partial";
            using var response = await Client.GetAsync(Address(uri), HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            // A declared length over 512 MB is refused before reading; when no length is declared,
            // the running count below still enforces the limit.
            if (total > 512L * 1024 * 1024) throw new InvalidDataException("Update exceeds size limit.");
            using var input = await response.Content.ReadAsStreamAsync(token);
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long count = 0;
                int read;
                while ((read = await input.ReadAsync(buffer.AsMemory(), token)) > 0)
                {
                    count += read;
                    if (count > 512L * 1024 * 1024) throw new InvalidDataException("Update exceeds size limit.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // Reported only when the length is known; 30 MB read of 120 MB reports 25.
                    if (total > 0) progress?.Report((int)Math.Min(100, count * 100 / total.Value));
                }
            }
            if (!await Verify(temporary, package.Sha256, token)) throw new InvalidDataException("Downloaded update failed SHA-256 verification.");
            // Overwrite is needed because a file already at this name has failed verification.
            File.Move(temporary, destination, true);
            Log("Downloaded and verified", package);
            return destination;
        }
        finally
        {
            // On failure this removes the partial data (after a successful move nothing is left to
            // remove), then releases the lock.
            if (temporary != null && File.Exists(temporary)) File.Delete(temporary);
            DownloadLock.Release();
        }
    }

    internal static ReleaseState ContentState(string id)
    {
        // A missing or unreadable record yields a record with only the id set.
        try { return JsonSerializer.Deserialize<ReleaseState>(File.ReadAllText(Path.Combine(PatternRoot, ".tornera", id + ".json"))) ?? new ReleaseState(); }
        catch { return new ReleaseState { Id = id }; }
    }

    /// <summary>
    /// Holds a named mutex shared by all sessions while it rechecks that the release is newer,
    /// hashes the file in memory, requires at least one parsed definition, writes the library
    /// through a temporary file and then records its release. Because the hashed bytes are the
    /// bytes that get written, the content cannot change between check and write.
    /// </summary>
    internal static void ApplyContent(UpdatePackage package, string file)
    {
        if (package.Kind != "content-pat" || package.Id != "tornera-model-library") throw new InvalidOperationException("Only verified external PAT libraries can update without restarting Revit.");
        using var mutex = new Mutex(false, @"Local\TORNERA.Content.PatLibrary");
        bool owns = false;
        // An abandoned mutex still grants ownership, so a crashed session does not block later
        // updates. Writing the record after the library means a failure in between leaves the old
        // record, and a retry is still allowed.
        try { try { owns = mutex.WaitOne(TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { owns = true; } if (!owns) throw new IOException("Another Revit session is updating the PAT library. Try again shortly."); if (!IsNewer(package, ContentState(package.Id))) throw new InvalidOperationException("This PAT release or a newer release is already installed for this computer."); var bytes = File.ReadAllBytes(file); if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Content changed after download."); var definitions = PatDefinition.Parse(Encoding.UTF8.GetString(bytes), "Updated library"); if (!definitions.Any()) throw new InvalidDataException("The update contains no valid PAT definitions."); Directory.CreateDirectory(PatternRoot); var destination = Path.Combine(PatternRoot, package.Id + ".pat"); var temporary = destination + ".tmp"; File.WriteAllBytes(temporary, bytes); File.Move(temporary, destination, true); AtomicText(Path.Combine(PatternRoot, ".tornera", package.Id + ".json"), JsonSerializer.Serialize(new ReleaseState { Id = package.Id, Version = package.Version, DisplayVersion = package.DisplayVersion, ReleaseSequence = package.ReleaseSequence })); Log("Applied PAT library without restarting Revit", package); }
        finally { if (owns) mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark to a uniquely named temporary file and moves it over
    /// the target, so readers see either the whole old file or the whole new one.
    /// </summary>
    internal static void AtomicText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, text, new UTF8Encoding(false));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Each call creates a new handle, which the caller disposes.
    /// </summary>
    private static Mutex QueueMutex() { return new Mutex(false, @"Local\TORNERA.UpdateQueue.Revit2026"); }

    /// <summary>
    /// Read-modify-write of the queue: the change function receives the current list and its result
    /// replaces the file. Holding both locks across the read and the write means no concurrent
    /// change is lost.
    /// </summary>
    private static void ChangeQueue(Func<List<PendingUpdate>, List<PendingUpdate>> change)
    {
        lock (QueueLock)
        {
            using var mutex = QueueMutex();
            bool owns = false;
            try
            {
                try { owns = mutex.WaitOne(TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { owns = true; }
                if (!owns) throw new IOException("Another process is changing scheduled updates. Try again shortly.");
                AtomicText(PendingPath, JsonSerializer.Serialize(change(ReadQueue())));
            }
            finally { if (owns) mutex.ReleaseMutex(); }
        }
    }

    internal static void Queue(UpdatePackage package, string file)
    {
        // Replaces any entry for the same canonical product, so at most one update per product is
        // pending.
        ChangeQueue(items =>
        {
        var filtered = items.Where(p => Canonical(p.Package.Id) != Canonical(package.Id)).ToList();
        filtered.Add(new PendingUpdate { Package = package, File = file });
        return filtered;
        });
        Log("Queued until Revit 2026 closes", package);
    }

    internal static void RemoveCompleted(UpdatePackage package)
    {
        // Removes only an entry that matches product, sequence and hash, so a different package
        // queued for the same product stays.
        ChangeQueue(items => items.Where(p => !(Canonical(p.Package.Id) == Canonical(package.Id) && p.Package.ReleaseSequence == package.ReleaseSequence && p.Package.Sha256.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))).ToList());
    }

    internal static void CancelQueue() => ChangeQueue(_ => new List<PendingUpdate>());

    /// <summary>
    /// Returns an empty string when the file is missing or names another host. The file must be at
    /// most 8 KB and carry a known phase and a timestamp, and the message is cut to 600 characters;
    /// any malformed content gives a fixed notice instead.
    /// </summary>
    internal static string RunnerSummary()
    {
        var file = Path.Combine(Root, "runner-status.json");
        if (!File.Exists(file)) return "";
        try
        {
            if (new FileInfo(file).Length > 8192) throw new InvalidDataException();
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            if (root.GetProperty("revit").GetString() != "2026") return "";
            var phase = root.GetProperty("phase").GetString();
            if (!new[] { "Started", "Waiting", "Working", "InstallerStarting", "InstallerRunning", "Installed", "Completed", "Failed", "StartupFailed", "Cancelled", "ManagerClosed" }.Contains(phase)) throw new InvalidDataException();
            var when = root.GetProperty("utc").GetDateTimeOffset();
            var message = root.GetProperty("message").GetString() ?? "";
            if (message.Length > 600) message = message[..600];
            return "Update manager (last recorded, " + when.ToLocalTime().ToString("g") + "): " + phase + " · " + message;
        }
        catch { return "Update manager diagnostics could not be read. Open Downloads / history; no installation success is assumed."; }
    }
    /// <summary>
    /// A corrupt file throws here, which aborts ChangeQueue before it rewrites the file.
    /// </summary>
    internal static List<PendingUpdate> ReadQueue() { if (!File.Exists(PendingPath)) return new(); return JsonSerializer.Deserialize<List<PendingUpdate>>(File.ReadAllText(PendingPath)) ?? new(); }
    /// <summary>
    /// The bwic product adds a BWIC subfolder, and an unknown id throws.
    /// </summary>
    internal static string InstallationFolder(string id)
    {
        var product = Canonical(id) switch
        {
            "doors" => "DoorFraming",
            "bwic" => "BWICExchange",
            "walls" => "WallsExchange",
            "landscape" => "LandscapeStudio",
            "centre" => "Common",
            _ => throw new InvalidDataException("Unknown product")
        };
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORNERA", product, "Revit2026", Canonical(id) == "bwic" ? "BWIC" : "");
    }

    /// <summary>
    /// Copies four updater files and the bundled catalogue into a new, randomly named folder and
    /// returns the executable path. A fresh folder means File.Copy without overwrite never meets an
    /// existing file, and a missing source file throws.
    /// </summary>
    internal static string PrepareRunner()
    {
        var running = Path.GetDirectoryName(typeof(UpdateService).Assembly.Location)!;
        var source = Path.Combine(running, "Updater", 2026121102L.ToString());
        var directory = Path.Combine(Root, "Runner", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The update manager's whole folder: its executable and the assemblies it depends on.
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        File.Copy(Path.Combine(running, "catalogue.signed.json"), Path.Combine(directory, "catalogue.signed.json"));
        return Path.Combine(directory, "TORNERA.Centre.Updater.exe");
    }

    /// <summary>
    /// Appends one JSON line per action and swallows any failure, so logging never breaks an
    /// update.
    /// </summary>
    internal static void Log(string action, UpdatePackage package)
    {
        try
        {
            Directory.CreateDirectory(Root);
            File.AppendAllText(Path.Combine(Root, "history.jsonl"), JsonSerializer.Serialize(new { utc = DateTimeOffset.UtcNow, action, id = package.Id, version = package.DisplayVersion, release = package.ReleaseSequence, revit = "2026" }) + Environment.NewLine);
        }
        catch { }
    }
}
