/*
 * Drives PlannerEngine.Call through the project operations on the two-base fixture. These cover
 * parsing, including empty and plan-only input, then pruning, row, route and machine edits, and
 * duplicating or deleting cards, groups and bases. Expedition recording and a save and read round
 * trip are covered too. Most tests parse first, then wrap the result with Request so the operation
 * gets the project beside its own fields. Each test reads the returned project with Plan and Find.
 * Refusals are checked by their exact InvalidDataException message.
 */
using System.Text.Json.Nodes;
using Cydetro.Planner;
using static Cydetro.Tests.Fixture;

namespace Cydetro.Tests;

public class ProjectTests
{
    /// <summary>
    /// Parsing first gives pads their slots and warehouses their stock rows before an edit is
    /// applied.
    /// </summary>
    static JsonObject Parsed() => Engine.Call("parse", Project());

    [Fact]
    public void EmptyProjectParses()
    {
        // Called with no input; parsing its result must still give a first base whose plan has no
        // rows.
        var empty = Engine.Call("empty");
        Assert.Equal(2, (int)empty["version"]!);
        Assert.Empty(Plan(Engine.Call("parse", empty), 0)["rows"]!.AsArray());
    }

    [Fact]
    public void ParseGivesPadsTheirSlotsAndShipmentsTheirSlot()
    {
        var project = Project();
        // The clone differs only in id, so both shipments compete for the same pad slot.
        var second = project["shipments"]![0]!.DeepClone();
        second["id"] = "ship2";
        project["shipments"]!.AsArray().Add(second);
        var p = Engine.Call("parse", project);
        // Pad A gets Ingot once as an output, though a route brings it in and the shipment takes it away.
        Assert.Equal(["Ingot:output", ":input", ":input", ":input"], Find(Plan(p, 0)["sources"], "pad")["shuttleSlots"]!.AsArray().Select(s => (string)s!["itemId"]! + ":" + (string)s["direction"]!));
        // Slot numbers start at zero: the first shipment's destination gets slot 0.
        Assert.Equal(0, (int)p["shipments"]![0]!["to"]!["slot"]!);
        // The pad's one Ingot slot is taken, so the second shipment gets none.
        Assert.Null(p["shipments"]![1]!["from"]!["slot"]);
        // Only items routed to or from a warehouse get a zero stock row there.
        Assert.Equal(["Coal", "Plate"], Find(Plan(p, 0)["sources"], "wh")["inventory"]!.AsArray().Select(i => (string)i!["itemId"]!));
        Assert.True((bool)Find(Plan(p, 1)["sources"], "wh")["expeditionInput"]!);
    }

    [Fact]
    public void VersionOnePlanBecomesAProject()
    {
        // Passing one plan instead of a project is the version-one shape; parse wraps it in a
        // version 2 project and keeps its dataVersion.
        var p = Engine.Call("parse", Plan(Project(), 0));
        Assert.Equal(2, (int)p["version"]!);
        Assert.Equal("sample-1", (string)Plan(p, 0)["dataVersion"]!);
    }

    [Fact]
    public void PruneDropsLinksAndShipmentsWithoutTheirBuildings()
    {
        var p = Project();
        // These two edits leave the power link and the shipment referring to buildings prune
        // treats as absent, while the one expedition must survive.
        Plan(p, 1)["utilities"]!.AsArray().RemoveAt(1);
        p["shipments"]![0]!["to"]!["sourceId"] = "wh";
        var pruned = Engine.Call("prune", p);
        Assert.Empty(pruned["powerLinks"]!.AsArray());
        Assert.Empty(pruned["shipments"]!.AsArray());
        Assert.Single(pruned["expeditions"]!.AsArray());
    }

    [Fact]
    public void RowComputesMachinesAndRates()
    {
        // The row is cloned because a JsonNode can belong to only one parent; "extra" is passed
        // beside it.
        var row = Engine.Call("row", new JsonObject { ["row"] = Plan(Project(), 0)["rows"]![0]!.DeepClone(), ["extra"] = 1 });
        Assert.Equal(3, (double)row["installedMachines"]!);
        Assert.Equal(60, (double)row["inputs"]![0]!["rate"]!);
        Assert.Equal(12, (double)row["materials"]!["Plate"]!);
    }

    [Fact]
    public void RouteIsAddedAndClaimsAPadRow()
    {
        // Nodes are written as "kind:id" text plus a unit number; this route takes Plate from the
        // pad to the warehouse.
        var route = JsonNode.Parse("""{"id": "r9", "itemId": "Plate", "from": {"node": "source:pad", "unit": 1}, "to": {"node": "source:wh", "unit": 1}}""");
        var p = Engine.Call("route", Request(Parsed(), ("route", route)));
        Assert.Equal("r9", (string)Plan(p, 0)["logistics"]!["routes"]!.AsArray().Last()!["id"]!);
        Assert.Equal("input", (string)Find(Find(Plan(p, 0)["sources"], "pad")["shuttleSlots"], "Plate", "itemId")["direction"]!);
    }

    [Fact]
    public void MachineSwapMovesItsRoutesToTheNewRow()
    {
        var choice = JsonNode.Parse("""{"recipeId": "102", "buildingId": "B_Assembler", "outputId": "Plate"}""");
        // Moves unit 2 of row "ingot" to recipe 102 in B_Assembler. The old row is left with value
        // 15, and a new second row is created. Route r2, which fed that unit, now targets
        // "recipe:" plus the new row's id.
        var p = Engine.Call("machine", Request(Parsed(), ("rowId", "ingot"), ("unit", 2), ("choice", choice)));
        var rows = Plan(p, 0)["rows"]!.AsArray();
        Assert.Equal(15, (double)rows[0]!["value"]!);
        Assert.Equal("recipe:" + (string)rows[1]!["id"]!, (string)Find(Plan(p, 0)["logistics"]!["routes"], "r2")["to"]!["node"]!);
    }

