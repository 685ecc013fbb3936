using System.Text.Json;

namespace Cydetro.Catalog;

public static class CatalogFormat
{
    /// <summary>
    /// Reads a catalog file with the web defaults (camelCase names) and validates it, so a loaded
    /// catalog has always passed every check.
    /// </summary>
    public static CatalogDocument Load(string path)
    {
        using var stream = File.OpenRead(path);
        var catalog = JsonSerializer.Deserialize<CatalogDocument>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Empty catalog");
        CatalogValidation.Validate(catalog);
        return catalog;
    }

    /// <summary>
    /// The canonical lower-case "D" form of a GUID; "" when it is null or no GUID.
    /// </summary>
    public static string RuntimeGuid(string? guid) => Guid.TryParse(guid, out var value) ? value.ToString("D") : "";
}
