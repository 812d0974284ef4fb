/*
 * Runs one pass of queued add-in installers for a single host year, from a small window. Main
 * holds a named mutex so a second manager in the same logon session exits at once. The window's
 * timer polls every three seconds until no blocking host process is found. RunnerState then moves
 * to Working, and Install handles each queued request in turn: it checks the request against a
 * signed catalogue, the download folder and its SHA-256 before launch, and confirms the release on
 * disk after the installer exits. RunnerState's phase gates the timer, both buttons and closing,
 * and RunnerJournal records the steps to a shared history file.
 */
using System.Diagnostics;

static class Program
{
    [STAThread]
    static void Main()
    {
        // The Local\ prefix scopes the mutex to the current logon session. owner is false when
        // another instance already holds it, and the using declaration keeps the mutex held until
        // Main returns.
        using var guard = new Mutex(true, @"Local\TORNERA.UpdateRunner.Revit2026", out var owner);
        // A second instance journals without a snapshot, so runner-status.json keeps the owning
        // instance's latest phase, and then exits. Journal errors are swallowed here.
        if (!owner) { try { RunnerJournal.Write("AlreadyRunning", "Another update manager owns this Revit year. Check its status; no second installer was started.", false); } catch { } return; }
        ApplicationConfiguration.Initialize();
        // Application.Run blocks until the window closes. Any exception that escapes it is
        // journaled if possible and shown in a message box.
        try { RunnerJournal.Write("Started", "Update manager started. Revit will never be closed automatically."); Application.Run(new UpdateWindow()); }
        catch (Exception ex)
        {
            try { RunnerJournal.Write("StartupFailed", ex.GetType().Name + ": " + ex.Message); } catch { }
            MessageBox.Show("The update manager could not start. " + ex.Message, "TORNERA update manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
sealed class UpdateWindow : Form
{
    /// <summary>
    /// Holds the last blocking message that was journaled. Tick compares against it, so the history
    /// file gets one Waiting line per change rather than one every three-second tick.
    /// </summary>
    string? waitingReason;
    readonly Label status = new() { Dock = DockStyle.Fill, Padding = new Padding(20) };
    /// <summary>
    /// Polling interval in milliseconds. The timer starts when the window is first shown, and it
    /// stays stopped from the start of an attempt until Retry.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 3000 };
    readonly Button cancel = new() { Text = "Cancel scheduled installations", Dock = DockStyle.Bottom, Height = 45 };
    readonly Button retry = new() { Text = "Retry after closing Revit", Dock = DockStyle.Bottom, Height = 45, Visible = false };
    readonly RunnerState state = new();
    internal UpdateWindow()
    {
        Text = "Add-in Centre — Update manager"; Width = 740; Height = 330;
        BackColor = Color.White; Font = new Font("Segoe UI", 10); status.Text = "Waiting for Revit 2026 to close. Save your projects first. Revit will not be closed automatically."; Controls.Add(status); Controls.Add(cancel);
        Controls.Add(retry);
        // Cancel is honoured only in Waiting or Failed. The queue is cleared before the phase
        // changes, so if CancelQueue throws, the phase is unchanged and only the error text is
        // shown.
        cancel.Click += (_, _) => { if (!state.CanCancel) return; try { TORNERA.Centre.UpdateService.CancelQueue(); state.Cancel(); try { RunnerJournal.Write("Cancelled", "The user explicitly cancelled the scheduled queue."); } catch { } Close(); } catch (Exception ex) { status.Text = ex.Message; } };
        // Retry is the only way from Failed back to Waiting and the only place the timer restarts.
        // Clearing waitingReason makes the next blocking message journal again.
        retry.Click += (_, _) => { if (state.Phase != RunnerPhase.Failed) return; state.Retry(); retry.Visible = false; waitingReason = null; status.Text = "Retry requested. Waiting until Revit 2026 is closed."; timer.Start(); };
        timer.Tick += async delegate { await Tick(); };
        Shown += (_, _) => timer.Start();
        // Closing is refused while an attempt is in progress, so the wait on an installer's exit
        // and its on-disk confirmation cannot be abandoned midway.
        FormClosing += (_, e) => { if (state.Phase == RunnerPhase.Working) { e.Cancel = true; status.Text = "The verified installer is running. Complete or cancel its wizard before closing this manager."; } };
        // Only Waiting and Failed leave queued work behind. Closing after Completed or Cancelled
        // writes nothing here.
        FormClosed += (_, _) => { timer.Dispose(); try { if (state.Phase is RunnerPhase.Waiting or RunnerPhase.Failed) RunnerJournal.Write("ManagerClosed", "Manager closed; remaining queue retained. No automatic retry will occur."); } catch { } };
    }
    /// <summary>
    /// Returns why installation must wait, or null when no process with this image name reports
    /// main-module major version 26. Processes of other major versions are skipped. A process whose
    /// module cannot be read blocks installation, because its year is unknown.
    /// </summary>
    static string? HostBlock()
    {
        foreach (var p in Process.GetProcessesByName("Revit"))
            using (p)
            {
                try
            {
                    // MainModule can throw, for example when access is denied or the process has
                    // already exited; that exception is turned into the uncertain-year message
                    // below.
                    var version = FileVersionInfo.GetVersionInfo(p.MainModule!.FileName!).FileMajorPart; if (version == 26) return "Revit 2026 is still running (PID " + p.Id + ").";
            }
                catch { return "A Revit process could not be identified safely. No installer will start while its host year is uncertain."; }
            }
        return null;
    }
    async Task Tick()
    {
        // Ticks that arrive during or after an attempt do nothing.
        if (state.Phase != RunnerPhase.Waiting) return;
        var busy = HostBlock();
        if (busy is not null)
        {
            status.Text = busy + "\nSave and close that Revit year when convenient. Other identified Revit years are not closed or changed.";
            // The status text is refreshed on every tick, but a Waiting journal line is written
            // only when the message differs from the last one, such as a different process ID.
            if (busy != waitingReason)
            {
                waitingReason = busy;
                try { RunnerJournal.Write("Waiting", busy); } catch (Exception ex) { status.Text += "\nCannot save diagnostics: " + ex.Message; }
            }
            return;
        }
        // TryBegin moves Waiting to Working. false is passed because HostBlock has just reported
        // no blocking host.
        if (!state.TryBegin(false)) return;
        // Stopping the timer and disabling Cancel stop further ticks and keep the queue from being
        // cleared while installers run.
        timer.Stop(); cancel.Enabled = false;
        try
        {
            // A journal failure here is not caught locally, so it fails the attempt before any
            // installer starts.
            RunnerJournal.Write("Working", "Host closed. Checking the signed catalogue and queue.");
            var completed = await Install();
            state.Complete();
            try { RunnerJournal.Write("Completed", completed == 0 ? "No scheduled updates; no installer was started." : completed + " installer(s) confirmed for this attempt; any later requests remain queued."); }
            catch { status.Text += "\nCompletion diagnostics could not be saved."; }
        }
        catch (Exception ex)
        {
            // Any exception thrown partway through the queue lands here. Requests already
            // confirmed were removed from the queue, and the failed request and those after it
            // stay queued.
            state.Fail(); cancel.Enabled = true; retry.Visible = true;
            status.Text = ex.Message + "\nThe remaining queue was kept. Nothing will be retried automatically. Use Retry only when ready.";
            try { RunnerJournal.Write("Failed", ex.GetType().Name + ": " + ex.Message); }
            catch { status.Text += "\nThe diagnostic file could not be saved."; }
        }
    }
    /// <summary>
    /// Installs queued requests in order and returns how many it installed. It throws on the first
    /// request that fails any check.
    /// </summary>
    async Task<int> Install()
    {
        TORNERA.Centre.UpdateCatalogue? catalogue = null;
        // The cached catalogue under Root is tried first and the one beside the executable second.
        // A missing file or one that Parse rejects is skipped silently, and the first that parses
        // is used.
        foreach (var f in new[] { Path.Combine(TORNERA.Centre.UpdateService.Root, "catalogue-cache.json"), Path.Combine(AppContext.BaseDirectory, "catalogue.signed.json") })
        {
            try { catalogue = TORNERA.Centre.UpdateService.Parse(await File.ReadAllTextAsync(f)); break; }
            catch { }
        }
        if (catalogue is null) throw new InvalidDataException("No valid signed catalogue. Check updates again.");
        // The sort key is 1 for a request whose canonical id is centre and 0 for all others, and
        // OrderBy is stable, so a queue of [centre, A, B] runs as [A, B, centre].
        var queue = TORNERA.Centre.UpdateService.ReadQueue().OrderBy(p => TORNERA.Centre.UpdateService.Canonical(p.Package.Id) == "centre" ? 1 : 0).ToList();
        if (queue.Count == 0) { status.Text = "No scheduled updates."; return 0; }
        foreach (var request in queue)
        {
        var requested = request.Package; var file = Path.GetFullPath(request.File);
        // Appending the separator means the prefix test only accepts paths inside Downloads, so a
        // sibling folder such as Downloads2 does not pass.
        var root = Path.GetFullPath(Path.Combine(TORNERA.Centre.UpdateService.Root, "Downloads")) + Path.DirectorySeparatorChar;
        if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Installer is outside the verified download cache.");
        // Six fields plus kind installer must match a catalogue entry. SingleOrDefault also throws
        // if two entries match, which fails the attempt.
        var verified = catalogue.Packages.SingleOrDefault(p => p.Id == requested.Id && p.ReleaseSequence == requested.ReleaseSequence && p.Version == requested.Version && p.Sha256 == requested.Sha256 && p.Url == requested.Url && p.Kind == "installer")
            ?? throw new InvalidDataException("Queued update is not in the signed catalogue.");
        if (!await TORNERA.Centre.UpdateService.Verify(file, verified.Sha256)) throw new InvalidDataException("Installer changed after download.");
        // The host is checked again because it may have started since the tick that began this
        // attempt, or while an earlier installer in this loop ran.
        var running = HostBlock(); if (running is not null) throw new InvalidOperationException(running + " Close it and choose Retry when ready.");
        RunnerJournal.Write("InstallerStarting", verified.Id + " release " + verified.ReleaseSequence.ToString() + "; verified SHA-256 " + verified.Sha256);
        status.Text = "Starting verified installer for " + verified.Name + " " + verified.DisplayVersion + "…\nComplete the installer wizard. This manager will wait for its result.";
        // Process.Start returns null when it starts no new process, and that case is treated as a
        // failure.
        using var process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }) ?? throw new InvalidOperationException("Cannot start the installer.");
        RunnerJournal.Write("InstallerRunning", verified.Id + " installer PID " + process.Id.ToString() + "; waiting for the wizard.");
        await process.WaitForExitAsync();
        // Only exit code 0 continues. Any other code fails the attempt and keeps this request
        // queued.
        if (process.ExitCode != 0) throw new InvalidOperationException("Installer stopped with exit code " + process.ExitCode);
        // The exit code alone is not enough: the release sequence installed in the package's
        // folder must equal the catalogue entry's.
        if (TORNERA.Centre.UpdateService.Installed(TORNERA.Centre.UpdateService.InstallationFolder(verified.Id), verified.Id).ReleaseSequence != verified.ReleaseSequence) throw new InvalidDataException("Installer exited, but the expected release was not confirmed on disk.");
        // A request leaves the queue only after on-disk confirmation, so a later failure in this
        // loop does not make Retry run it again.
        TORNERA.Centre.UpdateService.RemoveCompleted(verified); TORNERA.Centre.UpdateService.Log("Installed and confirmed on disk", verified);
        RunnerJournal.Write("Installed", verified.Id + " release " + verified.ReleaseSequence.ToString() + " confirmed on disk.");
        }
        // The queue is read again because requests added during the attempt are not in the local
        // list; they are reported here but not installed.
        var remaining = TORNERA.Centre.UpdateService.ReadQueue().Count;
        // Reaching this point means every request in the list was installed, so queue.Count is the
        // number installed.
        status.Text = remaining == 0 ? "Scheduled updates completed. You can reopen Revit 2026."
            : "This attempt completed. " + remaining.ToString() + " newer request(s) remain queued; schedule them explicitly after closing this manager."; return queue.Count;
    }
}
enum RunnerPhase { Waiting, Working, Failed, Cancelled, Completed }
/// <summary>
/// Phase machine: TryBegin moves Waiting to Working, Working ends as Completed or Failed, Retry
/// moves Failed to Waiting, and Cancel moves Waiting or Failed to Cancelled. Every other transition
/// throws instead of changing the phase.
/// </summary>
sealed class RunnerState
{
    internal RunnerPhase Phase { get; private set; } = RunnerPhase.Waiting;
    internal bool CanCancel => Phase is RunnerPhase.Waiting or RunnerPhase.Failed;
    internal bool TryBegin(bool hostRunning)
    {
        if (Phase != RunnerPhase.Waiting || hostRunning) return false;
        Phase = RunnerPhase.Working; return true;
    }
    internal void Fail()
    {
        if (Phase != RunnerPhase.Working) throw new InvalidOperationException("Failure requires an active attempt.");
        Phase = RunnerPhase.Failed;
    }
    internal void Retry()
    {
        if (Phase != RunnerPhase.Failed) throw new InvalidOperationException("Retry must be explicit after failure.");
        Phase = RunnerPhase.Waiting;
    }
    internal void Complete()
    {
        if (Phase != RunnerPhase.Working) throw new InvalidOperationException("Completion requires an active attempt.");
        Phase = RunnerPhase.Completed;
    }
    internal void Cancel()
    {
        if (!CanCancel) throw new InvalidOperationException("Cannot cancel a running installer.");
        Phase = RunnerPhase.Cancelled;
    }
}
static class RunnerJournal
{
    /// <summary>
    /// One random id per process run, stamped on every line so that entries from separate runs can
    /// be told apart in the shared history.
    /// </summary>
    internal static readonly string Session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Appends one JSON line to runner-history.jsonl. Unless snapshot is false, the same line also
    /// replaces runner-status.json. I/O errors propagate, so callers wrap calls in try blocks.
    /// </summary>
    internal static void Write(string phase, string message, bool snapshot = true)
    {
        Directory.CreateDirectory(TORNERA.Centre.UpdateService.Root);
        var line = System.Text.Json.JsonSerializer.Serialize(new { utc = DateTimeOffset.UtcNow, session = Session, pid = Environment.ProcessId, revit = "2026", phase, message });
        File.AppendAllText(Path.Combine(TORNERA.Centre.UpdateService.Root, "runner-history.jsonl"), line + Environment.NewLine);
        if (snapshot) TORNERA.Centre.UpdateService.AtomicText(Path.Combine(TORNERA.Centre.UpdateService.Root, "runner-status.json"), line);
    }
}
