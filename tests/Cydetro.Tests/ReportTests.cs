/*
 * Checks the calculations. Call("report") works on a whole project. CheckDomain takes a
 * calculation name and a JsonArray of arguments: a row, a plan, or a plan followed by an empty
 * object. ParsedPlan parses the fixture and clones its first plan so a test can edit it and put it
 * into a new array. The expected numbers hold only for this fixture; the precision arguments
 * absorb rounding of values such as thirds.
 */
using System.Text.Json.Nodes;
using static Cydetro.Tests.Fixture;

namespace Cydetro.Tests;

public class ReportTests
{
    /// <summary>
    /// DeepClone is needed because the plan still belongs to the parsed project, and a JsonNode
    /// cannot be added to a second parent.
    /// </summary>
    static JsonObject ParsedPlan() => (JsonObject)Plan(Engine.Call("parse", Project()), 0).DeepClone();

    /// <summary>
    /// The plan goes first; the second argument is always an empty object here.
    /// </summary>
    static JsonObject RouteFlow(JsonObject plan) => Engine.CheckDomain("calculateRouteFlow", new JsonArray(plan, new JsonObject()));

    [Fact]
    public void ReportSolvesTheNetwork()
    {
        var report = Engine.Call("report", Project());
        var network = report["network"]!;
        // Every route of the first base must carry a current flow above zero.
        Assert.All(report["bases"]![0]!["routes"]!.AsArray(), r => Assert.True((double)r!["flow"]!["current"]! > 0));
        var store = Find(network["storage"], "Store", "name");
        // The third argument compares to six decimal places.
        Assert.Equal(356.25, (double)store["fullMinutes"]!, 6);
        Assert.Equal(75, (double)network["storage"]!.AsArray().First(s => (string)s!["name"]! == "Tank")!["emptyMinutes"]!, 6);
        var leg = network["shipments"]![0]!["legs"]![0]!;
        // The first leg of the first shipment: current 15, max 20, buffer 50.
        Assert.Equal([15, 20, 50], new[] { "current", "max", "buffer" }.Select(k => (double)leg[k]!));
        Assert.Equal(10, (double)network["expeditions"]![0]!["coverage"]![0]!["current"]!);
        Assert.Equal(10, (double)network["power"]!["links"]![0]!["current"]!);
        Assert.Contains("Beta / Tank: storage is full; make room before unloading.", network["warnings"]!.AsArray().Select(w => (string)w!));
        // The plate machine's water comes from the tank, so only missing solid inputs count.
        Assert.Equal(0, (int)Find(report["bases"]![0]!["nodes"], "recipe:plate:machine:1")["missingInputs"]!);
        // The dispatcher in Beta sends ore that nothing brings in; Alpha's is fed from the store.
        Assert.Empty(report["bases"]![0]!["warnings"]!.AsArray());
        Assert.Equal(["Idle dispatcher: no incoming supply route for Ore."], report["bases"]![1]!["warnings"]!.AsArray().Select(w => (string)w!));
    }

    [Fact]
    public void CalculateRowGivesUtilization()
    {
        // Calculates the second row of the second base on its own, cloned so it can join the
        // argument array.
        var row = Engine.CheckDomain("calculateRow", new JsonArray(Plan(Project(), 1)["rows"]![1]!.DeepClone()));
        Assert.Equal(0.75, (double)row["utilization"]!);
    }

    [Fact]
    public void CalculatePlanBalancesItemsAndPower()
    {
        var totals = Engine.CheckDomain("calculatePlan", new JsonArray(ParsedPlan()));
        // Compared to five places, since the net Ingot rate is a repeating decimal.
        Assert.Equal(23.333333, (double)Find(totals["balance"], "Ingot")["net"]!, 5);
        Assert.Equal(500, (double)totals["resources"]!["budget"]!);
        Assert.Equal(13, (double)totals["machines"]!["known"]!);
        // The store's 200 coal feeds the generator at 6 per minute.
        Assert.Equal(33.333333, (double)totals["supplies"]!.AsArray().Single(s => (string)s!["source"]!["id"]! == "wh")!["emptyMinutes"]!, 5);
    }

    [Fact]
    public void CalculateRouteFlowSolvesRoutesAndPorts()
    {
        var flow = RouteFlow(ParsedPlan());
        // Route r4 carries 15, and the plate machine's port is fully used.
        Assert.Equal(15, (double)Find(flow["routes"], "r4")["current"]!);
        Assert.Equal(1, (double)flow["ports"]!["recipe:plate:machine:1"]!["utilization"]!);
        Assert.Equal(50, (double)flow["fuelPower"]!["gen"]!);
    }

    [Fact]
    public void UnknownCheckIsRefused()
        => Assert.Equal("Unknown check operation.", Assert.Throws<InvalidDataException>(() => Engine.CheckDomain("calculateAll", new JsonArray(new JsonObject()))).Message);

    [Fact]
    public void RouteIntoAPadWithoutThatRowCarriesNothing()
    {
        var plan = ParsedPlan();
        // Adds route r8, which sends Plate into the pad.
        plan["logistics"]!["routes"]!.AsArray().Add(JsonNode.Parse("""{"id": "r8", "itemId": "Plate", "from": {"node": "recipe:plate", "unit": 1}, "to": {"node": "source:pad", "unit": 1}}"""));
        var flow = RouteFlow(plan);
        // Both current and max are zero, not missing, and r4 keeps its 15.
        Assert.Equal([0, 0], new[] { "current", "max" }.Select(k => (double)Find(flow["routes"], "r8")[k]!));
        Assert.Equal(15, (double)Find(flow["routes"], "r4")["current"]!);
    }

    [Fact]
    public void RouteCycleIsReportedUnknown()
    {
        var plan = ParsedPlan();
        plan["sources"]!.AsArray().Add(JsonNode.Parse("""{"id": "wh2", "name": "Spare", "kind": "warehouse", "capacityVolume": 2000, "inventory": [{"itemId": "Coal", "quantity": 10}]}"""));
        // c1 and c2 send Coal from wh to wh2 and back, forming a cycle.
        foreach (var (id, from, to) in new[] { ("c1", "source:wh", "source:wh2"), ("c2", "source:wh2", "source:wh") })
            plan["logistics"]!["routes"]!.AsArray().Add(new JsonObject { ["id"] = id, ["itemId"] = "Coal", ["from"] = new JsonObject { ["node"] = from, ["unit"] = 1 }, ["to"] = new JsonObject { ["node"] = to, ["unit"] = 1 } });
        var flow = RouteFlow(plan);
        // A cyclic route's current rate is null rather than zero, and the warning says it is shown
        // as "?".
        Assert.Null(Find(flow["routes"], "c1")["current"]);
        Assert.EndsWith("have cyclic, unknown or unresolved flow. Current rates are shown as ?.", (string)flow["warnings"]![0]!);
    }
}
