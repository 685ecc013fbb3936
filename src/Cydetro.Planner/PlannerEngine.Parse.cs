/*
 * Checks and normalizes a project document before the engine uses it. Parse works on a clone,
 * upgrades version 1 input through NewProject, and then validates names, list sizes, bases, power
 * links, shuttle routes and expeditions. Each check goes through one of the small helpers above,
 * and every helper reports failure through Require with a message. A route with several shuttles
 * is split into one route per shuttle, and the result passes through MigratePads before it is
 * returned.
 */
using System.Text.Json.Nodes;

namespace Cydetro.Planner;

public sealed partial class PlannerEngine : IDisposable
{
    /// <summary>
    /// Requires the key to hold a JSON value whose string is non-blank and at most max characters
    /// long.
    /// </summary>
    private static void Text(JsonObject o, string key, int max = 200)
    {
        Require(o[key] is JsonValue, $"Missing {key}.");
        var v = GetString(o, key); Require(!string.IsNullOrWhiteSpace(v) && v.Length <= max, $"Invalid {key}.");
    }
    private static void Number(JsonObject o, string key, double min, double max, bool integer = false)
    {
        // The value must be finite and lie within min to max inclusive. With integer set,
        // fractions are rejected, so a shuttles value of 2.5 fails and 3 passes.
        var n = GetNumber(o, key); Require(n is double v && double.IsFinite(v) && v >= min && v <= max && (!integer || Math.Truncate(v) == v), $"Invalid {key}.");
    }
    /// <summary>
    /// The match is ordinal, so the check is case-sensitive and "Once" is rejected.
    /// </summary>
    private static void Choice(JsonObject o, string key, params string[] values) => Require(values.Contains(GetString(o, key), StringComparer.Ordinal), $"Invalid {key}.");
    private static void Unique(IEnumerable<string> values, string message)
    { var l = values.ToList(); Require(l.Distinct(StringComparer.Ordinal).Count() == l.Count, message); }
    private static void ArrayLimit(JsonObject o, string key, int max, int min = 0, bool optional = false)
    {
        // A missing key and a JSON null both count as absent here.
        if (optional && o[key] == null) return;
        Require(o[key] is JsonArray a && a.Count >= min && a.Count <= max, $"Invalid {key} list.");
        Require(((JsonArray)o[key]!).All(x => x is JsonObject), $"Invalid {key} entry.");
    }
    JsonObject Parse(JsonNode value)
    {
        // A missing version reads as 0 and is rejected.
        var p = CloneObject(value); if (GetNumberOr(p, "version", 0) == 1) p = NewProject(p); Require(GetNumberOr(p, "version", 0) == 2, "Unsupported project version.");
        Text(p, "name", 120); Text(p, "activeBaseId"); ArrayLimit(p, "bases", 50, 1); ArrayLimit(p,"shipments",500);ArrayLimit(p,"expeditions",500);ArrayLimit(p,"powerLinks",500,0,true);
        // The collapsed flag defaults to true when it is absent or null.
        foreach (var b in ToObjectList(p["bases"])) { Text(b,"id"); Require(b["plan"] is JsonObject, "Missing base plan."); ValidatePlan((JsonObject)b["plan"]!); Require(b["position"] is JsonObject, "Missing base position."); Number((JsonObject)b["position"]!,"x",double.MinValue,double.MaxValue);Number((JsonObject)b["position"]!,"y",double.MinValue,double.MaxValue);b["collapsed"] ??= true; }
        Unique(ToObjectList(p["bases"]).Select(b=>GetString(b,"id")), "Duplicate base IDs."); Require(ToObjectList(p["bases"]).Any(b=>GetString(b,"id")==GetString(p,"activeBaseId")), "Active base is missing.");
        // Rows, sources and dispatchers are summed over all bases. Three bases with 400 cards each
        // total 1,200, so the check fails.
        Require(ToObjectList(p["bases"]).Sum(b=>ToObjectList(b["plan"]?["rows"]).Count + ToObjectList(b["plan"]?["sources"]).Count + ToObjectList(b["plan"]?["logistics"]?["dispatchers"]).Count)<=1000, "A project supports up to 1,000 cards.");
        // The key is the directed pair from:to, so A to B and B to A can coexist.
        Unique(ToObjectList(p["powerLinks"]).Select(l=>GetString(l,"id")), "Duplicate power connection IDs."); Unique(ToObjectList(p["powerLinks"]).Select(l=>GetString(l,"from")+":"+GetString(l,"to")), "Duplicate power connection.");
        // Both ends must name different existing bases whose plans give a positive Transmitter
        // result.
        foreach(var l in ToObjectList(p["powerLinks"])){ if(l["requestedMA"]!=null)Number(l,"requestedMA",0,1e6); Require(GetString(l,"from")!=GetString(l,"to")&&new[]{GetString(l,"from"),GetString(l,"to")}.All(id=>ToObjectList(p["bases"]).Any(b=>GetString(b,"id")==id&&Transmitter((JsonObject)b["plan"]!)>0)), "Power connections require transmitters in two different bases."); }
        // The set is seeded with every original shipment ID, so generated copy IDs cannot collide
        // with them.
        var shuttles=new List<JsonObject>();var ids=ToObjectList(p["shipments"]).Select(r=>GetString(r,"id")).ToHashSet();
        // An Epsilon lower bound makes capacity and trip time strictly positive.
        foreach(var r in ToObjectList(p["shipments"])){ Text(r,"id");Text(r,"name",120);Number(r,"shuttles",1,100,true);Number(r,"capacity",double.Epsilon,1e9);Number(r,"roundTripMinutes",double.Epsilon,1e6);
            foreach(var k in new[]{"from","to"}){ Require(r[k] is JsonObject,"Missing shuttle endpoint.");var e=(JsonObject)r[k]!;Text(e,"baseId");Text(e,"sourceId");if(e["slot"]!=null)Number(e,"slot",0,3,true);Require(GetString(SourceAt(p,e),"kind")=="shuttle","A shuttle route needs two existing landing pads."); }
            Require(GetString(r["from"],"baseId")!=GetString(r["to"],"baseId"),"Choose pads in two different bases.");Require(ToObjectList(r["cargo"]).Count+ToObjectList(r["returnCargo"]).Count>0,"Choose cargo for at least one leg.");
            // Each leg's known cargo volume must fit the capacity, with a 1e-8 tolerance.
            foreach(var k in new[]{"cargo","returnCargo"}){ArrayLimit(r,k,100);Unique(ToObjectList(r[k]).Select(i=>GetString(i,"itemId")),"Choose each cargo item once per leg.");foreach(var i in ToObjectList(r[k])){Number(i,"quantity",double.Epsilon,1e9);Require(Solid(GetString(i,"itemId")),"Shuttle cargo must be solid items.");}Require(GetNumberOr(Volume(r[k]),"known",0)<=GetNumberOr(r,"capacity",0)+1e-8,"Cargo exceeds shuttle capacity.");}
            Require(!ToObjectList(r["cargo"]).Any(i=>ToObjectList(r["returnCargo"]).Any(j=>GetString(i,"itemId")==GetString(j,"itemId"))),"Use a single direction per cargo item.");
            // A route "r1" with 3 shuttles becomes "r1", "r1~shuttle-2" and "r1~shuttle-3". An x
            // is appended while an ID is taken, and the base ID is cut to 170 characters first.
            for(var i=0;i<GetNumberOr(r,"shuttles",0);i++){var c=CloneObject(r);if(i>0){var copyId=GetString(r,"id")[..Math.Min(170,GetString(r,"id").Length)]+"~shuttle-"+(i+1);while(ids.Contains(copyId))copyId+="x";ids.Add(copyId);c["id"]=copyId;}
                // The name is cut to 105 characters, so the " #n" suffix stays under the 120
                // limit. A single-shuttle route keeps its name, and every copy carries shuttles 1.
                if(GetNumberOr(r,"shuttles",0)>1)c["name"]=GetString(r,"name")[..Math.Min(105,GetString(r,"name").Length)]+" #"+(i+1);c["shuttles"]=1;shuttles.Add(c);}
        }
        // The 500 limit applies to the expanded list, which then replaces shipments.
        Require(shuttles.Count<=500,"A project supports up to 500 individual shuttles.");p["shipments"]=ToJsonArray(shuttles);Unique(shuttles.Select(r=>GetString(r,"id")),"Duplicate shuttle IDs.");
        Unique(ToObjectList(p["expeditions"]).Select(e=>GetString(e,"id")),"Duplicate expedition schedules.");Unique(ToObjectList(p["expeditions"]).Select(e=>GetString(e,"baseId")+"|"+GetString(e,"sourceId")),"An expedition has only one schedule.");
        // The destination is looked up in the expedition's own base. Any destination other than a
        // warehouse needs every inventory item to match it: shuttle needs solid, cistern needs
        // fluid, and plasma needs plasma.
        foreach(var e in ToObjectList(p["expeditions"])){foreach(var k in new[]{"id","baseId","sourceId","destinationId"})Text(e,k);Choice(e,"mode","once","repeat");Number(e,"intervalMinutes",double.Epsilon,1e6);Number(e,"arrivalMinutes",0,1e6);var s=SourceAt(p,e);var d=SourceAt(p,BuildObject(new object[]{"baseId",GetString(e,"baseId"),"sourceId",GetString(e,"destinationId")}));Require(GetString(s,"kind")=="expedition","Expedition source is missing.");Require(new[]{"warehouse","shuttle","cistern","plasma"}.Contains(GetString(d,"kind")),"Choose destination storage.");if(GetString(d,"kind")!="warehouse")Require(ToObjectList(s?["inventory"]).All(i=>GetString(items.GetValueOrDefault(GetString(i,"itemId")),"fluidKind")==(GetString(d,"kind")=="shuttle"?"solid":GetString(d,"kind")=="cistern"?"fluid":"plasma")),"Incompatible expedition cargo.");}
        // Pad migration runs on the expanded shuttle list.
        MigratePads(p);return p;
    }
}
