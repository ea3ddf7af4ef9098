/*
 * Finds behavior scripts named "*.assistant.md" in a bundled folder beside the app and a user
 * folder under the app-data root, then parses them to list, load or validate. Discover walks the
 * bundled root first and the user root second. Each public method rediscovers and reparses the
 * files on every call, with nothing cached between calls.
 */
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

public sealed class ScriptRegistry
{
    private readonly string _bundledRoot;
    private readonly string _userRoot;

    public ScriptRegistry(string appDataRoot)
    {
        _bundledRoot = Path.Combine(AppContext.BaseDirectory, "scripts", "behaviors");
        _userRoot = Path.Combine(appDataRoot, "scripts");
        // The user folder is created up front; the bundled folder may be absent, which AddSources
        // tolerates by adding nothing.
        Directory.CreateDirectory(_userRoot);
    }

    public IReadOnlyList<ScriptDescriptor> List(IReadOnlySet<string> loadedIds, IReadOnlySet<string> runningIds)
    {
        // Ordinal order on kind puts "bundled" before "user"; names then sort case-insensitively
        // within each kind.
        return Discover()
            .Select(source =>
            {
                var parsed = ScriptParser.TryParseFile(source.Path);
                // When parsing yields no script, the id falls back to the file name, so an
                // unparsable file still appears with its errors.
                var id = parsed.Script?.Id ?? source.IdFromPath;
                return new ScriptDescriptor(
                    id,
                    parsed.Script?.Name ?? id,
                    source.Path,
                    source.SourceKind,
                    loadedIds.Contains(id),
                    runningIds.Contains(id),
                    parsed.Errors.Count == 0,
                    parsed.Errors,
                    parsed.Script?.Parameters ?? Array.Empty<ScriptParameterDescriptor>());
            })
            .OrderBy(item => item.SourceKind, StringComparer.Ordinal)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public BehaviorScript LoadByIdOrPath(string? id, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // A given path wins over the id and is parsed directly, even outside both roots.
            return ScriptParser.ParseFile(path);
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidOperationException("script id or path is required.");
        }

        // Bundled files are searched first, so when both roots hold the same id, compared
        // case-insensitively, the bundled one is returned.
        foreach (var source in Discover())
        {
            var parsed = ScriptParser.TryParseFile(source.Path);
            // Files that give no id are skipped; a file with this id but with errors is refused
            // with them, as ParseFile does.
            if (parsed.Script is not null && string.Equals(parsed.Script.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return parsed.Errors.Count == 0 ? parsed.Script : ScriptParser.ParseFile(source.Path);
            }
        }

        throw new InvalidOperationException("Script was not found: " + id);
    }

    public ScriptValidationResult ValidateByIdPathOrContent(string? id, string? path, string? content)
    {
        if (!string.IsNullOrWhiteSpace(content))
        {
            // Inline content takes precedence over id and path and is only parsed, never looked
            // up.
            return ScriptParser.TryParse(content, "<content>", "inline");
        }

        try
        {
            return new ScriptValidationResult(LoadByIdOrPath(id, path), Array.Empty<string>());
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing id or a refused parse, becomes a result whose only
            // error is the message.
            return new ScriptValidationResult(null, [ex.Message]);
        }
    }

    private IReadOnlyList<ScriptSource> Discover()
    {
        var sources = new List<ScriptSource>();
        AddSources(sources, _bundledRoot, "bundled");
        AddSources(sources, _userRoot, "user");
        return sources;
    }

    private static void AddSources(List<ScriptSource> sources, string root, string sourceKind)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var markdownPath in Directory.EnumerateFiles(root, "*.assistant.md", SearchOption.AllDirectories))
        {
            // Strips two extensions: "clean.assistant.md" becomes "clean.assistant", then "clean".
            var fileName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(markdownPath));
            sources.Add(new ScriptSource(markdownPath, sourceKind, fileName));
        }
    }

    private sealed record ScriptSource(string Path, string SourceKind, string IdFromPath);
}
