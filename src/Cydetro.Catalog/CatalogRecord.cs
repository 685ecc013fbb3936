using System;
using System.Collections.Immutable;
using System.Text.Json;

namespace Cydetro.Catalog;

/// <summary>
/// One recipe ingredient: the item id plus an optional quantity/maximum pair
/// (null when those keys are omitted) and the storage override flag.
/// </summary>
public sealed record Ingredient(
    string ItemId,
    int? Quantity,
    int? Maximum,
    bool StorageOverride);

/// <summary>
/// A player-facing recipe as defined by the live game.
/// </summary>
public sealed record CatalogRecipe(
    string Id,          // numeric string
    string Guid,        // merged 'guid'
    string RuntimeId,   // '.'-joined prefab names
    string Name,        // raw 'name'; de-localised on demand
    Ingredient[] Inputs,
    Ingredient[] Outputs,
    string WorkshopTag,
    string CategoryId,  // stacked recipe category id
    string UnlockType,
    double? ManualTime,
    double? AutoTime,
    double? AutoPowerCost,
    string[] BuildingIds,
    string[]? PermitIds,                // upgrade stage-unlock permit ids
    JsonElement Properties              // the 'properties' object, verbatim raw passthrough
);

/// <summary>
/// A device (building) as defined by the live game, with its recipes,
/// raw properties and per-item attribute rows.
/// </summary>
public sealed record CatalogBuilding(
    string ItemId,
    string Name,        // live name, de-localised on demand
    string Classification,
    string[] RecipeIds,                     // canonical recipe order
    string[] ConstructionRecipeIds,         // construction recipe ids
    string UpgradeFromItemId,               // '' = base tier
    JsonElement Properties,                 // the Properties object, verbatim raw passthrough
    JsonElement[] Attributes,               // [{key,value}] in physical element order
    string[] CategoryLineage                // stacked tab lineage root→leaf, [] when unresolved
);
