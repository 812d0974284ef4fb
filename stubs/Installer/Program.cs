/*
 * Stand-in for a TORNERA product installer, which can't be had here. It installs nothing but the
 * release record (TORNERA.Release.json) that the Centre reads to confirm an installation. Its
 * release is the JSON on the last line of its own file, added when a package is made:
 *   (cat TORNERA.StandIn.Installer.exe; echo; echo '{"Id":"walls","Name":"Walls Exchange",
 *    "ReleaseSequence":4,"Version":"26.4.0","DisplayVersion":"26.4","Folder":"WallsExchange"}') > walls.exe
 * The record goes to the product's folder under the local application data folder.
 */
using System.Text;
using System.Web.Script.Serialization;

static class Program
{
    static int Main()
    {
        var text = Encoding.UTF8.GetString(File.ReadAllBytes(typeof(Program).Assembly.Location)).TrimEnd();
        var json = new JavaScriptSerializer();
        var release = json.Deserialize<Dictionary<string, object>>(text.Substring(text.LastIndexOf('\n') + 1));
        var id = (string)release["Id"];
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORNERA", (string)release["Folder"], "Revit2026", id == "bwic" ? "BWIC" : "");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "TORNERA.Release.json"), json.Serialize(new
        {
            Id = id, Revit = "2026", Version = release["Version"], DisplayVersion = release["DisplayVersion"], ReleaseSequence = release["ReleaseSequence"]
        }));
        Console.WriteLine("Installed " + id + " release " + release["ReleaseSequence"] + " to " + folder);
        return 0;
    }
}
