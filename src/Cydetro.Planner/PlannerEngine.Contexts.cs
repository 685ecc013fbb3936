/*
 * Small helper classes nested in PlannerEngine each hold a little state, such as an item id, a
 * group key, a visited set or a back-reference to a FlowContext, and expose predicates and
 * projections for LINQ queries. FlowContext turns route rows into JSON with current and max flow,
 * and PortBuilder does the same for entity ports. In both, current becomes null when a touched
 * node is in the context's unknown set. Other helpers resolve route capacity, test reachability
 * through dispatcher chains, count free shuttle slots, and renumber machine nodes after a
 * replacement or deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Cydetro.Planner;

public sealed partial class PlannerEngine : IDisposable
{
    private sealed partial class FlowContext
    {
        /// <summary>
        /// An invalid row reports 0 for both current and max. Otherwise current is null when either
        /// end is unknown, or else the solved edge flow, with 0 for edges missing from the
        /// solution. Max passes the configured cap for the row (null when none) to Min together
        /// with the route flow out of the source and the inbound port flow of the target.
        /// </summary>
        internal JsonObject BuildRow(JsonObject r) => BuildObject("id", GetString(r, "id"), "current", GetBool(r, "invalid") ? 0 : (unknown.Contains(NodeId(r["from"])) || unknown.Contains(NodeId(r["to"]))) ? null : solution.Edges.GetValueOrDefault(GetString(r, "id")), "max", GetBool(r, "invalid") ? 0d : Min(options.Caps.TryGetValue(GetString(r, "id"), out var cap) ? cap : (double?)null, Min(ResolveRouteFlow(NodeId(r["from"]), GetString(r, "itemId"), null, GetString(r, "id")), ResolvePortFlow(NodeId(r["to"]), GetString(r, "itemId"), "in", null))));

        /// <summary>
        /// Edges absent from the solution read as 0.
        /// </summary>
        internal double GetEdgeFlow(JsonObject r) => solution.Edges.GetValueOrDefault(GetString(r, "id"));
    }

    /// <summary>
    /// Group keys are prefixed strings such as "recipe:" or "source:" followed by an id, so each
    /// matcher rebuilds that prefix before comparing.
    /// </summary>
    private sealed class GroupMatcher
    {
        public string group;
        public FlowContext Context;
        public Func<JsonObject, bool> Predicate;

        internal bool MatchesRecipe(JsonObject r) => "recipe:" + GetString(r["row"], "id") == group;
        internal bool MatchesSource(JsonObject s) => "source:" + GetString(s["source"], "id") == group;
        /// <summary>
        /// A utility matches only if its key equals the group and the engine's Fuel check also
        /// accepts it.
        /// </summary>
        internal bool MatchesUtility(JsonObject u) => "utility:" + GetString(u, "id") == group && Context.Engine.Fuel(u);
        internal bool MatchesId(JsonObject g) => GetString(g, "id") == group;
    }

    private sealed class SelectionFilter
    {
        public HashSet<string> selected;
        public PlannerEngine.Solution result;
        public FlowContext Context;

        /// <summary>
        /// A null selection lets every group through. Otherwise the first row's itemId stands for
        /// the whole group, so g must not be empty.
        /// </summary>
        internal bool MatchesItem(List<JsonObject> g) => selected == null || selected.Contains(GetString(g[0], "itemId"));
    }

    private sealed class ShareCalculator
    {
        public PlannerEngine.Solution available;
        public Dictionary<string, double> relaxed;
        public List<JsonObject> group;
        public HashSet<string> cargo;
        public double[] shares;
        public SelectionFilter Selection;
        public Func<List<JsonObject>, bool> GroupPredicate;

        internal double GetAvailableFlow(JsonObject r) => available.Edges.GetValueOrDefault(GetString(r, "id"));

        /// <summary>
        /// Gives the flow row r can carry on its own: every other row in the same group is capped
        /// to 0 and the flow is solved again.
        /// </summary>
        internal double GetRelaxedFlow(JsonObject r)
        {
            // Copies relaxed so that zeroing siblings for one row does not leak into the caps used
            // for the next row.
            var caps = new Dictionary<string, double>(relaxed);
            foreach (JsonObject other in group)
                if (GetString(other, "id") != GetString(r, "id")) caps[GetString(other, "id")] = 0;
            return Selection.Context.SolveFlow(caps, cargo).Edges.GetValueOrDefault(GetString(r, "id"));
        }

        /// <summary>
        /// Compares r's flow in the selection result with shares[i] using an absolute tolerance of
        /// 1e-9, so tiny solver noise still counts as equal.
        /// </summary>
        internal bool IsNearShare(JsonObject r, int i) => Math.Abs(Selection.result.Edges.GetValueOrDefault(GetString(r, "id")) - shares[i]) < 1e-9;
        /// <summary>
        /// Uses the first element of each list as its item, so neither list may be empty.
        /// </summary>
        internal bool SameItemGroup(List<JsonObject> g) => GetString(g[0], "itemId") == GetString(group[0], "itemId");
    }

    private sealed class RouteResolution
    {
        public string SourceNode;
        public string item;
        public HashSet<string> visited;
        public string routeId;
        public FlowContext Context;

        internal bool MatchesOutgoing(JsonObject r) => NodeId(r["from"]) == SourceNode && GetString(r, "itemId") == item;

        /// <summary>
        /// Capacity of one outgoing route: the smaller of the route's configured cap and the
        /// inbound capacity of its target port. A missing cap or a null port value counts as
        /// unlimited.
        /// </summary>
        internal double CapacityOf(JsonObject r)
        {
            PlannerEngine.Entity e = Context.EntitiesById[NodeId(r["to"])];
            // Passes a copy of visited so that sibling routes explored from the same source do not
            // mark nodes as seen for one another.
            double? value = Context.ResolvePortFlow(e.Id, item, "in", new HashSet<string>(visited));
            // Recipe targets other than the route being resolved are scaled by utilization, which
            // defaults to 1 here. For example, a port value of 30 with utilization 0.5 gives 15.
            double? capacity = value is double x && e.Kind == "recipe" && GetString(r, "id") != routeId ? x * e.Utilization.GetValueOrDefault(1) : value;
            return Math.Min(Context.options.Caps.GetValueOrDefault(GetString(r, "id"), double.PositiveInfinity), capacity ?? double.PositiveInfinity);
        }

        internal bool MatchesRoute(JsonObject r) => GetString(r, "id") == routeId;
    }

    private sealed class EntityPorts
    {
        public PlannerEngine.Entity Entity;
        public FlowContext Context;

        internal bool IsAttached(JsonObject r) => NodeId(r["from"]) == Entity.Id || NodeId(r["to"]) == Entity.Id;

        /// <summary>
        /// Only a.cargo is read from the buffer.
        /// </summary>
        internal JsonArray BuildPorts(string side, ref CargoBuffer a)
        {
            var builder = new PortBuilder { Owner = this, side = side };
            // Recipes list their input or output keys depending on side. Storage and dispatcher
            // entities use the cargo list on both sides. Any other entity has no input ports and
            // lists its output keys on the out side.
            IEnumerable<string> items = Entity.Kind == "recipe" ? (side == "in" ? Entity.Inputs : Entity.Outputs).Keys
                : side == "in" ? (Entity.Storage || Entity.Kind == "dispatcher" ? (IEnumerable<string>)a.cargo : new List<string>())
                : Entity.Storage || Entity.Kind == "dispatcher" ? (IEnumerable<string>)a.cargo : Entity.Outputs.Keys;
            return ToJsonArray(items.Select(builder.BuildPort));
        }
    }

    private sealed class PortBuilder
    {
        public string side;
        public EntityPorts Owner;

        internal JsonObject BuildPort(string item)
        {
            var filter = new ItemFilter { item = item, Builder = this };
            PlannerEngine.Entity e = Owner.Entity;
            // Current is null if the entity is unknown or any link for this item on this side
            // touches an unknown node. Non-recipe entities sum the solved flow of matching links.
            // Recipes multiply the nominal rate by utilization, which defaults to 0 here, so an
            // input of 2 at utilization 0.75 gives 1.5.
            double? current = Owner.Context.unknown.Contains(e.Id) || Owner.Context.valid.Any(filter.MatchesUnknownLink) ? null : e.Kind != "recipe" ? Owner.Context.valid.Where(filter.MatchesLink).Sum(Owner.Context.GetEdgeFlow) : (side == "in" ? e.Inputs : e.Outputs).GetValueOrDefault(item) * e.Utilization.GetValueOrDefault();
            // Max is resolved with no visited set. connectable follows the engine's Solid check
            // for the item.
            return BuildObject("itemId", item, "current", current, "max", Owner.Context.ResolvePortFlow(e.Id, item, side, null), "connectable", Owner.Context.Engine.Solid(item));
        }
    }

    private sealed class ItemFilter
    {
        public string item;
        public PortBuilder Builder;

        /// <summary>
        /// The entity must be the link's "to" end for in-ports and its "from" end otherwise. The
        /// link counts if either end is unknown.
        /// </summary>
        internal bool MatchesUnknownLink(JsonObject r) => GetString(r, "itemId") == item && NodeId(r[Builder.side == "in" ? "to" : "from"]) == Builder.Owner.Entity.Id && (Builder.Owner.Context.unknown.Contains(NodeId(r["from"])) || Builder.Owner.Context.unknown.Contains(NodeId(r["to"])));
        internal bool MatchesLink(JsonObject r) => GetString(r, "itemId") == item && NodeId(r[Builder.side == "in" ? "to" : "from"]) == Builder.Owner.Entity.Id;
    }

    private sealed class GroupSourceFilter
    {
        public PlannerEngine.Entity tank;

        /// <summary>
        /// A tank belongs to a source when its Group equals "source:" followed by the source id.
        /// </summary>
        internal bool MatchesGroup(JsonObject s) => "source:" + GetString(s, "id") == tank.Group;
    }

    private sealed class RowMatcher
    {
        public JsonObject Row;

        internal bool MatchesRowId(JsonObject e) => GetString(e, "id") == GetString(Row, "id");
    }

    private sealed class OutputOrder
    {
        public PlannerEngine.Entity Entity;
        public FlowContext Context;

        /// <summary>
        /// Registers the entity's output node for item i and looks up its order, returning -1 when
        /// the node has no order entry.
        /// </summary>
        internal int GetOrder(string i) => Context.order.GetValueOrDefault(Context.RegisterNode(Entity, i, "out"), -1);
    }

    private sealed class ItemContext
    {
        public string item;
        public FlowContext Context;

        /// <summary>
        /// Unknown entities contribute 0, as does a missing input rate or missing utilization.
        /// </summary>
        internal double InputRate(PlannerEngine.Entity e) => !Context.unknown.Contains(e.Id) ? e.Inputs.GetValueOrDefault(item).GetValueOrDefault() * e.Utilization.GetValueOrDefault() : 0;
        internal double GetItemAmount(Dictionary<string, double> d) => d.GetValueOrDefault(item);
        internal double OutputRate(PlannerEngine.Entity e) => e.Outputs.GetValueOrDefault(item).GetValueOrDefault();

        internal double RecurringRate(PlannerEngine.Entity e)
        {
            // Entities with no recurring entry, or no entry for this item, contribute 0.
            Dictionary<string, double> recurring = Context.options.Recurring.GetValueOrDefault(e.Id);
            return recurring == null ? 0 : recurring.GetValueOrDefault(item);
        }

        internal bool MatchesItem(JsonObject r) => GetString(r, "itemId") == item;
        /// <summary>
        /// Unknown entities never count as holding stock, and the stock must be strictly positive.
        /// </summary>
        internal bool HasStock(PlannerEngine.Entity e) => !Context.unknown.Contains(e.Id) && e.Stock.GetValueOrDefault(item) > 0;
        /// <summary>
        /// Links that feed recipes are excluded, so only transfers into non-recipe entities match.
        /// </summary>
        internal bool IsNonRecipeLink(JsonObject r) => GetString(r, "itemId") == item && Context.EntitiesById[NodeId(r["to"])].Kind != "recipe";
        internal bool HasKnownStock(PlannerEngine.Entity e) => !Context.unknown.Contains(e.Id) && e.Stock.GetValueOrDefault(item) > 0;
    }

    private sealed class ItemFlowScope
    {
        public double bound;
        public Dictionary<string, FlowEdge> sinks;
        public ItemContext ItemContext;

        /// <summary>
        /// A per-run cap in a.caps takes precedence over the configured cap, and a missing
        /// configured cap falls back to bound. The result never exceeds bound: with bound 10 and a
        /// configured cap of 4 the limit is 4, and a run cap of 12 still yields 10.
        /// </summary>
        internal double CapacityLimit(JsonObject r, ref CapacityBudget a) => Math.Min(bound, a.caps.TryGetValue(GetString(r, "id"), out double cap) ? cap : ItemContext.Context.options.Caps.GetValueOrDefault(GetString(r, "id"), bound));
        /// <summary>
        /// A sink must be known storage that is not marked full and not already in sinks, which
        /// keeps each storage from being added twice.
        /// </summary>
        internal bool IsSinkCandidate(PlannerEngine.Entity e) => e.Storage && !ItemContext.Context.unknown.Contains(e.Id) && !ItemContext.Context.options.Full.Contains(e.Id) && !sinks.ContainsKey(e.Id);
    }

    private sealed class EntityScope
    {
        public PlannerEngine.Entity Entity;
        public ItemFlowScope Limit;

        /// <summary>
        /// Matches links that leave this entity carrying the scope's item into a non-recipe entity.
        /// </summary>
        internal bool MatchesSinkLink(JsonObject r) => NodeId(r["from"]) == Entity.Id && GetString(r, "itemId") == Limit.ItemContext.item && Limit.ItemContext.Context.EntitiesById[NodeId(r["to"])].Kind != "recipe";
    }

    private sealed class RouteSet
    {
        public JsonObject Plan;
        public List<JsonObject> routes;

        /// <summary>
        /// The id is the prefixed "source:" key. Non-shuttle sources and shuttles without
        /// shuttleSlots accept any item and direction. Otherwise a slot must list this item and
        /// direction.
        /// </summary>
        internal bool CanShuttle(string id, string item, string dir)
        {
            JsonObject source = ToObjectList(Plan["sources"]).FirstOrDefault(s => "source:" + GetString(s, "id") == id)!;
            return GetString(source, "kind") != "shuttle" || source?["shuttleSlots"] == null || ToObjectList(source["shuttleSlots"]).Any(r => GetString(r, "itemId") == item && GetString(r, "direction") == dir);
        }
    }

    private sealed class RouteStart
    {
        public JsonObject Route;
        public RouteSet RouteSet;

        internal bool MatchesStartNode(JsonObject n) => GetString(n, "id") == GetString(Route["from"], "node");
    }

    private sealed class ReachabilityCheck
    {
        public HashSet<string> visited;
        public RouteStart Start;

        /// <summary>
        /// The node is reachable when some valid route of the starting route's item enters it from
        /// a non-dispatcher node or from a dispatcher that is itself reachable. Adding to visited
        /// first makes a revisited node return false, which ends cycles.
        /// </summary>
        internal bool Reaches(string node)
        {
            var step = new ReachabilityStep { Search = this, node = node };
            if (!visited.Add(node)) return false;
            // For A → dispatcher:X → node, Reaches(node) follows the edge from dispatcher:X and
            // recurses, then finds the edge from A, which is not a dispatcher, and returns true.
            return Start.RouteSet.routes.Any(step.MatchesEdge);
        }
    }

    private sealed class ReachabilityStep
    {
        public string node;
        public ReachabilityCheck Search;

        internal bool MatchesEdge(JsonObject e) => !GetBool(e, "invalid") && GetString(e["to"], "node") == node && GetString(e, "itemId") == GetString(Search.Start.Route, "itemId") && (!GetString(e["from"], "node").StartsWith("dispatcher:") || Search.Reaches(GetString(e["from"], "node")));
    }

    private sealed class ShuttleState
    {
        public JsonObject Shuttle;
        public PlannerEngine Engine;
    }

    private sealed class SlotMatcher
    {
        public int unit;
        public ShuttleState State;

        /// <summary>
        /// A route matches when either of its ends is this shuttle at this unit. A missing unit
        /// counts as 0.
        /// </summary>
        internal bool MatchesSlot(JsonObject r) => new[] { "from", "to" }.Any(side => GetString(r[side], "node") == GetString(State.Shuttle, "id") && GetNumberOr(r[side], "unit", 0) == unit);
    }

    private sealed class SlotCounter
    {
        public Dictionary<string, int> slots;
        public List<JsonObject> Routes;
        public SlotMatcher SlotMatcher;

        /// <summary>
        /// A key seen for the first time starts from 0, so its first increment stores 1.
        /// </summary>
        internal void Increment(string k) => slots[k] = slots.GetValueOrDefault(k) + 1;

        internal bool IsFreeSlot(JsonNode i)
        {
            var filter = new RouteSlotFilter { Item = i, Counter = this };
            // A slot item is free when it is solid and no valid route already delivers that item
            // into this shuttle unit.
            return SlotMatcher.State.Engine.Solid(GetString(i, null)) && !Routes.Any(filter.MatchesSlotRoute);
        }
    }

    private sealed class RouteSlotFilter
    {
        public JsonNode Item;
        public SlotCounter Counter;

        internal bool MatchesSlotRoute(JsonObject r) => !GetBool(r, "invalid") && GetString(r["to"], "node") == GetString(Counter.SlotMatcher.State.Shuttle, "id") && GetNumberOr(r["to"], "unit", 0) == Counter.SlotMatcher.unit && GetString(r, "itemId") == GetString(Item, null);
    }

    private sealed class MachineRenamer
    {
        public JsonObject Request;
        public string group;
        public int unit;
        public JsonObject replacement;

        internal bool MatchesRow(JsonObject r) => GetString(r, "id") == GetString(Request, "rowId");

        /// <summary>
        /// Ids outside the group are unchanged. Units above the replaced one shift down by one, and
        /// the replaced unit becomes machine 1 of the replacement recipe. With unit 2, machine:1
        /// stays, machine:2 becomes the new recipe node and machine:3 becomes machine:2.
        /// </summary>
        internal string RenameNode(string id)
        {
            if (!id.StartsWith(group + ":machine:")) return id;
            int current = Unit(id);
            if (current != unit) return group + ":machine:" + (current > unit ? current - 1 : current).ToString();
            return "recipe:" + GetString(replacement, "id") + ":machine:1";
        }

        /// <summary>
        /// Strips the six-character "drone:" prefix, renames the inner node, then restores the
        /// prefix.
        /// </summary>
        internal string RenameDroneNode(string id) => !id.StartsWith("drone:") ? id : "drone:" + RenameNode(id[6..]);
    }

    private sealed class DeletionScope
    {
        public string TargetId;
        public HashSet<string> removed;
        public bool isGroup;

        public bool MatchesId(JsonObject l) => GetString(l, "id") == TargetId;
        public List<int> RemovedUnits(string group) => removed.Where(n => n.StartsWith(group + ":machine:")).Select(Unit).ToList();
        /// <summary>
        /// Removed nodes map to null and nodes without ":machine:" pass through. A machine drops by
        /// the number of removed units below it in its group: with units 2 and 4 removed, machine:5
        /// becomes machine:3.
        /// </summary>
        public string? RemapNode(string node) => removed.Contains(node) ? null : !node.Contains(":machine:") ? node : Group(node) + ":machine:" + (Unit(node) - RemovedUnits(Group(node)).Count(n => n < Unit(node)));
        public bool IsUtilityKept(JsonObject u) => !removed.Contains("utility:" + GetString(u, "id") + ":machine:1");
        public bool IsDispatcherKept(JsonObject d) => !removed.Contains("dispatcher:" + GetString(d, "id") + ":machine:1");
        public bool IsLinkKept(JsonObject r) => RemapNode(NodeId(r["from"])) != null && RemapNode(NodeId(r["to"])) != null;
        /// <summary>
        /// Relies on both ends remapping to non-null values, which IsLinkKept checks.
        /// </summary>
        public JsonObject RemapLink(JsonObject r) { var o = CloneObject(r); o["from"] = End(RemapNode(NodeId(r["from"]))!); o["to"] = End(RemapNode(NodeId(r["to"]))!); return o; }
        /// <summary>
        /// Deleting a group drops its drone label key. Drone keys follow their node's remapping and
        /// are dropped with it, and all other keys pass through unchanged.
        /// </summary>
        public string? RemapKey(string key) => isGroup && key == "drone:label:" + TargetId ? null : key.StartsWith("drone:") ? RemapNode(key[6..]) == null ? null : "drone:" + RemapNode(key[6..]) : key;
        /// <summary>
        /// When the deletion is not a group deletion, every entry is kept.
        /// </summary>
        public bool IsNotGroupEntry(JsonObject l) => !isGroup || GetString(l, "id") != TargetId;
    }

    private sealed partial class BalanceBuilder
    {
        public PlannerEngine Engine;
        public JsonObject plan;
        public Dictionary<string, JsonObject> balance;
        public Dictionary<string, double> mats;
        public Dictionary<string, double> used;
        public List<JsonObject> rows;
        public List<JsonObject> infra;
        public Func<JsonObject, JsonObject> ItemMapper;

        /// <summary>
        /// extraCycleSeconds defaults to 0 when the plan omits it.
        /// </summary>
        internal JsonObject BuildRow(JsonObject r) => Engine.Row(r, GetNumberOr(plan, "extraCycleSeconds", 0));
        /// <summary>
        /// Creates a zeroed entry once per id and returns the same object afterwards, so callers
        /// accumulate into it in place.
        /// </summary>
        internal JsonObject GetOrCreateBalance(string id) { if (!balance.ContainsKey(id)) balance[id] = BuildObject("id", id, "input", 0, "output", 0, "unknown", false); return balance[id]; }
        /// <summary>
        /// Adds each material amount to its running total. Values that do not read as numbers add
        /// 0, and the row must have a materials object.
        /// </summary>
        internal void AddMaterials(JsonObject r) { foreach (var kv in (JsonObject)r["materials"]!) mats[kv.Key] = mats.GetValueOrDefault(kv.Key) + GetNumber(kv.Value, null).GetValueOrDefault(); }
    }
}
