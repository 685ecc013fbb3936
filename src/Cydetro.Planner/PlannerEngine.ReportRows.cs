using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cydetro.Catalog;

namespace Cydetro.Planner;

public sealed partial class PlannerEngine : IDisposable
{
    private sealed partial class BalanceBuilder
    {
        internal JsonObject BuildSourceRow(JsonObject s)
        {

            if (PlannerEngine.GetString(s, "kind") == "deposit")
            {
                // Deposit rows yield a rate in units per minute: 60 / secPerUnit per extractor,
                // times the count. For example, secPerUnit 2 and count 3 give 90 per minute.
                // Deposits carry no stock, so volume and emptyMinutes stay null.
                JsonObject jsonObject = Engine.deposits[PlannerEngine.GetString(s, "depositId")];
                return PlannerEngine.BuildObject(["source", s, "rate", (object)(60.0 / PlannerEngine.GetNumberOr(jsonObject, "secPerUnit", 0.0) * PlannerEngine.GetNumberOr(s, "count", 0.0)), "deposit", jsonObject, "volume", null, "inventory", new JsonArray(), "emptyMinutes", null, "hasIdleStock", (object)false, "unknown", (object)false]);
            }
            // Item rows are built in inventory order, and BuildItemRow accumulates into used as it
            // goes. Reordering this list changes every row's start and empty times.
            List<JsonObject> list = PlannerEngine.ToObjectList(s["inventory"]).Select(BuildItemRow).ToList();
            bool num = list.Any((JsonObject i) => PlannerEngine.GetNumberOr(i, "quantity", 0.0) > 0.0 && PlannerEngine.GetNumberOr(i, "drain", 1.0) <= 1E-09);
            bool flag = list.Any((JsonObject i) => PlannerEngine.GetBool(i, "unknown"));
            // emptyMinutes is set only when no stock sits idle (held with no drain) and no item is
            // unknown. A row with a null time counts as -1, and an empty inventory yields 0 through
            // DefaultIfEmpty.
            return PlannerEngine.BuildObject(["source", s, "rate", null, "deposit", null, "volume", Engine.Volume(s["inventory"]), "inventory", PlannerEngine.ToJsonArray(list), "emptyMinutes", !(num || flag) ? ((object)list.Select((JsonObject i) => PlannerEngine.GetNumber(i, "emptyMinutes") ?? (-1.0)).DefaultIfEmpty().Max()) : null, "hasIdleStock", (object)num, "unknown", (object)flag]);
        }

        internal JsonObject BuildItemRow(JsonObject i)
        {

            string text = PlannerEngine.GetString(i, "itemId");
            JsonObject jsonObject = balance[text];
            // Drain is the net consumption, input minus output, floored at 0. A net producer
            // therefore never drains.
            double num = Math.Max(0.0, PlannerEngine.GetNumberOr(jsonObject, "input", 0.0) - PlannerEngine.GetNumberOr(jsonObject, "output", 0.0));
            // used holds the quantity already queued ahead of this row for the same item. Rows for
            // one item drain one after another, not in parallel. For example, at a drain of 2 per
            // minute, a first row of 10 runs from minute 0 to 5 and a second row of 6 runs from 5
            // to 8.
            double num2 = used.GetValueOrDefault(text);
            double num3 = PlannerEngine.GetNumberOr(i, "quantity", 0.0);
            used[text] = num2 + num3;
            JsonObject jsonObject2 = PlannerEngine.CloneObject(i);
            jsonObject2["drain"] = (PlannerEngine.GetBool(jsonObject, "unknown") ? null : ((JsonNode)num));
            // A drain at or below 1e-9 counts as no drain, so no finite start time exists and the
            // value is null.
            jsonObject2["startMinutes"] = ((PlannerEngine.GetBool(jsonObject, "unknown") || num <= 1E-09) ? null : ((JsonNode)(num2 / num)));
            // A row with zero quantity is already empty at 0, even when the drain is unknown or
            // zero.
            jsonObject2["emptyMinutes"] = ((num3 == 0.0) ? ((JsonNode)0) : ((PlannerEngine.GetBool(jsonObject, "unknown") || num <= 1E-09) ? null : ((JsonNode)((num2 + num3) / num))));
            // Only the first stocked row of an item, with nothing queued ahead of it, draws the
            // full drain now. Later rows report 0.
            jsonObject2["currentDraw"] = (!PlannerEngine.GetBool(jsonObject, "unknown") && num2 == 0.0) && num3 > 0.0 ? ((JsonNode)num) : ((JsonNode)0.0);
            jsonObject2["unknown"] = PlannerEngine.GetBool(jsonObject, "unknown");
            return jsonObject2;
        }

