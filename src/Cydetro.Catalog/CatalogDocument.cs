/*
 * Immutable record bundling one catalog snapshot: typed items, recipes and buildings, plus named
 * tables and schemas kept as raw JSON.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Cydetro.Catalog;

/// <summary>
/// Generated record equality compares the array and dictionary members by reference, not by
/// contents.
/// </summary>
public sealed record CatalogDocument(
	int SchemaVersion,
	string ExtractorVersion,
	System.DateTimeOffset GeneratedAt,
	string Fingerprint,
	CatalogSource Source,
	CatalogItem[] Items,
	CatalogRecipe[] Recipes,
	CatalogBuilding[] Buildings,
	Dictionary<string, JsonElement[]> Tables,
	Dictionary<string, JsonElement> Schemas,
	string[] Warnings
);
