/*
 * Upgrades a project's JSON in place and also holds the planner's lookup helpers and a max-flow
 * network. MigratePads gives each warehouse source an expeditionInput flag and gives each shuttle
 * source four shuttleSlots, filled from its base's logistics routes and the project's shipments.
 * It then tries to pin single-cargo shipments to a shuttle slot at both ends. The
 * ShuttleSlotBuilder created at the start carries the occupied set through both passes, so slots
 * claimed earlier are visible later. Network computes maximum flow from "$source" to "$sink" over
 * residual edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cydetro.Planner;

public sealed partial class PlannerEngine : IDisposable
{
    private void MigratePads(JsonObject p)
    {
        var filler = new ShuttleSlotBuilder { Planner = this, occupied = [] };
        foreach (var b in ToObjectList(p["bases"]))
        {
            foreach (var s in ToObjectList(b["plan"]?["sources"]))
            {
                // The flag is written only when missing, and is true if any expedition starts at
                // this base and targets this source.
                if (GetString(s, "kind") == "warehouse" && s["expeditionInput"] == null)
                    s["expeditionInput"] = ToObjectList(p["expeditions"]).Any(e => GetString(e, "baseId") == GetString(b, "id") && GetString(e, "destinationId") == GetString(s, "id"));
                // Only shuttle sources that have no shuttleSlots yet are filled, so running the
                // migration again leaves earlier slot lists untouched.
                if (GetString(s, "kind") != "shuttle" || s["shuttleSlots"] != null) continue;
                var slots = Enumerable.Range(0, 4).Select(_ => BuildObject("itemId", "", "direction", "input")).ToList();
                var cursor = new SlotCursor { slots = slots };
                foreach (var r in ToObjectList(b["plan"]?["logistics"]?["routes"]))
                {
                    // A route leaving this source is offered as an input slot, and a route
                    // arriving at it as an output slot, in route order through the shared cursor.
                    if (GetString(r["from"], "node") == "source:" + GetString(s, "id")) filler.TryAddSlot(GetString(r, "itemId"), "input", ref cursor);
                    if (GetString(r["to"], "node") == "source:" + GetString(s, "id")) filler.TryAddSlot(GetString(r, "itemId"), "output", ref cursor);
                }
                foreach (var k in ToObjectList(p["shipments"]))
                    foreach (var side in new[] { "from", "to" })
                        if (GetString(k[side], "baseId") == GetString(b, "id") && GetString(k[side], "sourceId") == GetString(s, "id"))
                        {
                            // On the sending side, cargo is offered as output and returnCargo as
                            // input; on the receiving side the directions swap.
                            foreach (var c in ToObjectList(k["cargo"])) filler.TryAddSlot(GetString(c, "itemId"), side == "from" ? "output" : "input", ref cursor);
                            foreach (var c in ToObjectList(k["returnCargo"])) filler.TryAddSlot(GetString(c, "itemId"), side == "from" ? "input" : "output", ref cursor);
                        }
                s["shuttleSlots"] = ToJsonArray(slots);
            }
        }
        var occupied = filler.occupied;
        foreach (var s in ToObjectList(p["shipments"]))
        {
            // Shipments that already have a slot on either end are kept as they are, and both end
            // keys are recorded as occupied.
            if (s["from"]?["slot"] != null || s["to"]?["slot"] != null) { occupied.Add(FormatSlotKey(s["from"])); occupied.Add(FormatSlotKey(s["to"])); continue; }
            var cargo = ToObjectList(s["cargo"]);
            // Only shipments with exactly one cargo entry and no return cargo are pinned.
            if (cargo.Count != 1 || ToObjectList(s["returnCargo"]).Count > 0) continue;
            // An unknown item or a missing storage value counts as infinity, so the shipment is
            // skipped. For example, storage 2 times quantity 300 gives 600, which exceeds 500 and
            // is skipped.
            if ((GetNumber(items.GetValueOrDefault(GetString(cargo[0], "itemId")), "storage") ?? double.PositiveInfinity) * GetNumberOr(cargo[0], "quantity") > 500) continue;
            var ports = new List<JsonObject>();
            var state = new CargoState { cargo = cargo, SlotFiller = filler };
            foreach (var side in new[] { "from", "to" })
            {
                // Each end is cloned, so the shipment changes only if both sides find a slot.
                var end = CloneObject(s[side]);
                // First throws if no base has the end's baseId, and AsObject throws if that base
                // has no plan.
                var source = ToObjectList(p["bases"]).First(b => GetString(b, "id") == GetString(end, "baseId"))["plan"].AsObject();
                var slot = ShuttlePorts(source).FirstOrDefault(new EndSlotMatcher { side = side, end = end, CargoState = state }.IsFreeSlot);
                if (slot != null) { end["slot"] = ToNode(slot["slot"]); ports.Add(end); }
            }
            // Both ends are replaced together, capacity is set to 500, and both new slot keys are
            // marked occupied.
            if (ports.Count == 2) { s["from"] = ports[0]; s["to"] = ports[1]; s["capacity"] = 500; occupied.Add(FormatSlotKey(ports[0])); occupied.Add(FormatSlotKey(ports[1])); }
        }
    }
    private static JsonNode ArgumentAt(int index, ref ArgumentsBuffer a) => index < a.args.Count ? a.args[index] : null;

    /// <summary>
    /// Produces keys such as "b1|s2|0", which are compared against the occupied set.
    /// </summary>
    internal static string FormatSlotKey(JsonNode e) => GetString(e, "baseId") + "|" + GetString(e, "sourceId") + "|" + GetNumber(e, "slot");

    /// <summary>
    /// ToDictionary throws if two records share the same id.
    /// </summary>
    private Dictionary<string, JsonObject> IndexDataset(string key, string id = "id") => ToObjectList(dataset["data"]?[key]).ToDictionary(x => GetString(x, id));
    /// <summary>
    /// Recipes are split into separate input and output nodes, while other entities use a single
    /// node.
    /// </summary>
    private static string NodeKey(Entity e, string side) => e.Kind == "recipe" ? e.Id + ":" + side : e.Id;
    private bool IsCommandBuilding(JsonObject u) => GetString(buildings[GetString(u, "buildingId")], "kind") == "Command";
    private bool IsUnresolvedItem(JsonObject r) => !items.ContainsKey(GetString(r, "itemId")) || Solid(GetString(r, "itemId"));
    private static double SumInstalled(string key, ref InstalledBuffer a) => a.installed.Sum(i => GetNumberOr(i["building"], key) * GetNumberOr(i, "count"));
    private sealed class Solution { public Dictionary<string, double> Edges = [], Received = [], Withdrawals = []; }
    private JsonObject ShuttleSlotAt(JsonNode e, ref AccessContext a)
    {
        var source = SourceAt(a.Project, e); if (e?["slot"] == null) return null;
        // The slot number is truncated to an int. An index past the end of the list gives null.
        return ToObjectList(source?["shuttleSlots"]).ElementAtOrDefault((int)GetNumberOr(e, "slot"));
    }

    private sealed class FlowOptions { public bool StockTransfers; public List<JsonObject> Extra = []; public Dictionary<string, string> Bases = []; public Dictionary<string, double> Caps = []; public Dictionary<string, Dictionary<string, double>> Recurring = []; public Dictionary<string, JsonObject> Rows = []; public HashSet<string> Full = []; }
    private sealed class Entity { public required string Id, Group, Kind; public double? Utilization; public Dictionary<string, double?> Inputs = [], Outputs = []; public Dictionary<string, double> Stock = []; public bool Storage; }
    /// <summary>
    /// Remaining is the residual capacity, so the flow sent through an edge is Initial minus
    /// Remaining.
    /// </summary>
    private sealed class FlowEdge { public int To, Reverse; public double Remaining, Initial; }
    private sealed class Network
    {
        private readonly List<List<FlowEdge>> graph = []; private readonly Dictionary<string, int> ids = [];
        /// <summary>
        /// Node indices are assigned on first use, so edges can be added by name in any order.
        /// </summary>
        private int Node(string id) { if (!ids.TryGetValue(id, out var v)) { v = graph.Count; ids[id] = v; graph.Add([]); } return v; }
        public FlowEdge Add(string from, string to, double capacity)
        {
            var f = Node(from); var t = Node(to);
            // Negative capacities are clamped to 0. The paired reverse edge starts at 0, and each
            // edge stores the other's position in its list.
            var a = new FlowEdge { To = t, Reverse = graph[t].Count, Remaining = Math.Max(0, capacity), Initial = Math.Max(0, capacity) };
            graph[f].Add(a); graph[t].Add(new FlowEdge { To = f, Reverse = graph[f].Count - 1 }); return a;
        }
        public void Run()
        {
            var source = Node("$source"); var sink = Node("$sink");
            while (true)
            {
                // A breadth-first search labels each node with its distance from the source,
                // counting only edges with residual above 1e-10.
                var level = Enumerable.Repeat(-1, graph.Count).ToArray(); List<int> q = [source]; level[source] = 0;
                for (var i = 0; i < q.Count; i++) foreach (var a in graph[q[i]]) if (a.Remaining > 1e-10 && level[a.To] < 0) { level[a.To] = level[q[i]] + 1; q.Add(a.To); }
                // The loop ends once the sink can no longer be reached, which means the flow is at
                // its maximum.
                if (level[sink] < 0) return;
                // The per-node edge cursors persist within a phase, so edges that are already
                // exhausted are not scanned again.
                var at = new int[graph.Count];
                double Send(int v, double x)
                {
                    if (v == sink) return x;
                    for (; at[v] < graph[v].Count; at[v]++)
                    {
                        var a = graph[v][at[v]]; if (a.Remaining <= 1e-10 || level[a.To] != level[v] + 1) continue;
                        // Only edges that go exactly one level deeper are used. The amount pushed
                        // is taken from the forward edge and added to its reverse edge.
                        var got = Send(a.To, Math.Min(x, a.Remaining)); if (got <= 1e-10) continue; a.Remaining -= got; graph[a.To][a.Reverse].Remaining += got; return got;
                    }
                    return 0;
                }
                // The start bound is effectively unlimited. Paths are pushed one at a time until
                // none remain at this level.
                while (Send(source, 9007199254740991d) > 1e-10) { }
            }
        }
    }
}
