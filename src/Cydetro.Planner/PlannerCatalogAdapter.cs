/*
 * Turns a loaded catalog into one JSON object for a planner, holding items, recipes, buildings,
 * ore deposits, generator fuels and a meta block. Build first parses the item, type, tag and
 * craft-value tables into dictionaries keyed by id. Local helpers then walk each item's type
 * parent chain to inherit attributes and classify fluids, and they derive craft times and
 * automatic power cost for each recipe. Load only reads a file through CatalogFormat and passes it
 * to Build. Fuels are computed from the generator row in the already built buildings array, so
 * that array must be built first.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Collections.Generic;
using Cydetro.Catalog;

namespace Cydetro.Planner;

public static class PlannerCatalogAdapter
{
    public const string Version = "1.0.0";

    public static JsonObject Load(string path) => Build(CatalogFormat.Load(path));

    public static JsonObject Build(CatalogDocument catalog)
    {
        // Re-parsing the raw text gives each row a mutable JsonObject detached from the source
        // element. AsObject throws if the row is not a JSON object.
        JsonObject ParseObject(JsonElement value) => JsonNode.Parse(value.GetRawText())!.AsObject();
        double? ReadNumber(JsonNode? node, string key)
        {
            // Yields null for a null node, a missing key, a value not readable as double, or NaN
            // and infinity, so callers see only finite numbers or null.
            if(node?[key] is not JsonValue value || !value.TryGetValue<double>(out var number) || !double.IsFinite(number)) return null;
            return number;
        }
        // ToDictionary throws on duplicate ids. Rows lacking an id all key to "", so a second such
        // row also throws.
        var raw = catalog.Tables["item"].Select(ParseObject).ToDictionary(r => JsonFields.GetString(r, "id", ""));
        var types = catalog.Tables["itemType"].Select(ParseObject).ToDictionary(r => JsonFields.GetString(r, "id", ""));
        var tags = catalog.Tables["itemTag"].Select(ParseObject).ToDictionary(r => JsonFields.GetString(r, "id", ""));
        var costs = catalog.Tables["craftValues"].Select(ParseObject).ToDictionary(r => JsonFields.GetString(r, "id", ""));
        JsonArray ToJsonArray(IEnumerable<JsonObject> values) => new(values.ToArray<JsonNode?>());
        // A null quantity becomes 1, while a null maximum is emitted as null.
        JsonArray IngredientsToJson(Ingredient[] values) =>
            ToJsonArray(values.Select(i=>new JsonObject{["id"]=i.ItemId,["qty"]=i.Quantity??1,["max"]=i.Maximum}));
        IEnumerable<JsonObject> EnumerateTypeChain(string id)
        {
            var seen = new HashSet<string>();
            // Yields the starting type, then its parents, nearest first. It stops at an unknown
            // id, including the "" returned for no parent, or at a repeat, so a cycle A→B→A yields
            // A and B only.
            while(types.TryGetValue(id, out var type) && seen.Add(id))
            {
                yield return type;
                id = JsonFields.GetString(type,"parent","");
            }
        }
        double? FindAttributeValue(JsonObject item, string attr)
        {
            var direct = JsonFields.Objects(item["attributes"]).FirstOrDefault(a=>JsonFields.GetString(a,"attr","")==attr);
            // A direct attribute wins even when its value is not numeric, in which case the result
            // is null with no fallback to type defaults.
            if(direct!=null) return ReadNumber(direct,"value");
            // The nearest ancestor type that defines a default supplies the value.
            foreach(var t in EnumerateTypeChain(JsonFields.GetString(item,"type","")))
            {
                var d = JsonFields.Objects(t["defaultAttributes"]).FirstOrDefault(a=>JsonFields.GetString(a,"attr","")==attr);
                if(d!=null) return ReadNumber(d,"value");
            }
            return null;
        }
        string ClassifyFluidKind(JsonObject item)
        {
            var lineage = new HashSet<string>(EnumerateTypeChain(JsonFields.GetString(item,"type","")).Select(t=>JsonFields.GetString(t,"id","")));
            // Plasma is tested before Fluid, so a chain containing both gives "plasma"; any other
            // chain, or none, gives "solid".
            return lineage.Contains("Plasma") ? "plasma" : lineage.Contains("Fluid") ? "fluid" : "solid";
        }
        // raw[i.Id] throws if a catalog item has no row in the item table. "super" is the parent
        // of the category's type, or null when the category is not a known type.
        var items = ToJsonArray(catalog.Items.Select(i =>
        {
            return new JsonObject {
            ["id"]=i.Id,["name"]=i.Name,["cat"]=i.CategoryId,["super"]=types.GetValueOrDefault(i.CategoryId) is { } type
                ? JsonFields.GetString(type,"parent","") : null,["price"]=i.BasePrice,["visible"]=true,
            ["fluidKind"]=ClassifyFluidKind(raw[i.Id]),["storage"]=i.Storage };}));
        var buildings = ToJsonArray(catalog.Buildings.Select(b =>
        {
            var self = raw[b.ItemId];
            // Takes the nearest type id starting with "BaseBuilding_" and drops its 13-character
            // prefix, so "BaseBuilding_Factory" gives "Factory"; with no match the kind is
            // "BaseBuilding".
            string kind = EnumerateTypeChain(JsonFields.GetString(self,"type","")).Select(t=>JsonFields.GetString(t,"id","")).ToArray().FirstOrDefault(t=>t.StartsWith("BaseBuilding_"))?[13..] ?? "BaseBuilding";
            return new JsonObject {
            ["id"]=b.ItemId,["name"]=b.Name,["tag"]=self["props"]?["tag"]?.DeepClone(),["visible"]=true,["kind"]=kind,["price"]=ReadNumber(self,"price"),
            ["buildCost"]=FindAttributeValue(self,"BuildPointsCost"),["energyDemand"]=FindAttributeValue(self,"EnergyDemand"),
            ["powerProduction"]=FindAttributeValue(self,"EnergyOffer"),
            ["droneRoutes"]=FindAttributeValue(self,"DroneRouteCount"),["shuttleSlots"]=FindAttributeValue(self,"ShuttleSlots"),
            ["solidStorage"]=FindAttributeValue(self,"SolidStorage"),
            ["maxBuildPoints"]=FindAttributeValue(self,"MaxBuildPoints"),["powerStorage"]=FindAttributeValue(self,"EnergyStockCapacity"),
            ["powerTransfer"]=FindAttributeValue(self,"EnergyTransferCapacity"),["fluidStorage"]=FindAttributeValue(self,"FluidStorage"),
            ["ftOilStorage"]=FindAttributeValue(self,"FTOilStorage"),["fuelConsumption"]=FindAttributeValue(self,"FuelConsumption")}; }));
        double? CraftCostOf(string name, string? tag)
        {
            if(!costs.TryGetValue(name,out var row)) return null;
            // Uses the first value entry whose craftKind equals the recipe's workshop tag. A
            // missing row or no match yields null.
            var match = JsonFields.Objects(row["values"]).FirstOrDefault(v => JsonFields.GetString(v,"craftKind","")==tag);
            return ReadNumber(match,"value");
        }
        double? ComputeAutoPowerCost(CatalogRecipe recipe)
        {
            // An explicit cost on the recipe bypasses the whole calculation.
            if(recipe.AutoPowerCost is double i) return i;
            double? IngredientTotal(Ingredient[] values, bool volume)
            {
                double sum=0;
                foreach(var it in values)
                {
                    // Quantities below 1, or missing ones, count as 1.
                    double q = Math.Max(1,it.Quantity??1);
                    if(volume)
                    {
                        // In volume mode each unit is weighted by the item's storage number. One
                        // ingredient without it makes the whole total null, and an id absent from
                        // raw throws.
                        var storage = ReadNumber(raw[it.ItemId],"storage");
                        if(storage is null) return null;
                        q *= storage.Value;
                    }
                    sum += q;
                }
                return sum;
            }
            double? ComputePowerPart(string key,Ingredient[] values,bool volume)
            {
                var baseCost=CraftCostOf(key,recipe.WorkshopTag);
                if(baseCost is null) return null;
                // A zero rate returns 0 before any sizes are looked up, so missing storage values
                // do not matter for that part.
                if(baseCost==0) return 0;
                var size=IngredientTotal(values,volume);
                return size is null?null:baseCost*size;
            }
            // Lifted nullable addition makes the cost null if any part is null. Example: base 10,
            // PowerInQtyCost 2, other rates 0, inputs with quantities 3 and 0 give 10 + 2×(3+1) =
            // 18.
            var start=CraftCostOf("PowerBaseCost",recipe.WorkshopTag)+ComputePowerPart("PowerOutStorageCost",recipe.Outputs,true)+ComputePowerPart("PowerInStorageCost",recipe.Inputs,true)+ComputePowerPart("PowerOutQtyCost",recipe.Outputs,false);
            return start+ComputePowerPart("PowerInQtyCost",recipe.Inputs,false);
        }
        var recipes = ToJsonArray(catalog.Recipes.Select(r =>
        {
            var props = ParseObject(r.Properties);
            var tagProps = tags.GetValueOrDefault(r.WorkshopTag ?? "")?["props"];
            // Without an explicit time, the workshop tag's autoCraftTime is scaled by the recipe's
            // craftTimeFactor (default 1), so 20 × 0.5 gives 10 seconds.
            double? autoTime = r.AutoTime ?? (ReadNumber(tagProps,"autoCraftTime") is double at
                ? at*(ReadNumber(props,"craftTimeFactor")??1) : (double?)null);
            // Manual time prefers manualTimeFactor, then craftTimeFactor, then 1.
            double? manualTime = r.ManualTime ?? (ReadNumber(tagProps,"manualCraftTime") is double mt
                ? mt*(ReadNumber(props,"manualTimeFactor")??ReadNumber(props,"craftTimeFactor")??1) : (double?)null);
            // Atelier recipes are listed under both factory tags, and untagged ones under none.
            // Blueprint locking is a substring test, while unobtainable needs an exact match.
            return new JsonObject {
            ["id"]=r.Id,["inputs"]=IngredientsToJson(r.Inputs),
            ["outputs"]=IngredientsToJson(r.Outputs),["autoTimeSec"]=autoTime,
            ["manualTimeSec"]=manualTime,["autoPowerCost"]=ComputeAutoPowerCost(r),
            ["craftableIn"]=new JsonArray((r.WorkshopTag=="Workshop_Atelier"?new[]{"Workshop_Factory","Workshop_Factory2"}:r.WorkshopTag==null?System.Array.Empty<string>():new[]{r.WorkshopTag}).Select(tag=>(JsonNode?)JsonValue.Create(tag)).ToArray()),["category"]=r.CategoryId??"Unspecified",
            ["workbench"]=tagProps?["label"]?.DeepClone(),["where"]=r.WorkshopTag,
            ["isBlueprintLocked"]=r.UnlockType.Contains("Blueprint"),
            ["isRecycle"]=r.WorkshopTag=="Workshop_Recycle",["unobtainable"]=r.UnlockType=="Cannot_Unlock",
            ["permit"]=null}; }));
        // Only resource rows with a depositItem, a positive timeFactor and type 3 or 6 pass. Type
        // 6 becomes a Pool with LiquidExtractor, and type 3 a Deposit. The positive filter keeps
        // 60/timeFactor finite, so timeFactor 4 gives 15 per minute.
        var deposits = ToJsonArray(catalog.Tables["resource"].Select(ParseObject).Where(r =>
                r["props"]?["depositItem"]!=null && JsonFields.GetNumber(r,"timeFactor",0d) > 0d
                && (JsonFields.GetNumber(r,"type",0d) is 3d or 6d)).Select(r => new JsonObject {
                    ["resourceId"]=JsonFields.GetString(r,"id",""), ["name"]=JsonFields.GetString(r,"name",""),
                    ["depositItem"]=JsonFields.GetString(r["props"],"depositItem",""),
                    ["extractorTag"]=JsonFields.GetNumber(r,"type",0d)==6d?"LiquidExtractor":"DepositExtractor",
                    ["ratePerMin"]=60d/JsonFields.GetNumber(r,"timeFactor",0d),["secPerUnit"]=JsonFields.GetNumber(r,"timeFactor",0d),
                    ["type"]=JsonFields.GetNumber(r,"type",0d)==6d?"Pool":"Deposit"}));
        // Null when no B_Generator building exists or it has no consumption value.
        var fuelConsumption = ReadNumber(JsonFields.Objects(buildings).FirstOrDefault(
            b=>JsonFields.GetString(b,"id","")=="B_Generator"),"fuelConsumption");
        var fuels = new JsonArray();
        // Requiring positive consumption avoids dividing by zero or by a negative rate below.
        if(fuelConsumption is > 0)
            foreach(var self in raw.Values)
            {
                var props = self["props"];
                var generator = props == null ? null : JsonFields.Objects(props["compatibleBuildings"])
                    .FirstOrDefault(b=>JsonFields.GetString(b,"building","")=="B_Generator");
                var conversion = generator == null ? null : JsonFields.Objects(generator["attributes"])
                    .FirstOrDefault(a=>JsonFields.GetString(a,"attr","")=="FuelConversion");
                var efficiency = ReadNumber(conversion, "value");
                // seconds is FuelConversion divided by consumption, so 300 / 5 gives 60 seconds
                // per unit. Entries follow the raw dictionary's enumeration order.
                if(efficiency is > 0)
                    fuels.Add(new JsonObject {
                        ["itemId"]=JsonFields.GetString(self,"id",""), ["name"]=JsonFields.GetString(self,"name",""),
                        ["seconds"]=efficiency/fuelConsumption});
            }
        // generatedAt uses the round-trip "O" format. fuels sits beside data rather than inside
        // it.
        return new JsonObject { ["meta"]=new JsonObject {["dataVersion"]=catalog.Fingerprint,
            ["generatedAt"]=catalog.GeneratedAt.ToString("O"),["adapterVersion"]=Version,
            ["source"]="CYDETRO catalog"}, ["data"]=new JsonObject{["items"]=items,["recipes"]=recipes,
            ["buildingList"]=buildings,["deposits"]=deposits}, ["fuels"]=fuels };
    }
}
