/*
 * Writes each report as a text file and an indented JSON file that share one base name in a
 * per-user local folder. It then records the text file's path, or the error text, back on the
 * report.
 */
namespace Licensing;

using System;
using System.IO;
using System.Text.Json;

internal static class ReportWriter {
    internal static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Resources.Messages.aC(), Resources.Messages.Dz(), Resources.Messages.jZ());

    /// <summary>
    /// Builds an uncommitted report with a single row that carries the link and the exception
    /// message.
    /// </summary>
    internal static void CreateFailureReport(string hostProject, string link, Exception error) {
        Save(new Report { HostProject = hostProject, Link = link, Committed = false,
            Results = { new ResultRow { SourceFile = link, Status = Resources.Messages.DA(), GeometryCheck = Resources.Messages.jW(), Details = error.Message } } });
    }

    internal static void Save(Report report) {
        // Set before any file is written, so it holds the report even when saving fails.
        CommandValidator.Last = report;
        try {
            Directory.CreateDirectory(Folder);
            // Appending six GUID characters to the timestamp keeps two saves in the same moment
            // from sharing a name.
            var basePath = Path.Combine(Folder, Resources.Messages.bv() + DateTime.UtcNow.ToString(Resources.Messages.jw()) + Resources.Messages.Hf() + Guid.NewGuid().ToString(Resources.Messages.aF())[..6]);
            File.WriteAllText(basePath + Resources.Messages.jX(), ReportForm.BuildText(report), new System.Text.UTF8Encoding(true));
            // createdUtc here is the save time, not report.CreatedUtc.
            var result = new { createdUtc = DateTimeOffset.UtcNow, project = report.HostProject, source = report.Link, committed = report.Committed, results = report.Results };
            File.WriteAllText(basePath + Resources.Messages.jx(), JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            report.ReportPath = basePath + Resources.Messages.jX();
        } catch (Exception ex) {
            // Any failure becomes error text in ReportPath instead of an exception; a text file
            // written before a JSON failure is left on disk.
            report.ReportPath = Resources.Messages.jY() + ex.Message + Resources.Messages.jy();
        }
    }
}
