/*
 * Builds a per-minute material flow for a plan. Each machine instance becomes an entity with
 * input, output and stock rates, and entities are joined by plan routes and by generated links to
 * liquid tanks. The port graph is sorted topologically; entities on cycles, entities without a
 * utilization and anything fed by them are marked unknown. The remaining utilizations are adjusted
 * in rounds against SolveWithSplits until nothing changes. The result reports ports, routes, stock
 * draw, fuel power and a warning. FlowContext fields are shared by its helpers and are filled in
 * the order Flow runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Cydetro.Catalog;

namespace Cydetro.Planner;

public sealed partial class PlannerEngine : IDisposable
{
    /// <summary>
    /// A fresh context is created per call, so no entity or solver state carries over between
    /// flows.
    /// </summary>
    JsonObject Flow(JsonObject plan, FlowOptions options) => new FlowContext { Engine = this, options = options }.Flow(plan);

    private sealed partial class FlowContext
    {
    public PlannerEngine Engine;
    public FlowOptions options;
    public List<Entity> entities;
    public Dictionary<string, Entity> EntitiesById;
    /// <summary>
    /// automatic holds generated tank links, valid holds supplied routes plus automatic links, and
    /// active holds the valid routes that IsKnownLink accepts.
    /// </summary>
    public List<JsonObject> automatic, valid, active;
    public Dictionary<string, List<string>> dependencies;
    /// <summary>
    /// Maps each registered port node to the id of the entity that owns it; the unknown-marking
    /// step reads it this way.
    /// </summary>
    public Dictionary<string, string> owner;
    public HashSet<string> unknown;
    public List<string> queue, itemIds;
    public List<List<JsonObject>> splitGroups;
    public bool splitResolved;
    /// <summary>
    /// order is each port node's position in the topological sort, and rank is each entity's
    /// MaxOutputRank.
    /// </summary>
    public Dictionary<string, int> order, rank;
    public List<Entity> demandOrder;
    /// <summary>
    /// Starting utilization of each entity, with null read as 0; it is the ceiling used when
    /// raising an entity later.
    /// </summary>
    public Dictionary<string, double> utilizationLimits;
    public Solution solution;

    internal JsonObject Flow(JsonObject plan)
    {
        var totals = Engine.Totals(plan);
        var flow = Engine.Logistics(plan);
        var instances = Engine.Individuals(flow);
        entities = [];
        foreach (var instance in instances)
        {
            var group = GetString(instance, "groupId");
            var matcher = new GroupMatcher { group = group, Context = this };
            // A row supplied in options.Rows for the group takes precedence over the first
            // matching totals row.
            var row = options.Rows.GetValueOrDefault(group) ??
                ToObjectList(totals["rows"]).FirstOrDefault(matcher.MatchesRecipe);
            var supply = ToObjectList(totals["supplies"]).FirstOrDefault(matcher.MatchesSource);
            var fuelUtility = ToObjectList(plan["utilities"]).FirstOrDefault(matcher.MatchesUtility);
            var entity = new Entity
            {
                Id = GetString(instance, "id"),
                Group = group,
                Kind = fuelUtility is not null ? "recipe" : GetString(instance, "kind"),
                Utilization = GetBool(instance, "invalidInstance") ? null : row is null ? 1 : GetNumber(row, "utilization"),
                Storage = GetString(supply?["source"], "kind") is "warehouse" or "shuttle" or "cistern" or "plasma"
            };
            if (fuelUtility is not null && GetString(fuelUtility, "fuelItemId") != "")
                entity.Inputs[GetString(fuelUtility, "fuelItemId")] = Engine.FuelDemand(fuelUtility);
            if (row is not null)
            {
                foreach (var ingredient in ToObjectList(row["recipe"]?["inputs"]))
                    entity.Inputs[GetString(ingredient, "id")] = GetNumberOr(ingredient, "qty") * 60.0 / GetNumber(row, "seconds");
                foreach (var product in ToObjectList(row["recipe"]?["outputs"]))
                    entity.Outputs[GetString(product, "id")] = GetNumberOr(product, "qty") * 60.0 / GetNumber(row, "seconds");
            }
            if (GetString(supply?["source"], "kind") == "deposit")
                entity.Outputs[GetString(supply["deposit"], "depositItem")] = GetNumberOr(supply, "rate") / GetNumberOr(supply["source"], "count");
            if (supply is not null && GetString(supply["source"], "kind") != "deposit")
            {
                foreach (var inventory in ToObjectList(supply["inventory"]))
                {
                    // Inventory is split across the matching supply node's count, defaulting to 1
                    // when no node is found.
                    entity.Stock[GetString(inventory, "itemId")] = GetNumberOr(inventory, "quantity") /
                        (GetNumber(ToObjectList(flow["nodes"]).FirstOrDefault(n => GetString(n, "id") == "supply:" + GetString(instance, "id")), "count") ?? 1);
                    // The stocked item is registered as an output with a null rate instead of a
                    // fixed one.
                    entity.Outputs[GetString(inventory, "itemId")] = null;
                }
            }
            if (GetString(supply?["source"], "kind") == "shuttle")
                foreach (var slot in ToObjectList(supply?["source"]?["shuttleSlots"]))
                    if (GetString(slot, "itemId") != "")
                    {
                        // TryAdd keeps any quantity already set from inventory; slots not in
                        // inventory start at 0.
                        entity.Stock.TryAdd(GetString(slot, "itemId"), 0);
                        entity.Outputs[GetString(slot, "itemId")] = null;
                    }
            entities.Add(entity);
        }
        // ToDictionary throws if two instances share an id.
        EntitiesById = entities.ToDictionary(e => e.Id);
        var routes = ToObjectList(flow["routes"]);
        // Extra routes are cloned so setting "invalid" does not change the caller's objects.
        routes.AddRange(options.Extra.Select(r => { var copy = CloneObject(r); copy["invalid"] = false; return copy; }));
        automatic = [];
        foreach (var tank in entities)
        {
            var source = ToObjectList(plan["sources"]).FirstOrDefault(s => "source:" + GetString(s, "id") == tank.Group);
            if (GetString(source, "kind") is not ("cistern" or "plasma")) continue;
            // Known volume within 1e-8 of capacity counts as full.
            if (GetNumberOr(Engine.Volume(source?["inventory"]), "known") >= GetNumberOr(source, "capacityVolume") - 1e-8) options.Full.Add(tank.Id);
            foreach (var inv in ToObjectList(source?["inventory"]))
            {
                var item = GetString(inv, "itemId");
                var link = new ItemBuffer { item = item };
                foreach (var consumer in entities)
                {
                    // Entities whose groups both lack a base compare equal (both defaults) and are
                    // linked.
                    if (consumer.Id == tank.Id || options.Bases.GetValueOrDefault(consumer.Group) != options.Bases.GetValueOrDefault(tank.Group)) continue;
                    // Producers of the tank's item feed the tank, and recipes that consume it draw
                    // from the tank.
                    if ((consumer.Kind == "recipe" || consumer.Kind == "source" && !consumer.Storage) && consumer.Outputs.ContainsKey(item)) AddAutoLiquidLink(consumer, tank, ref link);
                    if (consumer.Kind == "recipe" && consumer.Inputs.ContainsKey(item)) AddAutoLiquidLink(tank, consumer, ref link);
                }
            }
        }
        valid = routes.Where(IsSuppliedLink).Concat(automatic).ToList();
        dependencies = new();
        owner = new();
        foreach (var e in entities)
            foreach (var input in e.Inputs.Keys) foreach (var output in e.Outputs.Keys)
                { var a = RegisterNode(e, input, "in"); var b = RegisterNode(e, output, "out"); dependencies[a].Add(b); }
        foreach (var route in valid)
            dependencies[RegisterNode(EntitiesById[NodeId(route["from"])], GetString(route, "itemId"), "out")].Add(RegisterNode(EntitiesById[NodeId(route["to"])], GetString(route, "itemId"), "in"));
        // Kahn's sort: nodes reaching in-degree zero are appended while the list is scanned, so
        // nodes on a cycle never enter sorted.
        var inDegree = dependencies.Keys.ToDictionary(k => k, _ => 0);
        foreach (var list in dependencies.Values) foreach (var to in list) inDegree[to]++;
        var sorted = inDegree.Where(k => k.Value == 0).Select(k => k.Key).ToList();
        for (var i = 0; i < sorted.Count; i++)
            foreach (var to in dependencies[sorted[i]])
                if (--inDegree[to] == 0) sorted.Add(to);
        queue = sorted.Select(OwnerOf).Distinct().ToList();
        unknown = entities.Where(e => e.Utilization is null).Select(e => e.Id).ToHashSet();
        // A node left with positive in-degree is on a cycle or downstream of one, so its owner is
        // unknown.
        foreach (var (key, degree) in inDegree) if (degree > 0) unknown.Add(owner[key]);
        for (var changed = true; changed;)
        {
            changed = false;
            // Repeats until a pass adds nothing, so unknown spreads along routes of any length;
            // Add returns false for entities already marked.
            foreach (var route in valid)
                if (unknown.Contains(NodeId(route["from"])) && unknown.Add(NodeId(route["to"]))) changed = true;
        }
        active = valid.Where(IsKnownLink).ToList();
        itemIds = entities.SelectMany(e => e.Inputs.Keys.Concat(e.Outputs.Keys)).Concat(valid.Select(r => GetString(r, "itemId"))).Concat(options.Recurring.Values.SelectMany(d => d.Keys)).Distinct().ToList();
        splitGroups = active.GroupBy(r => PortKey(NodeId(r["from"]), GetString(r, "itemId"))).Select(g => g.ToList()).ToList();
        // Reset before solving; if it is false once the rounds finish, every entity is marked
        // unknown.
        splitResolved = true;
        order = sorted.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => x.i);
        rank = entities.ToDictionary(e => e.Id, MaxOutputRank);
        demandOrder = entities.OrderBy(RankOf).ToList();
        utilizationLimits = entities.ToDictionary(e => e.Id, e => e.Utilization.GetValueOrDefault());
        solution = SolveWithSplits(null);
        var settled = false;
        // Each round makes at most one kind of change and re-solves; after 200 rounds without
        // settling, all entities become unknown.
        for (var round = 0; round < 200; round++)
        {
            Engine.CheckBudget();
            var reduced = false;
            foreach (var e in entities.Where(IsKnownRecipe))
            {
                var allowed = e.Utilization.GetValueOrDefault();
                foreach (var input in e.Inputs)
                    if (input.Value > 0) allowed = Math.Min(allowed, solution.Received.GetValueOrDefault(PortKey(e.Id, input.Key)) / input.Value.Value);
                if (e.Utilization.GetValueOrDefault() - allowed > 1e-9)
                {
                    e.Utilization = allowed;
                    reduced = true;
                }
            }
            if (reduced) { solution = SolveWithSplits(null); continue; }
            // Entities are tried in demand order: each is set to its limit, solved with its input
            // items released, and checked for a higher achievable utilization.
            foreach (var e in demandOrder.Where(IsUnderUtilized))
            {
                var allowed = e.Utilization.GetValueOrDefault();
                e.Utilization = utilizationLimits[e.Id];
                var release = SolveWithSplits(e.Inputs.Keys.ToHashSet());
                var maximum = utilizationLimits[e.Id];
                foreach (var input in e.Inputs)
                    if (input.Value > 0) maximum = Math.Min(maximum, release.Received.GetValueOrDefault(PortKey(e.Id, input.Key)) / input.Value.Value);
                // The trial utilization is restored first so a failed trial leaves the entity
                // unchanged.
                e.Utilization = allowed;
                if (maximum > allowed + 1e-9)
                {
                    e.Utilization = maximum;
                    reduced = true;
                    // Only one entity is raised per round so the next solve reflects that change
                    // before others are tried.
                    break;
                }
            }
            if (reduced) { solution = SolveWithSplits(null); continue; }
            settled = true;
            break;
        }
        if (!settled || !splitResolved)
            foreach (var e in entities) unknown.Add(e.Id);
        // Output rows include every route, not just valid ones, plus the automatic links.
        var outputRoutes = routes.Concat(automatic).Select(BuildRow).ToList();
        var machines = new JsonObject();
        foreach (var e in entities)
        {
            var ports = new EntityPorts { Entity = e, Context = this };
            var stockCargo = e.Stock.Keys;
            var routeCargo = valid.Where(ports.IsAttached).Select(r => GetString(r, "itemId"));
            var cargo = new CargoBuffer { cargo = stockCargo.Concat(routeCargo).Distinct().ToList() };
            // The same cargo buffer is passed by ref to both port builds, so inputs and outputs
            // share one item list.
            machines[e.Id] = BuildObject(new object[] { "inputs", ports.BuildPorts("in", ref cargo), "outputs", ports.BuildPorts("out", ref cargo), "utilization", unknown.Contains(e.Id) ? null : e.Utilization });
        }
        var stockDraw = new Dictionary<string, double>();
        foreach (var e in entities)
            foreach (var item in e.Stock.Keys)
            {
                // Withdrawals from instances of the same group are summed under one group and item
                // key.
                var portKey = PortKey(e.Group, item);
                stockDraw[portKey] = stockDraw.GetValueOrDefault(portKey) + solution.Withdrawals.GetValueOrDefault(PortKey(e.Id, item));
            }
        var fuelPower = new JsonObject();
        foreach (var line in ToObjectList(plan["utilities"]).Where(Engine.Fuel))
        {
            // The group's first machine instance supplies the utilization.
            var node = machines[$"utility:{GetString(line, "id")}:machine:1"];
            fuelPower[GetString(line, "id")] = Engine.FuelDemand(line) <= 0
                ? 0
                : node is not null && node["utilization"] is null ? null : GetNumberOr(Engine.buildings.GetValueOrDefault(GetString(line, "buildingId")), "powerProduction") * GetNumberOr(line, "availability") / 100.0 * GetNumberOr(node, "utilization");
        }
        // The warning counts unknown entities; their utilization is null in the port output.
        return BuildObject(new object[] {
            "automaticRoutes", ToJsonArray(automatic), "fuelPower", fuelPower, "ports", machines, "routes", ToJsonArray(outputRoutes), "stockDraw", stockDraw, "warnings", unknown.Count > 0 ? new[] { $"{unknown.Count} machine(s) have cyclic, unknown or unresolved flow. Current rates are shown as ?." } : []
        });
    }
    }
}
