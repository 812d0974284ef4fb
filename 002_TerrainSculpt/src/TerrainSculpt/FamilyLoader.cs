/*
 * Loads a family document into a target document and renames the loaded family inside its own
 * transaction, failing if either step does not succeed.
 */
using Autodesk.Revit.DB;
using System;

namespace TerrainSculpt;

static class FamilyLoader
{
    internal static Family LoadRenamedFamily(Document familyDocument, Document targetDocument, string name)
    {
        Family family = familyDocument.LoadFamily(targetDocument) ?? throw new InvalidOperationException(Localization.Messages.hy());

        using Transaction transaction = new Transaction(targetDocument, Localization.Messages.hZ());

        transaction.Start();

        // A GUID suffix makes the name unique, so repeated loads never clash.
        family.Name = name + Guid.NewGuid().ToString(Localization.Messages.aw());

        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(Localization.Messages.hz());
        }

        return family;
    }
}
