/*
 * Loads and saves a planner project as one JSON object, limiting files to 8 MB in both directions
 * and swapping in new contents through a temporary file.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydetro.Planner;

/// <summary>
///     Small JSON-only persistence boundary for planner project files.
/// </summary>
public static class PlannerStore {
    public const int MaximumBytes = 8 * 1024 * 1024;

    public static JsonObject Read(string path) {
        if (new FileInfo(path).Length > MaximumBytes) throw new IOException("Planner project exceeds the 8 MB limit.");
        JsonNode? node = JsonNode.Parse(File.ReadAllText(path), nodeOptions: null, new JsonDocumentOptions { MaxDepth = 64 });
        // A literal null document gives no node and is reported as empty, while a root that is not
        // an object fails in AsObject.
        return node?.AsObject() ?? throw new IOException("Empty planner project.");
    }

    public static void Write(string path, JsonObject project) {
        string json = project.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new IOException("Planner project exceeds the 8 MB limit.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + ".tmp";
        try {
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            // The file is written without a byte-order mark. An existing project keeps its
            // previous contents as .bak, and the finally block removes any leftover temporary
            // file.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak"); else File.Move(temporary, path);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
