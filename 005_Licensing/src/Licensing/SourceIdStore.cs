/*
 * Keeps a stable source identifier on each wall in two places: a shared text parameter that users
 * can see and edit, and a hidden extensible-storage entity holding the identifier, its source,
 * link id, prefix and the last mark written. EnsureSharedParameter has to have bound the parameter
 * before AssignSourceId can write. AssignSourceId and RestoreSourceId treat a parameter value that
 * differs from the stored committed mark as an unresolved user edit, and they refuse to write.
 * ReadSourceId and HasSourceId only look up the schema, so they never register it.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Velrivia.WallsExchange;

namespace Licensing;

internal static class SourceIdStore
{
    /// <summary>
    /// The binding scan in EnsureSharedParameter rejects any other definition that already uses
    /// this name.
    /// </summary>
    internal const string ParameterName =
        "Walls Exchange Source ID";

    /// <summary>
    /// Walls are looked up by this GUID, not by name, so every project that gets the parameter from
    /// this code shares one identity.
    /// </summary>
    internal static readonly Guid ParameterId =
        new("b7e4c963-7c63-4f19-9a18-3df9d18d24c5");

    /// <summary>
    /// EnsureSchema reuses whatever schema is already registered under this GUID instead of
    /// building a new one.
    /// </summary>
    private static readonly Guid SchemaId =
        new("31688795-2d7a-4f0c-8c7b-0b31b1a57f95");

    /// <summary>
    /// Builds five public string fields. Id holds the bare number text, Mark holds only the prefix,
    /// and CommittedMark holds the full parameter value from the last write. AssignSourceId is the
    /// only caller that registers the schema.
    /// </summary>
    private static Schema EnsureSchema()
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema is not null)
            return schema;

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("WallsExchangeSourceId");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        foreach (var name in new[] { "Id", "Source", "SourceLinkId", "Mark", "CommittedMark" })
            builder.AddSimpleField(name, typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// When the parameter element already exists, this only checks that it is an instance binding
    /// that includes Walls, and throws otherwise; it never rebinds it. When it is missing, it
    /// creates the definition through a temporary shared parameter file and binds it to Walls under
    /// Identity Data.
    /// </summary>
    internal static void EnsureSharedParameter(Document document)
    {
        var parameter = SharedParameterElement.Lookup(
            document, ParameterId);
        if (parameter is not null)
        {
            if (document.ParameterBindings[
                        parameter.GetDefinition()] is not InstanceBinding binding ||
                !binding.Categories.Contains(
                    Category.GetCategory(
                        document, BuiltInCategory.OST_Walls)))
            {
                throw new InvalidOperationException(
                    "Walls Exchange Source ID must bind to Walls.");
            }
            return;
        }

        // A definition with a different GUID but this name would make the name ambiguous, so
        // creation stops here.
        var existing = document.ParameterBindings.ForwardIterator();
        while (existing.MoveNext())
        {
            if (existing.Key.Name == ParameterName)
                throw new InvalidOperationException(
                    "The Zallelor Source ID name is already bound to another parameter.");
        }

        var application = document.Application;
        // Revit creates external definitions only from the application's current shared parameter
        // file, so the user's path is swapped for a temporary file. The finally block restores the
        // path even when creation throws.
        var originalFile = application.SharedParametersFilename;
        var temporaryFile = Path.GetTempFileName();
        try
        {
            // These are just the tab-separated header rows of an empty file, so that
            // OpenSharedParameterFile can parse it before any group or parameter exists.
            File.WriteAllText(
                temporaryFile,
                "# This is a Revit shared parameter file.\n" +
                "*META\tVERSION\tMINVERSION\n" +
                "META\t2\t1\n" +
                "*GROUP\tID\tNAME\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\n");
            application.SharedParametersFilename = temporaryFile;
            var file = application.OpenSharedParameterFile() ??
                       throw new InvalidOperationException(
                           "Revit could not open the temporary shared parameter file.");
            var group = file.Groups.Create("WallsExchange");
            using var options = new ExternalDefinitionCreationOptions(
                ParameterName, SpecTypeId.String.Text)
            {
                GUID = ParameterId,
                Visible = true,
                UserModifiable = true,
                Description = "Stable Zallelor identifier for live OpenLake walls.",
            };
            var definition = group.Definitions.Create(options);
            var categories = application.Create.NewCategorySet();
            categories.Insert(Category.GetCategory(
                document, BuiltInCategory.OST_Walls));
            // Insert reports refusal by returning false rather than throwing.
            if (!document.ParameterBindings.Insert(
                    definition,
                    application.Create.NewInstanceBinding(categories),
                    GroupTypeId.IdentityData))
            {
                throw new InvalidOperationException(
                    "Revit refused the Source ID wall parameter binding.");
            }
            document.Regenerate();
        }
        finally
        {
            application.SharedParametersFilename = originalFile;
            // Deletion is best effort, so a failure here cannot hide an exception from the try
            // body.
            try { File.Delete(temporaryFile); }
            catch { }
        }
    }

    /// <summary>
    /// Returns "" and writes nothing when options are disabled. When preserveExisting is set and an
    /// entity exists, the stored Id, Source and SourceLinkId are kept and only the current prefix
    /// is applied; otherwise the id, source and sourceLinkId arguments are used. Example: prefix
    /// "W-" and id 42 on a fresh wall set the parameter and CommittedMark to "W-42", Id to "42" and
    /// Mark to "W-".
    /// </summary>
    internal static string AssignSourceId(
        Wall wall,
        long id,
        string? source,
        SourceIdOptions options,
        bool preserveExisting = true,
        string? sourceLinkId = null)
    {
        if (!options.Enabled)
            return "";
        options.Validate();

        var parameter = wall.get_Parameter(ParameterId);
        if (parameter is null)
            throw new InvalidOperationException(
                "Prepare Source IDs before writing wall IDs.");
        if (parameter.StorageType != StorageType.String)
            throw new InvalidOperationException(
                "Walls Exchange Source ID must be a text parameter.");
        if (parameter.IsReadOnly)
            throw new InvalidOperationException(
                "Walls Exchange Source ID is read-only in this project.");

        var schema = EnsureSchema();
        var existing = wall.GetEntity(schema);
        var currentParameter = parameter.AsString() ?? "";
        // With an entity, the parameter must still equal CommittedMark; without one, it must be
        // empty. Any other value throws before anything is changed.
        if (existing.IsValid()
                ? currentParameter != existing.Get<string>(
                    schema.GetField("CommittedMark"))
                : currentParameter.Length > 0)
            throw new InvalidOperationException(
                "This wall has a local Zallelor ID change. Resolve it from Changed ElementIds first.");

        var value = existing.IsValid() && preserveExisting
            ? existing.Get<string>(schema.GetField("Id"))
            : id.ToString(CultureInfo.InvariantCulture);
        var mark = options.Prefix + value;
        parameter.Set(mark);

        // A fresh entity replaces the old one as a whole, so every field is rewritten, including
        // the ones carried over.
        var entity = new Entity(schema);
        entity.Set(schema.GetField("Id"), value);
        entity.Set(schema.GetField("Source"),
                   existing.IsValid() && preserveExisting
                       ? existing.Get<string>(schema.GetField("Source"))
                       : source ?? "");
        entity.Set(schema.GetField("SourceLinkId"),
                   existing.IsValid() && preserveExisting
                       ? existing.Get<string>(schema.GetField("SourceLinkId"))
                       : sourceLinkId ?? "");
        entity.Set(schema.GetField("Mark"), options.Prefix);
        entity.Set(schema.GetField("CommittedMark"), mark);
        wall.SetEntity(entity);
        return mark;
    }

    /// <summary>
    /// Falls back to the wall's element id, document title and unique id when the schema is not
    /// registered, the wall has no entity, or Id does not parse as a long. Callers cannot tell the
    /// two cases apart from the tuple alone.
    /// </summary>
    internal static (long Id, string Source, string SourceLinkId) ReadSourceId(Wall wall)
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema is not null)
        {
            var entity = wall.GetEntity(schema);
            if (entity.IsValid() &&
                long.TryParse(
                    entity.Get<string>(schema.GetField("Id")), out var id))
            {
                return (id,
                        entity.Get<string>(schema.GetField("Source")),
                        entity.Get<string>(schema.GetField("SourceLinkId")));
            }
        }

        return (wall.Id.Value, wall.Document.Title, wall.UniqueId);
    }

    /// <summary>
    /// True whenever an entity exists, even if its Id would not parse in ReadSourceId.
    /// </summary>
    internal static bool HasSourceId(Wall wall)
    {
        var schema = Schema.Lookup(SchemaId);
        return schema is not null && wall.GetEntity(schema).IsValid();
    }

    /// <summary>
    /// Needs an entity, a writable parameter, and a parameter value equal to CommittedMark. It
    /// writes either the stored Id text as it stands, without prefix, or "", clears SourceLinkId,
    /// and sets CommittedMark to the written value. Example: with Id "42" and CommittedMark "W-42",
    /// true writes "42" and false writes "". In both cases the conflict check in AssignSourceId
    /// then passes.
    /// </summary>
    internal static string RestoreSourceId(
        Wall wall, bool restoreLastCommitted)
    {
        var schema = Schema.Lookup(SchemaId) ??
                     throw new InvalidOperationException(
                         "Zallelor source identity is missing from this wall.");
        var entity = wall.GetEntity(schema);
        if (!entity.IsValid())
            throw new InvalidOperationException(
                "Zallelor source identity is missing from this wall.");
        var parameter = wall.get_Parameter(ParameterId);
        if (parameter is null || parameter.IsReadOnly)
            throw new InvalidOperationException(
                "Zallelor Source ID is missing or read-only.");

        var committedMark = entity.Get<string>(
            schema.GetField("CommittedMark"));
        var currentParameter = parameter.AsString() ?? "";
        if (currentParameter != committedMark)
            throw new InvalidOperationException(
                "This wall has an unresolved local Zallelor ID change.");

        var lastId = entity.Get<string>(schema.GetField("Id"));
        var resolved = restoreLastCommitted ? lastId : "";
        parameter.Set(resolved);
        entity.Set(schema.GetField("SourceLinkId"), "");
        entity.Set(schema.GetField("CommittedMark"), resolved);
        wall.SetEntity(entity);
        return resolved;
    }
}
