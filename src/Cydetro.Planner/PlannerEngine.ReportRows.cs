/*
 * Builds the JSON report rows for a plan. BalanceBuilder turns storage sources and their item
 * stacks into rows with drain rates and times until empty, and also builds infrastructure rows and
 * column totals. PlanAnalyzer reports on shuttles, expeditions, per-base receipts and shuttle
 * ports. Item rows share the used tally per item, so stacks of one item count as draining one
 * after another in call order. PlanAnalyzer's methods read its public fields, such as routeMap for
 * current rates by route id and shipmentReports for shuttle legs, so those fields must be filled
 * before any report is built.
 */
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
            // Deposit sources have no inventory, so they get a production rate instead of drain
            // figures. Their volume and emptyMinutes are null and their inventory is empty.
            if (PlannerEngine.GetString(s, "kind") == "deposit")
            {
                JsonObject deposit = Engine.deposits[PlannerEngine.GetString(s, "depositId")];
                // The rate is per minute: 60 seconds divided by seconds per unit, times the
                // deposit count. For example, 2 s per unit and a count of 3 give 60 / 2 * 3 = 90
                // units per minute.
                return PlannerEngine.BuildObject(["source", s, "rate", 60.0 / PlannerEngine.GetNumberOr(deposit, "secPerUnit", 0.0) * PlannerEngine.GetNumberOr(s, "count", 0.0), "deposit", deposit, "volume", null, "inventory", new JsonArray(), "emptyMinutes", null, "hasIdleStock", false, "unknown", false]);
            }
            // Calling BuildItemRow here adds each stack's quantity to the shared used tally.
            // Building the same source twice would therefore push its stacks later in the queue.
            List<JsonObject> itemRows = PlannerEngine.ToObjectList(s["inventory"]).Select(BuildItemRow).ToList();
            // A missing drain defaults to 1.0, so stacks whose drain is null because the balance
            // is unknown are not counted as idle. Those stacks are caught by the unknown check
            // instead.
            bool hasIdleStock = itemRows.Any((JsonObject i) => PlannerEngine.GetNumberOr(i, "quantity", 0.0) > 0.0 && PlannerEngine.GetNumberOr(i, "drain", 1.0) <= 1E-09);
            bool unknown = itemRows.Any((JsonObject i) => PlannerEngine.GetBool(i, "unknown"));
            // emptyMinutes is set only when no stock sits idle (held with no drain) and no item is
            // unknown. A row with a null time counts as -1, and an empty inventory yields 0 through
            // DefaultIfEmpty.
            return PlannerEngine.BuildObject(["source", s, "rate", null, "deposit", null, "volume", Engine.Volume(s["inventory"]), "inventory", PlannerEngine.ToJsonArray(itemRows), "emptyMinutes", !(hasIdleStock || unknown) ? itemRows.Select((JsonObject i) => PlannerEngine.GetNumber(i, "emptyMinutes") ?? (-1.0)).DefaultIfEmpty().Max() : null, "hasIdleStock", hasIdleStock, "unknown", unknown]);
        }

        /// <summary>
        /// Stacks of the same item across sources drain in the order this method is called. The
        /// quantity already queued before this stack delays when it starts and when it runs out.
        /// </summary>
        internal JsonObject BuildItemRow(JsonObject i)
        {
            string itemId = PlannerEngine.GetString(i, "itemId");
            JsonObject balanceRow = balance[itemId];
            // Drain is the net consumption of the item, input minus output, and is never below
            // zero. An item with surplus output has zero drain.
            double drain = Math.Max(0.0, PlannerEngine.GetNumberOr(balanceRow, "input", 0.0) - PlannerEngine.GetNumberOr(balanceRow, "output", 0.0));
            double queued = used.GetValueOrDefault(itemId);
            double quantity = PlannerEngine.GetNumberOr(i, "quantity", 0.0);
            // The tally is updated before the row is built, so the next stack of this item sees
            // this stack as queued ahead of it.
            used[itemId] = queued + quantity;
            JsonObject row = PlannerEngine.CloneObject(i);
            row["drain"] = PlannerEngine.GetBool(balanceRow, "unknown") ? null : drain;
            // For example, with a drain of 2 per minute and 10 units queued ahead, a stack of 6
            // starts at 10 / 2 = 5 minutes and empties at 16 / 2 = 8 minutes. A drain of at most
            // 1e-9 counts as none, and the times become null.
            row["startMinutes"] = PlannerEngine.GetBool(balanceRow, "unknown") || drain <= 1E-09 ? null : queued / drain;
            // An empty stack reports 0 minutes even when the drain is unknown or zero.
            row["emptyMinutes"] = quantity == 0.0 ? 0 : PlannerEngine.GetBool(balanceRow, "unknown") || drain <= 1E-09 ? null : (queued + quantity) / drain;
            // Only a stack with nothing queued ahead of it and some stock carries the current
            // draw. Later stacks of the same item report 0, so summing the draws does not count
            // the drain twice.
            row["currentDraw"] = (!PlannerEngine.GetBool(balanceRow, "unknown") && queued == 0.0) && quantity > 0.0 ? drain : 0.0;
            row["unknown"] = PlannerEngine.GetBool(balanceRow, "unknown");
            return row;
        }

        internal JsonObject BuildOrganiserRow(JsonObject a)
        {
            // Returns one infrastructure row for the fixed organiser building id, with a count of
            // 1.
            return Engine.Infrastructure("B_Organiser", 1.0);
        }

        internal JsonObject BuildBuildingRow(JsonObject u)
        {
            // Builds a utility infrastructure row for the building id of the given entry, with a
            // count of 1.
            return Engine.Infrastructure(PlannerEngine.GetString(u, "buildingId"), 1.0, utility: true);
        }

        /// <summary>
        /// Totals one column over the rows, and also over the infrastructure rows when add is true.
        /// Rows whose value is null or missing are counted in unknown rather than summed.
        /// </summary>
        internal JsonObject SumColumn(string key, bool add = false)
        {
            return PlannerEngine.BuildObject(["known", rows.Sum((JsonObject r) => PlannerEngine.GetNumberOr(r, key)) + (add ? infra.Sum((JsonObject r) => PlannerEngine.GetNumberOr(r, key)) : 0.0), "unknown", rows.Count((JsonObject r) => r[key] == null) + (add ? infra.Count((JsonObject r) => r[key] == null) : 0)]);
        }
    }

    private sealed partial class PlanAnalyzer
    {
        public PlannerEngine Engine;
        public JsonObject Plan;
        public FlowOptions options;
        public List<JsonObject> shipments;
        /// <summary>
        /// Occupancy per qualified base and source id, which IsSlotFull compares against slotLimit.
        /// </summary>
        public Dictionary<string, double> slots;
        public double? slotLimit;
        /// <summary>
        /// Route results keyed by route id, for example "flight:…" and "expedition:…" keys. Each
        /// value carries a "current" rate.
        /// </summary>
        public Dictionary<string, JsonObject> routeMap;
        /// <summary>
        /// Filled from BuildShuttleRow results. BuildBaseReport and BuildPorts look up legs here by
        /// shipment id.
        /// </summary>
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
            // Adds a route between the source nodes of two bases, one unit per item. Its id is
            // also the key of its cap in options.Caps, which TotalDemand reads as that route's
            // demand.
            options.Extra.Add(PlannerEngine.BuildObject(["id", key, "itemId", item, "from", PlannerEngine.BuildObject(["node", PlannerEngine.QualifiedGroup(PlannerEngine.GetString(from, "baseId"), "source:" + PlannerEngine.GetString(from, "sourceId")), "unit", 1]), "to", PlannerEngine.BuildObject(["node", PlannerEngine.QualifiedGroup(PlannerEngine.GetString(to, "baseId"), "source:" + PlannerEngine.GetString(to, "sourceId")), "unit", 1])]));
            options.Caps[key] = cap;
        }

        internal bool HasMultipleShipments(JsonNode end)
        {
            // A shuttle counts once even if both of its ends match. The end must match on base id,
            // source id and slot, and only shuttles that pass ShuttleValid are counted.
            return shipments.Count((JsonObject n) => Engine.ShuttleValid(Plan, n) && new[] { n["from"], n["to"] }.Any((JsonNode e) => PlannerEngine.GetString(e, "baseId") == PlannerEngine.GetString(end, "baseId") && PlannerEngine.GetString(e, "sourceId") == PlannerEngine.GetString(end, "sourceId") && PlannerEngine.GetNumber(e, "slot") == PlannerEngine.GetNumber(end, "slot"))) > 1;
        }

        internal bool IsSlotFull(JsonNode e)
        {
            // An id that is not in slots counts as 0. A comparison against a null slotLimit is
            // false, so without a limit no slot is ever full.
            return slots.GetValueOrDefault(PlannerEngine.Qualified(PlannerEngine.GetString(e, "baseId"), PlannerEngine.GetString(e, "sourceId"))) > slotLimit;
        }

        internal JsonObject BuildShuttleRow(JsonObject r)
        {
            JsonObject report = PlannerEngine.CloneObject(r);
            // The interval is the time between departures. For example, a 12 minute round trip
            // with 3 shuttles gives one departure every 4 minutes.
            report["interval"] = PlannerEngine.GetNumberOr(r, "roundTripMinutes") / PlannerEngine.GetNumberOr(r, "shuttles");
            // Outbound legs come from cargo and are listed before return legs, which come from
            // returnCargo. BuildPorts relies on this order when it takes the first leg.
            report["legs"] = PlannerEngine.ToJsonArray(new (string Direction, string Key)[2]
            {
                ("out", "cargo"),
                ("return", "returnCargo")
            }.SelectMany(((string Direction, string Key) pair) => PlannerEngine.ToObjectList(r[pair.Key]).Select((JsonObject i) =>
            {
                JsonObject leg = PlannerEngine.CloneObject(i);
                string key = "flight:" + PlannerEngine.GetString(r, "id") + ":" + pair.Direction + ":" + PlannerEngine.GetString(i, "itemId");
                // The maximum rate is one load per shuttle per round trip. For example, 30 units
                // with 3 shuttles and a 12 minute trip give 30 * 3 / 12 = 7.5 per minute.
                double maxRate = PlannerEngine.GetNumberOr(i, "quantity") * PlannerEngine.GetNumberOr(r, "shuttles") / PlannerEngine.GetNumberOr(r, "roundTripMinutes");
                leg["direction"] = pair.Direction;
                // Legs whose flight route is not in routeMap report a current rate of 0.
                leg["current"] = routeMap.TryGetValue(key, out var value) ? PlannerEngine.GetNumber(value, "current") : 0.0;
                leg["max"] = maxRate;
                // The buffer is the maximum rate times the interval, which works out to one
                // shuttle load. In the example above, 7.5 * 4 = 30.
                leg["buffer"] = maxRate * PlannerEngine.GetNumberOr(r, "roundTripMinutes") / PlannerEngine.GetNumberOr(r, "shuttles");
                return leg;
            })));
            return report;
        }

        /// <summary>
        /// Adds up the demand for an item on every route leaving the node that matches the query. A
        /// route's demand comes from its cap, a matching fuel utility, the input rate of the
        /// destination row, or, failing those, a recursive walk into the destination node.
        /// </summary>
        internal double TotalDemand(string node, string item, HashSet<string> visited = null)
        {
            visited ??= new HashSet<string>();
            // A node already on the current path adds nothing, which stops cycles. Each branch
            // gets its own copy of visited, so a node reached by two different paths is counted on
            // both.
            if (!visited.Add(node))
            {
                return 0.0;
            }
            double demand = 0.0;
            NodeItemQuery query = new NodeItemQuery { node = node, item = item };
            foreach (JsonObject r in allRoutes.Where(query.MatchesNodeItemRoute))
            {
                // A capped route, such as one added by AddDeliveryRoute, counts its cap and is not
                // followed any further.
                if (options.Caps.TryGetValue(PlannerEngine.GetString(r, "id"), out var value))
                {
                    demand += value;
                    continue;
                }
                JsonObject row = options.Rows.GetValueOrDefault(PlannerEngine.GetString(r["to"], "node"));
                JsonObject utility = PlannerEngine.ToObjectList(merged["utilities"]).FirstOrDefault(new FuelUtilityMatcher { route = r, nodeMatcher = query }.MatchesFuelUtility);
                if (utility != null)
                {
                    demand += Engine.FuelDemand(utility);
                }
                else if (row != null)
                {
                    demand += PlannerEngine.GetNumberOr(PlannerEngine.ToObjectList(row["inputs"]).FirstOrDefault(query.MatchesItemId), "rate");
                }
                else
                {
                    demand += TotalDemand(PlannerEngine.NodeId(r["to"]), item, new HashSet<string>(visited));
                }
            }
            return demand;
        }

        internal JsonObject BuildExpeditionRow(JsonObject e)
        {
            JsonObject source = Engine.SourceAt(Plan, e);
            // First throws if no storage entry matches the expedition's base and destination.
            JsonObject target = storage.First((JsonObject t) => PlannerEngine.GetString(t, "baseId") == PlannerEngine.GetString(e, "baseId") && PlannerEngine.GetString(t, "sourceId") == PlannerEngine.GetString(e, "destinationId"));
            JsonObject targetSource = Engine.SourceAt(Plan, PlannerEngine.BuildObject(["baseId", PlannerEngine.GetString(e, "baseId"), "sourceId", PlannerEngine.GetString(e, "destinationId")]));
            List<JsonObject> coverage = PlannerEngine.ToObjectList(source["inventory"]).Select((JsonObject i) =>
            {
                string item = PlannerEngine.GetString(i, "itemId");
                // The need is the larger of the destination's outgoing rate and the demand found
                // by TotalDemand from the destination's first machine node.
                double need = Math.Max(PlannerEngine.GetNumberOr(target["outgoing"], item), TotalDemand(PlannerEngine.QualifiedGroup(PlannerEngine.GetString(e, "baseId"), "source:" + PlannerEngine.GetString(e, "destinationId")) + ":machine:1", item));
                // A repeating expedition's own delivery rate, quantity divided by interval, is
                // taken out of the incoming rate, so the expedition is not counted as covering
                // itself.
                double incoming = Math.Max(0.0, PlannerEngine.GetNumberOr(target["incoming"], item) - ((PlannerEngine.GetString(e, "mode") == "repeat") ? (PlannerEngine.GetNumberOr(i, "quantity") / PlannerEngine.GetNumberOr(e, "intervalMinutes")) : 0.0));
                double shortfall = Math.Max(0.0, need - incoming);
                double stocked = PlannerEngine.GetNumberOr(PlannerEngine.ToObjectList(targetSource["inventory"]).FirstOrDefault((JsonObject t) => PlannerEngine.GetString(t, "itemId") == item), "quantity");
                // For example, a need of 5, incoming of 2 and arrivalMinutes of 10 give a
                // shortfall of 3. Stock lasts until return only if at least 3 * 10 = 30 units are
                // held. The buffer uses intervalMinutes for repeat mode and arrivalMinutes
                // otherwise.
                return PlannerEngine.BuildObject(["itemId", item, "current", Engine.ExpeditionValid(Plan, e) ? (PlannerEngine.GetNumber(routeMap.GetValueOrDefault("expedition:" + PlannerEngine.GetString(e, "id") + ":" + item), "current") ?? 0.0) : 0.0, "need", need, "rate", PlannerEngine.GetString(e, "mode") == "repeat" ? PlannerEngine.GetNumberOr(i, "quantity") / PlannerEngine.GetNumberOr(e, "intervalMinutes") : 0.0, "buffer", shortfall * PlannerEngine.GetNumberOr(e, PlannerEngine.GetString(e, "mode") == "repeat" ? "intervalMinutes" : "arrivalMinutes"), "lastsUntilReturn", shortfall == 0.0 || stocked >= shortfall * PlannerEngine.GetNumberOr(e, "arrivalMinutes")]);
            }).ToList();
            // At most one warning is added per expedition, however many items fall short.
            if (coverage.Any((JsonObject c) => !PlannerEngine.GetBool(c, "lastsUntilReturn")))
            {
                warnings.Add(PlannerEngine.GetString(source, "name") + ": destination stock will not last until the next return.");
            }
            // The free-space check adds the known cargo volume to the destination's current volume
            // and compares the sum with its capacity.
            if (PlannerEngine.GetNumberOr(Engine.Volume(source["inventory"]), "known") + PlannerEngine.GetNumberOr(target, "volume") > PlannerEngine.GetNumberOr(target, "capacity"))
            {
                warnings.Add(PlannerEngine.GetString(source, "name") + ": cargo exceeds the destination's currently free space.");
            }
            JsonObject report = PlannerEngine.CloneObject(e);
            report["coverage"] = PlannerEngine.ToJsonArray(coverage);
            return report;
        }

        internal JsonObject BuildBaseReport(JsonObject b)
        {
            BaseReceipts receipts = new BaseReceipts();
            receipts.analyzer = this;
            receipts.baseData = b;
            receipts.received = new Dictionary<string, double?>();
            foreach (JsonObject shipmentReport in shipmentReports)
            {
                foreach (JsonObject leg in PlannerEngine.ToObjectList(shipmentReport["legs"]))
                {
                    // An outbound leg arrives at the shipment's "to" base, and a return leg
                    // arrives at its "from" base.
                    if (PlannerEngine.GetString(shipmentReport[PlannerEngine.GetString(leg, "direction") == "out" ? "to" : "from"], "baseId") == PlannerEngine.GetString(b, "id"))
                    {
                        receipts.AddArrival(PlannerEngine.GetString(leg, "itemId"), PlannerEngine.GetNumber(leg, "current"));
                    }
                }
            }
            foreach (JsonObject expedition in expeditions.Where(receipts.IsRepeatExpedition))
            {
                JsonObject source = Engine.SourceAt(Plan, expedition);
                // Expeditions whose source cannot be resolved add no arrivals.
                if (source == null)
                {
                    continue;
                }
                foreach (JsonObject stack in PlannerEngine.ToObjectList(source["inventory"]))
                {
                    receipts.AddArrival(PlannerEngine.GetString(stack, "itemId"), PlannerEngine.GetNumber(routeMap.GetValueOrDefault("expedition:" + PlannerEngine.GetString(expedition, "id") + ":" + PlannerEngine.GetString(stack, "itemId")), "current"));
                }
            }
            // Only items in deficit are listed: those whose input exceeds output by more than
            // 1e-8, and those with an unknown balance. They are sorted by display name with a
            // case-sensitive English comparer.
            return PlannerEngine.BuildObject(["baseId", PlannerEngine.GetString(b, "id"), "items", PlannerEngine.ToJsonArray(PlannerEngine.ToObjectList(Engine.Totals((JsonObject)b["plan"])["balance"]).Where((JsonObject i) => PlannerEngine.GetBool(i, "unknown") || PlannerEngine.GetNumberOr(i, "input") > PlannerEngine.GetNumberOr(i, "output") + 1E-08).Select(receipts.BuildItemBalance).OrderBy((JsonObject i) => Engine.Name(PlannerEngine.GetString(i, "itemId")), StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("en"), ignoreCase: false)))]);
        }

        internal string ItemDisplayName(JsonObject i)
        {
            return Engine.Name(PlannerEngine.GetString(i, "itemId"));
        }

        internal double? SupplyAt(JsonObject b, string source, string item, string direction)
        {
            NodeRateCalculator calculator = new NodeRateCalculator();
            calculator.analyzer = this;
            calculator.item = item;
            calculator.direction = direction;
            calculator.plan = (JsonObject)b["plan"];
            calculator.seen = new HashSet<string>();
            // The rate is computed from the source node of the given base's own plan, starting
            // with a factor of 1 and an empty seen set.
            return calculator.ComputeNodeRate("source:" + source, 1.0);
        }

        internal IEnumerable<JsonObject> BuildPorts(JsonObject b)
        {
            // The sequence is lazy. It reads shipments and shipmentReports only when it is
            // enumerated, and it runs again on each enumeration.
            return Engine.ShuttlePorts((JsonObject)b["plan"]).Select((JsonObject port) =>
            {
                JsonObject shipment = shipments.FirstOrDefault((JsonObject n) => Engine.ShuttleValid(Plan, n) && new[] { n["from"], n["to"] }.Any((JsonNode e) => PlannerEngine.GetString(e, "baseId") == PlannerEngine.GetString(b, "id") && PlannerEngine.GetString(e, "sourceId") == PlannerEngine.GetString(port, "sourceId") && PlannerEngine.GetNumber(e, "slot") == PlannerEngine.GetNumber(port, "slot")));
                // The first leg is the first outbound cargo item, or the first return item when
                // there is no outbound cargo. First throws if the shipment has no report.
                JsonObject leg = ((shipment == null) ? null : PlannerEngine.ToObjectList(shipmentReports.First((JsonObject s) => PlannerEngine.GetString(s, "id") == PlannerEngine.GetString(shipment, "id"))["legs"]).FirstOrDefault());
                // The count always includes the port itself, so it is at least 1.
                int sharing = Engine.ShuttlePorts((JsonObject)b["plan"]).Count((JsonObject s) => PlannerEngine.GetString(s, "sourceId") == PlannerEngine.GetString(port, "sourceId") && PlannerEngine.GetString(s, "itemId") == PlannerEngine.GetString(port, "itemId") && PlannerEngine.GetString(s, "direction") == PlannerEngine.GetString(port, "direction"));
                double? supply = SupplyAt(b, PlannerEngine.GetString(port, "sourceId"), PlannerEngine.GetString(port, "itemId"), PlannerEngine.GetString(port, "direction"));
                double? legMax = PlannerEngine.GetNumber(leg, "max");
                JsonObject portRate = PlannerEngine.CloneObject(port);
                portRate["baseId"] = PlannerEngine.GetString(b, "id");
                portRate["current"] = leg == null ? 0.0 : PlannerEngine.GetNumber(leg, "current");
                // The supply is split evenly among ports with the same source, item and direction.
                // Output ports are also capped by the leg's maximum. For example, a supply of 12
                // over 3 ports gives 4 each, and a leg maximum of 3 lowers that to 3.
                portRate["limit"] = PlannerEngine.GetString(port, "direction") == "input" ? supply / sharing : PlannerEngine.Min(supply / sharing, legMax);
                portRate["connected"] = shipment != null;
                return portRate;
            });
        }

        internal JsonObject ExtractFuelPower(string bid)
        {
            // Keys are matched on the URI-escaped base id followed by "|". Escaping turns any "|"
            // inside the id into "%7C", so an id containing "|" cannot match another base's keys.
            string prefix = Uri.EscapeDataString(bid) + "|";
            JsonObject fuelPower = new JsonObject();
            foreach (KeyValuePair<string, JsonNode> item in (JsonObject)flow["fuelPower"])
            {
                if (item.Key.StartsWith(prefix))
                {
                    // The prefix is removed, so the result is keyed by the rest of each flow key.
                    fuelPower[item.Key[prefix.Length..]] = PlannerEngine.ToNode(item.Value);
                }
            }
            return fuelPower;
        }
    }
}
