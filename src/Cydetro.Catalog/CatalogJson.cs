using System.Text.Json;

namespace Cydetro.Catalog;

/// <summary>
/// Reads raw catalog table entries: a property, its string value, or an array's elements, each
/// empty (null or none) where the element is missing or of another kind.
/// </summary>
internal static class CatalogJson
{
    internal static string? GetString(JsonElement? e, string key) => GetProperty(e, key) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    internal static JsonElement? GetProperty(JsonElement? e, string key) => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(key, out var value) ? value : null;

    internal static IEnumerable<JsonElement> GetElements(JsonElement? e) => e is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];
}
