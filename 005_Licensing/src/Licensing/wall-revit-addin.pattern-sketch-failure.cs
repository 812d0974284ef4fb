/*
 * Records the description of every error-severity failure and rolls the transaction back if any
 * were found.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Licensing;

internal sealed class FailureCollector : IFailuresPreprocessor
{
    internal readonly List<string> Errors = new();
    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        foreach (FailureMessageAccessor failure in accessor.GetFailureMessages()) if (failure.GetSeverity() == FailureSeverity.Error) Errors.Add(failure.GetDescriptionText());
        return Errors.Count > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }
}
