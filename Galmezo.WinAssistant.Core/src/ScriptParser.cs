using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// A parsed behaviour script. Every JsonElement is cloned out of its document, so the script
/// outlives the parse; Select and State are always objects and Start, Tick and Stop always arrays,
/// so the engine can enumerate them without checking.
/// </summary>
public sealed record BehaviorScript(
    string Id,
    string Name,
    int TickRate,
    string SelectionMode,
    IReadOnlyList<ScriptParameterDescriptor> Parameters,
    JsonElement Select,
    JsonElement State,
    JsonElement Start,
    JsonElement Tick,
    JsonElement Stop,
    string SourcePath,
    string SourceKind);

/// <summary>
/// Reads "*.assistant.md" files: Markdown whose first fenced code block tagged json holds the
/// script. Problems are collected rather than thrown, so a broken file can still be listed.
/// </summary>
public static class ScriptParser
{
    private const int DefaultTickRate = 30;
    private static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone();
    private static readonly JsonElement EmptyArray = JsonDocument.Parse("[]").RootElement.Clone();

    public static BehaviorScript ParseFile(string path)
    {
        var result = TryParseFile(path);
        if (result.Errors.Count > 0 || result.Script is null)
        {
            throw new InvalidOperationException($"Script {path} is invalid: " + string.Join("; ", result.Errors));
        }

        return result.Script;
    }

    public static ScriptValidationResult TryParseFile(string path)
    {
        string content;
        try
        {
            content = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ScriptValidationResult(null!, [ex.Message]);
        }

        return TryParse(content, Path.GetFullPath(path), "file");
    }

    /// <summary>
    /// The script is returned whenever the block is an object with an id, even with other errors,
    /// so listings show it under its own id; without an id there is nothing to name it by.
    /// </summary>
    public static ScriptValidationResult TryParse(string content, string sourcePath, string sourceKind)
    {
        var json = ExtractJsonBlock(content);
        if (json is null)
        {
            return new ScriptValidationResult(null!, ["No ```json code block was found."]);
        }

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return new ScriptValidationResult(null!, ["Script JSON is invalid: " + ex.Message]);
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return new ScriptValidationResult(null!, ["Script JSON must be an object."]);
        }

        var errors = new List<string>();
        var id = ReadString(root, "id", errors);
        if (string.IsNullOrWhiteSpace(id))
        {
            errors.Add("Script id is required.");
            return new ScriptValidationResult(null!, errors);
        }

        var tickRate = DefaultTickRate;
        if (root.TryGetProperty("tickRate", out var tickRateElement)
            && (tickRateElement.ValueKind != JsonValueKind.Number || !tickRateElement.TryGetInt32(out tickRate)))
        {
            errors.Add("tickRate must be a whole number.");
            tickRate = DefaultTickRate;
        }

        var script = new BehaviorScript(
            id.Trim(),
            ReadString(root, "name", errors) ?? id.Trim(),
            tickRate,
            ReadString(root, "selectionMode", errors) ?? "static",
            ReadParameters(root, errors),
            ReadKind(root, "select", JsonValueKind.Object, errors) ?? EmptyObject,
            ReadKind(root, "state", JsonValueKind.Object, errors) ?? EmptyObject,
            ReadKind(root, "start", JsonValueKind.Array, errors) ?? EmptyArray,
            ReadKind(root, "tick", JsonValueKind.Array, errors) ?? EmptyArray,
            ReadKind(root, "stop", JsonValueKind.Array, errors) ?? EmptyArray,
            sourcePath,
            sourceKind);
        return new ScriptValidationResult(script, errors);
    }

    private static string? ExtractJsonBlock(string content)
    {
        var lines = content.Split('\n');
        for (var start = 0; start < lines.Length; start++)
        {
            if (!string.Equals(lines[start].Trim(), "```json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var end = Array.FindIndex(lines, start + 1, line => line.Trim().StartsWith("```", StringComparison.Ordinal));
            return end < 0 ? null : string.Join('\n', lines[(start + 1)..end]);
        }

        return null;
    }

    private static IReadOnlyList<ScriptParameterDescriptor> ReadParameters(JsonElement root, List<string> errors)
    {
        if (ReadKind(root, "parameters", JsonValueKind.Array, errors) is not { } parameters)
        {
            return Array.Empty<ScriptParameterDescriptor>();
        }

        var result = new List<ScriptParameterDescriptor>();
        foreach (var parameter in parameters.EnumerateArray())
        {
            var id = parameter.ValueKind == JsonValueKind.Object ? ReadString(parameter, "id", errors) : null;
            if (string.IsNullOrWhiteSpace(id))
            {
                errors.Add("Every parameter needs an id.");
                continue;
            }

            result.Add(new ScriptParameterDescriptor(
                id,
                ReadString(parameter, "label", errors) ?? id,
                ReadString(parameter, "type", errors) ?? "text",
                parameter.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.True,
                parameter.TryGetProperty("default", out var value) ? BehaviorEngine.JsonToValue(value) : null));
        }

        return result;
    }

    private static JsonElement? ReadKind(JsonElement source, string property, JsonValueKind kind, List<string> errors)
    {
        if (!source.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != kind)
        {
            errors.Add($"{property} must be an {kind.ToString().ToLowerInvariant()}.");
            return null;
        }

        return value;
    }

    private static string? ReadString(JsonElement source, string property, List<string> errors)
    {
        if (!source.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            errors.Add($"{property} must be a string.");
            return null;
        }

        return value.GetString();
    }
}
