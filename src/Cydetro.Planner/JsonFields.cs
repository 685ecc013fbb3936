using System.Text.Json.Nodes;

namespace Cydetro.Planner;

/// <summary>
/// Lenient readers for dataset and catalog nodes: a value of another kind gives the fallback
/// instead of throwing.
/// </summary>
internal static class JsonFields
{
    /// <summary>
    /// A key holding JSON null gives null; a missing key or a value that is not a string gives the
    /// fallback.
    /// </summary>
    internal static string? GetString(JsonNode? node, string key, string fallback) => node is JsonObject o && o.TryGetPropertyValue(key, out var value) ? value is null ? null : value is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback : fallback;

    internal static double GetNumber(JsonNode? node, string key, double fallback) => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;

    internal static IEnumerable<JsonObject> Objects(JsonNode? node) => node is JsonArray a ? a.OfType<JsonObject>() : [];
}