        internal JsonObject BuildOrganiserRow(JsonObject a)
        {

            return Engine.Infrastructure("B_Organiser", 1.0);
        }

        internal JsonObject BuildBuildingRow(JsonObject u)
        {

            return Engine.Infrastructure(PlannerEngine.GetString(u, "buildingId"), 1.0, utility: true);
        }

        internal JsonObject SumColumn(string key, bool add = false)
        {

            // known sums the column and treats missing values through GetNumberOr, while unknown
            // counts the rows whose value is null. With add set, the infrastructure rows join both
            // figures.
            return PlannerEngine.BuildObject(["known", rows.Sum((JsonObject r) => PlannerEngine.GetNumberOr(r, key)) + (add ? infra.Sum((JsonObject r) => PlannerEngine.GetNumberOr(r, key)) : 0.0), "unknown", rows.Count((JsonObject r) => r[key] == null) + (add ? infra.Count((JsonObject r) => r[key] == null) : 0)]);
        }
    }

    private sealed partial class PlanAnalyzer
    {
        public PlannerEngine Engine;
        public JsonObject Plan;
        public FlowOptions options;
        public List<JsonObject> shipments;
        public Dictionary<string, double> slots;
        public double? slotLimit;
        public Dictionary<string, JsonObject> routeMap;
        public List<JsonObject> shipmentReports;
        public List<JsonObject> allRoutes;
        public JsonObject merged;
        public List<JsonObject> storage;
        public List<string> warnings;
        public List<JsonObject> expeditions;
        public JsonObject flow;
        public HashSet<string> connected;
        public JsonObject power;
        public Func<JsonObject, bool> ShipmentFilter;
        public Func<JsonNode, bool> NodeFilter;
        public Func<JsonNode, bool> EndpointFilter;
        public Func<JsonObject, string> NameSelector;

        internal bool IsShuttleValid(JsonObject r)
        {

            return Engine.ShuttleValid(Plan, r);
        }

        internal void AddDeliveryRoute(string key, JsonNode from, JsonNode to, string item, double cap)
        {

            // Both endpoints use unit 1 on the grouped source node. The cap is stored under the
            // same id, so TotalDemand takes it as the demand for this route.
            options.Extra.Add(PlannerEngine.BuildObject(["id", key, "itemId", item, "from", PlannerEngine.BuildObject(["node", PlannerEngine.QualifiedGroup(PlannerEngine.GetString(from, "baseId"), "source:" + PlannerEngine.GetString(from, "sourceId")), "unit", 1]), "to", PlannerEngine.BuildObject(["node", PlannerEngine.QualifiedGroup(PlannerEngine.GetString(to, "baseId"), "source:" + PlannerEngine.GetString(to, "sourceId")), "unit", 1])]));
            options.Caps[key] = cap;
        }

        internal bool HasMultipleShipments(JsonNode end)
        {

            // Shuttles share a port only when base, source and slot all match. Invalid shuttles
            // are ignored, and the result is true only for two or more matches.
            return shipments.Count((JsonObject n) => Engine.ShuttleValid(Plan, n) && new[] { n["from"], n["to"] }.Any((JsonNode e) => PlannerEngine.GetString(e, "baseId") == PlannerEngine.GetString(end, "baseId") && PlannerEngine.GetString(e, "sourceId") == PlannerEngine.GetString(end, "sourceId") && PlannerEngine.GetNumber(e, "slot") == PlannerEngine.GetNumber(end, "slot"))) > 1;
        }

        internal bool IsSlotFull(JsonNode e)
        {

            // The comparison is strict, so a count equal to the limit is not full. With slotLimit
            // null the comparison is false, so no slot is ever full.
            return slots.GetValueOrDefault(PlannerEngine.Qualified(PlannerEngine.GetString(e, "baseId"), PlannerEngine.GetString(e, "sourceId"))) > slotLimit;
        }

