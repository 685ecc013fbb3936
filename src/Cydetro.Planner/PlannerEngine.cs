/*
 * Loads a production catalog as JSON, strips each recipe, building, item and deposit entry down to
 * a fixed set of fields, and indexes them for lookup. Call dispatches operations by name under a
 * 30-second budget that CheckBudget enforces through the shared deadline field. CheckDomain turns
 * a loose argument array into calls to the row, plan and route-flow calculations without that
 * budget. The remaining static helpers build and read JsonNode trees, and the node-id helpers
 * encode a machine as its group plus a unit number.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cydetro.Planner;
public sealed partial class PlannerEngine : IDisposable {
    private readonly JsonObject dataset;
    private readonly Dictionary<string, JsonObject> items, recipes, buildings, deposits;
    /// <summary>
    /// Stopwatch timestamp after which CheckBudget throws; zero means no limit, and Call clears it
    /// in a finally block.
    /// </summary>
    private long deadline;

    /// <summary>
    /// The catalog is deep-cloned before trimming, so the caller's object is never modified.
    /// </summary>
    public PlannerEngine(JsonObject? dataset = null) {
        // Keys are copied with ToArray before removal because removing from a JsonObject while
        // enumerating it would throw.
        void Keep(JsonObject value, string fields) { var allowed = fields.Split(' ').ToHashSet(); foreach (var key in value.Select(k => k.Key).Where(k => !allowed.Contains(k)).ToArray()) value.Remove(key); }
        this.dataset = CloneObject(dataset ?? PlannerCatalogAdapter.Load(Path.Combine(AppContext.BaseDirectory, "Data", "catalog.json")));
        foreach (var r in ToObjectList(this.dataset["data"]?["recipes"])) Keep(r, "id inputs outputs autoTimeSec manualTimeSec autoPowerCost craftableIn category workbench where isBlueprintLocked isRecycle unobtainable permit");
        foreach (var r in ToObjectList(this.dataset["data"]?["recipes"])) if (r["permit"] is JsonObject p) Keep(p, "name cost currency");
        foreach (var b in ToObjectList(this.dataset["data"]?["buildingList"])) Keep(b, "id name tag visible buildCost price energyDemand powerProduction droneRoutes shuttleSlots solidStorage kind maxBuildPoints powerStorage powerTransfer fluidStorage ftOilStorage fuelConsumption");
        foreach (var item in ToObjectList(this.dataset["data"]?["items"])) Keep(item, "id name cat super price visible fluidKind storage");
        foreach (var d in ToObjectList(this.dataset["data"]?["deposits"])) Keep(d, "resourceId name depositItem extractorTag ratePerMin secPerUnit type");
        items = IndexDataset("items", "id"); recipes = IndexDataset("recipes", "id"); buildings = IndexDataset("buildingList", "id"); deposits = IndexDataset("deposits", "resourceId");
        // Any recipe input or output whose id is not an indexed item makes construction fail with
        // InvalidDataException.
        foreach (var rec in recipes.Values) { rec["workbench"] ??= "Unspecified"; foreach (var n in ToObjectList(rec["inputs"]).Concat(ToObjectList(rec["outputs"]))) Require(items.ContainsKey(GetString(n, "id")), "Unknown recipe item."); }
    }

    public JsonObject Call(string operation, JsonNode? value = null) {
        // The deadline is the current timestamp plus 30 seconds' worth of Stopwatch ticks. With a
        // frequency of 10,000,000 ticks per second, that adds 300,000,000.
        deadline = Stopwatch.GetTimestamp() + 30 * Stopwatch.Frequency; var a = value as JsonObject;
        try { return operation switch {
            "empty" => NewProject(), "catalog" => Catalog(), "parse" => Parse(value), "report" => Report(Parse(value)),
            "row" => Row(a!["row"]!.AsObject(), GetNumberOr(a, "extra")), "route" => AddRoute(a!), "machine" => EditMachine(a!), "duplicateBase" => DuplicateBase(a!), "duplicateCard" => Duplicate(a!), "deleteGroup" => Delete(a!, true), "deleteCard" => Delete(a!, false), "prune" => Parse(Prune(CloneObject(value!))), "recordExpedition" => RecordExpedition(a!),
            _ => throw new InvalidDataException("Unknown planner operation.")}; } finally { deadline = 0; }
    }

    /// <summary>
    /// Reads args[0] as the dataset. The unknown-operation check comes only after the options are
    /// built, so the route-flow options are always parsed first.
    /// </summary>
    internal JsonObject CheckDomain(string operation, JsonArray args) {
        JsonNode? ArgumentAt(int index) => index < args.Count ? args[index] : null;
        var dataset = (JsonObject)args[0]!;
        if (operation == "calculateRow") return Row(dataset, GetNumber(ArgumentAt(1)) ?? 0);
        if (operation == "calculatePlan") return Totals(dataset, ArgumentAt(1) as JsonObject, GetNumber(ArgumentAt(2)));
        var options = new FlowOptions();
        if (ArgumentAt(1) is JsonObject d) { options.Extra = ToObjectList(d["extraRoutes"]); options.StockTransfers = GetBool(d, "stockTransfers");
            // A missing fullStorage list yields an empty set.
            options.Full = (d["fullStorage"] as JsonArray ?? new JsonArray()).Select(x => GetString(x)).ToHashSet();
            if (d["baseByGroup"] is JsonObject bases) options.Bases = bases.ToDictionary(k => k.Key, k => GetString(k.Value));
            if (d["routeCaps"] is JsonObject caps) options.Caps = caps.ToDictionary(k => k.Key, k => GetNumber(k.Value) ?? 0);
            // Each recurring entry maps a key to a nested key-to-number map. Missing numbers
            // become 0.
            if (d["recurring"] is JsonObject recurring) options.Recurring = recurring.ToDictionary(k => k.Key, k => ((JsonObject)k.Value!).ToDictionary(v => v.Key, v => GetNumber(v.Value) ?? 0));
            if (d["rows"] is JsonObject rows) options.Rows = rows.ToDictionary(k => k.Key, k => CloneObject(k.Value!)); }
        Require(operation == "calculateRouteFlow", "Unknown check operation.");
        return Flow(dataset, options);
    }
    /// <summary>
    /// Takes alternating keys and values, so ("x", 80, "y", 100) gives {"x":80,"y":100}. Values
    /// pass through ToNode, which clones nodes, because a System.Text.Json node can have only one
    /// parent.
    /// </summary>
    private static JsonObject BuildObject(params object?[] pairs) { var o = new JsonObject(); for (int i = 0; i < pairs.Length; i += 2) o[(string)pairs[i]!] = ToNode(pairs[i + 1]); return o; }
    private static JsonNode ToNode(object? value) => value is JsonNode n ? n.DeepClone() : JsonSerializer.SerializeToNode(value)!;
    private static JsonArray ToJsonArray(IEnumerable<JsonNode?> values) => new JsonArray(values.Select(v => v?.DeepClone()).ToArray());
    /// <summary>
    /// A value that is not an array gives an empty list, and array elements that are not objects
    /// are dropped.
    /// </summary>
    private static List<JsonObject> ToObjectList(JsonNode? n) => n is JsonArray a ? a.OfType<JsonObject>().ToList() : [];
    private static string GetString(JsonNode? n, string? key = null) => (key is null ? n : n?[key])?.GetValue<string>() ?? "";
    /// <summary>
    /// Reads the number directly when possible. Otherwise it deserializes the node's JSON text as a
    /// double. A missing node or key gives null.
    /// </summary>
    private static double? GetNumber(JsonNode? n, string? key = null) { var v = key is null ? n : n?[key]; return v is JsonValue j && j.TryGetValue<double>(out var d) ? d : (v is null ? null : JsonSerializer.Deserialize<double>(v.ToJsonString())); }
    private static double GetNumberOr(JsonNode? n, string key, double fallback = 0) => GetNumber(n, key) ?? fallback;
    private static bool GetBool(JsonNode? n, string key) => n?[key]?.GetValue<bool>() == true;
    private static JsonObject CloneObject(JsonNode n) => (JsonObject)n.DeepClone();
    private static string Id() => Guid.NewGuid().ToString();
    /// <summary>
    /// Replaces a missing or non-object child with an empty object and returns the live child, so
    /// callers can mutate it in place.
    /// </summary>
    private static JsonObject Obj(JsonObject n, string key) { if (n[key] is not JsonObject) n[key] = new JsonObject(); return (JsonObject)n[key]!; }
    private static JsonArray Arr(JsonObject n, string key) { if (n[key] is not JsonArray) n[key] = new JsonArray(); return (JsonArray)n[key]!; }
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }

    /// <summary>
    /// {"node":"g1","unit":2} becomes "g1:machine:2". Group then strips the suffix to give "g1",
    /// Unit parses the text after the last colon to give 2, and End rebuilds the original pair.
    /// </summary>
    private static string NodeId(JsonNode e) => GetString(e, "node") + ":machine:" + GetNumberOr(e, "unit");
    private static string Group(string id) => Regex.Replace(id, ":machine:\\d+$", "");
    private static int Unit(string id) { var s = id; return int.Parse(s[(s.LastIndexOf(':') + 1)..]); }
    private static JsonObject End(string id) => BuildObject("node", Group(id), "unit", Unit(id));
    /// <summary>
    /// Tries the item entry first, then the building entry, and falls back to the raw id when
    /// neither exists.
    /// </summary>
    private string Name(string id) => (items.GetValueOrDefault(id) is { } item ? JsonFields.GetString(item, "name", "") : null) ?? (buildings.GetValueOrDefault(id) is { } building ? JsonFields.GetString(building, "name", "") : null) ?? id;
    private string RecipeName(JsonObject r) => string.Join(" + ", ToObjectList(r["outputs"]).Select(o => Name(GetString(o, "id"))));
    /// <summary>
    /// A building qualifies only if it is visible, has a tag, and that tag appears in the recipe's
    /// craftableIn list.
    /// </summary>
    private List<JsonObject> Compatible(JsonObject r) => buildings.Values.Where(b => b["tag"] is not null && GetBool(b, "visible") && (r["craftableIn"] as JsonArray)?.Any(t => GetString(t) == GetString(b, "tag")) == true).ToList();
    private List<JsonObject> Constructors(string id) => recipes.Values.Where(r => ToObjectList(r["outputs"]).Any(o => GetString(o, "id") == id)).ToList();
    private bool Solid(string id) => GetString(items.GetValueOrDefault(id), "fluidKind") == "solid";
    private bool Fuel(JsonObject u) => buildings.GetValueOrDefault(GetString(u, "buildingId"))?["fuelConsumption"] is not null;
    /// <summary>
    /// Scales fuelPerMinute by the availability percentage, which defaults to 100. For example, 6
    /// per minute at 50 gives 3. The result is 0 when the building has no fuelConsumption or no
    /// fuel item is chosen.
    /// </summary>
    private double FuelDemand(JsonObject u) => Fuel(u) && GetString(u, "fuelItemId") != "" ? GetNumberOr(u, "fuelPerMinute") * GetNumberOr(u, "availability", 100) / 100 : 0;
    private List<JsonObject> Utilities() => buildings.Values.Where(b => GetBool(b, "visible") && (new[] { "Power", "Command", "BaseBuilding" }.Contains(GetString(b, "kind")) || new[] { "B_LandingPad", "B_Shipyard", "B_Chest" }.Contains(GetString(b, "id")))).ToList();
    private void CheckBudget() { if (deadline != 0 && Stopwatch.GetTimestamp() > deadline) throw new TimeoutException("Planner calculation exceeded 30 seconds. Reduce the plan or its route complexity."); }
    /// <summary>
    /// Adds the utilities list, an empty fuels array when none exists, and one recipe choice per
    /// recipe, giving its output names and compatible building ids.
    /// </summary>
    private JsonObject Catalog() { var c = CloneObject(dataset); c["utilities"] = ToJsonArray(Utilities()); c["fuels"] ??= new JsonArray(); c["recipeChoices"] = ToJsonArray(recipes.Values.Select(r => BuildObject("id", GetString(r, "id"), "name", RecipeName(r), "buildings", Compatible(r).Select(b => GetString(b, "id")))));
        return c; }
    private JsonObject EmptyPlan() => BuildObject("version", 1, "dataVersion", dataset["meta"]?["dataVersion"], "name", "Untitled production plan", "extraCycleSeconds", 0, "rows", new JsonArray());
    /// <summary>
    /// Wraps a plan, or a new version-1 plan, in a version-2 project that holds a single base with
    /// the id "base-1".
    /// </summary>
    private JsonObject NewProject(JsonObject? plan = null) => BuildObject("version", 2, "name", "My base network", "activeBaseId", "base-1", "bases", new JsonArray(BuildObject("id", "base-1", "plan", plan ?? EmptyPlan(), "position", BuildObject("x", 80, "y", 100), "collapsed", true)), "shipments", new JsonArray(), "expeditions", new JsonArray());
    public void Dispose() { }
    /// <summary>
    /// Flow used on an edge, clamped at zero.
    /// </summary>
    private static double Moved(FlowEdge? a) => a is null ? 0 : Math.Max(0.0, a.Initial - a.Remaining);
    /// <summary>
    /// Splits total evenly, capping members at their limits and sharing the rest among the others.
    /// For total 10 and limits [2,5,8], the first share is 3.33, so the first member gets 2. The
    /// remaining 8 splits into 4 and 4, giving [2,4,4]. If every member is capped, the leftover
    /// stays unassigned.
    /// </summary>
    private static double[] Fair(double total, double[] limits) { var result = new double[limits.Length]; var active = Enumerable.Range(0, limits.Length).ToList(); while (active.Count > 0 && total > 1e-10) { var share = total / active.Count; var cap = active.Where(i => limits[i] <= share).ToList(); if (cap.Count == 0) { foreach (var i in active) result[i] = share; break; } foreach (var i in cap) { result[i] = limits[i]; total -= limits[i]; } active.RemoveAll(cap.Contains); } return result; }
    /// <summary>
    /// Encoding the pair as a JSON array keeps keys distinct even when node or item ids contain
    /// separator characters.
    /// </summary>
    private static string PortKey(string node, string item) => new JsonArray(node, item).ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    /// <summary>
    /// A null bound counts as no bound, so only present values are compared.
    /// </summary>
    private static double? Min(double? a, double? b) => a is null ? b : b is null ? a : Math.Min(a.Value, b.Value);
}
