/*
 * Small matcher and builder objects that hold planner JSON (ports, shipments, routes, recipes and
 * utilities) and expose predicates for LINQ queries over the plan. Shipment endpoints are matched
 * on baseId, sourceId and slot. Ports are matched on sourceId, itemId and direction. ResolvePort
 * combines these to give a port its connection state, current flow and per-port limit.
 * ShuttleSlotBuilder and EndSlotMatcher fill and choose shuttle slots against a shared set of
 * occupied slot keys.
 */
using System.Text.Json.Nodes;

namespace Cydetro.Planner;

public sealed partial class PlannerEngine : IDisposable {
    private struct ArgumentsBuffer { public JsonArray args; }
    private struct CargoBuffer { public List<string> cargo; }
    private struct ItemBuffer { public string item; }
    private struct CapacityBudget { public Dictionary<string, double> caps; }
    private struct InstalledBuffer { public List<JsonObject> installed; }
    private struct AccessContext { public PlannerEngine Planner; public JsonObject Project; }
    /// <summary>
    /// SlotCursor is passed by ref, so each SlotCount increment made by TryAddSlot stays visible to
    /// the caller. SlotCount is the next index to write into slots.
    /// </summary>
    private struct SlotCursor { public int SlotCount; public List<JsonObject> slots; }

    private sealed partial class BaseRouteContext { internal JsonObject ResolvePort(JsonObject port) { JsonObject? r = Context.shipments.FirstOrDefault(n => Context.Engine.ShuttleValid(Context.Plan, n) && new[] { n["from"], n["to"] }.Any(e => GetString(e, "baseId") == GetString(Base, "id") && GetString(e, "sourceId") == GetString(port, "sourceId") && GetNumber(e, "slot") == GetNumber(port, "slot"))); JsonObject? c = r == null ? null : ToObjectList(Context.shipmentReports.First(s => GetString(s, "id") == GetString(r, "id"))["legs"]).FirstOrDefault(); int d = Context.Engine.ShuttlePorts((JsonObject)Base["plan"]!).Count(s => GetString(s, "sourceId") == GetString(port, "sourceId") && GetString(s, "itemId") == GetString(port, "itemId") && GetString(s, "direction") == GetString(port, "direction")); double? a = Context.SupplyAt(Base, GetString(port, "sourceId"), GetString(port, "itemId"), GetString(port, "direction")); double? f = GetNumber(c, "max"); JsonObject l = CloneObject(port); l["baseId"] = GetString(Base, "id"); l["current"] = c == null ? 0 : GetNumber(c, "current"); l["limit"] = GetString(port, "direction") == "input" ? a / d : Min(a / d, f); l["connected"] = r != null; return l; } }
    /// <summary>
    /// The same checks as ResolvePort, written as methods. LinkPredicate is set to MatchesEndpoint
    /// on first use and then reused, so a predicate assigned beforehand takes precedence.
    /// </summary>
    private sealed class ShipmentPortFilter { public JsonObject port; public JsonObject Shipment; public BaseRouteContext Owner; public Func<JsonNode?, bool> LinkPredicate; internal bool IsValidShipment(JsonObject r) => Owner.Context.Engine.ShuttleValid(Owner.Context.Plan, r) && new[] { r["from"], r["to"] }.Any(LinkPredicate ?? (LinkPredicate = MatchesEndpoint)); internal bool MatchesEndpoint(JsonNode? e) => GetString(e, "baseId") == GetString(Owner.Base, "id") && GetString(e, "sourceId") == GetString(port, "sourceId") && GetNumber(e, "slot") == GetNumber(port, "slot"); internal bool MatchesReport(JsonObject s) => GetString(s, "id") == GetString(Shipment, "id"); internal bool MatchesPort(JsonObject s) => GetString(s, "sourceId") == GetString(port, "sourceId") && GetString(s, "itemId") == GetString(port, "itemId") && GetString(s, "direction") == GetString(port, "direction"); }
    private sealed class BaseHolder { public JsonObject Base; internal bool ConnectsToBase(JsonObject l) => GetString(l, "to") == GetString(Base, "id"); }
    /// <summary>
    /// BuildRouteSnapshot falls back to a record with current 0 and max 0 when routeMap has no
    /// entry under the base-qualified route id. BuildRouteFlow attaches a copy of the matching
    /// localFlow route only when one exists, and leaves flow unset otherwise.
    /// </summary>
    private sealed class RouteFlowBuilder { public string BaseId; public JsonObject localFlow; public PlanAnalyzer Context; internal JsonObject BuildRouteSnapshot(JsonObject r) { JsonObject? a = Context.routeMap.GetValueOrDefault(Qualified(BaseId, GetString(r, "id"))); JsonObject b = a == null ? BuildObject(new object[] { "current", 0, "max", 0 }) : CloneObject(a); b["id"] = GetString(r, "id"); return b; } internal JsonObject BuildRouteFlow(JsonObject r) { JsonObject b = CloneObject(r); b["fromId"] = NodeId(r["from"]); b["toId"] = NodeId(r["to"]); b["name"] = Context.Engine.Name(GetString(r, "itemId")); JsonObject? c = ToObjectList(localFlow["routes"]).FirstOrDefault(f => GetString(f, "id") == GetString(r, "id")); if (c != null) b["flow"] = CloneObject(c); return b; } }

