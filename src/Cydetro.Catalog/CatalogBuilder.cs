using System.Text.Json;

namespace Cydetro.Catalog;

/// <summary>
/// Reads raw catalog table entries: a property, its string value, or an array's elements, each
/// empty (null or none) where the element is missing or of another kind.
/// </summary>
internal static class CatalogBuilder
{
    internal static string? S(JsonElement? e, string key) => P(e, key) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    internal static JsonElement? P(JsonElement? e, string key) => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(key, out var value) ? value : null;

    internal static IEnumerable<JsonElement> A(JsonElement? e) => e is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];
}
