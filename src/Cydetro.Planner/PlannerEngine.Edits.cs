/*
 * Applies editing commands to a project held as JSON: pruning dangling links, duplicating a base,
 * adding a logistics route, replacing one machine of a recipe row, and copying cards or whole
 * labels. Each request handler parses the project out of the request, edits the plan returned by
 * Active in place, and returns Parse(p) of the edited project. Copies receive fresh ids from Id().
 * Any references to a copied or replaced node (positions, card names, collapsed flags, label
 * members and ports, routes, limits) are rewritten to the new node id.
 */
namespace Cydetro.Planner;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

public sealed partial class PlannerEngine : IDisposable
{
    /// <summary>
    /// Edits p in place and returns the same object. A power link survives only if both its ends
    /// are bases whose plan has a Transmitter value above zero. A shipment survives only if both
    /// ends resolve through SourceAt to shuttles. An expedition survives only if its own source is
    /// an expedition and its destination, looked up on the same base, is a warehouse, shuttle,
    /// cistern or plasma source.
    /// </summary>
    private JsonObject Prune(JsonObject p) { p["powerLinks"] = ToJsonArray(ToObjectList(p["powerLinks"]).Where(l => new[] { GetString(l,"from"),GetString(l,"to")}.All(id => ToObjectList(p["bases"]).Any(b => GetString(b,"id")==id && Transmitter((JsonObject)b["plan"])>0)))); p["shipments"]=ToJsonArray(ToObjectList(p["shipments"]).Where(r => GetString(SourceAt(p,r["from"]),"kind")=="shuttle" && GetString(SourceAt(p,r["to"]),"kind")=="shuttle")); p["expeditions"]=ToJsonArray(ToObjectList(p["expeditions"]).Where(e => GetString(SourceAt(p,e),"kind")=="expedition" && new[]{"warehouse","shuttle","cistern","plasma"}.Contains(GetString(SourceAt(p,BuildObject("baseId",GetString(e,"baseId"),"sourceId",GetString(e,"destinationId"))),"kind")))); return p; }
    /// <summary>
    /// First throws if no base has the requested id. The name is cut to 110 characters before "
    /// copy", so it stays within 115. The copy is offset by (+400, +100) from the original,
    /// treating a missing coordinate as 0: (0,0) becomes (400,100). The copy becomes the active
    /// base, and the original base's expeditions are cloned onto it with new ids.
    /// </summary>
    private JsonObject DuplicateBase(JsonObject request) { var p=Parse(request["project"]); var b=CloneObject(ToObjectList(p["bases"]).First(x=>GetString(x,"id")==GetString(request,"id"))); b["id"]=Id(); var n=GetString(b["plan"],"name"); b["plan"]["name"]=n[..Math.Min(110,n.Length)]+" copy"; b["position"]=BuildObject("x",GetNumberOr(b["position"],"x",0)+400,"y",GetNumberOr(b["position"],"y",0)+100); Arr(p,"bases").Add(b); p["activeBaseId"]=GetString(b,"id"); foreach(var e in ToObjectList(p["expeditions"]).Where(x=>GetString(x,"baseId")==GetString(request,"id"))){var c=CloneObject(e);c["id"]=Id();c["baseId"]=GetString(b,"id");Arr(p,"expeditions").Add(c);} return Parse(p); }
    /// <summary>
    /// A shuttle that is the route's from end records the item as an "input" row, and one that is
    /// the to end records it as "output". A row is used only when no row already has that item and
    /// direction, and then the first row with an empty itemId is taken. A route with the same id is
    /// removed before the new one is appended, so re-adding a route replaces it.
    /// </summary>
    private JsonObject AddRoute(JsonObject request) { var p=Parse(request["project"]); var pl=Active(p); var r=CloneObject(request["route"]); var nodes=Individuals(Logistics(pl)); var from=nodes.FirstOrDefault(n=>GetString(n,"id")==NodeId(r["from"])); var to=nodes.FirstOrDefault(n=>GetString(n,"id")==NodeId(r["to"])); Require(from!=null&&to!=null&&!GetBool(from,"invalidInstance")&&!GetBool(to,"invalidInstance")&&RouteCompatible(from,to,GetString(r,"itemId")),"Choose compatible solid-item ports on installed buildings."); foreach(var s in ToObjectList(pl["sources"]).Where(s=>GetString(s,"kind")=="shuttle"&&s["shuttleSlots"]!=null)){ var dir=GetString(r["from"],"node")=="source:"+GetString(s,"id")?"input":GetString(r["to"],"node")=="source:"+GetString(s,"id")?"output":null; if(dir!=null&&!ToObjectList(s["shuttleSlots"]).Any(x=>GetString(x,"itemId")==GetString(r,"itemId")&&GetString(x,"direction")==dir)){var slot=ToObjectList(s["shuttleSlots"]).FirstOrDefault(x=>GetString(x,"itemId")=="");Require(slot!=null,"All four shuttle rows are configured. Clear a row before connecting another item.");slot["itemId"]=GetString(r,"itemId");slot["direction"]=dir;}} pl["logistics"]??=BuildObject("dispatchers",new JsonArray(),"routes",new JsonArray(),"pointUsage","outgoing"); var logistics=(JsonObject)pl["logistics"]!; logistics["routes"]=ToJsonArray(ToObjectList(logistics["routes"]).Where(old=>GetString(old,"id")!=GetString(r,"id")).Append(r)); return Parse(p); }
    /// <summary>
    /// Rebuilds the object under key by passing each property name through map. A null result drops
    /// the entry, and when two names map to the same id the later one wins. A missing or non-object
    /// value is left untouched.
    /// </summary>
    private static void RemapProperties(JsonObject p,string key,Func<string,string?> map){if(p[key] is not JsonObject o)return;var n=new JsonObject();foreach(var e in o){var id=map(e.Key);if(id!=null)n[id]=ToNode(e.Value);}p[key]=n;}
    /// <summary>
    /// Members that map to null are dropped. Ports whose node maps to null are removed, and the
    /// rest are cloned with the mapped nodeId.
    /// </summary>
    private static void RemapLabels(JsonObject p,Func<string,string?> map){foreach(var l in ToObjectList(p["labels"])){l["members"]=ToNode(((JsonArray?)l["members"]??new()).Select(m=>map(GetString(m,null))).OfType<string>());l["ports"]=ToJsonArray(ToObjectList(l["ports"]).Where(port=>map(GetString(port,"nodeId"))!=null).Select(port=>{var copy=CloneObject(port);copy["nodeId"]=map(GetString(port,"nodeId"));return copy;}));}}
    /// <summary>
    /// f is the installed machine count, defaulting to 1, and unit must lie in 1..f. With f == 1
    /// the replacement keeps the row's id. Otherwise the original row stays with f−1 machines: in
    /// "machines" mode its value becomes f−1, and in any other mode it is scaled, e.g. value 10
    /// with f = 4 becomes 7.5. The replacement is inserted right after it. Positions are renamed
    /// through RenameDroneNode, and everything else through RenameNode. Limits under the old group
    /// are copied to the replacement's recipe key.
    /// </summary>
    private JsonObject EditMachine(JsonObject request){var renamer=new MachineRenamer();renamer.Request=request;var p=Parse(request["project"]);var pl=Active(p);var row=ToObjectList(pl["rows"]).FirstOrDefault(renamer.MatchesRow);Require(row!=null,"Machine not found.");var f=(int)(GetNumber(Row(row,GetNumberOr(pl,"extraCycleSeconds",0)),"installedMachines")??1);renamer.unit=(int)GetNumberOr(request,"unit",0);Require(renamer.unit>=1&&renamer.unit<=f,"Machine not installed.");Require(request["choice"] is JsonObject,"Choose a recipe.");renamer.replacement=CloneObject(request["choice"]);renamer.replacement["id"]=f==1?GetString(row,"id"):Id();renamer.replacement["mode"]="machines";renamer.replacement["value"]=1;renamer.group="recipe:"+GetString(row,"id");var rows=new List<JsonObject>();foreach(var x in ToObjectList(pl["rows"])){if(x!=row)rows.Add(x);else{if(f>1){var r=CloneObject(x);r["value"]=GetString(x,"mode")=="machines"?f-1:GetNumberOr(x,"value",0)*(f-1)/f;rows.Add(r);}rows.Add(renamer.replacement);}}pl["rows"]=ToJsonArray(rows);RemapProperties(pl,"positions",renamer.RenameDroneNode);RemapProperties(pl,"cardNames",renamer.RenameNode);RemapProperties(pl,"collapsed",renamer.RenameNode);RemapLabels(pl,renamer.RenameNode);if(pl["logistics"] is JsonObject lg){foreach(var r in ToObjectList(lg["routes"]))foreach(var side in new[]{"from","to"})r[side]=End(renamer.RenameNode(NodeId(r[side])));if(lg["limits"]?[renamer.group]!=null)Obj(lg,"limits")["recipe:"+GetString(renamer.replacement,"id")]=ToNode(lg["limits"][renamer.group]);}return Parse(p);}
    /// <summary>
    /// Appends " copy" and caps the result at 120 characters, so a 118-character name keeps only "
    /// c".
    /// </summary>
    private static string CopyName(string name) => (name+" copy")[..Math.Min(120,name.Length+5)];
    /// <summary>
    /// Finds the card whose prefixed id equals Group(node) among rows, sources, dispatchers and
    /// utilities. It adds a single-instance clone and returns the new node id, clone +
    /// ":machine:1".
    /// </summary>
    private string DuplicateCard(JsonObject plan,string node,JsonObject position){string group=Group(node);string id=Id();string clone="";var r=ToObjectList(plan["rows"]).FirstOrDefault(r=>$"recipe:{GetString(r,"id")}"==group);var s=ToObjectList(plan["sources"]).FirstOrDefault(s=>$"source:{GetString(s,"id")}"==group);var d=ToObjectList(plan["logistics"]?["dispatchers"]).FirstOrDefault(d=>$"dispatcher:{GetString(d,"id")}"==group);var u=ToObjectList(plan["utilities"]).FirstOrDefault(u=>$"utility:{GetString(u,"id")}"==group);
 // Deposit copies get count 1. Warehouse copies divide capacityVolume and every inventory quantity
 // by the original's infrastructure count, so they hold one building's share. Command utilities
 // cannot be duplicated, and an unmatched group throws InvalidDataException. Any limit on the
 // original group is copied to the clone.
 if(r!=null){var c=CloneObject(r);c["id"]=id;c["mode"]="machines";c["value"]=1;Arr(plan,"rows").Add(c);clone="recipe:"+id;}else if(s!=null){var c=CloneObject(s);c["id"]=id;c["name"]=CopyName(GetString(s,"name"));if(GetString(c,"kind")=="deposit")c["count"]=1;if(GetString(c,"kind")=="warehouse"){double n=GetNumberOr(SourceInfrastructure(s),"count",0);c["capacityVolume"]=GetNumberOr(c,"capacityVolume",0)/n;foreach(var i in ToObjectList(c["inventory"]))i["quantity"]=GetNumberOr(i,"quantity",0)/n;}Arr(plan,"sources").Add(c);clone="source:"+id;}else if(d!=null){var c=CloneObject(d);c["id"]=id;c["name"]=CopyName(GetString(d,"name"));Arr((JsonObject)plan["logistics"]!,"dispatchers").Add(c);clone="dispatcher:"+id;}else if(u!=null){Require(GetString(buildings[GetString(u,"buildingId")],"kind")!="Command","Each command building can only be placed once.");var c=CloneObject(u);c["id"]=id;Arr(plan,"utilities").Add(c);clone="utility:"+id;}else throw new System.IO.InvalidDataException("Card not found.");if(plan["logistics"]?["limits"]?[group]!=null)Obj((JsonObject)plan["logistics"]!,"limits")[clone]=ToNode(plan["logistics"]!["limits"]![group]);
 // The new node is placed at position and collapsed. Every label that already contains node also
 // gains the copy and grows to cover it. For example, a label at x 100 with the copy at x 900 gets
 // width at least 900 − 100 + 360 = 1160, capped at 10000.
 string dup=clone+":machine:1";Obj(plan,"positions")["drone:"+dup]=CloneObject(position);Obj(plan,"collapsed")[dup]=true;if(plan["cardNames"]?[node]!=null)Obj(plan,"cardNames")[dup]=CopyName(GetString(plan["cardNames"],node));foreach(var l in ToObjectList(plan["labels"])){var m=(l["members"] as JsonArray)??new JsonArray();if(m.Any(x=>GetString(x,null)==node)){((JsonArray)l["members"]!).Add(dup);var lf=plan["positions"]?["drone:label:"+GetString(l,"id")];l["width"]=Math.Min(10000,Math.Max(GetNumberOr(l,"width",0),GetNumberOr(position,"x",0)-GetNumberOr(lf,"x",0)+360));l["height"]=Math.Min(10000,Math.Max(GetNumberOr(l,"height",0),GetNumberOr(position,"y",0)-GetNumberOr(lf,"y",0)+400));}}return dup;}
    /// <summary>
    /// Ids without the "label:" prefix copy a single card. For a label, the labels list is emptied
    /// while members are copied, so DuplicateCard does not add the copies to any existing label.
    /// Each copy keeps its offset from the label: root (100,100), member (250,180) and target
    /// (1000,500) give (1150,580). Members without a position land on the target itself, and each
    /// copy inherits its member's collapsed flag (default true).
    /// </summary>
    private JsonObject Duplicate(JsonObject request){var p=Parse(request["project"]);var pl=Active(p);string id=GetString(request,"id");var pos=(JsonObject)request["position"]!;if(!id.StartsWith("label:")){DuplicateCard(pl,id,pos);return Parse(p);}var old=ToObjectList(pl["labels"]).FirstOrDefault(l=>GetString(l,"id")==id[6..]);Require(old!=null,"Label not found.");var label=CloneObject(old);var labels=ToJsonArray(ToObjectList(pl["labels"]));pl["labels"]=new JsonArray();var root=pl["positions"]?["drone:"+id]??BuildObject("x",0,"y",0);var map=new Dictionary<string,string>();foreach(var mNode in (JsonArray)label["members"]!){string m=GetString(mNode,null);var cp=pl["positions"]?["drone:"+m]??root;string n=DuplicateCard(pl,m,BuildObject("x",GetNumberOr(pos,"x",0)+GetNumberOr(cp,"x",0)-GetNumberOr(root,"x",0),"y",GetNumberOr(pos,"y",0)+GetNumberOr(cp,"y",0)-GetNumberOr(root,"y",0)));map[m]=n;Obj(pl,"collapsed")[n]=pl["collapsed"]?[m]?.GetValue<bool>()??true;}
 // Only routes with both ends inside the label are copied, so routes that cross its boundary are
 // not. The saved label list is then restored with the new label appended, and the new label is
 // positioned at the requested point.
 if(pl["logistics"] is JsonObject lg)foreach(var r in ToObjectList(lg["routes"]).Where(r=>map.ContainsKey(NodeId(r["from"]))&&map.ContainsKey(NodeId(r["to"])))){var c=CloneObject(r);c["id"]=Id();c["from"]=End(map[NodeId(r["from"])]);c["to"]=End(map[NodeId(r["to"])]);Arr(lg,"routes").Add(c);}label["id"]=Id();label["name"]=CopyName(GetString(label,"name"));label["collapsed"]=true;label["members"]=ToNode(map.Values);foreach(var port in ToObjectList(label["ports"])){port["id"]=Id();port["nodeId"]=map[GetString(port,"nodeId")];}labels.Add(label);pl["labels"]=labels;Obj(pl,"positions")["drone:label:"+GetString(label,"id")]=CloneObject(pos);return Parse(p);}
}
