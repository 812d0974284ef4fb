/*
 * Defines the request and reply records, the command contract, and an executor that screens each
 * request, checks its arguments against the command's schema and runs the command.
 * Executor.Execute checks the request id, the command name and the document token in that order.
 * It then records the id so a repeat is refused, and validates and executes. Any exception from
 * validation or from the command becomes a "failed" reply. Only replies from that last stage are
 * stored, so FindResult returns null for ids rejected earlier. SchemaValidation walks the argument
 * JSON and its schema together, building a dotted path for error messages.
 */
namespace TORNERA.Connector;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>The only pipe message shapes. Property names are the exact protocol keys and must never change.</summary>
public sealed record Request(string RequestId, string Command, string Document, JsonElement Arguments, bool Preview = true);
public sealed record Reply(string RequestId, string Status, string Message, object? Data = null);
/// <summary>
/// InputSchema is the schema that Executor passes to SchemaValidation before it calls the command.
/// </summary>
public sealed record CommandInfo(string Name, string Description, bool Mutates, JsonElement InputSchema);

/// <summary>
/// Execute is reached only after the arguments match Info.InputSchema, and any exception it throws
/// is returned to the client as a "failed" reply.
/// </summary>
public interface ICommand
{
    CommandInfo Info { get; }
    Reply Execute(Request request);
}

public static class Wire
{
    public const int MaxMessage = 262144;
    /// <summary>Strict: unknown members are rejected rather than ignored.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
}

/// <summary>Executes validated, deduplicated requests against registered commands.</summary>
public sealed class Executor
{
    private readonly Dictionary<string, ICommand> commands = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds ids that passed the early checks and is never cleared, so once the limit below is
    /// passed every later new id is refused.
    /// </summary>
    private readonly HashSet<string> seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by request id, it holds the reply of every request that reached validation, including
    /// failed ones.
    /// </summary>
    private readonly Dictionary<string, Reply> results = new(StringComparer.Ordinal);

    /// <summary>Returns the retained outcome for an already-seen request, if any.</summary>
    public Reply? FindResult(string operationId) => results.GetValueOrDefault(operationId);

    /// <summary>
    /// Dictionary.Add throws on a second command with the same name.
    /// </summary>
    public void Register(ICommand command) => commands.Add(command.Info.Name, command);
    public CommandInfo[] List() => commands.Values.Select(c => c.Info).ToArray();
    public Reply Execute(Request request)
    {
        // IsNullOrWhiteSpace also catches a null id, and Length counts UTF-16 code units.
        if (string.IsNullOrWhiteSpace(request.RequestId) || request.RequestId.Length > 128)
            return new(request.RequestId, "invalid", "A requestId of 1–128 characters is required.");
        if (request.Command is null || !commands.TryGetValue(request.Command, out var command))
            return new(request.RequestId, "unsupported", "This command has no installed executor.");
        if (string.IsNullOrWhiteSpace(request.Document))
            return new(request.RequestId, "needs_input", "Read model_context and supply its document token.");
        // The id is recorded before validation, so an id whose arguments failed cannot be reused.
        // The three rejections above leave the id free for a corrected resend.
        if (!seen.Add(request.RequestId))
            return new(request.RequestId, "duplicate", "Request already received; inspect the result before submitting a new request.");
        if (seen.Count > 10000) return new(request.RequestId, "busy", "Session request limit reached. Restart the connector between sessions.");
        Reply result;
        try
        {
            SchemaValidation.Validate(request.Arguments, command.Info.InputSchema);
            result = command.Execute(request);
        }
        catch (Exception ex) { result = new(request.RequestId, "failed", ex.Message); }
        results[request.RequestId] = result;
        return result;
    }
}

/// <summary>Deliberately small JSON Schema subset used by TORNERA command contracts. Every unknown
/// argument is rejected before the command sees it.</summary>
public static class SchemaValidation
{
    public static void Validate(JsonElement value, JsonElement schema, string path = "arguments")
    {
        // A schema without "type" throws here, and Executor reports that as "failed". An
        // unrecognised type makes ok false.
        var type = schema.GetProperty("type").GetString();
        // "integer" accepts only values that read as Int64, so 1.5 fails. "number" accepts only
        // values that read as a finite double.
        var ok = type switch
        {
            "object" => value.ValueKind is JsonValueKind.Object,
            "array" => value.ValueKind is JsonValueKind.Array,
            "string" => value.ValueKind is JsonValueKind.String,
            "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "integer" => value.ValueKind is JsonValueKind.Number && value.TryGetInt64(out _),
            "number" => value.ValueKind is JsonValueKind.Number && value.TryGetDouble(out var n) && double.IsFinite(n),
            _ => false
        };
        if (!ok) throw new ArgumentException($"{path}: expected {type}.");
        if (type == "object")
        {
            // Object schemas must declare "properties"; an object with no arguments still needs an
            // empty one.
            var properties = schema.GetProperty("properties");
            // JsonElement keeps repeated keys, so this set is what rejects {"a":1,"a":2}.
            var declared = new HashSet<string>(StringComparer.Ordinal);
            // Required names are checked before the members are walked, so a missing argument is
            // reported before an unknown one.
            if (schema.TryGetProperty("required", out var required))
                foreach (var name in required.EnumerateArray()) if (!value.TryGetProperty(name.GetString()!, out _))
                        throw new ArgumentException($"{path}.{name.GetString()} is required; ask for missing input.");
            foreach (var property in value.EnumerateObject())
            {
                if (!declared.Add(property.Name)) throw new ArgumentException($"{path}.{property.Name}: duplicate argument.");
                if (!properties.TryGetProperty(property.Name, out var definition))
                    throw new ArgumentException($"{path}.{property.Name}: unknown argument.");
                Validate(property.Value, definition, $"{path}.{property.Name}");
            }
        }
        if (type == "array")
        {
            var count = value.GetArrayLength();
            // && binds tighter than ||, so each bound applies only if present. With minItems 1 and
            // maxItems 3, 0 or 4 items fail.
            if (schema.TryGetProperty("minItems", out var min) && count < min.GetInt32() ||
                schema.TryGetProperty("maxItems", out var max) && count > max.GetInt32())
                throw new ArgumentException($"{path}: invalid item count.");
            // Every element is checked against the one "items" schema, and the path gains "[]"
            // without an index.
            foreach (var item in value.EnumerateArray()) Validate(item, schema.GetProperty("items"), $"{path}[]");
        }
        if (type == "string")
        {
            // Lengths are UTF-16 code units, not characters as a reader may see them.
            if (schema.TryGetProperty("minLength", out var min) && value.GetString()!.Length < min.GetInt32() ||
                schema.TryGetProperty("maxLength", out var max) && value.GetString()!.Length > max.GetInt32())
                throw new ArgumentException($"{path}: invalid string length.");
        }
        // Only a lower bound exists, compared as doubles, so minimum 0 rejects -0.5.
        if ((type is "integer" or "number") && schema.TryGetProperty("minimum", out var minimum) && value.GetDouble() < minimum.GetDouble())
            throw new ArgumentException($"{path}: below minimum.");
    }
}
