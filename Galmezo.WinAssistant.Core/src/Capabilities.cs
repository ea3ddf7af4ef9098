/*
 * Keeps a library of shader transitions read from two folders: a read-only bundled one under the
 * app root and a writable user one under app data. Each transition is one JSON file holding a mask
 * and a tint source body. Every read rescans both folders and checks each file's sources again
 * with a text guard. A user file whose id matches a bundled one is hidden. Saving needs a
 * validation result the caller already has, such as one from ValidateSourceGuard. The file also
 * has path-scoped file reading, searching and writing, plus process listing and killing.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// Holds no cache. Each public call reads the folders on disk again, so changes made outside the
/// class show up on the next call.
/// </summary>
public sealed class ShaderTransitionLibrary
{
    private const int MaxSourceLength = 12000;
    /// <summary>
    /// An id is 1 to 64 characters. It starts with a lowercase ASCII letter or digit, and the rest
    /// may also use '.', '_' or '-'. Ids become file names, so the pattern also keeps path
    /// separators out.
    /// </summary>
    private static readonly Regex ValidIdPattern = new("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matching is plain text, ignores case and has no word boundaries. So an identifier like
    /// "samplerCount" or a word inside a comment is also rejected.
    /// </summary>
    private static readonly Regex ForbiddenTokenPattern = new(
        "(#include|#pragma|Texture|Sampler|RWTexture|RWBuffer|ByteAddressBuffer|StructuredBuffer|cbuffer|register\\s*\\(|SV_|discard|clip\\s*\\(|while\\s*\\(|for\\s*\\(|groupshared)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly string bundledRoot;
    private readonly string userRoot;

    public ShaderTransitionLibrary(string appRoot, string appDataRoot)
    {
        bundledRoot = Path.Combine(appRoot, "shaders", "transitions");
        userRoot = Path.Combine(appDataRoot, "shaders", "transitions");
    }

    /// <summary>
    /// Bundled entries come first, then the rest in name order ignoring case.
    /// </summary>
    public IReadOnlyList<ShaderTransitionDescriptor> List() =>
        Documents()
            .Select(document => new ShaderTransitionDescriptor(
                document.Id,
                document.Name,
                document.Description,
                document.SourceKind,
                document.ReadOnly,
                document.Valid,
                document.Errors,
                document.UpdatedAt))
            .OrderBy(descriptor => descriptor.SourceKind == "bundled" ? 0 : 1)
            .ThenBy(descriptor => descriptor.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// A blank id falls back to the default id and a malformed id throws. An id not found returns a
    /// placeholder with source kind "missing" instead of throwing.
    /// </summary>
    public ShaderTransitionDocument Get(string id)
    {
        var requestedId = NormalizeIdOrDefault(id);
        return Documents().FirstOrDefault(document =>
            string.Equals(document.Id, requestedId, StringComparison.OrdinalIgnoreCase))
            ?? MissingDocument(requestedId);
    }

    public ShaderTransitionDocument Resolve(string id) => Get(id);

    /// <summary>
    /// An explicit id wins; otherwise the id is a slug of the name. An existing user file with the
    /// same id is overwritten. The sources are not checked again here: the given validation is
    /// trusted and stored in the returned document.
    /// </summary>
    public ShaderTransitionDocument Save(string id, string name, string description, string maskSource, string tintSource, ShaderTransitionValidationResult validation)
    {
        var normalizedId = NormalizeUserId(id, name);
        if (IsBundledId(normalizedId))
        {
            throw new InvalidOperationException("Built-in shader transitions are read-only: " + normalizedId);
        }
        if (!validation.Valid)
        {
            throw new InvalidOperationException("Shader transition is invalid: " + string.Join("; ", validation.Errors));
        }

        Directory.CreateDirectory(userRoot);
        var updatedAt = DateTimeOffset.UtcNow.ToString("o");
        var data = new ShaderTransitionFileData(
            normalizedId,
            string.IsNullOrWhiteSpace(name) ? normalizedId : name.Trim(),
            string.IsNullOrWhiteSpace(description) ? "User shader transition" : description.Trim(),
            maskSource.Trim(),
            tintSource.Trim(),
            updatedAt);
        var path = UserPathForId(normalizedId);
        // Copies the shared JSON options so that turning on indentation does not change
        // JsonDefaults.Options itself.
        File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions(JsonDefaults.Options)
        {
            WriteIndented = true,
        }));

        return ToDocument(data, "user", false, path, validation);
    }

    public void Delete(string id)
    {
        // Unlike Get, a blank id throws here instead of falling back to the default id.
        var normalizedId = NormalizeExistingId(id);
        if (IsBundledId(normalizedId))
        {
            throw new InvalidOperationException("Built-in shader transitions cannot be deleted: " + normalizedId);
        }

        var path = UserPathForId(normalizedId);
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("User shader transition was not found: " + normalizedId);
        }

        File.Delete(path);
    }

    /// <summary>
    /// Both bodies are always checked. The result is valid only when neither body added an error.
    /// </summary>
    public ShaderTransitionValidationResult ValidateSourceGuard(string maskSource, string tintSource)
    {
        var errors = new List<string>();
        ValidateBody(maskSource, "mask", "float reveal mask", errors);
        ValidateBody(tintSource, "tint", "float3 tint", errors);
        return new ShaderTransitionValidationResult(errors.Count == 0, errors);
    }

    public string NormalizeIdOrDefault(string id) =>
        string.IsNullOrWhiteSpace(id) ? ShaderTransitionDefaults.DefaultId : NormalizeExistingId(id);

    /// <summary>
    /// Every check runs, so one source can yield several errors. For example, an empty body reports
    /// both "empty" and "must return". A body like "{ return 1; }" passes all five checks.
    /// </summary>
    private static void ValidateBody(string source, string label, string expectedReturn, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(source)) errors.Add($"Transition {label} source is empty.");
        if (source.Length > MaxSourceLength) errors.Add($"Transition {label} source is too large. Limit is {MaxSourceLength} characters.");
        if (!source.Contains("return", StringComparison.Ordinal)) errors.Add($"Transition {label} body must return a {expectedReturn}.");
        if (ForbiddenTokenPattern.IsMatch(source)) errors.Add("Transition bodies can only contain pixel math; resources, preprocessor directives, loops, clip/discard, and semantics are not allowed.");
        if (!HasBalancedBraces(source)) errors.Add($"Transition {label} source has unbalanced braces.");
    }

    /// <summary>
    /// When ids collide, ignoring case, the bundled document wins and the user one is left out.
    /// </summary>
    private IEnumerable<ShaderTransitionDocument> Documents()
    {
        var bundled = ReadDocuments(bundledRoot, "bundled", true);
        var user = ReadDocuments(userRoot, "user", false);
        return bundled
            .Concat(user.Where(userDocument => !bundled.Any(builtIn => string.Equals(builtIn.Id, userDocument.Id, StringComparison.OrdinalIgnoreCase))))
            .ToArray();
    }

    /// <summary>
    /// A missing folder yields an empty list. Only top-level .json files are read, and files that
    /// fail to load are dropped.
    /// </summary>
    private IReadOnlyList<ShaderTransitionDocument> ReadDocuments(string root, string sourceKind, bool readOnly)
    {
        if (!Directory.Exists(root)) return Array.Empty<ShaderTransitionDocument>();
        return Directory.EnumerateFiles(root, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => ReadDocument(path, sourceKind, readOnly))
            .Where(document => document is not null)
            .Cast<ShaderTransitionDocument>()
            .ToArray();
    }

    /// <summary>
    /// A file that will not parse, has no id or mask, or holds an id that fails the pattern is
    /// silently skipped. A file whose sources only fail the guard is still returned, marked invalid
    /// with its errors.
    /// </summary>
    private ShaderTransitionDocument? ReadDocument(string path, string sourceKind, bool readOnly)
    {
        try
        {
            var data = JsonSerializer.Deserialize<ShaderTransitionFileData>(File.ReadAllText(path), JsonDefaults.Options);
            if (data is null || string.IsNullOrWhiteSpace(data.Id) || string.IsNullOrWhiteSpace(data.MaskSource)) return null;
            var validation = ValidateSourceGuard(data.MaskSource, data.TintSource);
            return ToDocument(data, sourceKind, readOnly, path, validation);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The id is normalized again, so a malformed stored id throws; ReadDocument turns that into a
    /// skip. A missing UpdatedAt falls back to the file's last write time, for writable user files
    /// only.
    /// </summary>
    private ShaderTransitionDocument ToDocument(ShaderTransitionFileData data, string sourceKind, bool readOnly, string path, ShaderTransitionValidationResult validation)
    {
        var updatedAt = data.UpdatedAt;
        if (string.IsNullOrWhiteSpace(updatedAt) && !readOnly && File.Exists(path))
        {
            updatedAt = File.GetLastWriteTimeUtc(path).ToString("o");
        }
        return new ShaderTransitionDocument(
            NormalizeExistingId(data.Id),
            string.IsNullOrWhiteSpace(data.Name) ? data.Id : data.Name.Trim(),
            string.IsNullOrWhiteSpace(data.Description) ? "" : data.Description.Trim(),
            sourceKind,
            readOnly,
            validation.Valid,
            data.MaskSource.Trim(),
            data.TintSource.Trim(),
            validation.Errors,
            updatedAt);
    }

    /// <summary>
    /// Reads the bundled folder again on each call instead of reusing a list.
    /// </summary>
    private bool IsBundledId(string id) =>
        ReadDocuments(bundledRoot, "bundled", true).Any(document => string.Equals(document.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Trims and lowercases before matching, so " Fade.In " becomes "fade.in".
    /// </summary>
    private static string NormalizeExistingId(string id)
    {
        var normalized = id.Trim().ToLowerInvariant();
        if (!ValidIdPattern.IsMatch(normalized))
        {
            throw new InvalidOperationException("Invalid shader transition id: " + id);
        }

        return normalized;
    }

    /// <summary>
    /// With no id, the name is slugged. Every character that is not an ASCII letter or digit
    /// becomes '-', and outer hyphens are trimmed. So "My Wipe!" becomes "my-wipe", and '.' or '_'
    /// in a name also turn into '-'. A blank or all-symbol name gets "transition-" plus the current
    /// Unix milliseconds.
    /// </summary>
    private static string NormalizeUserId(string id, string name)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            return NormalizeExistingId(id);
        }

        var source = string.IsNullOrWhiteSpace(name) ? "transition-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : name.Trim().ToLowerInvariant();
        var slug = new string(source.Select(ch => char.IsAsciiLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        if (slug.Length == 0) slug = "transition-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (slug.Length > 64) slug = slug[..64].Trim('-');
        return NormalizeExistingId(slug);
    }

    /// <summary>
    /// Normalizing again means the file name always fits the id pattern and stays directly inside
    /// the user folder.
    /// </summary>
    private string UserPathForId(string id) => Path.Combine(userRoot, NormalizeExistingId(id) + ".json");

    /// <summary>
    /// Counts nesting depth and fails as soon as a '}' comes before its '{'. For example, "}{"
    /// fails at the first character even though the counts match. Braces inside comments or strings
    /// are counted too.
    /// </summary>
    private static bool HasBalancedBraces(string source)
    {
        var depth = 0;
        foreach (var ch in source)
        {
            if (ch == '{') depth++;
            if (ch == '}')
            {
                depth--;
                if (depth < 0) return false;
            }
        }
        return depth == 0;
    }

    private static ShaderTransitionDocument MissingDocument(string id) =>
        new(
            id,
            id,
            "Shader transition document was not found.",
            "missing",
            true,
            false,
            "",
            "",
            new[] { "Shader transition was not found: " + id },
            null);

    /// <summary>
    /// Shape of a transition JSON file. UpdatedAt may be absent from older or hand-written files.
    /// </summary>
    private sealed record ShaderTransitionFileData(
        string Id,
        string Name,
        string Description,
        string MaskSource,
        string TintSource,
        string? UpdatedAt = null);
}

public sealed class FileCapability
{
    /// <summary>
    /// Built once in the constructor, so the current directory is the one at that moment. Blank
    /// folder paths are dropped and duplicates removed ignoring case.
    /// </summary>
    private readonly string[] allowedRoots;

    public FileCapability()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        allowedRoots = new[]
        {
            home,
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Directory.GetCurrentDirectory(),
        }.Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns the resolved path, the text and the file size in bytes from FileInfo.
    /// </summary>
    public async Task<object> ReadAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = RequireScopedPath(path);
        var text = await File.ReadAllTextAsync(fullPath, cancellationToken);
        return new { path = fullPath, text, bytes = new FileInfo(fullPath).Length };
    }

    public async Task<object> SearchAsync(string root, string query, string pattern, CancellationToken cancellationToken)
    {
        var scopedRoot = RequireScopedPath(root);
        var results = new List<object>();
        // At most 500 files are scanned and at most 50 hits are returned. Each hit's snippet
        // starts up to 80 characters before the match and is up to 180 characters long. For a
        // match at index 30, the snippet starts at 0.
        // Folders the user may not open are skipped, and so is a file that cannot be read, such as
        // one locked by another program or a broken link.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 };
        // Hidden and system files are included because AttributesToSkip is 0. The 500 limit counts
        // files listed, not files that matched.
        foreach (var file in Directory.EnumerateFiles(scopedRoot, pattern, options).Take(500))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string text;
            try
            {
                text = await File.ReadAllTextAsync(file, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            var index = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            if (index >= 0) results.Add(new { path = file, index, snippet = text.Substring(Math.Max(0, index - 80), Math.Min(180, text.Length - Math.Max(0, index - 80))) });
            // Checked after each file, so the loop stops once the 50th hit is added.
            if (results.Count >= 50) break;
        }
        return new { root = scopedRoot, query, results };
    }

    /// <summary>
    /// Creates any missing parent folders and overwrites an existing file.
    /// </summary>
    public async Task WriteAsync(string path, string content, CancellationToken cancellationToken)
    {
        var fullPath = RequireScopedPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        await File.WriteAllTextAsync(fullPath, content, cancellationToken);
    }

    /// <summary>
    /// GetFullPath resolves ".." first, so a relative path that climbs out of a root is caught. A
    /// path passes if it equals a root or starts with the root plus a separator, ignoring case.
    /// With root C:\Users\a, C:\Users\a\x passes but C:\Users\ab does not.
    /// </summary>
    private string RequireScopedPath(string path)
    {
        var full = Path.GetFullPath(path);
        if (!allowedRoots.Any(root => full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        {
            throw new UnauthorizedAccessException("Path is outside the configured user scope: " + full);
        }

        return full;
    }
}

public sealed class ProcessCapability
{
    /// <summary>
    /// Reading a process's properties can throw, for example when it has exited or access is
    /// denied. Such processes are dropped. A blank query keeps all processes; otherwise the name or
    /// window title must contain it, ignoring case. The result is sorted by name and cut to 100.
    /// </summary>
    public object List(string query) => new
    {
        processes = Process.GetProcesses()
            .Select(process =>
            {
                try { return new { pid = process.Id, name = process.ProcessName, title = process.MainWindowTitle, workingSetBytes = process.WorkingSet64 }; }
                catch { return null; }
            })
            .Where(process => process is not null)
            .Where(process => string.IsNullOrWhiteSpace(query) || process!.name.Contains(query, StringComparison.OrdinalIgnoreCase) || process.title.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(process => process!.name)
            .Take(100)
            .ToArray()
    };

    /// <summary>
    /// Kills the process and all its descendants. GetProcessById throws when no process has that
    /// id.
    /// </summary>
    public void Kill(int pid) => Process.GetProcessById(pid).Kill(entireProcessTree: true);
}
