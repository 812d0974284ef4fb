/*
 * Stand-in for the Revit API's extensible storage: schemas registered once per session under
 * their GUID, with named simple fields, and entities of a schema that elements carry.
 */
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Extensible storage types under test: a schema is built with a SchemaBuilder, registered once
    /// per GUID, and found again with Schema.Lookup. An Entity of that schema holds its fields'
    /// values.
    /// </summary>
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> registered = [];
        internal readonly Dictionary<string, Field> fields = [];
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) => registered.TryGetValue(guid, out var schema) ? schema : null;
        public Field GetField(string name) => fields.TryGetValue(name, out var field) ? field : null;

        internal static Schema Register(Schema schema)
        {
            if (registered.ContainsKey(schema.GUID)) throw new Exceptions.ArgumentException("A schema with this GUID is already registered.");
            return registered[schema.GUID] = schema;
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private string name = "";
        private readonly List<Field> fields = [];
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetSchemaName(string value) { name = value; return this; }
        /// <summary>
        /// The access levels are ignored in this stub, so any add-in can read and write the
        /// schema's entities. In Revit, the Vendor and Application levels limit reading or writing
        /// to the schema's vendor or application.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder AddSimpleField(string fieldName, Type type) { fields.Add(new Field(fieldName, type)); return this; }

        public Schema Finish()
        {
            var schema = new Schema(guid, name);
            foreach (var field in fields) schema.fields[field.FieldName] = field;
            return Schema.Register(schema);
        }
    }

    /// <summary>Values of one schema's fields. An entity made without a schema is not valid.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> values = [];
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        /// <summary>
        /// This stub stores any field's value without checking it. Revit throws when the field does
        /// not belong to the entity's schema, or when the value's type is not the field's type.
        /// </summary>
        public bool Set<T>(Field field, T value) { values[field.FieldName] = value; return true; }
        public T Get<T>(Field field) => values.TryGetValue(field.FieldName, out var value) ? (T)value : default;
        public bool Set<T>(string fieldName, T value) => Set(Schema.GetField(fieldName), value);
        public T Get<T>(string fieldName) => Get<T>(Schema.GetField(fieldName));
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A reference to an element picked or found in the model, with the point it was picked at.</summary>
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; private set; }
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;

        /// <summary>The element's unique id, with the linked element's id after a colon for a reference into a link.</summary>
        public string ConvertToStableRepresentation(Document document) =>
            document.GetElement(ElementId).UniqueId + (LinkedElementId == ElementId.InvalidElementId ? "" : ":" + LinkedElementId.Value);

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            var parts = representation.Split(':');
            var element = document.GetElement(parts[0]) ?? throw new Exceptions.ArgumentException("The representation does not name an element of the document.");
            return new Reference(element) { LinkedElementId = parts.Length > 1 ? new ElementId(long.Parse(parts[1])) : ElementId.InvalidElementId };
        }

        public Reference CreateReferenceInLink() => new Reference(this) { ElementId = LinkedElementId };
        private Reference(Reference other) { ElementId = other.ElementId; GlobalPoint = other.GlobalPoint; }
        public XYZ GlobalPoint { get; set; }
    }
}
