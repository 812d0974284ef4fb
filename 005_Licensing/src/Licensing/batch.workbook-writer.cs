/*
 * Turns an exchange Report into CSV text, one row per result. Report-level fields are repeated on
 * every row, and text cells pass through QuoteCsvCell.
 */
using System;
using System.Linq;

namespace Licensing;

/// <summary>Builds the CSV text of an exchange report.</summary>
internal static class ReportFormatter
{
    internal static string QuoteCsvCell(string value)
    {
        string text = value ?? Resources.Messages.z();
        string first = text.TrimStart(' ', '\t', '\r', '\n');
        // The first non-whitespace character is looked up in a resource string, and the cell is
        // prefixed if it is found.
        if (first.Length > 0 && Resources.Messages.jm().IndexOf(first[0]) >= 0) text = Resources.Messages.jN() + text;
        return Resources.Messages.jn() + text.Replace(Resources.Messages.jn(), Resources.Messages.jO()) + Resources.Messages.jn();
    }
    /// <summary>
    /// Ids and the committed flag are written unquoted, using the invariant culture. SourceFile
    /// falls back to the report's Link.
    /// </summary>
    internal static string BuildReport(Report report) { var x = new System.Text.StringBuilder(Resources.Messages.jo()); foreach (var y in report.Results)
        { x.Append(string.Join(Resources.Messages.ib(), QuoteCsvCell(report.CreatedUtc.ToString(Resources.Messages.jP(), System.Globalization.CultureInfo.InvariantCulture)), report.Committed? Resources.Messages.jQ(): Resources.Messages.jp(), QuoteCsvCell(report.HostProject), QuoteCsvCell(y.SourceFile ?? report.Link), y.SourceId.ToString(System.Globalization.CultureInfo.InvariantCulture), QuoteCsvCell(y.SourceUniqueId), QuoteCsvCell(y.SourceValue), QuoteCsvCell(y.Category), QuoteCsvCell(y.SourceType), QuoteCsvCell(y.TargetType), QuoteCsvCell(y.Status), y.DestinationId.ToString(System.Globalization.CultureInfo.InvariantCulture), QuoteCsvCell(y.GeometryCheck), QuoteCsvCell(y.Details))); x.Append(Resources.Messages.iB()); }
    return x.ToString(); }
}