    [Fact]
    public void DuplicateBaseCopiesItsExpeditionsAndBecomesActive()
    {
        // The copy is appended as the third base and becomes active. It is named with " copy", and
        // its cloned expedition follows the original.
        var p = Engine.Call("duplicateBase", Request(Parsed(), ("id", "b")));
        var copy = p["bases"]![2]!;
        Assert.Equal((string)copy["id"]!, (string)p["activeBaseId"]!);
        Assert.Equal("Beta copy", (string)copy["plan"]!["name"]!);
        Assert.Equal((string)copy["id"]!, (string)p["expeditions"]![1]!["baseId"]!);
    }

    [Fact]
    public void DuplicateCardCopiesAGeneratorAndALabel()
    {
        // Card ids join the card kind, owner id, "machine" and a unit number; the copy is placed
        // at the given position.
        var p = Engine.Call("duplicateCard", Request(Parsed(), ("id", "utility:gen:machine:1"), ("position", new JsonObject { ["x"] = 10, ["y"] = 10 })));
        Assert.Equal(2, Plan(p, 0)["utilities"]!.AsArray().Count(u => (string)u!["buildingId"]! == "B_Generator"));

        // Chained on the previous result. The label copy must keep two members, and its first port
        // must name the first copied member rather than an original card.
        p = Engine.Call("duplicateCard", Request(p, ("id", "label:smelting"), ("position", new JsonObject { ["x"] = 500, ["y"] = 500 })));
        var copy = Find(Plan(p, 0)["labels"], "Smelting copy", "name");
        Assert.Equal(2, copy["members"]!.AsArray().Count);
        Assert.Equal((string)copy["members"]![0]!, (string)copy["ports"]![0]!["nodeId"]!);
    }

    [Fact]
    public void DeleteCardShrinksTheRowAndRenumbersRoutes()
    {
        // Removing machine 1 switches the row to "machines" mode with one machine, drops routes r1
        // and r3, and renumbers r2 onto unit 1.
        var p = Engine.Call("deleteCard", Request(Parsed(), ("id", "recipe:ingot:machine:1")));
        var plan = Plan(p, 0);
        Assert.Equal("machines", (string)plan["rows"]![0]!["mode"]!);
        Assert.Equal(1, (double)plan["rows"]![0]!["value"]!);
        Assert.DoesNotContain(plan["logistics"]!["routes"]!.AsArray(), r => (string)r!["id"]! is "r1" or "r3");
        Assert.Equal(1, (int)Find(plan["logistics"]!["routes"], "r2")["to"]!["unit"]!);
    }

    [Fact]
    public void DeleteGroupRemovesTheLabelAndItsCards()
    {
        // Deleting group "smelting" removes the label and every row in it, leaving only "plate".
        var plan = Plan(Engine.Call("deleteGroup", Request(Parsed(), ("id", "smelting"))), 0);
        Assert.Empty(plan["labels"]!.AsArray());
        Assert.Equal(["plate"], plan["rows"]!.AsArray().Select(r => (string)r!["id"]!));
    }

    [Fact]
    public void RecordExpeditionUnloadsItsCargo()
    {
        // Recording "trip" unloads 400 Ore into the second base's warehouse and sets
        // arrivalMinutes to 30.
        var p = Engine.Call("recordExpedition", Request(Parsed(), ("id", "trip")));
        Assert.Equal(400, (double)Find(Find(Plan(p, 1)["sources"], "wh")["inventory"], "Ore", "itemId")["quantity"]!);
        Assert.Equal(30, (double)p["expeditions"]![0]!["arrivalMinutes"]!);
    }

    [Fact]
    public void SavedProjectReadsBack()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var p = Parsed();
        PlannerStore.Write(path, p);
        // The read project is parsed again before DeepEquals, so writing and reading must not
        // change a parsed project.
        Assert.True(JsonNode.DeepEquals(p, Engine.Call("parse", PlannerStore.Read(path))));
        File.Delete(path);
    }

    [Theory]
    [InlineData("row", "Unknown recipe or output: 101")]
    [InlineData("route", "Drone route refers to a missing building.")]
    [InlineData("command", "Each command building can be selected once.")]
    public void HarmlessMistakesAreRefused(string mistake, string message)
    {
        // Each case edits the raw fixture, so parse itself must refuse it.
        var p = Project();
        var plan = Plan(p, 0);
        switch (mistake)
        {
            // Row 0 asks for Ore from recipe 101, which the message reports as an unknown recipe
            // or output.
            case "row": plan["rows"]![0]!["outputId"] = "Ore"; break;
            case "route": plan["logistics"]!["routes"]![0]!["to"]!["node"] = "recipe:missing"; break;
            // A second B_Command utility in the same plan breaks the once-only rule.
            case "command": plan["utilities"]!.AsArray().Add(JsonNode.Parse("""{"id": "cmd2", "buildingId": "B_Command"}""")); break;
        }
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Engine.Call("parse", p)).Message);
    }

    [Fact]
    public void OneOffExpeditionIsRecordedOnce()
    {
        var p = Parsed();
        // In "once" mode recording removes the expedition, so recording it again is refused.
        p["expeditions"]![0]!["mode"] = "once";
        p = Engine.Call("recordExpedition", Request(p, ("id", "trip")));
        Assert.Empty(p["expeditions"]!.AsArray());
        Assert.Equal("This expedition return has already been recorded or removed.",
            Assert.Throws<InvalidDataException>(() => Engine.Call("recordExpedition", Request(p, ("id", "trip")))).Message);
    }
}
