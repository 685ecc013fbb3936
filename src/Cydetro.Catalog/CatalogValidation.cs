/*
 * Checks a loaded catalog for internal consistency and throws InvalidDataException at the first
 * failed check. Validate first requires non-empty core arrays, unique keys and the four required
 * JSON tables. It then builds ID sets and checks each item, recipe and building reference against
 * them. Next come table-level parent and permit-unlock checks, and last a check that source schema
 * columns still carry the expected type strings. UniqueKeys and Number both report failures
 * through Ensure.
 */
using System.Text.Json;

namespace Cydetro.Catalog;

public static partial class CatalogValidation
{
    public static void Validate(CatalogDocument catalog)
    {
        // All three arrays must be non-empty; any one being empty fails the whole catalog.
        Ensure(catalog.Items.Length > 0 && catalog.Recipes.Length > 0 && catalog.Buildings.Length > 0,
            "Empty core catalog");
        UniqueKeys(catalog.Items.Select(i => i.Id), "item ID");
        UniqueKeys(catalog.Items.Select(i => i.RuntimeId), "item GUID");
        UniqueKeys(catalog.Recipes.Select(i => i.Id), "recipe ID");
        UniqueKeys(catalog.Recipes.Select(i => i.RuntimeId), "recipe GUID");
        UniqueKeys(catalog.Buildings.Select(i => i.ItemId), "building ID");
        var items = catalog.Items.Select(i => i.Id).ToHashSet();
        var recipes = catalog.Recipes.Select(i => i.Id).ToHashSet();
        var buildingItems = catalog.Buildings.Select(i => i.ItemId).ToHashSet();
        // The presence check must run before the Tables indexer is used below, or a missing table
        // would raise KeyNotFoundException instead of InvalidDataException.
        foreach (var table in new[] { "itemType", "itemTag", "attribute", "permit" })
        {
            Ensure(catalog.Tables.ContainsKey(table), "Missing table " + table);
            // A missing id becomes "", which UniqueKeys rejects as blank.
            UniqueKeys(catalog.Tables[table].Select(e => CatalogJson.GetString(e, "id") ?? ""), table);
        }
        // Blank and null ids were already rejected above, so these sets hold only real, distinct
        // keys.
        var categories = catalog.Tables["itemType"].Select(e => CatalogJson.GetString(e, "id")).ToHashSet();
        var tags = catalog.Tables["itemTag"].Select(e => CatalogJson.GetString(e, "id")).ToHashSet();
        var attributes = catalog.Tables["attribute"].Select(e => CatalogJson.GetString(e, "id")).ToHashSet();
        var permits = catalog.Tables["permit"].Select(e => CatalogJson.GetString(e, "id")).ToHashSet();
        foreach (var item in catalog.Items)
        {
            // The stored RuntimeId must equal the value CatalogFormat.RuntimeGuid derives from
            // Guid.
            Ensure(CatalogFormat.RuntimeGuid(item.Guid) == item.RuntimeId, "Item GUID mismatch");
            Ensure(categories.Contains(item.CategoryId), "Unknown category for " + item.Id);
            Ensure(item.Tags.All(tags.Contains), "Unknown tag for " + item.Id);
            // Null is allowed; otherwise the value must be finite and at least zero.
            Number(item.Storage, "storage", true);
            Number(item.BasePrice, "price", true);
            Attrs(item.Attributes);
        }
        foreach (var recipe in catalog.Recipes)
        {
            Ensure(CatalogFormat.RuntimeGuid(recipe.Guid) == recipe.RuntimeId, "Recipe GUID mismatch");
            foreach (var input in recipe.Inputs)
                Ensure(items.Contains(input.ItemId) && input.Quantity is > 0, "Invalid input in " + recipe.Id + ": " + input.ItemId);
            foreach (var output in recipe.Outputs)
                Ensure(items.Contains(output.ItemId) && output.Quantity is null or >= 0
                    && output.Maximum is null or >= 0
                    && (output.Quantity is null || output.Maximum is null || output.Maximum >= output.Quantity),
                    "Invalid output in " + recipe.Id + ": " + output.ItemId);
            Ensure(recipe.WorkshopTag is null || tags.Contains(recipe.WorkshopTag), "Unknown workshop: " + recipe.Id);
            Ensure(recipe.CategoryId is null || categories.Contains(recipe.CategoryId), "Unknown recipe category: " + recipe.Id);
            // A null PermitIds list counts as empty and passes.
            Ensure(recipe.BuildingIds.All(buildingItems.Contains) && (recipe.PermitIds ?? []).All(permits.Contains),
                "Invalid recipe linkage: " + recipe.Id);
            Number(recipe.AutoTime, "auto time", true);
            Number(recipe.ManualTime, "manual time", true);
            // The power override may be negative; it only has to be finite or null.
            Number(recipe.AutoPowerCost, "power override");
        }
        foreach (var building in catalog.Buildings)
            Ensure(items.Contains(building.ItemId) && building.RecipeIds.All(recipes.Contains)
                && building.ConstructionRecipeIds.All(recipes.Contains)
                && (building.UpgradeFromItemId is null or "" || items.Contains(building.UpgradeFromItemId)),
                "Invalid building linkage: " + building.ItemId);

        foreach (var type in catalog.Tables["itemType"])
        {
            var parent = CatalogJson.GetString(type, "parent");
            // A null or empty parent marks a top-level category.
            Ensure(parent is null or "" || categories.Contains(parent), "Unknown category parent");
            Attrs(CatalogJson.GetElements(CatalogJson.GetProperty(type, "defaultAttributes")));
        }
        foreach (var entry in catalog.Tables["permit"])
        {
            var unlocks = CatalogJson.GetProperty(entry, "unlocks");
            // An unlock with no id becomes "", which never matches because blank recipe and item
            // ids were rejected earlier.
            Ensure(CatalogJson.GetElements(CatalogJson.GetProperty(unlocks, "craft")).All(
                e => recipes.Contains(CatalogJson.GetString(e, "craft") ?? "")), "Unknown permit recipe");
            Ensure(CatalogJson.GetElements(CatalogJson.GetProperty(unlocks, "item")).All(
                e => items.Contains(CatalogJson.GetString(e, "item") ?? "")), "Unknown permit item");
        }

        // Each tuple names a schema table, a column and its expected typeStr. At least one column
        // must match both name and type string exactly.
        foreach (var (table, field, expected) in new[]
        {
            ("item", "guid", "20"),
            ("item", "type", "6:itemType"),
            ("craft", "guid", "20"),
            ("craft", "inputs", "8"),
            ("craft", "outputs", "8"),
            ("craft", "where", "6:itemTag"),
            ("craft@inputs", "qty", "3"),
            ("craft@outputs", "qty", "3"),
            ("craft@outputs", "item", "6:item"),
            ("craft@inputs", "item", "6:item"),
        })
            Ensure(catalog.Schemas.TryGetValue(table, out var schema)
                && schema.EnumerateArray().Any(c => CatalogJson.GetString(c, "name") == field && CatalogJson.GetString(c, "typeStr") == expected),
                "Source schema changed: " + table + "." + field);

        // Uses the attributes set captured from Validate. An entry without "attr" yields null,
        // which the set never contains, so it fails.
        void Attrs(IEnumerable<JsonElement> entries)
        {
            foreach (var entry in entries)
                Ensure(attributes.Contains(CatalogJson.GetString(entry, "attr")), "Unknown attribute");
        }
    }

    /// <summary>
    /// Central failure point; every check in this class throws through here.
    /// </summary>
    internal static void Ensure(bool condition, string message)
    {
        if (!condition)
            throw new InvalidDataException(message);
    }

    internal static void UniqueKeys(IEnumerable<string> keys, string label)
    {
        // Ordinal comparison is case-sensitive, so "A" and "a" count as distinct keys.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in keys)
            Ensure(!string.IsNullOrWhiteSpace(key) && set.Add(key), "Missing/duplicate " + label + ": " + key);
    }

    /// <summary>
    /// NaN and infinities always fail. Negatives fail only when nonnegative is true, so -1 passes
    /// for the power override but not for storage.
    /// </summary>
    internal static void Number(double? value, string label, bool nonnegative = false)
        => Ensure(value is null || (double.IsFinite(value.Value) && (!nonnegative || value >= 0)), "Invalid " + label);
}
