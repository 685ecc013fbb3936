using System.Text.Json;
using Cydetro.Planner;

// Runs one planner operation: OPERATION [input.json] [output.json]. The result is printed
// indented, or written as a project file when an output path is given.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- OPERATION [input.json] [output.json]");
    return 2;
}
try
{
    using var engine = new PlannerEngine();
    var input = args.Length > 1 ? PlannerStore.Read(args[1]) : null;
    var result = engine.Call(args[0], input);
    if (args.Length > 2) PlannerStore.Write(args[2], result);
    else Console.WriteLine(result.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    return 0;
}
catch (Exception e) when (e is InvalidDataException or IOException or TimeoutException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
