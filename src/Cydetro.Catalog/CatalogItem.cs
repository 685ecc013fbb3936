/*
 * Immutable record of one catalog entry; attributes and icon stay as JsonElement values, so the
 * type does not fix their shape.
 */
using System.Text.Json;

namespace Cydetro.Catalog;

public sealed record CatalogItem(
    string Id,
    string? Guid,
    string RuntimeId,
    string Name,
    string CategoryId,
    string? Description,
    double? Storage,
    double? BasePrice,
    string[] Tags,
    JsonElement[] Attributes,
    JsonElement? Icon);
