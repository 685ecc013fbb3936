/*
 * Builds the network-wide report for a multi-base plan. It merges every base's utilities, rows,
 * sources, dispatchers and routes into one plan, with ids qualified by base id. It then turns
 * shuttle shipments and repeating expeditions into extra delivery routes and recurring supplies in
 * FlowOptions, and runs Engine.Flow once over the merged result. From the flow's port and route
 * rates it derives shipment legs, storage fill and empty times, buffer needs and warnings. The
 * per-base builders run last, after the analyzer fields they are given (flow, storage,
 * shipmentReports, allRoutes, connected) have been filled in that order.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
namespace Cydetro.Planner;
public sealed partial class PlannerEngine:IDisposable {
    /// <summary>
    /// Each call creates a fresh PlanAnalyzer, so the per-report fields below start empty every
    /// time.
    /// </summary>
    JsonObject Report(JsonObject p)=>new PlanAnalyzer{Engine=this,Plan=p}.Report(p);
    private sealed partial class PlanAnalyzer {
    internal JsonObject Report(JsonObject p) {
        var bases=ToObjectList(p["bases"]);
        shipments=ToObjectList(p["shipments"]);expeditions=ToObjectList(p["expeditions"]);
        merged=Engine.EmptyPlan();merged["sources"]=new JsonArray();merged["utilities"]=new JsonArray();
        merged["logistics"]=BuildObject("dispatchers",new JsonArray(),"routes",new JsonArray(),"pointUsage","outgoing");
        // Stock transfers are turned on whenever at least one shipment or expedition exists.
        options=new FlowOptions{StockTransfers=shipments.Count>0||expeditions.Count>0};
        foreach(var b in bases) {
            var bid=GetString(b,"id");var plan=(JsonObject)b["plan"];
            foreach(var u in ToObjectList(plan["utilities"])) { var uu=CloneObject(u);uu["id"]=Qualified(bid,GetString(u,"id"));Arr(merged,"utilities").Add(uu); }
            foreach(var r in ToObjectList(plan["rows"])) {
                var rr=CloneObject(r);rr["id"]=Qualified(bid,GetString(r,"id"));
                // The row is evaluated with its plan's extraCycleSeconds and stored under
                // "recipe:" plus the qualified id; a known installedMachines count switches the
                // merged row to machines mode with that value.
                var row=Engine.Row(rr,GetNumberOr(plan,"extraCycleSeconds"));
                options.Rows["recipe:"+GetString(rr,"id")]=row;
                if(row["installedMachines"]!=null) { rr["mode"]="machines";rr["value"]=ToNode(row["installedMachines"]); }
                Arr(merged,"rows").Add(rr);
            }
            foreach(var s in ToObjectList(plan["sources"])) {
                var kind=GetString(s,"kind");
                // Storage sources at capacity, within 1e-8, are marked full; deposits and
                // expeditions are never marked. For example, 500 known volume in a 500 capacity
                // source is full.
                if(kind is not ("deposit"or"expedition") && GetNumberOr(Engine.Volume(s["inventory"]),"known")>=GetNumberOr(s,"capacityVolume")-.00000001)
                    options.Full.Add(QualifiedGroup(bid,"source:"+GetString(s,"id"))+":machine:1");
                var ss=CloneObject(s);ss["id"]=Qualified(bid,GetString(s,"id"));
                // When an expedition ships from this source, the merged copy's inventory
                // quantities are set to 0, so the flow does not count that stock.
                if(GetString(s,"kind")!="deposit" && expeditions.Any(e=>GetString(e,"baseId")==bid && GetString(e,"sourceId")==GetString(s,"id")))
                    foreach(var item in ToObjectList(ss["inventory"]))item["quantity"]=0;
                Arr(merged,"sources").Add(ss);
            }
            foreach(var d in ToObjectList(plan["logistics"]?["dispatchers"])) {
                var dd=CloneObject(d);dd["id"]=Qualified(bid,GetString(d,"id"));
                Arr((JsonObject)merged["logistics"],"dispatchers").Add(dd);
            }
            foreach(var route in ToObjectList(plan["logistics"]?["routes"])) {
                // Local routes leaving an expedition's source are dropped here; the expedition
                // loop below warns about this.
                if(!expeditions.Any(e=>GetString(e,"baseId")==bid && "source:"+GetString(e,"sourceId")==GetString(route["from"],"node"))) {
                    var rr=CloneObject(route);rr["id"]=Qualified(bid,GetString(route,"id"));
                    foreach(var f in new[]{"from","to"})rr[f]["node"]=QualifiedGroup(bid,GetString(route[f],"node"));
                    Arr((JsonObject)merged["logistics"],"routes").Add(rr);
                }
            }
            // Maps each recipe, source and utility group key to its owning base id, using the
            // local ids from the base plan.
            foreach(var (kind,list) in new[]{("recipe","rows"),("source","sources"),("utility","utilities")})
                foreach(var o in ToObjectList(plan[list]))
                    options.Bases[QualifiedGroup(bid,kind+":"+GetString(o,"id"))]=bid;
        }
        warnings=new();
        foreach(var e in expeditions) {
            // First throws if an expedition names a base id that is not in bases.
            if(ToObjectList(bases.First(b=>GetString(b,"id")==GetString(e,"baseId"))["plan"]?["logistics"]?["routes"])
                .Any(r=>GetString(r["from"],"node")=="source:"+GetString(e,"sourceId")))
                warnings.Add(GetString(Engine.SourceAt(p,e),"name")+": the delivery schedule replaces this expedition's local outgoing routes.");
        }
        // When slotLimit is null, the overbooking check below is skipped.
        slots=new();slotLimit=GetNumber(Engine.buildings.Values.FirstOrDefault(b=>GetString(b,"name")=="Shuttle Landing Pad"),"shuttleSlots");
        // Only valid shipments count toward slots, summed over both endpoints; two 3-shuttle
        // shipments sharing one endpoint give it 6.
        foreach(var s in shipments.Where(IsShuttleValid))
            foreach(var f in new[]{"from","to"}) {
                var k=Qualified(GetString(s[f],"baseId"),GetString(s[f],"sourceId"));
                slots[k]=slots.GetValueOrDefault(k)+GetNumberOr(s,"shuttles");
            }
        // Each failed check adds its own warning, and any one of them suppresses every delivery
        // route of this shipment.
        foreach(var r in shipments) {
            var invalid=!Engine.ShuttleValid(p,r);
            if(invalid)warnings.Add(GetString(r,"name")+": reconnect matching configured shuttle rows (500 volume per shuttle).");
            var reused=new[]{r["from"],r["to"]}.Any(HasMultipleShipments);
            if(reused)warnings.Add(GetString(r,"name")+": a shuttle row is connected more than once; delivery disabled.");
            var overbooked=slotLimit!=null&&new[]{r["from"],r["to"]}.Any(IsSlotFull);
            if(overbooked)warnings.Add(GetString(r,"name")+": landing pad shuttle slots exceeded; route disabled.");
            foreach(var(dir,item,from,to) in new[] {
                ("out","cargo","from","to"),("return","returnCargo","to","from")}) {
                // The rate is quantity × shuttles / roundTripMinutes; 100 units, 2 shuttles and a
                // 10 minute round trip give 20 per minute. Return legs swap the endpoints and use
                // returnCargo.
                foreach(var o in ToObjectList(r[item]))
                    if(!invalid&&!reused&&!overbooked)AddDeliveryRoute("flight:"+GetString(r,"id")+":"+dir+":"+GetString(o,"itemId"),r[from],r[to],GetString(o,"itemId"),GetNumberOr(o,"quantity")*GetNumberOr(r,"shuttles")/GetNumberOr(r,"roundTripMinutes"));
            }
            if(new[]{"cargo","returnCargo"}.Any(new ShipmentContext{Record=r,Context=this}.IsVolumeUnknown))warnings.Add(GetString(r,"name")+": cargo volume is unknown; verify capacity.");
            // The 1,000 volume check runs separately for cargo and returnCargo, so one shipment
            // can warn twice.
            foreach(var k in new[]{"cargo","returnCargo"})if(GetNumberOr(Engine.Volume(r[k]),"known")>1000)warnings.Add(GetString(r,"name")+": one delivery exceeds the receiving pad's 1,000 volume.");
        }
        foreach(var e in expeditions) {
            var source=Engine.SourceAt(p,e);
            if(!Engine.ExpeditionValid(p,e)) warnings.Add(GetString(source,"name")+": destination warehouse is not enabled for expedition input; delivery disabled.");
            else if(GetString(e,"mode")=="repeat") {
                // Recurring supply per item is quantity / intervalMinutes; 60 units every 30
                // minutes gives 2 per minute. ToDictionary throws if the inventory lists an item
                // twice.
                options.Recurring[QualifiedGroup(GetString(e,"baseId"),"source:"+GetString(e,"sourceId"))+":machine:1"]=ToObjectList(source["inventory"]).ToDictionary(i=>GetString(i,"itemId"),i=>GetNumberOr(i,"quantity")/GetNumberOr(e,"intervalMinutes"));
                foreach(var item in ToObjectList(source["inventory"]))AddDeliveryRoute("expedition:"+GetString(e,"id")+":"+GetString(item,"itemId"),e,BuildObject("baseId",GetString(e,"baseId"),"sourceId",GetString(e,"destinationId")),
                    GetString(item,"itemId"),GetNumberOr(item,"quantity")/GetNumberOr(e,"intervalMinutes"));
            }
        }
        // routeMap is keyed by route id, and ToDictionary throws on duplicate ids.
        flow=Engine.Flow(merged,options);routeMap=ToObjectList(flow["routes"]).ToDictionary(r=>GetString(r,"id"));
        shipmentReports=shipments.Select(BuildShuttleRow).ToList();
        foreach(var so in shipmentReports) foreach(var leg in ToObjectList(so["legs"])) {
            // A leg whose known current rate falls below its max by more than 1e-8 is reported; a
            // null current rate is skipped.
            var cur=GetNumber(leg,"current");if(cur!=null&&cur+.00000001<GetNumberOr(leg,"max"))warnings.Add($"{GetString(so,"name")}: {Engine.Name(GetString(leg,"itemId"))} delivers {cur:F3} / {GetNumberOr(leg,"max"):F3} per min. Check supply, routing and demand.");
        }
        storage=new();
        foreach(var b in bases) foreach(var s in ToObjectList(b["plan"]?["sources"])
            .Where(s=>GetString(s,"kind") is not("deposit"or"expedition"))) {
            var node=QualifiedGroup(GetString(b,"id"),"source:"+GetString(s,"id"));
            var legs=new InboundLegCollector{source=s,baseContext=new BaseContext{baseData=b,analyzer=this}};
            Dictionary<string,double> inflow=new(),outflow=new();bool unknown=false;
            // Rates are summed over every machine port of this source node, and any null current
            // marks the storage as unknown.
            foreach(var port in (JsonObject)flow["ports"]!) if(port.Key.StartsWith(node+":machine:")) foreach(var (side,totals) in new[]{("inputs",inflow),("outputs",outflow)}) foreach(var o in ToObjectList(port.Value?[side]))
                if(o["current"]==null) unknown=true;else totals[GetString(o,"itemId")]=totals.GetValueOrDefault(GetString(o,"itemId"))+GetNumberOr(o,"current");
            var old=ToObjectList(s["inventory"]).ToDictionary(i=>GetString(i,"itemId"),i=>GetNumberOr(i,"quantity"));
            double change=0;double? emptyMinutes=null;
            foreach(var item in old.Keys.Concat(inflow.Keys).Concat(outflow.Keys).Distinct()) {
                // Net rate is inflow minus outflow, weighted by each item's storage volume. With
                // 30 units held and a net −5 per minute, that item empties in 6 minutes, and
                // emptyMinutes keeps the smallest such time.
                var amount=inflow.GetValueOrDefault(item)-outflow.GetValueOrDefault(item);
                var unit=GetNumber(Engine.items.GetValueOrDefault(item),"storage");
                if(unit==null&&Math.Abs(amount)>.00000001)
                    unknown=true;else change+=amount*unit.GetValueOrDefault();
                if(amount<-.00000001)emptyMinutes=Math.Min(emptyMinutes??double.PositiveInfinity,old.GetValueOrDefault(item)/-amount);
            }
            var v=Engine.Volume(s["inventory"]);
            if(GetNumberOr(v,"known")>=GetNumberOr(s,"capacityVolume")-.00000001) warnings.Add(GetString(b["plan"],"name")+" / "+GetString(s,"name")+": storage is full; make room before unloading.");
            // Time to full is (capacity − known volume) / net volume change, for example (1000 −
            // 400) / 20 = 30 minutes. It is only set when all volumes are known and change is
            // positive, and Math.Max clamps an over-capacity source to 0.
            double? fullMinutes=!unknown&&!GetBool(v,"unknown") && change>.00000001 ? Math.Max(0,(GetNumberOr(s,"capacityVolume")-GetNumberOr(v,"known"))/change) : null;
            if(fullMinutes!=null)warnings.Add($"{GetString(b["plan"],"name")} / {GetString(s,"name")}: full in {fullMinutes:F1} min at these rates.");
            // emptyMinutes is withheld when port or item data was unknown, and volumeRate is also
            // withheld when the inventory volume itself is unknown.
            storage.Add(BuildObject("baseId",GetString(b,"id"),"sourceId",GetString(s,"id"),"name",GetString(s,"name"),"incoming",inflow,"outgoing",outflow,
                "emptyMinutes",unknown?null:emptyMinutes,"fullMinutes",fullMinutes,"volume",v["known"],"capacity",s["capacityVolume"],
                "volumeRate",unknown||GetBool(v,"unknown")?null:(double?)change,"imports",legs.GetInboundLegs("to"),"exports",legs.GetInboundLegs("from"),"unknown",unknown||GetBool(v,"unknown")));
        }
        // Combines local routes, the delivery routes added to options.Extra and the flow's
        // automatic routes.
        allRoutes=ToObjectList(merged["logistics"]?["routes"]).Concat(options.Extra).Concat(ToObjectList(flow["automaticRoutes"])).ToList();
        foreach(var so in shipmentReports) foreach(var leg in ToObjectList(so["legs"])) {
            // The buffer is checked at the receiving end: "to" for outgoing legs and "from" for
            // return legs.
            var shipment=so[GetString(leg,"direction")=="out"?"to":"from"];
            double buffer=GetNumberOr(ToObjectList(Engine.SourceAt(p,shipment)["inventory"]).FirstOrDefault(i=>GetString(i,"itemId")==GetString(leg,"itemId")),"quantity");
            // Needed buffer is min(demand at the receiving node, leg max) × the shipment interval;
            // demand 4, max 6 and interval 15 give 60 units.
            double needed=Math.Min(TotalDemand(QualifiedGroup(GetString(shipment,"baseId"),"source:"+GetString(shipment,"sourceId"))+":machine:1",GetString(leg,"itemId"),null),GetNumberOr(leg,"max"))*GetNumberOr(so,"interval");
            // leg["buffer"] holds the required amount, not the current stock, which is only shown
            // in the warning.
            leg["buffer"]=needed;if(buffer+.00000001<needed)warnings.Add($"{GetString(so,"name")}: {Engine.Name(GetString(leg,"itemId"))} needs {needed:F2} units of destination buffer between deliveries (currently {buffer}).");
        }
        var expeditionReports=expeditions.Select(BuildExpeditionRow).ToList();
        var reports=bases.Select(BuildBaseReport).ToList();
        var portRates=bases.SelectMany(BuildPorts).ToList();
        // Collects every node id named on either end of a power link; this is assigned before the
        // node summaries are built.
        connected=ToObjectList(p["powerLinks"]).SelectMany(l=>new[]{GetString(l,"from"),GetString(l,"to")}).ToHashSet();
        power=Engine.Power(bases.Select(BuildNodeSummary).ToList(),ToObjectList(p["powerLinks"]));
        var chainsReport=bases.Select(BuildBasePlan).ToList();
        // Flow warnings come first, followed by the warnings collected in this method, in the
        // order they were added.
        return BuildObject("bases",ToJsonArray(chainsReport),"network",BuildObject("warnings",(flow["warnings"] as JsonArray??new JsonArray()).Select(v=>GetString(v,null)).Concat(warnings),"shipments",ToJsonArray(shipmentReports),"storage",ToJsonArray(storage),
            "expeditions",ToJsonArray(expeditionReports),"power",power,"portRates",ToJsonArray(portRates),
            "demands",ToJsonArray(reports)));
    }
    }
}
