/*
 * Registers a Revit dynamic updater that fires on any change to curve elements and re-applies
 * stored wall profiles. For each modified model curve that carries settings and a wall tag, it
 * runs ApplyProfile once per wall-and-side pair. Any exception is turned into an error failure
 * posted against that curve. Register must run before the updater can fire, and Unregister removes
 * it and clears the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TerrainSculpt;

internal sealed class ProfileUpdater : IUpdater
{
    private static readonly FailureDefinitionId InvalidPath = new(new Guid(Localization.Messages.Fr()));
    private static ProfileUpdater instance;
    private readonly UpdaterId id;

    private ProfileUpdater(AddInId addon)
    {
        id = new UpdaterId(addon, new Guid(Localization.Messages.Fp()));
    }

    internal static void Register(AddInId addInId)
    {
        instance = new ProfileUpdater(addInId);
        // The failure definition is created before registration so that Execute can post it.
        _ = FailureDefinition.CreateFailureDefinition(InvalidPath, FailureSeverity.Error, Localization.Messages.FQ());
        // The true argument registers the updater as optional.
        _ = UpdaterRegistry.RegisterUpdater(instance, true);
        UpdaterRegistry.AddTrigger(instance.id, new ElementClassFilter(typeof(CurveElement)), Element.GetChangeTypeAny());
    }

    internal static void Unregister()
    {
        if (instance != null && UpdaterRegistry.IsUpdaterRegistered(instance.id))
        {
            UpdaterRegistry.UnregisterUpdater(instance.id);
        }

        instance = null;
    }

    public void Execute(UpdaterData data)
    {
        // Without a valid licence the updater returns silently and the shapes are left as they
        // were.
        if (!LicenceGuard.CheckLicence(false, out string _))
        {
            return;
        }

        Document document = data.GetDocument();
        HashSet<string> rebuilt = [];
        foreach (ModelCurve curve in data.GetModifiedElementIds().Select(document.GetElement).OfType<ModelCurve>())
        {
            SweepProfiles.ProfileSettings settings = SweepProfiles.LoadSettings(curve);
            if (settings == null)
            {
                continue;
            }

            string wallId = StorageSchema.ReadValue(curve, SweepProfiles.GetSideKey(settings.Bottom));
            if (wallId == null)
            {
                continue;
            }

            // The key joins the wall id and the side, so several edited curves of one path trigger
            // only one rebuild.
            string item = wallId + Localization.Messages.at() + settings.Bottom;
            if (!rebuilt.Add(item))
            {
                continue;
            }

            // Any exception, whether a validation failure or an error inside the rebuild, is
            // reported as an error on the edited curve instead of escaping the updater.
            try
            {
                SweepProfiles.ApplyProfile(document, curve);
            }
            catch (Exception)
            {
                FailureMessage failure = new(InvalidPath);
                failure.SetFailingElement(curve.Id);
                document.PostFailure(failure);
            }
        }
    }

    public UpdaterId GetUpdaterId()
    {
        return id;
    }

    public string GetUpdaterName()
    {
        return Localization.Messages.Fq();
    }

    public string GetAdditionalInformation()
    {
        return Localization.Messages.FR();
    }

    public ChangePriority GetChangePriority()
    {
        return ChangePriority.MEPCalculations;
    }
}
