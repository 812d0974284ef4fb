/*
 * Release evidence for an update package: ReleaseVerification.Validate ties it to the exact
 * installer bytes and checks each scanner record and the signature fields.
 */
namespace TORNERA.Centre;
/// <summary>
/// One scanner's report for a release, with its status, where its evidence came from, and counts of
/// detections and of files not fully scanned.
/// </summary>
sealed class ScannerEvidence
{
    public string Status{get;set;}="NotProvided"; public string Scanner{get;set;}=""; public string Version{get;set;}="";
    public string Definitions{get;set;}=""; public string RawReportSha256{get;set;}="";
    public string EvidenceFormat{get;set;}="VendorReport"; public string NativeUiSummarySha256{get;set;}=""; public string InputManifestSha256{get;set;}="";
    public DateTimeOffset? ScannedUtc{get;set;} public int Issues{get;set;} public int Skipped{get;set;} public int IoErrors{get;set;}
    public int PasswordProtected{get;set;} public int OverCompressed{get;set;}
}
/// <summary>
/// Evidence bundle for one installer, tied to it by product, Revit version, release sequence and
/// SHA-256, with a record for each of two scanners and the signature details.
/// </summary>
sealed class ReleaseVerification
{
    public int Schema { get; set; } = 1; public string Product{get;set;}=""; public string Revit{get;set;}=""; public string InstallerSha256{get;set;}="";
    public long ReleaseSequence{get;set;} public ScannerEvidence Bitdefender{get;set;} = new(); public ScannerEvidence Defender{get;set;} = new();
    public string SignatureStatus{get;set;}="NotProvided"; public string Publisher{get;set;}=""; public string SignatureProofSha256{get;set;}=""; public DateTimeOffset? SignatureVerifiedUtc{get;set;}
    /// <summary>
    /// Throws unless the evidence describes exactly this package's bytes. The hash must be 64 hex
    /// digits and equal p.Sha256 ignoring case. Checks run in order and stop at the first failure.
    /// </summary>
    internal void Validate(UpdatePackage p)
    {
        if (Schema != 1 || Product != p.Id || Revit != p.Revit || ReleaseSequence != p.ReleaseSequence ||
            !Hash(InstallerSha256) || !InstallerSha256.Equals(p.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Verification evidence belongs to different installer bytes.");
        // Each scanner record is checked against its own expected name, so swapping the two
        // records fails once either claims Passed.
        Scan(Bitdefender, "Bitdefender"); Scan(Defender, "Microsoft Defender");
        if (!new[]{"NotProvided","ValidPublicTrustTimestamped"}.Contains(SignatureStatus))
            throw new InvalidDataException("Unsupported signature evidence state.");
        // A timestamped signature claim also needs the one accepted publisher name, a well-formed
        // proof hash and a plausible verification time. NotProvided needs none of these.
        if(SignatureStatus=="ValidPublicTrustTimestamped" && (Publisher!="Fabrikam Tools Ltd" || !Hash(SignatureProofSha256) || !Past(SignatureVerifiedUtc)))
            throw new InvalidDataException("Incomplete public signature evidence.");
    }
    /// <summary>
    /// Rejects unknown states and formats and negative counts for any status. The stricter rules
    /// below apply only when Status is Passed, so NotProvided, NotPerformed and Failed records may
    /// leave hashes and dates empty.
    /// </summary>
    static void Scan(ScannerEvidence? s,string expected)
    {
        if(s is null || !new[]{"NotProvided","NotPerformed","Passed","Failed"}.Contains(s.Status))
            throw new InvalidDataException("Unsupported scanner state.");
        if(!new[]{"VendorReport","NativeUiText"}.Contains(s.EvidenceFormat))
            throw new InvalidDataException("Unsupported scanner evidence format.");
        if (s.Issues < 0 || s.Skipped < 0 || s.IoErrors < 0 || s.PasswordProtected < 0 || s.OverCompressed < 0)
            throw new InvalidDataException("Invalid scanner counts.");
        // Each evidence format needs its own hashes, and the other format's hash must be empty.
        // VendorReport needs a raw report hash. NativeUiText needs a summary hash and an input
        // manifest hash. Mixing the two makes bound false.
        bool bound = s.EvidenceFormat == "VendorReport"
            ? Hash(s.RawReportSha256) && string.IsNullOrEmpty(s.NativeUiSummarySha256)
            : Hash(s.NativeUiSummarySha256) && Hash(s.InputManifestSha256) && string.IsNullOrEmpty(s.RawReportSha256);
        if(s.Status=="Passed" && (s.Issues!=0 || s.Skipped!=0 || s.IoErrors!=0 || s.PasswordProtected!=0 || s.OverCompressed!=0 ||
           !Past(s.ScannedUtc) || !bound || string.IsNullOrWhiteSpace(s.Version) ||
           string.IsNullOrWhiteSpace(s.Definitions) || s.Definitions=="0.0.0.0" ||
           !(s.Scanner??"").Contains(expected,StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Passed requires a completed exact-release scanner report with zero detections and skipped files.");
    }
    /// <summary>
    /// True only for exactly 64 hex digits of either case. Null gives false because the length test
    /// fails before All runs.
    /// </summary>
    internal static bool Hash(string? s)=> s?.Length==64 && s.All(Uri.IsHexDigit);
    /// <summary>
    /// Accepts times from the Unix epoch up to five minutes past the current time, allowing for
    /// small clock differences. A scan stamped ten minutes in the future is rejected, and one
    /// stamped four minutes ahead passes.
    /// </summary>
    static bool Past(DateTimeOffset? d)=> d.HasValue && d.Value>=DateTimeOffset.UnixEpoch && d.Value<=DateTimeOffset.UtcNow.AddMinutes(5);
    /// <summary>
    /// A null record or an unknown status shows "Not verified". For Passed, the wording depends on
    /// the evidence format and is followed by the scan date. With no scan date, only the prefix is
    /// shown.
    /// </summary>
    internal static string ScanText(ScannerEvidence? s)=>s?.Status switch{
        "Passed"=>(s.EvidenceFormat=="NativeUiText"?"No detections · ":"Passed · ")+s.ScannedUtc?.ToString("yyyy-MM-dd"),
        "Failed"=>"Check failed","NotPerformed"=>"Not performed",_=>"Not verified"};
}
