/*
 * Turns a plan into a logistics graph and checks the plan's stored drone routes against it.
 * LogisticsNodes makes one node per production row, source, dispatcher and fuel-using utility,
 * with the items each accepts and a route limit. Logistics clones the routes and flags the invalid
 * ones. It then tallies route usage per node and per unit against the limits and collects the
 * problems as warning strings. Individuals takes the report that Logistics returns and splits each
 * node into one object per machine unit. Active picks the plan of the active base.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydetro.Planner;

public sealed partial class PlannerEngine : IDisposable
{
    /// <summary>
    /// Node ids carry a kind prefix ("recipe:", "source:", "dispatcher:", "utility:"), and routes
    /// point at nodes by that id. Setting inputs or outputs to null means the side takes any item
    /// (see Allows).
    /// </summary>
    private List<JsonObject> LogisticsNodes(JsonObject p)
    {
        var limits = p["logistics"]?["limits"];
        // An output with no rate is kept, but one whose rate is zero or negative is dropped.
        // Recipe nodes default to a limit of 1 per item and direction, and their count comes from
        // installedMachines.
        var nodes = ToObjectList(p["rows"]).Select(row => { var normal = Row(row, GetNumberOr(p, "extraCycleSeconds", 0)); return BuildObject("id", "recipe:" + GetString(row, "id"), "title", RecipeName((JsonObject)normal["recipe"]!), "building", GetString(normal["building"], "name") is { Length: > 0 } bn ? bn : "Unknown building", "count", normal["installedMachines"], "limit", 1, "customLimit", false, "perItem", true, "kind", "recipe", "outputs", ToObjectList(normal["outputs"]).Where(o => o["rate"] == null || GetNumberOr(o, "rate") > 0).Select(o => GetString(o, "id")).ToArray(), "inputs", ToObjectList(normal["inputs"]).Select(o => GetString(o, "id")).ToArray()); }).ToList();
        foreach (var source in ToObjectList(p["sources"]))
        {
            var shared = SourceInfrastructure(source); var kind = GetString(source, "kind");
            string[]? outputs, inputs;
            if (kind == "shuttle" && source["shuttleSlots"] != null)
            {
                var slots = ToObjectList(source["shuttleSlots"]);
                // Node outputs come from slots marked "input", and node inputs from slots marked
                // "output". If any slot has an empty itemId, both sides become null, so the
                // shuttle takes any item.
                outputs = slots.Any(r => GetString(r, "itemId") == "") ? null : slots.Where(r => GetString(r, "direction") == "input" && GetString(r, "itemId") != "").Select(r => GetString(r, "itemId")).ToArray();
                inputs = slots.Any(r => GetString(r, "itemId") == "") ? null : slots.Where(r => GetString(r, "direction") == "output" && GetString(r, "itemId") != "").Select(r => GetString(r, "itemId")).ToArray();
            }
            else
            {
                // Warehouses, and shuttles without slot data, take any item. A deposit outputs
                // only its deposit item. Other kinds output inventory items with a positive
                // quantity, but a cistern lists all of its inventory items. None of these have
                // inputs.
                outputs = kind is "warehouse" or "shuttle" ? null : kind == "deposit" ? new[] { GetString(deposits[GetString(source, "depositId")], "depositItem") } : ToObjectList(source["inventory"]).Where(i => kind == "cistern" || GetNumberOr(i, "quantity") > 0).Select(i => GetString(i, "itemId")).ToArray();
                inputs = kind is "warehouse" or "shuttle" ? null : Array.Empty<string>();
            }
            // With no infrastructure the count falls back to 1. Cistern and plasma sources get
            // limit 0. Other sources take droneRoutes from their building, which may be null, and
            // a null limit counts as unknown.
            nodes.Add(BuildObject("id", "source:" + GetString(source, "id"), "title", GetString(source, "name"), "building", shared == null ? "Delivered cargo handoff" : GetString(shared["building"], "name"), "count", GetNumber(shared, "count") ?? 1, "limit", kind is "cistern" or "plasma" ? 0 : GetNumber(shared?["building"], "droneRoutes"), "customLimit", false, "perItem", false, "kind", "source", "outputs", outputs, "inputs", inputs));
        }
        // The dispatcher limit is B_Organiser's droneRoutes, or null when that building is absent.
        foreach (var d in ToObjectList(p["logistics"]?["dispatchers"])) nodes.Add(BuildObject("id", "dispatcher:" + GetString(d, "id"), "title", GetString(d, "name"), "building", "Drone Dispatcher", "count", 1, "limit", GetNumber(buildings.GetValueOrDefault("B_Organiser"), "droneRoutes"), "customLimit", false, "perItem", false, "kind", "dispatcher", "inputs", null, "outputs", null));
        foreach (var u in ToObjectList(p["utilities"]).Where(Fuel)) { var b = buildings[GetString(u, "buildingId")]; nodes.Add(BuildObject("id", "utility:" + GetString(u, "id"), "title", GetString(b, "name"), "building", GetString(b, "name"), "count", 1, "limit", b["droneRoutes"], "customLimit", false, "perItem", false, "kind", "utility", "inputs", GetString(u, "fuelItemId") == "" ? Array.Empty<string>() : new[] { GetString(u, "fuelItemId") }, "outputs", Array.Empty<string>())); }
        // Overrides from logistics.limits are applied after every node exists, so any kind of node
        // can have its limit replaced.
        foreach (var n in nodes) if (limits?[GetString(n, "id")] is { } limit) { n["limit"] = ToNode(limit); n["customLimit"] = true; }
        return nodes;
    }
    /// <summary>
    /// A null side takes any item. Otherwise the item must appear in the array, and any other
    /// non-null value rejects it.
    /// </summary>
    private bool Allows(JsonObject n, string side, string item) => n[side] == null || n[side] is JsonArray a && a.Any(i => GetString(i) == item);
    private bool RouteCompatible(JsonObject from, JsonObject to, string item) => Solid(item) && Allows(from, "outputs", item) && Allows(to, "inputs", item);
    private JsonObject Logistics(JsonObject p)
    {
        var nodes = LogisticsNodes(p);
        var errors = new List<string>();
        // Routes are cloned so that the invalid flags written below land on copies and not on the
        // plan.
        var routes = ToObjectList(p["logistics"]?["routes"]).Select(CloneObject).ToList();
        var routeSet = new RouteSet { Plan = p, routes = routes };
        foreach (var r in routes)
        {
            var f = nodes.FirstOrDefault(n => GetString(n, "id") == GetString(r["from"], "node"));
            var t = nodes.FirstOrDefault(n => GetString(n, "id") == GetString(r["to"], "node"));
            // A unit beyond the node's count is invalid: with count 3, unit 4 fails. A null count
            // makes the lifted comparison false, so it never invalidates a route.
            bool invalid = f == null || t == null || GetNumber(f, "count") < GetNumberOr(r["from"], "unit") || GetNumber(t, "count") < GetNumberOr(r["to"], "unit") || !RouteCompatible(f, t, GetString(r, "itemId")) || !routeSet.CanShuttle(GetString(r["from"], "node"), GetString(r, "itemId"), "input") || !routeSet.CanShuttle(GetString(r["to"], "node"), GetString(r, "itemId"), "output");
            r["invalid"] = invalid; if (invalid) errors.Add($"Route for {Name(GetString(r, "itemId"))} has a missing building instance or incompatible item. Edit or remove it.");
        }
        foreach (var n in nodes)
        {
            // perUnit counts logistics points per unit. perItem counts connections per unit, item
            // and direction.
            var perUnit = new Dictionary<string, int>(); var perItem = new Dictionary<string, int>();
            foreach (var r in routes)
            {
                if (!Solid(GetString(r, "itemId"))) continue;
                // Outgoing routes always count against the source unit. Incoming routes count only
                // for per-item nodes or when pointUsage is "combined". Invalid routes still count,
                // but routes whose item is not Solid are skipped.
                if (GetString(r["from"], "node") == GetString(n, "id")) Inc(perUnit, GetNumberOr(r["from"], "unit").ToString());
                if (GetBool(n, "perItem") || GetString(p["logistics"], "pointUsage") == "combined") if (GetString(r["to"], "node") == GetString(n, "id")) Inc(perUnit, GetNumberOr(r["to"], "unit").ToString());
                // The key is a compact JSON array [unit, item, direction], and the warning below
                // parses it back.
                if (GetBool(n, "perItem")) foreach (var side in new[] { "from", "to" }) if (GetString(r[side], "node") == GetString(n, "id")) Inc(perItem, JsonSerializer.Serialize(new JsonNode[] { GetNumberOr(r[side], "unit"), GetString(r, "itemId"), side == "from" ? "output" : "input" }, new JsonSerializerOptions { WriteIndented = false }));
            }
            // Per-unit keys get a "#" prefix so the warning reads as "#2".
            var portUsage = GetBool(n, "perItem") ? perItem : perUnit.ToDictionary(k => "#" + k.Key, k => k.Value);
            // A node with a null limit is never over. Example: recipe limit 1, and unit 2 sends
            // iron on two routes, so key [2,"iron","output"] has value 2 > 1 and a warning is
            // raised.
            var over = portUsage.Where(k => GetNumber(n, "limit") != null && k.Value > GetNumberOr(n, "limit")).ToList();
            foreach (var x in over) errors.Add($"{GetString(n, "title")} {(GetBool(n, "perItem") ? "#" + (GetNumber(JsonNode.Parse(x.Key)![0])) + " " + Name(GetString(JsonNode.Parse(x.Key)![1])) + " " + GetString(JsonNode.Parse(x.Key)![2]) : x.Key)}: {x.Value} routes exceed {GetNumberOr(n, "limit")} {(GetBool(n, "perItem") ? "connections per item and direction" : "logistics points")}.");
            var solid = (n["inputs"] as JsonArray ?? new JsonArray()).Select(i => GetString(i)).Where(Solid).ToHashSet();
            // Only valid routes count. Duplicate unit and item pairs collapse, so two routes
            // feeding the same input of one unit fill it once.
            var filledInputs = routes.Where(r => !GetBool(r, "invalid") && GetString(r["to"], "node") == GetString(n, "id") && solid.Contains(GetString(r, "itemId"))).Select(r => GetNumberOr(r["to"], "unit") + "|" + GetString(r, "itemId")).Distinct().Count();
            // Missing inputs are count times the number of solid inputs, minus the filled ones,
            // with a floor of 0. For example, 3 machines × 2 inputs = 6, and 4 filled leaves 2.
            // Peak is 0 when nothing is used.
            n["perUnit"] = ToNode(perUnit); n["peak"] = portUsage.Values.DefaultIfEmpty(0).Max(); n["used"] = perUnit.Values.Sum(); n["over"] = over.Count > 0; n["missingInputs"] = GetBool(n, "perItem") && n["count"] != null ? Math.Max(0, GetNumberOr(n, "count") * solid.Count - filledInputs) : null;
        }
        // Each valid route leaving a dispatcher gets its own visited set, so one reachability walk
        // leaves no marks that affect another.
        foreach (var r in routes.Where(r => GetString(r["from"], "node").StartsWith("dispatcher:") && !GetBool(r, "invalid")))
        {
            var visited = new HashSet<string>();
            var start = new RouteStart { Route = r, RouteSet = routeSet };
            var check = new ReachabilityCheck { visited = visited, Start = start };
            if (!check.Reaches(GetString(r["from"], "node"))) errors.Add($"{GetString(nodes.First(start.MatchesStartNode), "title")}: no incoming supply route for {Name(GetString(r, "itemId"))}.");
        }
        // The same warning can arise from several routes, so the warnings are deduplicated.
        // unknownLimits counts the nodes whose limit is null.
        return BuildObject("nodes", ToJsonArray(nodes), "routes", ToJsonArray(routes), "warnings", errors.Distinct(), "unknownLimits", nodes.Count(n => n["limit"] == null));
        // A missing key starts at 0.
        static void Inc(Dictionary<string, int> dictionary, string key) => dictionary[key] = dictionary.GetValueOrDefault(key) + 1;
    }
    private List<JsonObject> Individuals(JsonObject report)
    {
        var nodes = ToObjectList(report["nodes"]); var routes = ToObjectList(report["routes"]);
        // A node with a null count counts as one unit.
        var total = nodes.Sum(n => GetNumber(n, "count") ?? 1);
        // Both caps must hold: at most 1000 units, and units plus twice the route count at most
        // 21000.
        Require(total <= 1000 && total + routes.Count * 2 <= 21000, "This plan has more than 1,000 machine nodes. Use the Production table to reduce the displayed plan.");
        var w = new List<JsonObject>();
        foreach (var g in nodes)
        {
            var units = Enumerable.Range(1, (int)(GetNumber(g, "count") ?? 1)).ToList();
            // Unit numbers that routes use beyond the node's count are appended, so those routes
            // still get a machine, which is flagged invalidInstance below.
            foreach (var r in routes) foreach (var side in new[] { "from", "to" }) if (GetString(r[side], "node") == GetString(g, "id") && !units.Contains((int)GetNumberOr(r[side], "unit"))) units.Add((int)GetNumberOr(r[side], "unit"));
            foreach (var unit in units)
            {
                var touching = routes.Where(r => GetString(r["from"], "node") == GetString(g, "id") && GetNumberOr(r["from"], "unit") == unit || GetString(r["to"], "node") == GetString(g, "id") && GetNumberOr(r["to"], "unit") == unit).ToList();
                var slots = new Dictionary<string, int>();
                foreach (var r in touching)
                {
                    // Per-item nodes keep a separate slot per item and direction. Other nodes
                    // count outgoing routes under one "shared" key, but their usage is read from
                    // perUnit instead.
                    if (GetString(r["from"], "node") == GetString(g, "id") && GetNumberOr(r["from"], "unit") == unit) Inc(GetBool(g, "perItem") ? "out:" + GetString(r, "itemId") : "shared");
                    if (GetBool(g, "perItem") && GetString(r["to"], "node") == GetString(g, "id") && GetNumberOr(r["to"], "unit") == unit) Inc("in:" + GetString(r, "itemId"));
                }
                // Per-item usage is the busiest single slot. Other nodes reuse this unit's perUnit
                // tally from Logistics.
                var usage = GetBool(g, "perItem") ? slots.Values.DefaultIfEmpty(0).Max() : GetNumberOr(g["perUnit"]!, unit.ToString());
                var machine = CloneObject(g);
                machine["id"] = GetString(g, "id") + ":machine:" + unit;
                machine["groupId"] = GetString(g, "id");
                machine["unit"] = unit;
                machine["title"] = GetString(g, "title") + " #" + unit;
                machine["groupTitle"] = GetString(g, "title");
                // A null group count stays null, so an unknown count carries through to each
                // machine.
                machine["count"] = g["count"] == null ? null : 1;
                machine["invalidInstance"] = GetNumber(g, "count") < unit;
                machine["used"] = GetNumberOr(g["perUnit"]!, unit.ToString());
                machine["peak"] = usage;
                // A null limit makes the lifted comparison false, so the machine is not flagged
                // over.
                machine["over"] = GetNumber(g, "limit") < usage;
                // This counts the node's declared solid inputs that have no valid route into this
                // particular unit.
                var counter = new SlotCounter { slots = slots, Routes = touching, SlotMatcher = new SlotMatcher { unit = unit, State = new ShuttleState { Shuttle = g, Engine = this } } };
                // Only per-item nodes get a count. Other nodes get null, as in Logistics.
                machine["missingInputs"] = !GetBool(g, "perItem") ? null : (g["inputs"] as JsonArray ?? new JsonArray()).Count(counter.IsFreeSlot);
                machine["cargo"] = ToNode(touching.Select(r => Name(GetString(r, "itemId"))));
                w.Add(machine);
                void Inc(string key) => slots[key] = slots.GetValueOrDefault(key) + 1;
            }
        }
        return w;
    }
    /// <summary>
    /// First throws when no base matches activeBaseId, and the cast needs that base's plan to be a
    /// JSON object.
    /// </summary>
    private static JsonObject Active(JsonObject p) => (JsonObject)ToObjectList(p["bases"]).First(b => GetString(b, "id") == GetString(p, "activeBaseId"))["plan"]!;
}
