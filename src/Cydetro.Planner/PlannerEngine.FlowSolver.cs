/*
 * Computes per-item material flows by building flow Networks over entities and links and then
 * refining them. For each item, SolveFlow runs a primary network of producers, consumers and
 * links, and lets stocked entities top up what remains unmet. It then runs a second network that
 * sends leftover output into storage and can move stock between stores. SolveWithSplits calls
 * SolveFlow repeatedly, tightening the caps of split-group links to the shares Fair returns, until
 * nothing changes. ResolvePortFlow and ResolveRouteFlow recurse over valid links to estimate rates
 * without solving a network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydetro.Planner;

public sealed partial class PlannerEngine:IDisposable{
 private sealed partial class FlowContext {
  /// <summary>
  /// The id embeds a compact JSON array of source id, target id and item, so each such triple gets
  /// its own id; only a.item is read from the buffer.
  /// </summary>
  internal void AddAutoLiquidLink(Entity from, Entity to, ref ItemBuffer a) => automatic.Add(BuildObject("id","auto-liquid:"+new JsonArray(from.Id, to.Id, a.item).ToJsonString(new JsonSerializerOptions{WriteIndented=false}),"from",End(from.Id),"to",End(to.Id),"itemId",a.item,"invalid",false));
  /// <summary>
  /// A link counts as supplied when it is not invalid and either its item passes Engine.Solid or
  /// its id matches an entry in options.Extra.
  /// </summary>
  internal bool IsSuppliedLink(JsonObject r) => !GetBool(r,"invalid") && (Engine.Solid(GetString(r,"itemId"))||options.Extra.Any(e=>GetString(e,"id")==GetString(r,"id")));
  /// <summary>
  /// Non-recipe entities use "store" as the side, so one key serves both their in and out ports:
  /// recipe r1 with ore gives ["r1","ore","in"], storage s gives ["s","ore","store"]. An existing
  /// dependency set is kept, but the owner is overwritten.
  /// </summary>
  internal string RegisterNode(Entity e,string item,string side) { string a=new JsonArray(e.Id, item, e.Kind=="recipe"?side:"store").ToJsonString(new JsonSerializerOptions{WriteIndented=false});dependencies.TryAdd(a,[]);owner[a]=e.Id;return a;}
  internal string OwnerOf(string k) => owner[k];
  internal bool IsKnownLink(JsonObject r) => !unknown.Contains(NodeId(r["from"])) && !unknown.Contains(NodeId(r["to"]));
  /// <summary>
  /// Returns -1 for an entity with no outputs.
  /// </summary>
  internal int MaxOutputRank(Entity e) { OutputOrder order=new(){Context=this,Entity=e}; return order.Entity.Outputs.Keys.Select(order.GetOrder).DefaultIfEmpty(-1).Max();}
  internal int RankOf(Entity e) => rank[e.Id];
  /// <summary>
  /// bound is one plus every cap, recurring amount, input rate and output rate, so it exceeds any
  /// flow for this item and works as an unlimited capacity; for example, caps 10, recurring 5,
  /// inputs 8 and outputs 6 give 30.
  /// </summary>
  internal Solution SolveFlow(Dictionary<string,double> caps, HashSet<string> selected=null)
 { CapacityBudget limits=default;limits.caps=caps; Solution s=new(); foreach(string item in selected ?? itemIds.ToHashSet()) { ItemContext context=new(){Context=this,item=item};ItemFlowScope scope=new(){ItemContext=context}; Engine.CheckBudget(); Network net=new();var source=new Dictionary<string,FlowEdge>();var inputs=new Dictionary<string,FlowEdge>();var edges=new Dictionary<string,FlowEdge>();var storage=new Dictionary<string,FlowEdge>();double pipe=entities.Sum(context.InputRate);scope.bound=1+options.Caps.Values.Sum()+options.Recurring.Values.Sum(context.GetItemAmount)+pipe+entities.Sum(context.OutputRate);
   // A producer holding stock of the item contributes only its recurring rate here, because its
   // stock is offered after the first run; rates are scaled by utilization.
   foreach(Entity e in demandOrder.Where(IsKnownEntity)) { if(context.RecurringRate(e)>0||!e.Stock.ContainsKey(item)&&e.Outputs.GetValueOrDefault(item)>0) source[e.Id]=net.Add("$source",NodeKey(e,"out"),context.RecurringRate(e)+(e.Stock.ContainsKey(item)?0:e.Outputs.GetValueOrDefault(item).GetValueOrDefault()*e.Utilization.GetValueOrDefault()));if(e.Inputs.ContainsKey(item)) inputs[e.Id]=net.Add(NodeKey(e,"in"),"$sink",e.Inputs[item].GetValueOrDefault()*e.Utilization.GetValueOrDefault());}
   foreach(JsonObject r in active.Where(context.MatchesItem).OrderBy(TargetRank)) edges[GetString(r,"id")]=net.Add(NodeKey(EntitiesById[NodeId(r["from"])],"out"),NodeKey(EntitiesById[NodeId(r["to"])],"in"),scope.CapacityLimit(r,ref limits));
   // Running before stock sources exist means stored items only cover demand the producers left
   // unmet, and each stock source is capped at the total input rate.
   net.Run();foreach(Entity e in entities.Where(context.HasStock)) storage[e.Id]=net.Add("$source",NodeKey(e,"out"),pipe);net.Run();
   foreach(var (k,a) in inputs) s.Received[PortKey(k,item)]=Moved(a);foreach(var (k,a) in storage) s.Withdrawals[PortKey(k,item)]=Moved(a);foreach(var (k,a) in edges) s.Edges[k]=Moved(a);
   // Each producer's step source is its original rate minus what it already moved, clamped at
   // zero, so 10 offered with 7 moved leaves 3. Full storage gets no sink, and neither does
   // storage with a matching sink link when stock transfers are on.
   var stepNet=new Network();var stepEdges=new Dictionary<string,FlowEdge>();scope.sinks=new();foreach(Entity e in entities.Where(IsKnownStorage)){ EntityScope entityScope=new(){Limit=scope,Entity=e}; if(e.Storage&&!options.Full.Contains(e.Id)&&(!options.StockTransfers||!active.Any(entityScope.MatchesSinkLink))) scope.sinks[e.Id]=stepNet.Add(NodeKey(e,"in"),"$sink",scope.bound);if(!(context.RecurringRate(e)>0||e.Outputs.GetValueOrDefault(item)>0&&!e.Stock.ContainsKey(item))) continue;stepNet.Add("$source",NodeKey(e,"out"),Math.Max(0,context.RecurringRate(e)+(e.Stock.ContainsKey(item)?0:e.Outputs.GetValueOrDefault(item).GetValueOrDefault()*e.Utilization.GetValueOrDefault())-Moved(source.GetValueOrDefault(e.Id))));}
   // Only non-recipe links take part, each limited to the cap left after its first-pass flow.
   foreach(JsonObject r in active.Where(context.IsNonRecipeLink)) stepEdges[GetString(r,"id")]=stepNet.Add(NodeKey(EntitiesById[NodeId(r["from"])],"out"),NodeKey(EntitiesById[NodeId(r["to"])],"in"),Math.Max(0,scope.CapacityLimit(r,ref limits)-s.Edges.GetValueOrDefault(GetString(r,"id"))));
   // While an entity draws from its stock, its own sink is zeroed so it cannot absorb that stock
   // itself. Afterwards its source is frozen at the amount taken and the sink's capacity is
   // restored.
   stepNet.Run();if(options.StockTransfers){foreach(Entity e in entities.Where(context.HasKnownStock)){var value=scope.sinks.GetValueOrDefault(e.Id);var sinkValue=value?.Remaining??0;if(value!=null)value.Remaining=0;var moved=stepNet.Add("$source",NodeKey(e,"out"),scope.bound);stepNet.Run();var take=Moved(moved);moved.Initial=take;moved.Remaining=0;if(value!=null)value.Remaining=sinkValue;var withdrawalKey=PortKey(e.Id,item);s.Withdrawals[withdrawalKey]=s.Withdrawals.GetValueOrDefault(withdrawalKey)+take;}
   // Sink candidates are added only after the stock transfers have run, and step-network link flow
   // is added on top of the first-pass edge flow.
   foreach(Entity e in entities.Where(scope.IsSinkCandidate)) stepNet.Add(NodeKey(e,"in"),"$sink",scope.bound);stepNet.Run();}foreach(var (k,a) in stepEdges) s.Edges[k]=s.Edges.GetValueOrDefault(k)+Moved(a);}
  return s;}
  internal bool IsKnownEntity(Entity e) => !unknown.Contains(e.Id);
  internal int TargetRank(JsonObject r) => rank[NodeId(r["to"])];
  internal bool IsKnownStorage(Entity e) => !unknown.Contains(e.Id);
  /// <summary>
  /// Groups are handled in queue order of their first link's source, and each round changes at most
  /// one group's caps before re-solving.
  /// </summary>
  internal Solution SolveWithSplits(HashSet<string> selected=null)
 { var caps=new Dictionary<string,double>(options.Caps);Solution result=SolveFlow(caps,selected);
  var groups=splitGroups.Where(g=>selected==null||selected.Contains(GetString(g[0],"itemId"))).OrderBy(g=>queue.IndexOf(NodeId(g[0]["from"]))).ToList();
  for(int round=0;round<256;round++)
  { Engine.CheckBudget();bool changed=false;
   for(int gi=0;gi<groups.Count;gi++){var group=groups[gi];if(group.Count<2)continue;
    // The group's links drop caps set in earlier rounds and keep only the caps the user set in
    // options.Caps.
    var relaxed=new Dictionary<string,double>(caps);foreach(JsonObject r in group){relaxed.Remove(GetString(r,"id"));if(options.Caps.TryGetValue(GetString(r,"id"),out double c))relaxed[GetString(r,"id")]=c;}
    var cargo=new HashSet<string>{GetString(group[0],"itemId")};Solution available=SolveFlow(relaxed,cargo);double budget=group.Sum(r=>available.Edges.GetValueOrDefault(GetString(r,"id")));
    // A link's demand is its flow when every other link in its group is capped at zero, while
    // budget is the flow the links carry together.
    var demands=group.Select(r=>{var priced=new Dictionary<string,double>(relaxed);foreach(JsonObject other in group.Where(other=>GetString(other,"id")!=GetString(r,"id")))priced[GetString(other,"id")]=0;return SolveFlow(priced,cargo).Edges.GetValueOrDefault(GetString(r,"id"));}).ToArray();
    double[] shares=Fair(budget,demands);
    if(group.Select((r,i)=>Math.Abs(result.Edges.GetValueOrDefault(GetString(r,"id"))-shares[i])<1e-9).All(v=>v))continue;
    for(int i=0;i<group.Count;i++)caps[GetString(group[i],"id")]=shares[i];
    // Later groups for the same item lose their imposed caps, so they are recomputed against the
    // new flows.
    foreach(var other in groups.Skip(gi+1).Where(g=>GetString(g[0],"itemId")==GetString(group[0],"itemId")))foreach(JsonObject r in other)caps.Remove(GetString(r,"id"));
    changed=true;break;}
   // If no group changed, the current result stands; after 256 rounds that each changed something,
   // splitResolved is cleared.
   if(!changed)return result;result=SolveFlow(caps,selected);}
  splitResolved=false;return result;}
  internal int QueueIndexOf(List<JsonObject> g) => queue.IndexOf(NodeId(g[0]["from"]));
  internal bool IsKnownRecipe(Entity e) => e.Kind=="recipe"&&!unknown.Contains(e.Id);
  internal bool IsUnderUtilized(Entity e) => e.Kind=="recipe"&&!unknown.Contains(e.Id)&&e.Utilization.GetValueOrDefault()<utilizationLimits[e.Id]-1e-9;
  /// <summary>
  /// Returns null on a port already visited on this path, at a storage input, or when any branch is
  /// unresolved. Recipes give their declared rate, or 0, without applying utilization. For other
  /// entities, an in port sums what its outgoing links' targets take, and an out port sums the
  /// shares that its incoming links' sources route to it. Each branch gets its own copy of visited.
  /// </summary>
  internal double? ResolvePortFlow(string id,string item,string side,HashSet<string> visited=null)
 { visited??=[]; if(!visited.Add(PortKey(id,side+item)))return null; Entity e=EntitiesById[id]; if(e.Storage&&side=="in")return null;
   if(e.Kind=="recipe")return (side=="in"?e.Inputs:e.Outputs).GetValueOrDefault(item)??0;
   if(side=="out"&&options.Recurring.GetValueOrDefault(id)?.TryGetValue(item,out double amount)==true) return amount;
   if(side=="out"&&e.Outputs.ContainsKey(item)) return e.Outputs[item];
   var next=valid.Where(r=>GetString(r,"itemId")==item&&NodeId(r[side=="in"?"from":"to"])==id).ToList();if(next.Count==0)return null;double sum=0;
   foreach(JsonObject r in next){double? value=side=="out"?ResolveRouteFlow(NodeId(r["from"]),item,new(visited),GetString(r,"id")):ResolvePortFlow(NodeId(r["to"]),item,side,new(visited));if(value==null)return null;sum+=value.Value;}return sum;}
  /// <summary>
  /// Fair divides the source's output using the capacities of its outgoing routes; the whole output
  /// is returned when there are no routes or routeId matches none.
  /// </summary>
  internal double? ResolveRouteFlow(string id,string item,HashSet<string> visited=null,string routeId=null)
 { RouteResolution route=new(){Context=this,SourceNode=id,item=item,visited=visited,routeId=routeId}; route.visited??=[]; double? available=ResolvePortFlow(route.SourceNode,route.item,"out",route.visited); if(available==null)return null;
   var routes=valid.Where(route.MatchesOutgoing).ToList(); if(routes.Count==0)return available;
   double[] shares=Fair(available.Value,routes.Select(route.CapacityOf).ToArray());
   int index=routes.FindIndex(route.MatchesRoute);return index<0?available:shares[index];}}
}
