/*
 * One result line of a report; each public property becomes a grid column in the results window
 * and a field in the JSON report.
 */
namespace Licensing;

internal sealed class ResultRow
{
    public long SourceId { get; set; }
    public string SourceFile { get; set; }
    public string SourceUniqueId { get; set; }
    public string SourceValue { get; set; }
    public string GeometryCheck { get; set; }
    public string SourceType { get; set; }
    public string Category { get; set; }
    public string TargetType { get; set; }
    public string Status { get; set; }
    public long DestinationId { get; set; }
    public string Details { get; set; }
}
