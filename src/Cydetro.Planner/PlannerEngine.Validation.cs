/*
 * Validates a plan JSON object against the loaded catalog and normalizes it in place as it goes.
 * Failed checks go through Require with a user-facing message. The object is also modified:
 * missing stock rows are added, utility and label defaults are filled, disabled drone routes are
 * dropped, and dataVersion is replaced with the dataset's value. The helper methods below look up
 * sources across bases, total power transfer, list the filled shuttle slots and check shuttle and
 * expedition routes.
 */
using System.Text.Json.Nodes;
using Cydetro.Catalog;
namespace Cydetro.Planner;
public sealed partial class PlannerEngine : IDisposable
{
    private void ValidatePlan(JsonObject p)
    {
        Require(GetNumberOr(p, "version", 0) == 1, "Unsupported plan version.");
        Text(p, "name", 120); Text(p, "dataVersion", 200); Number(p, "extraCycleSeconds", 0, 3600, false);
        // Rows must be present, though the list may be empty, while sources and utilities may be
        // absent; IDs must be unique within each list.
        foreach (var c in new[] { "rows", "sources", "utilities" }) { ArrayLimit(p, c, 1000, 0, c != "rows"); Unique(ToObjectList(p[c]).Select(o => GetString(o, "id")), $"Duplicate {c} IDs."); }
        ArrayLimit(p, "labels", 200, 0, true);
        foreach (var r in ToObjectList(p["rows"]))
        {
            // The value must be positive. The final flag is set only when the row is in machines
            // mode.
            Text(r, "id", 200); Choice(r, "mode", "machines", "target"); Number(r, "value", double.Epsilon, 1000000000, GetString(r, "mode") == "machines");
            // The recipe must exist and one of its outputs must match the row. This also binds
            // rec, which the building check on the next line uses.
            Require(recipes.TryGetValue(GetString(r, "recipeId"), out var rec) && ToObjectList(rec["outputs"]).Any(new OutputBuildingFilter { Recipe = r }.ProducesOutput), "Unknown recipe or output: " + GetString(r, "recipeId"));
            // An empty buildingId skips the compatibility check.
            Require(GetString(r, "buildingId") == "" || Compatible(rec).Any(b => GetString(b, "id") == GetString(r, "buildingId")), "Incompatible building for " + GetString(r, "recipeId"));
        }
        foreach (var e in ToObjectList(p["sources"]))
        {
            Text(e, "id", 200); Text(e, "name", 120); Choice(e, "kind", "warehouse", "expedition", "cistern", "plasma", "shuttle", "deposit");
            if (GetString(e, "kind") == "deposit") { Number(e, "count", 1, 10000, true); Require(deposits.ContainsKey(GetString(e, "depositId")), "Unknown deposit."); }
            else
            {
                // Each item that a drone route or a shuttle slot brings to a warehouse or shuttle
                // gets a zero-quantity inventory row, so the stock checks below see it. These
                // routes are read before disabled ones are removed further down.
                if (GetString(e, "kind") == "warehouse" || GetString(e, "kind") == "shuttle")
                    foreach (var id in ToObjectList(p["logistics"]?["routes"]).Where(new SourceNodeFilter { Source = e }.ConnectsSource).Select(r => GetString(r, "itemId")).Concat(ToObjectList(e["shuttleSlots"]).Select(r => GetString(r, "itemId"))).Distinct())
                        if (items.ContainsKey(id) && !ToObjectList(e["inventory"]).Any(i => GetString(i, "itemId") == id)) Arr(e, "inventory").Add(BuildObject("itemId", id, "quantity", 0));
                // Warehouses and shuttles may have empty inventories. Every other kind needs at
                // least one row.
                ArrayLimit(e, "inventory", 100, GetString(e, "kind") == "warehouse" || GetString(e, "kind") == "shuttle" ? 0 : 1); Unique(ToObjectList(e["inventory"]).Select(i => GetString(i, "itemId")), "Duplicate stock item.");
                // The stock item's fluidKind must suit the container: cisterns hold fluid, plasma
                // stores hold plasma and shuttles hold solids. Warehouses and expeditions accept
                // any kind.
                foreach (var i in ToObjectList(e["inventory"])) { Require(items.ContainsKey(GetString(i, "itemId")), "Unknown stock item."); Number(i, "quantity", 0, 1000000000, false); var k = GetString(items[GetString(i, "itemId")], "fluidKind"); Require(GetString(e, "kind") switch { "cistern" => k == "fluid", "plasma" => k == "plasma", "shuttle" => k == "solid", _ => true }, "Choose compatible stock."); }
                // Cisterns, plasma stores and shuttles have fixed capacities of 4000, 2000 and
                // 1000. Warehouses get null, so any positive capacity passes. The 1e-8 margin
                // absorbs floating-point rounding when summing volumes.
                if (GetString(e, "kind") != "expedition") { Number(e, "capacityVolume", double.Epsilon, 1000000000, false); Require(GetString(e, "kind") switch { "cistern" => (double?)4000, "plasma" => 2000, "shuttle" => 1000, _ => null } is not double c || GetNumberOr(e, "capacityVolume") == c, "Invalid storage capacity."); Require(GetNumberOr(Volume(e["inventory"]), "known") <= GetNumberOr(e, "capacityVolume") + 1e-8, "Stored cargo exceeds capacity."); }
                // When present, shuttle slots must number exactly four. A slot with an empty
                // itemId is allowed.
                if (e["shuttleSlots"] is not null) { ArrayLimit(e, "shuttleSlots", 4, 4); foreach (var r in ToObjectList(e["shuttleSlots"])) { Choice(r, "direction", "input", "output"); Require(GetString(r, "itemId") == "" || Solid(GetString(r, "itemId")), "Shuttle rows require solid cargo."); } }
            }
        }
        foreach (var u in ToObjectList(p["utilities"]))
        {
            Text(u, "id", 200); Require(Utilities().Any(b => GetString(b, "id") == GetString(u, "buildingId")), "Unknown infrastructure building.");
            // Defaults are written before the range checks, so a utility missing these fields
            // passes with 100, 100 and 0.
            u["availability"] ??= 100; u["charge"] ??= 100; u["transfer"] ??= 0;
            Number(u, "availability", 0, 100, false); Number(u, "charge", 0, 100, false); Number(u, "transfer", -200, 200, false);
            if (u["fuelPerMinute"] is not null) Number(u, "fuelPerMinute", double.Epsilon, 1000000000, false);
            // The fuel must pass Fuel(u) and be either a solid item or one of the two named
            // fluids.
            if (GetString(u, "fuelItemId") != "") Require(Fuel(u) && (Solid(GetString(u, "fuelItemId")) || GetString(u, "fuelItemId") is "Ethanol" or "XenicOil"), "Unsupported fuel.");
        }
        // Only enabled command buildings count toward the one-per-building rule; a disabled
        // duplicate is allowed.
        Unique(ToObjectList(p["utilities"]).Where(u => GetString(u, "enabled") != "False" && IsCommandBuilding(u)).Select(u => GetString(u, "buildingId")), "Each command building can be selected once.");
        var labels = ToObjectList(p["labels"]); Unique(labels.Select(l => GetString(l, "id")), "Duplicate label IDs.");
        // Members from all labels are pooled before the uniqueness check, so the same card listed
        // under two labels fails. A member containing ":label:" is rejected, so labels cannot
        // nest.
        var labelMembers = labels.SelectMany(l => (l["members"] as JsonArray)?.Select(m => GetString(m, null)) ?? Enumerable.Empty<string>()).ToList(); Unique(labelMembers, "A card can belong to only one label."); Require(!labelMembers.Any(m => m.Contains(":label:")), "Labels cannot contain labels.");
        foreach (var l in labels)
        {
            // Width must be at least 360 and height at least 240. Collapsed defaults to true.
            Text(l, "id", 200); Text(l, "name", 120); Number(l, "width", 360, 10000, false); Number(l, "height", 240, 10000, false); l["collapsed"] ??= true;
            // Within one label, both port IDs and the nodes they expose must be unique.
            var members = l["members"] as JsonArray; Require(members is not null && members.Count <= 1000, "Invalid label members."); ArrayLimit(l, "ports", 200); Unique(ToObjectList(l["ports"]).Select(p => GetString(p, "id")), "Duplicate label ports."); Unique(ToObjectList(l["ports"]).Select(p => GetString(p, "nodeId")), "Port already exposed.");
            foreach (var port in ToObjectList(l["ports"]))
            {
                Text(port, "id", 200); Text(port, "name", 80); Choice(port, "side", "in", "out");
                // Each port must point at a node that is a member of this label and must carry a
                // known item. members was required non-null above.
                Require(members!.Any(new LabelPort { port = port }.MatchesNodeId) && items.ContainsKey(GetString(port, "itemId")), "Invalid label port.");
            }
        }
        if (p["positions"] is JsonObject positions) foreach (var x in positions) { Require(x.Value is JsonObject, "Invalid position."); Number((JsonObject)x.Value!, "x", double.MinValue, double.MaxValue, false); Number((JsonObject)x.Value!, "y", double.MinValue, double.MaxValue, false); }
        // Each card name must be non-blank and at most 120 characters.
        if (p["cardNames"] is JsonObject names) foreach (var x in names) Require(!string.IsNullOrWhiteSpace(GetString(x.Value, null)) && GetString(x.Value, null).Length <= 120, "Invalid card name.");
        if (p["logistics"] is JsonObject logistics)
        {
            // A missing pointUsage becomes "outgoing" before the choice check.
            ArrayLimit(logistics, "dispatchers", 1000); ArrayLimit(logistics, "routes", 10000); logistics["pointUsage"] ??= "outgoing"; Choice(logistics, "pointUsage", "outgoing", "combined");
            Unique(ToObjectList(logistics["dispatchers"]).Select(d => GetString(d, "id")), "Duplicate dispatcher IDs."); Unique(ToObjectList(logistics["routes"]).Select(r => GetString(r, "id")), "Duplicate route IDs.");
            foreach (var d in ToObjectList(logistics["dispatchers"])) { Text(d, "id", 200); Text(d, "name", 120); }
            // Route IDs were checked for uniqueness before this filter, so disabled routes still
            // count there. After it, they are removed from the plan entirely.
            logistics["routes"] = ToJsonArray(ToObjectList(logistics["routes"]).Where(r => GetString(r, "enabled") != "False"));
            var endpoints = LogisticsNodes(p).Select(n => GetString(n, "id")).ToHashSet(); var pairs = new HashSet<string>();
            foreach (var r in ToObjectList(logistics["routes"]))
            {
                Text(r, "id", 200);
                foreach (var side in new[] { "from", "to" }) { Require(r[side] is JsonObject, "Invalid route endpoint."); var e = (JsonObject)r[side]!; Number(e, "unit", 1, 1000000000, true); Require(endpoints.Contains(GetString(e, "node")), "Drone route refers to a missing building."); }
                // Route identity is the key from|to|item. For example, A to B carrying Iron gives
                // "A|B|Iron". The reverse route B to A is a different key and is allowed.
                Require(Solid(GetString(r, "itemId")), "Drone routes require solid items."); Require(NodeId(r["from"]) != NodeId(r["to"]), "A route needs two buildings."); Require(pairs.Add(NodeId(r["from"]) + "|" + NodeId(r["to"]) + "|" + GetString(r, "itemId")), "Route already exists.");
            }
            // Each limit entry must be between 0 and 10000.
            if (logistics["limits"] is JsonObject limits) foreach (var x in limits) Number(limits, x.Key, 0, 10000, true);
        }
        // The saved dataVersion is overwritten with the dataset's value after the text check on
        // the incoming one.
        p["dataVersion"] = ToNode(dataset["meta"]?["dataVersion"]);
    }
    /// <summary>
    /// Finds the base whose id matches baseId, then the source in that base's plan whose id matches
    /// sourceId.
    /// </summary>
    private JsonObject? SourceAt(JsonObject p, JsonNode? e) => ToObjectList(p["bases"]).FirstOrDefault(b => GetString(b, "id") == GetString(e, "baseId"))?["plan"]?["sources"] is var sources ? ToObjectList(sources).FirstOrDefault(s => GetString(s, "id") == GetString(e, "sourceId")) : null;
    /// <summary>
    /// Sums the catalog powerTransfer of each utility's building. Disabled utilities are not
    /// filtered out.
    /// </summary>
    private double Transmitter(JsonObject p) => ToObjectList(p["utilities"]).Sum(u => GetNumberOr(buildings.GetValueOrDefault(GetString(u, "buildingId")), "powerTransfer"));
    /// <summary>
    /// The slot index is taken before empty slots are filtered out, so ports keep their physical
    /// positions. For example, slots [empty, Iron, empty, Copper] give ports at slots 1 and 3.
    /// </summary>
    private List<JsonObject> ShuttlePorts(JsonObject p) => ToObjectList(p["sources"]).Where(s => GetString(s, "kind") == "shuttle").SelectMany(s => ToObjectList(s["shuttleSlots"]).Select((r, i) => BuildObject("sourceId", GetString(s, "id"), "slot", i, "itemId", GetString(r, "itemId"), "direction", GetString(r, "direction"), "name", GetString(s, "name"))).Where(r => GetString(r, "itemId") != "")).ToList();
    private bool ShuttleValid(JsonObject p, JsonObject r)
    {
        // One access context is passed by reference to both slot lookups.
        var access = new AccessContext { Planner = this, Project = p };
        var f = ShuttleSlotAt(r["from"], ref access); var t = ShuttleSlotAt(r["to"], ref access); var cargo = ToObjectList(r["cargo"]);
        // The route must run from a filled output slot to an input slot for the same item on a
        // different base. It needs exactly one cargo row of that item, no return cargo, capacity
        // 500 and one shuttle. Storage times quantity must fit in 500: with storage 2, quantity
        // 250 gives 500 and passes, while 251 fails. An item with no storage value counts as
        // infinite and fails.
        return GetString(f, "itemId") != "" && GetString(f, "direction") == "output" && GetString(t, "direction") == "input" && GetString(f, "itemId") == GetString(t, "itemId") && GetString(r["from"], "baseId") != GetString(r["to"], "baseId") && cargo.Count == 1 && ToObjectList(r["returnCargo"]).Count == 0 && GetString(cargo[0], "itemId") == GetString(f, "itemId") && GetNumberOr(r, "capacity") == 500 && GetNumberOr(r, "shuttles") == 1 && (GetNumber(items.GetValueOrDefault(GetString(f, "itemId")), "storage") ?? double.PositiveInfinity) * GetNumberOr(cargo[0], "quantity") <= 500 + 1e-8;
    }
    /// <summary>
    /// The destinationId is looked up as a source in the target base. It must be a warehouse with
    /// expeditionInput set.
    /// </summary>
    private bool ExpeditionValid(JsonObject p, JsonObject e) { var source = SourceAt(p, BuildObject("baseId", GetString(e, "baseId"), "sourceId", GetString(e, "destinationId"))); return GetString(source, "kind") == "warehouse" && GetBool(source, "expeditionInput"); }
}
