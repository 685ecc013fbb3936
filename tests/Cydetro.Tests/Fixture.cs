/*
 * Shared test helpers. One PlannerEngine is reused by every class that imports Fixture statically.
 * Project loads Data/project.json fresh on each call, and the readers pick a base's plan or a
 * single list entry.
 */
using System.Text.Json.Nodes;
using Cydetro.Planner;

namespace Cydetro.Tests;

/// <summary>
/// The two-base project in Data/project.json and small readers for the results.
/// </summary>
static class Fixture
{
    public static readonly PlannerEngine Engine = new();

    public static JsonObject Project() => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "project.json")))!.AsObject();

    public static JsonObject Plan(JsonNode project, int index) => project["bases"]![index]!["plan"]!.AsObject();

    /// <summary>
    /// Single throws unless exactly one entry has that key value, so a missing or duplicate id
    /// fails the test.
    /// </summary>
    public static JsonObject Find(JsonNode? list, string id, string key = "id") => list!.AsArray().Single(x => (string)x![key]! == id)!.AsObject();

    public static JsonObject Request(JsonObject project, params (string Key, JsonNode? Value)[] fields)
    {
        var request = new JsonObject { ["project"] = project };
        foreach (var (key, value) in fields) request[key] = value;
        return request;
    }
}
