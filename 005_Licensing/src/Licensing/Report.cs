/*
 * Mutable outcome of one run; Results starts empty and CreatedUtc is fixed when the object is
 * constructed.
 */
namespace Licensing;

using System;
using System.Collections.Generic;

internal sealed class Report {
    internal string Link;
    internal string ReportPath = Resources.Messages.z();
    internal string HostProject;
    internal bool Committed;
    internal readonly List<ResultRow> Results = [];
    internal readonly DateTimeOffset CreatedUtc = DateTimeOffset.UtcNow;
}
