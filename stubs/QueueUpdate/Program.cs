/*
 * Stand-in for the Centre's Updates page (CataloguePage.Act) from the command line: loads the
 * signed catalogue, downloads and verifies one product's package and queues it for the update
 * manager, through the same UpdateService calls.
 *   mono TORNERA.StandIn.QueueUpdate.exe <product id>
 */
extern alias updater;
using updater::TORNERA.Centre;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        var (catalogue, status) = await UpdateService.Load(CancellationToken.None);
        Console.WriteLine(status);
        var package = catalogue.Packages.SingleOrDefault(p => UpdateService.Canonical(p.Id) == args[0]);
        if (package is null) { Console.WriteLine("No package for " + args[0] + " in the catalogue."); return 1; }
        var local = UpdateService.Installed(UpdateService.InstallationFolder(package.Id), package.Id);
        Console.WriteLine(package.Name + ": installed " + local.DisplayVersion + ", available " + package.DisplayVersion);
        if (!UpdateService.IsNewer(package, local)) { Console.WriteLine("This version is already installed."); return 0; }
        var file = await UpdateService.Download(package, null, CancellationToken.None);
        UpdateService.Queue(package, file);
        Console.WriteLine("Downloaded, verified and queued: " + file);
        return 0;
    }
}