        internal JsonObject BuildShuttleRow(JsonObject r)
        {

            JsonObject jsonObject = PlannerEngine.CloneObject(r);
            // Interval is the spacing between departures. For example, a 10-minute round trip with
            // 2 shuttles departs every 5 minutes.
            jsonObject["interval"] = PlannerEngine.GetNumberOr(r, "roundTripMinutes") / PlannerEngine.GetNumberOr(r, "shuttles");
            jsonObject["legs"] = PlannerEngine.ToJsonArray(new (string Direction, string Key)[2]
            {
                ("out", "cargo"),
                ("return", "returnCargo")
            }.SelectMany(((string Direction, string Key) pair) => PlannerEngine.ToObjectList(r[pair.Key]).Select((JsonObject i) =>
            {
                JsonObject jsonObject2 = PlannerEngine.CloneObject(i);
                // This key must match the one used when flows are solved, or current falls back to
                // 0.
                string key = "flight:" + PlannerEngine.GetString(r, "id") + ":" + pair.Direction + ":" + PlannerEngine.GetString(i, "itemId");
                // The maximum rate is one load per shuttle per round trip. For example, 20 units ×
                // 2 shuttles / 10 minutes give 4 per minute.
                double num = PlannerEngine.GetNumberOr(i, "quantity") * PlannerEngine.GetNumberOr(r, "shuttles") / PlannerEngine.GetNumberOr(r, "roundTripMinutes");
                jsonObject2["direction"] = pair.Direction;
                jsonObject2["current"] = (JsonNode)(routeMap.TryGetValue(key, out var value) ? PlannerEngine.GetNumber(value, "current") : (double?)0.0);
                jsonObject2["max"] = num;
                // Buffer is the rate times the departure interval, which equals one load. In the
                // example above, 4 × 5 gives 20.
                jsonObject2["buffer"] = num * PlannerEngine.GetNumberOr(r, "roundTripMinutes") / PlannerEngine.GetNumberOr(r, "shuttles");
                return jsonObject2;
            })));
            return jsonObject;
        }

        /// <summary>
        /// Demand for an item at a node is resolved in priority order: an explicit route cap, then
        /// fuel use of a matching utility, then the input rate of the destination row, and
        /// otherwise a recursive walk further downstream.
        /// </summary>
        internal double TotalDemand(string node, string item, HashSet<string> visited = null)
        {


            if (visited == null)
            {
                visited = new HashSet<string>();
            }
            // A node already on the current path contributes 0, which ends cycles.
            if (!visited.Add(node))
            {
                return 0.0;
            }
            double num = 0.0;
            NodeItemQuery query = new NodeItemQuery { node = node, item = item };
            IEnumerator<JsonObject> enumerator = allRoutes.Where(query.MatchesNodeItemRoute).GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    JsonObject r = enumerator.Current;
                    if (options.Caps.TryGetValue(PlannerEngine.GetString(r, "id"), out var value))
                    {
                        num += value;
                        continue;
                    }
                    JsonObject jsonObject = options.Rows.GetValueOrDefault(PlannerEngine.GetString(r["to"], "node"));
                    JsonObject jsonObject2 = PlannerEngine.ToObjectList(merged["utilities"]).FirstOrDefault(new FuelUtilityMatcher { route = r, nodeMatcher = query }.MatchesFuelUtility);
                    if (jsonObject2 != null)
                    {
                        num += Engine.FuelDemand(jsonObject2);
                    }
                    else if (jsonObject != null)
                    {
                        num += PlannerEngine.GetNumberOr(PlannerEngine.ToObjectList(jsonObject["inputs"]).FirstOrDefault(query.MatchesItemId), "rate");
                    }
                    else
                    {
                        // Each branch gets its own copy of the path set. Two sibling routes can
                        // then both reach a shared node, while a cycle is still cut.
                        num += TotalDemand(PlannerEngine.NodeId(r["to"]), item, new HashSet<string>(visited));
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }
            return num;
        }

