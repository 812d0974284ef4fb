/*
 * Each test gets its own temporary folder, with the data home and the update-server address
 * pointed into it through environment variables, and a server process serving a package folder
 * that holds a walls installer carrying release 4. The tests go through UpdateService to load the
 * catalogue, download a package and either queue it or apply it as content. RunManager then starts
 * the updater executable and polls its runner-status.json until a Completed or Failed phase
 * appears. Dispose kills the server and deletes the whole temporary tree.
 */
extern alias updater;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using updater::TORNERA.Centre;
using Xunit;

/// <summary>
/// Queues a walls update from the update-server stand-in through UpdateService, as the Centre's
/// catalogue page does, then starts the update manager and reads back its journal and queue.
/// Runs under Mono with a display (xvfb-run).
/// </summary>
public class UpdateManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test works in a fresh folder with a new
    /// random name.
    /// </summary>
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tornera-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly Process server;

    public UpdateManagerTests()
    {
        var prefix = FreePrefix();
        // Environment variables are process-wide, so these stay set after the test until the next
        // instance overwrites them.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
        Environment.SetEnvironmentVariable("TORNERA_UPDATE_SERVER", prefix);
        var packages = Directory.CreateDirectory(Path.Combine(temp, "packages")).FullName;
        // The leading and trailing newlines keep the release record on its own line after the
        // installer's bytes; its ReleaseSequence of 4 is the value the first test expects to be
        // installed.
        var release = "\n{\"Id\":\"walls\",\"Name\":\"Walls Exchange\",\"ReleaseSequence\":4,\"Version\":\"26.4.0\",\"DisplayVersion\":\"26.4\",\"Folder\":\"WallsExchange\"}\n";
        File.WriteAllBytes(Path.Combine(packages, "walls.exe"), File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "TORNERA.StandIn.Installer.exe")).Concat(Encoding.UTF8.GetBytes(release)).ToArray());
        server = Start("TORNERA.StandIn.UpdateServer.exe", "\"" + packages + "\" " + prefix);
        // Blocks until the server writes its first output line, which the constructor treats as
        // the sign that requests can be sent.
        server.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        server.Kill(); server.Dispose();
        Directory.Delete(temp, true);
    }

    /// <summary>An address on a free port of this machine, for a server stand-in.</summary>
    internal static string FreePrefix()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
        return prefix;
    }

    /// <summary>Starts an executable from beside the tests under Mono, reading its output.</summary>
    internal static Process Start(string exe, string arguments) =>
        Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, exe) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;

    /// <summary>
    /// Returns the downloaded file's path so a test can alter the file after it is queued.
    /// </summary>
    static async Task<string> QueueWalls()
    {
        var (catalogue, status) = await UpdateService.Load(CancellationToken.None);
        Assert.StartsWith("Online catalogue verified", status);
        var package = catalogue.Packages.Single(p => p.Id == "walls");
        var file = await UpdateService.Download(package, null, CancellationToken.None);
        UpdateService.Queue(package, file);
        return file;
    }

    /// <summary>Starts the update manager and returns runner-status.json once the attempt ends.</summary>
    static string RunManager()
    {
        var status = Path.Combine(UpdateService.Root, "runner-status.json");
        using var manager = Start("TORNERA.Centre.Updater.exe", "");
        var watch = Stopwatch.StartNew();
        var text = "";
        // Polls every 200 ms for up to 60 s and stops as soon as either phase appears; on timeout
        // it returns the last text read, which may be empty.
        while (watch.Elapsed < TimeSpan.FromSeconds(60) && !text.Contains("\"phase\":\"Completed\"") && !text.Contains("\"phase\":\"Failed\""))
        {
            Thread.Sleep(200);
            // A read that collides with the manager writing the file is ignored, and the previous
            // text is kept.
            try { text = File.Exists(status) ? File.ReadAllText(status) : ""; } catch (IOException) { }
        }
        manager.Kill();
        return text;
    }

    [Fact]
    public async Task QueuedInstallerIsRunAndConfirmedAndTheQueueEmpties()
    {
        await QueueWalls();
        Assert.Contains("\"phase\":\"Completed\"", RunManager());
        Assert.Empty(UpdateService.ReadQueue());
        // A completed run records release 4, taken from the record appended to the installer.
        Assert.Equal(4, UpdateService.Installed(UpdateService.InstallationFolder("walls"), "walls").ReleaseSequence);
    }

    [Fact]
    public async Task PatternLibraryIsDownloadedVerifiedAndAppliedOnce()
    {
        // A library of two definitions whose release is the ';' comment on its last line.
        File.WriteAllText(Path.Combine(temp, "packages", "tornera-model-library.pat"), "*Stripes, Horizontal stripes\n;%TYPE=MODEL\n0, 0,0, 0,10\n*Grid, Square grid\n;%TYPE=MODEL\n0, 0,0, 0,10\n90, 0,0, 0,10\n" +
            ";{\"Id\":\"tornera-model-library\",\"Name\":\"TORNERA model library\",\"ReleaseSequence\":3,\"Version\":\"1.3.0\",\"DisplayVersion\":\"1.3\"}\n");
        var (catalogue, _) = await UpdateService.Load(CancellationToken.None);
        var package = catalogue.Packages.Single(p => p.Kind == "content-pat");
        var file = await UpdateService.Download(package, null, CancellationToken.None);
        UpdateService.ApplyContent(package, file);
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(UpdateService.PatternRoot, "tornera-model-library.pat")));
        Assert.Equal(3, UpdateService.ContentState("tornera-model-library").ReleaseSequence);
        // Applying the same release a second time is refused with this message.
        Assert.Equal("This PAT release or a newer release is already installed for this computer.", Assert.Throws<InvalidOperationException>(() => UpdateService.ApplyContent(package, file)).Message);
    }

    [Fact]
    public async Task InstallerChangedAfterDownloadIsRefusedAndStaysQueued()
    {
        // Appending bytes to the queued file makes it differ from what was downloaded, so the run
        // fails, the entry stays queued and the installed release stays 0.
        File.AppendAllText(await QueueWalls(), "changed");
        var status = RunManager();
        Assert.Contains("\"phase\":\"Failed\"", status);
        Assert.Contains("Installer changed after download.", status);
        Assert.Single(UpdateService.ReadQueue());
        Assert.Equal(0, UpdateService.Installed(UpdateService.InstallationFolder("walls"), "walls").ReleaseSequence);
    }
}