    private sealed class UtilityGroupFilter { public JsonObject Utility; internal bool IsUtilityGroup(JsonObject n) => GetString(n, "groupId") == "utility:" + GetString(Utility, "id"); }

    private sealed class RouteIdFilter { public JsonObject Route; internal bool MatchesRouteId(JsonObject f) => GetString(f, "id") == GetString(Route, "id"); }

    /// <summary>
    /// The key chooses which field of the record is passed to Volume. True means the volume result
    /// is flagged unknown.
    /// </summary>
    private sealed class ShipmentContext { public JsonObject Record; public PlanAnalyzer Context; internal bool IsVolumeUnknown(string k) => GetBool(Context.Engine.Volume(Record[k]), "unknown"); }

    /// <summary>
    /// Finds other valid shuttles that use the same base, source and slot as end. The predicate is
    /// cached in the same way as in ShipmentPortFilter.
    /// </summary>
    private sealed class EndLinkMatcher { public JsonNode? end; public PlanAnalyzer Context; public Func<JsonNode?, bool> Predicate; internal bool HasMatchingLink(JsonObject other) => Context.Engine.ShuttleValid(Context.Plan, other) && new[] { other["from"], other["to"] }.Any(Predicate ?? (Predicate = MatchesSlot)); internal bool MatchesSlot(JsonNode? e) => GetString(e, "baseId") == GetString(end, "baseId") && GetString(e, "sourceId") == GetString(end, "sourceId") && GetNumber(e, "slot") == GetNumber(end, "slot"); }

    /// <summary>
    /// An output counts only when its qty is positive, and a missing qty reads as 0, so it is
    /// rejected.
    /// </summary>
    private sealed class OutputBuildingFilter { public JsonObject Recipe; internal bool ProducesOutput(JsonObject o) => GetString(o, "id") == GetString(Recipe, "outputId") && GetNumberOr(o, "qty", 0) > 0; internal bool BuildsBuilding(JsonObject b) => GetString(b, "id") == GetString(Recipe, "buildingId"); }

    /// <summary>
    /// A route touches the source when either endpoint's node equals the source id with the source:
    /// prefix.
    /// </summary>
    private sealed class SourceNodeFilter { public JsonObject Source; public Func<JsonObject, bool> Predicate; internal bool ConnectsSource(JsonObject r) => GetString(r["from"], "node") == "source:" + GetString(Source, "id") || GetString(r["to"], "node") == "source:" + GetString(Source, "id"); }
    private sealed class ItemIdFilter { public string item; internal bool MatchesItem(JsonObject i) => GetString(i, "itemId") == item; }
    private sealed class BuildingFilter { public JsonObject Utility; internal bool MatchesUtilityBuilding(JsonObject b) => GetString(b, "id") == GetString(Utility, "buildingId"); }
    private sealed class LabelPort { public JsonObject port; internal bool MatchesNodeId(JsonNode? m) => GetString(m, null) == GetString(port, "nodeId"); }

    /// <summary>
    /// Adds a slot only while fewer than four are filled, only for solid items, and never twice for
    /// the same item and direction. It writes through the list indexer, so slots must already hold
    /// at least four entries. Once SlotCount reaches 4, further calls are ignored.
    /// </summary>
    private sealed class ShuttleSlotBuilder { public PlannerEngine Planner; public HashSet<string> occupied; internal void TryAddSlot(string item, string dir, ref SlotCursor a) { if (a.SlotCount < 4 && Planner.Solid(item) && !a.slots.Any(r => GetString(r, "itemId") == item && GetString(r, "direction") == dir)) a.slots[a.SlotCount++] = BuildObject(new object[] { "itemId", item, "direction", dir }); } }

    private sealed class ItemDirectionFilter { public string item; public string dir; internal bool MatchesItemDirection(JsonObject r) => GetString(r, "itemId") == item && GetString(r, "direction") == dir; }
    private sealed class CargoState { public List<JsonObject> cargo; public ShuttleSlotBuilder SlotFiller; }
    /// <summary>
    /// A slot is free for this end when it is on the end's source, faces output for the from side
    /// and input otherwise, and carries the first cargo item, so cargo must not be empty. Its base,
    /// source and slot key must also be absent from the occupied set.
    /// </summary>
    private sealed class EndSlotMatcher { public string side; public JsonObject end; public CargoState CargoState; internal bool MatchesBase(JsonObject b) => GetString(b, "id") == GetString(end, "baseId"); internal bool IsFreeSlot(JsonObject s) => GetString(s, "sourceId") == GetString(end, "sourceId") && GetString(s, "direction") == (side == "from" ? "output" : "input") && GetString(s, "itemId") == GetString(CargoState.cargo[0], "itemId") && !CargoState.SlotFiller.occupied.Contains(FormatSlotKey(BuildObject(new object[] { "baseId", GetString(end, "baseId"), "sourceId", GetString(end, "sourceId"), "slot", s["slot"] }))); }
}