        internal JsonObject BuildExpeditionRow(JsonObject e)
        {

            JsonObject source = Engine.SourceAt(Plan, e);
            // First throws when the destination has no storage entry, so every expedition must
            // target a listed storage point.
            JsonObject target = storage.First((JsonObject t) => PlannerEngine.GetString(t, "baseId") == PlannerEngine.GetString(e, "baseId") && PlannerEngine.GetString(t, "sourceId") == PlannerEngine.GetString(e, "destinationId"));
            JsonObject targetSource = Engine.SourceAt(Plan, PlannerEngine.BuildObject(["baseId", PlannerEngine.GetString(e, "baseId"), "sourceId", PlannerEngine.GetString(e, "destinationId")]));
            List<JsonObject> list = PlannerEngine.ToObjectList(source["inventory"]).Select((JsonObject i) =>
            {
                string item = PlannerEngine.GetString(i, "itemId");
                // Need is the larger of the destination's recorded outflow and the demand traced
                // downstream from its machine node.
                double num = Math.Max(PlannerEngine.GetNumberOr(target["outgoing"], item), TotalDemand(PlannerEngine.QualifiedGroup(PlannerEngine.GetString(e, "baseId"), "source:" + PlannerEngine.GetString(e, "destinationId")) + ":machine:1", item));
                // In repeat mode the expedition's own delivery rate, quantity / intervalMinutes,
                // is subtracted from incoming. Otherwise it would count as supply that covers
                // itself.
                double num2 = Math.Max(0.0, PlannerEngine.GetNumberOr(target["incoming"], item) - ((PlannerEngine.GetString(e, "mode") == "repeat") ? (PlannerEngine.GetNumberOr(i, "quantity") / PlannerEngine.GetNumberOr(e, "intervalMinutes")) : 0.0));
                double num3 = Math.Max(0.0, num - num2);
                double num4 = PlannerEngine.GetNumberOr(PlannerEngine.ToObjectList(targetSource["inventory"]).FirstOrDefault((JsonObject t) => PlannerEngine.GetString(t, "itemId") == item), "quantity");
                // Buffer covers the shortfall over one interval in repeat mode and until arrival
                // otherwise. Stock lasts when the destination quantity is at least shortfall ×
                // arrivalMinutes, or when there is no shortfall.
                return PlannerEngine.BuildObject(["itemId", item, "current", (object)(Engine.ExpeditionValid(Plan, e) ? (PlannerEngine.GetNumber(routeMap.GetValueOrDefault("expedition:" + PlannerEngine.GetString(e, "id") + ":" + item), "current") ?? 0.0) : 0.0), "need", num, "rate", (object)((PlannerEngine.GetString(e, "mode") == "repeat") ? (PlannerEngine.GetNumberOr(i, "quantity") / PlannerEngine.GetNumberOr(e, "intervalMinutes")) : 0.0), "buffer", (object)(num3 * PlannerEngine.GetNumberOr(e, (PlannerEngine.GetString(e, "mode") == "repeat") ? "intervalMinutes" : "arrivalMinutes")), "lastsUntilReturn", num3 == 0.0 || num4 >= num3 * PlannerEngine.GetNumberOr(e, "arrivalMinutes")]);
            }).ToList();
            if (list.Any((JsonObject c) => !PlannerEngine.GetBool(c, "lastsUntilReturn")))
            {
                warnings.Add(PlannerEngine.GetString(source, "name") + ": destination stock will not last until the next return.");
            }
            // The free-space check adds only the known cargo volume to the destination's current
            // volume. Unknown volumes are not counted.
            if (PlannerEngine.GetNumberOr(Engine.Volume(source["inventory"]), "known") + PlannerEngine.GetNumberOr(target, "volume") > PlannerEngine.GetNumberOr(target, "capacity"))
            {
                warnings.Add(PlannerEngine.GetString(source, "name") + ": cargo exceeds the destination's currently free space.");
            }
            JsonObject jsonObject = PlannerEngine.CloneObject(e);
            jsonObject["coverage"] = PlannerEngine.ToJsonArray(list);
            return jsonObject;
        }

        internal JsonObject BuildBaseReport(JsonObject b)
        {
            BaseReceipts receipts = new BaseReceipts();
            receipts.planBuilder = this;
            receipts.baseData = b;
            receipts.received = new Dictionary<string, double?>();
            foreach (JsonObject shipmentReport in shipmentReports)
            {
                foreach (JsonObject item in PlannerEngine.ToObjectList(shipmentReport["legs"]))
                {
                    // Outbound legs arrive at the "to" base, and return legs arrive at the "from"
                    // base.
                    if (PlannerEngine.GetString(shipmentReport[PlannerEngine.GetString(item, "direction") == "out" ? "to" : "from"], "baseId") == PlannerEngine.GetString(b, "id"))
                    {
                        receipts.AddArrival(PlannerEngine.GetString(item, "itemId"), PlannerEngine.GetNumber(item, "current"));
                    }
                }
            }
            foreach (JsonObject item2 in expeditions.Where(receipts.IsRepeatExpedition))
            {
                JsonObject jsonObject = Engine.SourceAt(Plan, item2);
                if (jsonObject == null)
                {
                    continue;
                }
                foreach (JsonObject item3 in PlannerEngine.ToObjectList(jsonObject["inventory"]))
                {
                    receipts.AddArrival(PlannerEngine.GetString(item3, "itemId"), PlannerEngine.GetNumber(routeMap.GetValueOrDefault("expedition:" + PlannerEngine.GetString(item2, "id") + ":" + PlannerEngine.GetString(item3, "itemId")), "current"));
                }
            }
            // Only items the base consumes on net are listed: input above output by more than
            // 1e-8, or unknown. They are sorted by display name under a fixed culture, so the
            // order does not depend on the machine's locale.
            return PlannerEngine.BuildObject(["baseId", PlannerEngine.GetString(b, "id"), "items", PlannerEngine.ToJsonArray(PlannerEngine.ToObjectList(Engine.Totals((JsonObject)b["plan"])["balance"]).Where((JsonObject i) => PlannerEngine.GetBool(i, "unknown") || PlannerEngine.GetNumberOr(i, "input") > PlannerEngine.GetNumberOr(i, "output") + 1E-08).Select(receipts.BuildItemBalance).OrderBy((JsonObject i) => Engine.Name(PlannerEngine.GetString(i, "itemId")), StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("en"), ignoreCase: false)))]);
        }

