/*
 * Attaches a two-string extensible-storage record to Revit elements, holding a host value and a
 * reference tag that marks who wrote it. StoreValues creates the schema on first use, while
 * ReadValue only looks it up and returns null while the schema is not registered.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using static Localization.Messages;

namespace TerrainSculpt;
internal static class StorageSchema
{
  private static readonly Guid SchemaId=new (fg());
  private static Schema GetOrCreateSchema()
  {
    // Reuses an already registered schema with this GUID instead of building it again.
    var existing = Schema.Lookup(SchemaId);
    if(existing != null) return existing;
    var builder = new SchemaBuilder(SchemaId);
    builder.SetSchemaName(fF());
    builder.SetReadAccessLevel(AccessLevel.Public);
    builder.SetWriteAccessLevel(AccessLevel.Public);
    // ff() holds the host value and fG() holds the reference tag.
    builder.AddSimpleField(ff(),typeof(string));
    builder.AddSimpleField(fG(),typeof(string));
    return builder.Finish();
  }
  internal static void StoreValues(Element element, string host, string reference)
  {
    var schema=GetOrCreateSchema();
    var entity=new Entity(schema);
    entity.Set(schema.GetField(ff()),host);
    entity.Set(schema.GetField(fG()),reference);
    element.SetEntity(entity);
  }
  internal static string? ReadValue(Element element, string reference)
  {
    var schema=Schema.Lookup(SchemaId);if(schema==null)return null;
    var entity=element.GetEntity(schema);
    // Returns the host value only when the stored tag equals reference, so records written under
    // another tag read as null.
    return entity.IsValid()&&entity.Get<string>(schema.GetField(fG()))==reference
      ? entity.Get<string>(schema.GetField(ff())) : null;
  }
}
