/*
 * Decides whether the product may run by trying a prerequisite check, then two existing-licence
 * checks, then activation with a machine key, and reports the outcome either as a bool with an
 * error message or as a LicenceException.
 */
namespace TerrainSculpt;
internal static class LicenceGuard
{
  internal static bool CheckLicence(bool allowEvaluation, out string error)
  {
    try
    {
      // If the package check fails, its error is returned without trying any licence source.
      if(!TORNERA.Shared.BinaryIntegrity.Verify(out error)) return false;
      if(TORNERA.Shared.SuiteLicence.Check(Localization.Messages.aa(), out error) ||
         TORNERA.Shared.OnlineProductLicence.CheckExisting(Localization.Messages.aa(), out error)) return true;
      // Activation is reached only when neither existing check passes, and allowEvaluation is
      // passed through to it.
      return LicenceActivator.TryActivate(Localization.Messages.aa(),
        LicenceActivator.ComputeMachineKey(Localization.Messages.aa()), out error, allowEvaluation);
    }
    catch(Exception)
    {
      error = Localization.Messages.fD();
      return false;
    }
  }
  internal static void EnsureLicence()
  {
    // Evaluation is not allowed here, so a caller that needs a licence gets an exception instead
    // of a bool.
    if(!CheckLicence(false, out var error)) throw new LicenceException(error!);
  }
  internal sealed class LicenceException: InvalidOperationException
  {
    internal LicenceException(string message): base(message) { }
  }
}