        internal string ItemDisplayName(JsonObject i)
        {

            return Engine.Name(PlannerEngine.GetString(i, "itemId"));
        }

        internal double? SupplyAt(JsonObject b, string source, string item, string direction)
        {

            NodeRateCalculator calculator = new NodeRateCalculator();
            calculator.planBuilder = this;
            calculator.item = item;
            calculator.direction = direction;
            calculator.plan = (JsonObject)b["plan"];
            calculator.seen = new HashSet<string>();
            // Each call starts a fresh seen set, so separate ports never share visited state.
            return calculator.ComputeNodeRate("source:" + source, 1.0);
        }

        internal IEnumerable<JsonObject> BuildPorts(JsonObject b)
        {
            return Engine.ShuttlePorts((JsonObject)b["plan"]).Select((JsonObject port) =>
            {
                JsonObject jsonObject = shipments.FirstOrDefault((JsonObject n) => Engine.ShuttleValid(Plan, n) && new[] { n["from"], n["to"] }.Any((JsonNode e) => PlannerEngine.GetString(e, "baseId") == PlannerEngine.GetString(b, "id") && PlannerEngine.GetString(e, "sourceId") == PlannerEngine.GetString(port, "sourceId") && PlannerEngine.GetNumber(e, "slot") == PlannerEngine.GetNumber(port, "slot")));
                // Only the first leg of the connected shuttle gives the port its current and max
                // values.
                JsonObject jsonObject2 = ((jsonObject == null) ? null : PlannerEngine.ToObjectList(shipmentReports.First((JsonObject s) => PlannerEngine.GetString(s, "id") == PlannerEngine.GetString(jsonObject, "id"))["legs"]).FirstOrDefault());
                int num = Engine.ShuttlePorts((JsonObject)b["plan"]).Count((JsonObject s) => PlannerEngine.GetString(s, "sourceId") == PlannerEngine.GetString(port, "sourceId") && PlannerEngine.GetString(s, "itemId") == PlannerEngine.GetString(port, "itemId") && PlannerEngine.GetString(s, "direction") == PlannerEngine.GetString(port, "direction"));
                double? num2 = SupplyAt(b, PlannerEngine.GetString(port, "sourceId"), PlannerEngine.GetString(port, "itemId"), PlannerEngine.GetString(port, "direction"));
                double? other = PlannerEngine.GetNumber(jsonObject2, "max");
                JsonObject jsonObject3 = PlannerEngine.CloneObject(port);
                jsonObject3["baseId"] = PlannerEngine.GetString(b, "id");
                jsonObject3["current"] = (JsonNode)((jsonObject2 == null) ? 0.0 : PlannerEngine.GetNumber(jsonObject2, "current"));
                // Supply is split evenly across ports that share the source, item and direction.
                // For example, 12 per minute over 3 ports gives 4 each. Output ports are further
                // capped by the shuttle leg's max, while input ports are limited by supply alone.
                jsonObject3["limit"] = ((PlannerEngine.GetString(port, "direction") == "input") ? ((num2 != null) ? new double?(num2.Value / (double)num) : null) : PlannerEngine.Min((num2 != null) ? new double?(num2.Value / (double)num) : null, other));
                jsonObject3["connected"] = jsonObject != null;
                return jsonObject3;
            });
        }

        internal JsonObject ExtractFuelPower(string bid)
        {

            // Keys have the form escaped base id, then "|", then the rest. Escaping means an id
            // containing "|" cannot match another base's prefix.
            string prefix = Uri.EscapeDataString(bid) + "|";
            JsonObject jsonObject = new JsonObject();
            foreach (KeyValuePair<string, JsonNode> item in (JsonObject)flow["fuelPower"])
            {
                if (item.Key.StartsWith(prefix))
                {
                    string key = item.Key;
                    int length = prefix.Length;
                    // The prefix is stripped, so the returned keys are relative to this base.
                    jsonObject[key.Substring(length, key.Length - length)] = PlannerEngine.ToNode(item.Value);
                }
            }
            return jsonObject;
        }
    }
}
