/*
 * The failures preprocessor the add-in attaches to its transactions and sketch edit scopes: Revit
 * warnings raised while walls, sketches, slabs and railings are edited are dismissed, so a
 * transaction commits without stopping on a warning dialog; errors are left to Revit.
 */
using Autodesk.Revit.DB;

namespace TerrainSculpt;

internal sealed class FailureHandling : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
    {
        foreach (FailureMessageAccessor failure in failures.GetFailureMessages())
            if (failure.GetSeverity() == FailureSeverity.Warning) failures.DeleteWarning(failure);
        return FailureProcessingResult.Continue;
    }

    /// <summary>Attaches a new preprocessor to a started transaction.</summary>
    internal static void Enable(Transaction transaction) =>
        transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(new FailureHandling()));
}
