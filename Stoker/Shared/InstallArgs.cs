/*
 * Reads --configure options into a case-insensitive dictionary and loads appsettings.json, or the
 * template, as an editable JSON tree. The Set helpers copy an option into the tree through a
 * callback and skip options that are missing or don't parse. Write then saves the tree indented.
 * Callers parse the options, load, set and then write, in that order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stoker.Shared;

/// <summary>
/// Command-line options of the --configure modes and the appsettings.json they edit.
/// </summary>
public static class InstallArgs
{
    /// <summary>`--name value` pairs and bare `--flag`s (value "true"), names without the dashes.</summary>
    public static Dictionary<string, string> Parse(string[] args)
    {
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            // The next token is this option's value unless it also starts with "--". For example,
            // ["--port","80","--debug"] gives port=80 and debug=true.
            var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            // A repeated option keeps its last value.
            opts[args[i][2..]] = hasValue ? args[++i] : "true";
        }
        return opts;
    }

    /// <summary>The file at path, else the template, else an empty object.</summary>
    public static JsonObject LoadOrTemplate(string path, string template)
    {
        var source = File.Exists(path) ? path : template;
        if (!File.Exists(source)) return new JsonObject();
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        // Comments and trailing commas are accepted. A root that isn't a JSON object also yields
        // an empty object.
        return JsonNode.Parse(File.ReadAllText(source), documentOptions: options) as JsonObject ?? new JsonObject();
    }

    public static void SetString(Dictionary<string, string> opts, string name, Action<string> set)
    {
        // A blank value is ignored, so the existing setting stays.
        if (opts.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v)) set(v.Trim());
    }

    public static void SetInt(Dictionary<string, string> opts, string name, Action<int> set)
    {
        // A bare flag's "true" fails the int parse, so it is ignored.
        if (opts.TryGetValue(name, out var v) && int.TryParse(v.Trim(), out var n)) set(n);
    }

    public static void SetBool(Dictionary<string, string> opts, string name, Action<bool> set)
    {
        if (opts.TryGetValue(name, out var v) && bool.TryParse(v.Trim(), out var b)) set(b);
    }

    /// <summary>Comma-, semicolon- or space-separated entries, trimmed, blanks dropped.</summary>
    public static List<string> SplitList(string value) =>
        value.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public static void Write(string path, JsonObject root)
    {
        // Creates the parent directory first, so a new path can be written.
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
