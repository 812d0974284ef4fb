/*
 * The signed catalogue's payload, its packages, a queued installer request and an installed
 * release record, as UpdateService reads and writes them in JSON.
 */
namespace TORNERA.Centre;
sealed class UpdateCatalogue
{
    public int Schema { get; set; }
    public DateTimeOffset IssuedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
    public List<UpdatePackage> Packages { get; set; } = new();
}
sealed class UpdatePackage
{
    public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Kind { get; set; } = "";
    public string Revit { get; set; } = ""; public long ReleaseSequence { get; set; }
    public string Version { get; set; } = ""; public string DisplayVersion { get; set; } = "";
    public string Sha256 { get; set; } = ""; public string Url { get; set; } = "";
    public ReleaseVerification? Verification { get; set; }
}
sealed class PendingUpdate
{
    public UpdatePackage Package { get; set; } = new(); public string File { get; set; } = "";
}
sealed class ReleaseState
{
    public string Id { get; set; } = ""; public string Revit { get; set; } = "";
    public string Version { get; set; } = ""; public string DisplayVersion { get; set; } = ""; public long ReleaseSequence { get; set; }
}
