extern alias centre;
using System.Windows.Forms;
using centre::TORNERA.Centre;
using centre::TORNERA.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Xunit;
using Form = System.Windows.Forms.Form;

// The tests set process-wide settings (XDG_DATA_HOME, server addresses), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The Centre's tests run first: the Centre reflects over every loaded add-in, and under Mono, which has
// no WPF, a type of the other add-ins' with a WPF field fails when it is inspected.
[assembly: TestCollectionOrderer("CentreTestsFirst", "TORNERA.Tests")]

public class CentreTestsFirst : ITestCollectionOrderer
{
    public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.EndsWith(" " + nameof(CentreTests)) ? 0 : 1);
}

/// <summary>
/// The Add-in Centre as the host example loads it from its manifest, and its licence activation
/// against the licensing stand-in. Runs under Mono with a display (xvfb-run).
/// </summary>
public class CentreTests : IDisposable
{
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tornera-" + Guid.NewGuid().ToString("N"))).FullName;
    static readonly string Build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../003_TORNERA/bin/Debug/net48"));

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>Copies the Centre's build to a folder of its own and starts it in the host example.</summary>
    string Host(Action<string>? change = null)
    {
        foreach (var file in Directory.GetFiles(Build)) File.Copy(file, Path.Combine(temp, Path.GetFileName(file)), true);
        change?.Invoke(temp);
        using var host = UpdateManagerTests.Start("TORNERA.StandIn.RevitHost.exe", "\"" + Path.Combine(temp, "TORNERA.Centre.addin") + "\"");
        var output = host.StandardOutput.ReadToEnd(); host.WaitForExit();
        return output;
    }

    [Fact]
    public void HostLoadsTheCentreFromItsManifestAndAChangedFileFailsItsIntegrityCheck()
    {
        var output = Host();
        Assert.Contains("OnStartup TORNERA.Centre.CentreApp", output);
        Assert.DoesNotContain("Installation verification failed", output);
        output = Host(folder => File.AppendAllText(Path.Combine(folder, "TORNERA.Centre.dll"), "changed"));
        Assert.Contains("Installation verification failed. Repair this add-in. Installed file changed: TORNERA.Centre.dll", output);
        Assert.Contains("OnStartup TORNERA.Centre.CentreApp: Failed", output);
    }

    [Fact]
    public void OpenCentreCommandShowsTheCentreWindowWithItsPages()
    {
        // The TORNERA tab, which the Centre's first idle event or another TORNERA add-in creates.
        var ui = new UIApplication();
        new UIControlledApplication(ui).CreateRibbonTab("TORNERA");
        var pages = new List<string>();
        EventHandler idle = (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Add-in Centre — Revit 2026").ToArray())
            { pages.AddRange(Controls(form).OfType<TabPage>().Select(p => p.Text)); form.Close(); }
        };
        Application.Idle += idle;
        string message = "";
        try { Assert.Equal(Result.Succeeded, new OpenCentreCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())); }
        finally { Application.Idle -= idle; }
        Assert.Equal(new[] { "Add-ins", "Updates", "Licences", "Security & Verification", "Licence Agreements", "User Guides", "Help & Diagnostics" }, pages);
    }

    [Fact]
    public void LicenceActivationIsRefusedByTheLicensingServerAndReported()
    {
        var prefix = UpdateManagerTests.FreePrefix();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
        Environment.SetEnvironmentVariable("TORNERA_LICENSING_SERVER", prefix);
        // Windows' part: the machine identity that the device fingerprint is made from.
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            if (key.GetValue("MachineGuid") == null) key.SetValue("MachineGuid", Guid.NewGuid().ToString());
        using var server = UpdateManagerTests.Start("TORNERA.StandIn.LicensingServer.exe", prefix);
        server.StandardOutput.ReadLine();
        string? reported = null;
        // Agrees to connect, presses Connect / Buy once, reads the licence window's text and closes it.
        EventHandler idle = (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                var buttons = Controls(form).OfType<Button>().ToList();
                if (form.Text == "TORNERA — Connect product") buttons.First(b => b.Text.Replace("&", "") == "Yes").PerformClick();
                else if (reported == null && form.Text.EndsWith("Manage licence"))
                {
                    reported = "";
                    buttons.Single(b => b.Text == "Connect / Buy").PerformClick();
                    reported = Controls(form).OfType<TextBox>().Single().Text;
                    form.Close();
                }
            }
        };
        Application.Idle += idle;
        try { OnlineProductLicence.Show("walls", null); }
        finally { Application.Idle -= idle; server.Kill(); }
        Assert.Equal("Licensing refused: this server grants no licence, trial or registration.", reported);
    }

    static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
}
