/*
 * Stand-in for the Centre's Updates page (CataloguePage.Act) from the command line: loads the
 * signed catalogue, downloads and verifies one product's package and queues it for the update
 * manager, through the same UpdateService calls. A pattern library (Kind "content-pat") is applied
 * at once with UpdateService.ApplyContent instead, as the page does.
 *   mono TORNERA.StandIn.QueueUpdate.exe <product or library id>
 */
extern alias updater;
using updater::TORNERA.Centre;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        var (catalogue, status) = await UpdateService.Load(CancellationToken.None);
        Console.WriteLine(status);
        var package = catalogue.Packages.SingleOrDefault(p => p.Id == args[0] || UpdateService.Canonical(p.Id) == args[0]);
        if (package is null) { Console.WriteLine("No package for " + args[0] + " in the catalogue."); return 1; }
        var content = package.Kind == "content-pat";
        var local = content ? UpdateService.ContentState(package.Id) : UpdateService.Installed(UpdateService.InstallationFolder(package.Id), package.Id);
        Console.WriteLine(package.Name + ": installed " + local.DisplayVersion + ", available " + package.DisplayVersion);
        if (!UpdateService.IsNewer(package, local)) { Console.WriteLine("This version is already installed."); return 0; }
        var file = await UpdateService.Download(package, null, CancellationToken.None);
        if (content)
        {
            try { UpdateService.ApplyContent(package, file); }
            catch (Exception ex) { Console.WriteLine(ex.Message); return 1; }
            var state = UpdateService.ContentState(package.Id);
            Console.WriteLine("Library updated without restart: installed " + state.DisplayVersion + " (release " + state.ReleaseSequence + ")");
            return 0;
        }
        UpdateService.Queue(package, file);
        Console.WriteLine("Downloaded, verified and queued: " + file);
        return 0;
    }
}
