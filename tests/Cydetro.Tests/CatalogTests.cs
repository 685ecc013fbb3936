/*
 * Checks the shipped Data/catalog.json against catalog loading and the catalog operation. The
 * shipped file loads into a planner dataset, and the catalog operation lists utilities, fuels and
 * recipe choices. Edited copies that break one rule are refused with an exact InvalidDataException
 * message, while empty optional fields are accepted. Each edited copy is parsed in memory,
 * changed, then written to a temp file, because CatalogFormat.Load reads only from a path.
 */
using System.Text.Json.Nodes;
using Cydetro.Catalog;
using Cydetro.Planner;

namespace Cydetro.Tests;

public class CatalogTests
{
    /// <summary>
    /// Resolved against the test output directory, so the catalog must be copied next to the test
    /// assembly.
    /// </summary>
    static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "Data", "catalog.json");

    [Fact]
    public void ShippedCatalogLoadsIntoADataset()
    {
        // The adapter's result wraps the dataset in a "data" member; items, buildingList and
        // deposits are read from there.
        var data = PlannerCatalogAdapter.Load(Shipped)["data"]!;
        Assert.Equal("fluid", data["items"]!.AsArray().Single(i => (string)i!["id"]! == "Water")!["fluidKind"]!.GetValue<string>());
        Assert.Equal("Power", data["buildingList"]!.AsArray().Single(b => (string)b!["id"]! == "B_Generator")!["kind"]!.GetValue<string>());
        // Assert.Equal on sequences compares element by element, so the deposits must also come
        // out in this order.
        Assert.Equal(["Deposit", "Pool"], data["deposits"]!.AsArray().Select(d => (string)d!["type"]!));
    }

    [Theory]
    [InlineData("attribute", "Unknown attribute")]
    [InlineData("guid", "Item GUID mismatch")]
    [InlineData("table", "Missing table permit")]
    [InlineData("schema", "Source schema changed: craft.where")]
    public void CatalogThatFailsValidationIsRefusedWithItsMessage(string fault, string message)
    {
        // Every case starts from a fresh parse of the shipped file, so only one fault is present
        // when Load runs.
        var catalog = JsonNode.Parse(File.ReadAllText(Shipped))!.AsObject();
        var tables = catalog["tables"]!.AsObject();
        switch (fault)
        {
            case "attribute": tables["attribute"]!.AsArray().RemoveAt(0); break;
            case "guid": catalog["items"]![0]!["guid"] = "not a guid"; break;
            case "table": tables.Remove("permit"); break;
            case "schema": catalog["schemas"]!["craft"]!.AsArray().RemoveAt(3); break;
        }
        // GetTempFileName creates an empty file, which is then overwritten with the edited
        // catalog.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, catalog.ToJsonString());
        // The message must match exactly, so rewording a validation message breaks this theory.
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => CatalogFormat.Load(path)).Message);
    }

    [Fact]
    public void RecipeWithoutPermitsAndBaseTierBuildingPassValidation()
    {
        var catalog = JsonNode.Parse(File.ReadAllText(Shipped))!.AsObject();
        // JSON null for permitIds and "" for upgradeFromItemId must both pass; the assert also
        // shows permitIds stays null after loading.
        catalog["recipes"]![0]!["permitIds"] = null;
        catalog["buildings"]![0]!["upgradeFromItemId"] = "";
        var path = Path.GetTempFileName();
        File.WriteAllText(path, catalog.ToJsonString());
        Assert.Null(CatalogFormat.Load(path).Recipes[0].PermitIds);
    }

    [Fact]
    public void CatalogOperationListsUtilitiesFuelsAndRecipeChoices()
    {
        // Uses its own engine and no input, unlike the tests that share Fixture.Engine.
        var catalog = new PlannerEngine().Call("catalog");
        // Utilities are compared in order, not as a set.
        Assert.Equal(["B_Generator", "B_Transmitter", "B_Command"], catalog["utilities"]!.AsArray().Select(u => (string)u!["id"]!));
        Assert.Equal(60, catalog["fuels"]![0]!["seconds"]!.GetValue<double>());
        Assert.Equal(["B_Smelter"], catalog["recipeChoices"]!.AsArray().Single(r => (string)r!["id"]! == "101")!["buildings"]!.AsArray().Select(b => (string)b!));
    }
}
