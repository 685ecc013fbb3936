/*
 * Turns a plan's recipe rows, utilities and sources into per-item balances, material and cost
 * totals, and a power and build-budget summary, and shares power between bases over a flow
 * network. Totals fills one BalanceBuilder in a fixed order: rows, fuel demand, deposits and
 * stock, then infrastructure. Only after that does it derive net rates and pass rows and
 * infrastructure to Resources. Power stands apart: it splits each base into in and out nodes,
 * links them, runs the network and reads back what each link carried.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Cydetro.Catalog;
namespace Cydetro.Planner; public sealed partial class PlannerEngine:IDisposable{
 #region Material, power, utility, and resource totals
 JsonObject Totals(JsonObject plan,JsonObject? fuelPower=null,double? powerTransfer=null)
 {var a=new BalanceBuilder();a.Engine=this;a.plan=plan;a.rows=ToObjectList(a.plan["rows"]).Select(a.BuildRow).ToList();
  a.balance=new Dictionary<string,JsonObject>();a.mats=new Dictionary<string,double>();
  // A null rate flags the item unknown instead of adding zero, so later stock timing is suppressed
  // for it rather than shown as wrong.
  foreach(var r in a.rows){foreach(var dir in new[]{"input","output"})foreach(var f in ToObjectList(r[dir+"s"])){var o=a.GetOrCreateBalance(GetString(f,"id"));if(f["rate"]==null) o["unknown"]=true;else o[dir]=GetNumberOr(o,dir)+GetNumberOr(f,"rate");} a.AddMaterials(r);}
  // Utility fuel counts as item input, and a fuelPerMinute of zero marks the fuel unknown without
  // clearing an earlier unknown flag.
  foreach(var u in ToObjectList(a.plan["utilities"]))if(GetString(u,"fuelItemId")!=""){var o=a.GetOrCreateBalance(GetString(u,"fuelItemId"));o["input"]=GetNumberOr(o,"input")+FuelDemand(u);o["unknown"]=GetBool(o,"unknown")||GetNumberOr(u,"fuelPerMinute")==0;}
  // Deposit output is per minute: secPerUnit 2 with count 3 gives 60/2*3 = 90. Inventory sources
  // add no rate; their quantities go to the stock map, and the balance entry is still created so
  // stock appears even with no flow.
  var sources=ToObjectList(a.plan["sources"]);var source=new Dictionary<string,double>();a.used=new();foreach(var s in sources)if(GetString(s,"kind")=="deposit"){var d=deposits[GetString(s,"depositId")];var o=a.GetOrCreateBalance(GetString(d,"depositItem"));o["output"]=GetNumberOr(o,"output")+(60/GetNumberOr(d,"secPerUnit")*GetNumberOr(s,"count"));}else foreach(var i in ToObjectList(s["inventory"])){var id=GetString(i,"itemId");a.GetOrCreateBalance(id);source[id]=source.GetValueOrDefault(id)+GetNumberOr(i,"quantity");}
  var supplies=sources.Select(a.BuildSourceRow).ToList();a.infra=sources.Select(SourceInfrastructure).OfType<JsonObject>().ToList();
  a.infra.AddRange(ToObjectList(a.plan["logistics"]?["dispatchers"]).Select(a.BuildOrganiserRow));
  a.infra.AddRange(ToObjectList(a.plan["utilities"]).Select(a.BuildBuildingRow));foreach(var i in a.infra)a.AddMaterials(i);
  // Infrastructure counts join the known machine total, so machines covers buildings as well as
  // recipe rows.
  var machines=a.SumColumn("installedMachines",false);machines["known"]=GetNumberOr(machines,"known")+a.infra.Sum(i=>GetNumberOr(i,"count"));
  foreach(var (id,o) in a.balance){
   // stockMinutes is set only for known, net-consuming items. The -1e-9 tolerance treats rounding
   // noise as balanced. For example, stock 120 at net -4 gives 30 minutes.
   var net=GetNumberOr(o,"output")-GetNumberOr(o,"input");var stock=source.GetValueOrDefault(id);o["net"]=net;o["stockQuantity"]=stock;o["stockMinutes"]=GetBool(o,"unknown")||net>=-1e-9?null:stock/-net;}
  return BuildObject(new object[]{"resources",Resources(a.plan,a.rows,a.infra,fuelPower,powerTransfer),"rows",ToJsonArray(a.rows),"balance",ToJsonArray(a.balance.Values),"supplies",ToJsonArray(supplies),"materials",ToJsonArray(a.mats.Select(k=>BuildObject(new object[]{"id",k.Key,"qty",k.Value}))),"recipePower",a.SumColumn("recipePower",false),"fixedPower",a.SumColumn("fixedPower",true),"buildCost",a.SumColumn("buildCost",true),"price",a.SumColumn("price",true),"machines",machines,"unknownMaterials",a.rows.Count(r=>!GetBool(r,"materialsKnown"))+a.infra.Count(r=>!GetBool(r,"materialsKnown"))});
 }

 /// <summary>
 /// Power available from fuelled utilities comes from the fuel map by utility id. Other utilities
 /// derate powerProduction by availability percent, so 200 at 75 gives 150.
 /// </summary>
 private JsonObject Resources(JsonObject p,List<JsonObject> rows,List<JsonObject> infra,JsonObject? fuel,double? transferOverride)
 {var a=new InstalledBuffer();a.installed=rows.Select(r=>BuildObject(new object[]{"building",r["building"],"count",r["installedMachines"]})).Concat(infra).ToList();double budget=0,generation=0,available=0,battery=0,stored=0,transfer=0,fixedPower=0,cost=0;bool unknownPower=false;
  // A fuel key present with a null value marks power unknown, while an absent key just adds
  // nothing.
  foreach(var u in ToObjectList(p["utilities"])){var b=buildings[GetString(u,"buildingId")];budget+=GetNumberOr(b,"maxBuildPoints");generation+=GetNumberOr(b,"powerProduction");if(Fuel(u)){available+=GetNumberOr(fuel,GetString(u,"id"));if(fuel?.ContainsKey(GetString(u,"id"))==true&&fuel[GetString(u,"id")]==null)unknownPower=true;}else available+=GetNumberOr(b,"powerProduction")*GetNumberOr(u,"availability")/100;battery+=GetNumberOr(b,"powerStorage");stored+=GetNumberOr(b,"powerStorage")*GetNumberOr(u,"charge")/100;if(b["powerTransfer"]!=null)transfer+=GetNumberOr(u,"transfer");}
  var recipe=rows.Sum(r=>GetNumberOr(r,"recipePower"));fixedPower=SumInstalled("energyDemand",ref a);var demand=recipe+fixedPower;cost=SumInstalled("buildCost",ref a);
  // A supplied transfer replaces the summed utility transfers. batteryMinutes is stored/-net/60,
  // so 6000 stored at net -50 gives 2, and it appears only when demand and power are known.
  // Command buildings may lack buildCost without making cost unknown. The plasmaStorage key
  // reports the ftOilStorage sum.
  bool missingPower=rows.Any(r=>r["recipePower"]==null||r["installedMachines"]==null);transfer=transferOverride??transfer;var net=available+transfer-demand;return BuildObject(new object[]{"budget",budget,"unknownPower",unknownPower,"generation",generation,"available",available,"battery",battery,"stored",stored,"transfer",transfer,"recipe",recipe,"fixed",fixedPower,"demand",demand,"unknownDemand",missingPower,"net",net,"cost",cost,"unknownCost",a.installed.Any(i=>i["building"]==null||i["count"]==null||GetString(i["building"],"kind")!="Command"&&i["building"]?["buildCost"]==null),"remaining",budget-cost,"batteryMinutes",!missingPower&&!unknownPower&&net<0&&stored>0?(object)(stored/-net/60):null,"solidStorage",SumInstalled("solidStorage",ref a),"fluidStorage",SumInstalled("fluidStorage",ref a),"plasmaStorage",SumInstalled("ftOilStorage",ref a)});
 }
 /// <summary>
 /// QualifiedGroup keeps the prefix up to the first ':' and qualifies the rest. For example,
 /// "fluid:water" with base "A B" becomes "fluid:A%20B|water". The group must contain ':'.
 /// </summary>
 static string Qualified(string b,string id)=>Uri.EscapeDataString(b)+"|"+id; static string QualifiedGroup(string b,string group)=>group[..group.IndexOf(':')]+":"+Qualified(b,group[(group.IndexOf(':')+1)..]);
 /// <summary>
 /// A base with a null net gets zero through-capacity. A surplus base feeds from the source only
 /// when it requests no imports. Requested imports, or else the deficit, set the base's demand on
 /// the sink.
 /// </summary>
 private JsonObject Power(List<JsonObject> bases,List<JsonObject> links)
 {var g=new Network();foreach(var b in bases){var id=GetString(b,"id");g.Add(id+":in",id+":out",b["net"]==null?0:GetNumberOr(b,"capacity"));var imports=Math.Max(GetNumberOr(b,"requestedImport"),links.Where(l=>GetString(l,"to")==id).Sum(l=>GetNumberOr(l,"requestedMA")));if(GetNumber(b,"net")>0&&imports<=0)g.Add("$source",id+":in",GetNumberOr(b,"net"));if(b["net"]!=null&&(imports>0||GetNumber(b,"net")<0))g.Add(id+":out","$sink",imports>0?imports:-GetNumberOr(b,"net"));}
  // A link's capacity is its requested amount, or unlimited when none is requested, capped by the
  // smaller capacity of its two bases. ToList forces every arc to be added before Run.
  var arcs=links.Select(l=>g.Add(GetString(l,"from")+":out",GetString(l,"to")+":in",Math.Min(GetNumberOr(l,"requestedMA")>0?GetNumberOr(l,"requestedMA"):double.MaxValue,Math.Min(GetNumberOr(bases.FirstOrDefault(b=>GetString(b,"id")==GetString(l,"from")),"capacity"),GetNumberOr(bases.FirstOrDefault(b=>GetString(b,"id")==GetString(l,"to")),"capacity"))))).ToList();g.Run();
  // arcs are matched to links by position. Because Select is lazy, transfers only fills while
  // solvedLinks is enumerated, so the links entry must stay ahead of transfers in the result.
  // Links to unknown bases move nothing in transfers.
  var transfers=bases.ToDictionary(b=>GetString(b,"id"),_=>0d);var solvedLinks=links.Select((l,i)=>{var x=CloneObject(l);var moved=Moved(arcs[i]);if(transfers.ContainsKey(GetString(l,"from")))transfers[GetString(l,"from")]-=moved;if(transfers.ContainsKey(GetString(l,"to")))transfers[GetString(l,"to")]+=moved;x["current"]=moved;x["max"]=arcs[i].Initial;return x;});return BuildObject(new object[]{"links",ToJsonArray(solvedLinks),"transfers",transfers});}
 #endregion
}
