/*
 * Keeps a library of shader spot documents stored as JSON files in two folders: a read-only
 * bundled folder under the app root and a writable user folder under the app data root. Every
 * query scans both folders again from disk, and a bundled document hides any user document with
 * the same id, compared case-insensitively. Save and Delete only touch the user folder and refuse
 * any id that a bundled file uses. Source text goes through a textual guard (size, a return,
 * forbidden tokens, brace balance), and Save stores only sources whose supplied validation result
 * is valid.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

public sealed class ShaderSpotLibrary
{
    private const int MaxSourceLength = 12000;
    /// <summary>
    /// An id is 1 to 64 characters, starts with a lowercase letter or digit, and then allows only
    /// letters, digits, dot, underscore and dash, so it contains no path separator and cannot start
    /// with a dot.
    /// </summary>
    private static readonly Regex ValidIdPattern = new("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches anywhere without word boundaries and ignoring case, so an identifier such as
    /// "myTextureScale" or "sv_x" is rejected too.
    /// </summary>
    private static readonly Regex ForbiddenTokenPattern = new(
        @"(#include|#pragma|Texture|Sampler|RWTexture|RWBuffer|ByteAddressBuffer|StructuredBuffer|cbuffer|register\s*\(|SV_|discard|clip\s*\(|while\s*\(|for\s*\(|groupshared)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly string bundledRoot;
    private readonly string userRoot;

    public ShaderSpotLibrary(string appRoot, string appDataRoot)
    {
        bundledRoot = Path.Combine(appRoot, "shaders", "spot");
        userRoot = Path.Combine(appDataRoot, "shaders", "spot");
    }

    /// <summary>
    /// Bundled documents come first, then user documents, each group sorted by name ignoring case.
    /// </summary>
    public IReadOnlyList<ShaderSpotDescriptor> List()
    {
        return Documents()
            .Select(document => new ShaderSpotDescriptor(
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
    }

    /// <summary>
    /// A blank id falls back to the default id, and a malformed id throws. An unknown id gives a
    /// placeholder from MissingDocument rather than null.
    /// </summary>
    public ShaderSpotDocument Get(string id)
    {
        var requestedId = NormalizeIdOrDefault(id);
        return Documents().FirstOrDefault(document => string.Equals(document.Id, requestedId, StringComparison.OrdinalIgnoreCase))
            ?? MissingDocument(requestedId);
    }

    public ShaderSpotDocument Resolve(string id)
    {
        return Get(id);
    }

    /// <summary>
    /// The validation is not recomputed here, so the caller must pass the result of
    /// ValidateSourceGuard for the same source. A user file with the same id is overwritten.
    /// </summary>
    public ShaderSpotDocument Save(string id, string name, string description, string source, ShaderSpotValidationResult validation)
    {
        var normalizedId = NormalizeUserId(id, name);
        if (IsBundledId(normalizedId))
        {
            throw new InvalidOperationException("Built-in shader spots are read-only: " + normalizedId);
        }

        if (!validation.Valid)
        {
            throw new InvalidOperationException("Shader spot is invalid: " + string.Join("; ", validation.Errors));
        }

        Directory.CreateDirectory(userRoot);
        // The round-trip "o" format keeps the UTC offset and full precision.
        var updatedAt = DateTimeOffset.UtcNow.ToString("o");
        var doc = new ShaderSpotFileData(
            normalizedId,
            string.IsNullOrWhiteSpace(name) ? normalizedId : name.Trim(),
            string.IsNullOrWhiteSpace(description) ? "User shader spot" : description.Trim(),
            source.Trim(),
            updatedAt);
        var path = UserPathForId(normalizedId);
        // A copy of the shared options is made so that turning on indentation does not change
        // JsonDefaults.Options for other callers.
        File.WriteAllText(path, JsonSerializer.Serialize(doc, new JsonSerializerOptions(JsonDefaults.Options) { WriteIndented = true }));
        return ToDocument(doc, "user", false, path, validation);
    }

    /// <summary>
    /// The bundled check runs first, so an id present in both folders is refused even when a user
    /// file with that id exists.
    /// </summary>
    public void Delete(string id)
    {
        var normalizedId = NormalizeExistingId(id);
        if (IsBundledId(normalizedId))
        {
            throw new InvalidOperationException("Built-in shader spots cannot be deleted: " + normalizedId);
        }

        var path = UserPathForId(normalizedId);
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("User shader spot was not found: " + normalizedId);
        }

        File.Delete(path);
    }

    /// <summary>
    /// Every check runs and every failure is collected. For example, an empty string reports both
    /// "empty" and the missing return, while "return float3(1,0,0);" passes.
    /// </summary>
    public ShaderSpotValidationResult ValidateSourceGuard(string source)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(source))
        {
            errors.Add("Shader source is empty.");
        }

        if (source.Length > MaxSourceLength)
        {
            errors.Add($"Shader source is too large. Limit is {MaxSourceLength} characters.");
        }

        // The check is textual, so "return" appearing anywhere in the text satisfies it.
        if (!source.Contains("return", StringComparison.Ordinal))
        {
            errors.Add("Shader body must return a float3 color.");
        }

        if (ForbiddenTokenPattern.IsMatch(source))
        {
            errors.Add("Shader body can only contain pixel color math; resources, preprocessor directives, loops, clip/discard, and semantics are not allowed.");
        }

        if (!HasBalancedBraces(source))
        {
            errors.Add("Shader source has unbalanced braces.");
        }

        return new ShaderSpotValidationResult(errors.Count == 0, errors);
    }

    public string NormalizeIdOrDefault(string? id)
    {
        return string.IsNullOrWhiteSpace(id)
            ? ShaderSpotDefaults.DefaultId
            : NormalizeExistingId(id);
    }

    /// <summary>
    /// A user document whose id matches a bundled one is dropped, so the bundled version always
    /// wins.
    /// </summary>
    private IEnumerable<ShaderSpotDocument> Documents()
    {
        var bundled = ReadDocuments(bundledRoot, "bundled", true);
        var user = ReadDocuments(userRoot, "user", false);
        return bundled
            .Concat(user.Where(userDocument => !bundled.Any(builtIn => string.Equals(builtIn.Id, userDocument.Id, StringComparison.OrdinalIgnoreCase))))
            .ToArray();
    }

    /// <summary>
    /// Only *.json files directly in the folder are read, and files that fail to load are skipped
    /// silently.
    /// </summary>
    private IReadOnlyList<ShaderSpotDocument> ReadDocuments(string root, string sourceKind, bool readOnly)
    {
        if (!Directory.Exists(root))
        {
            return Array.Empty<ShaderSpotDocument>();
        }

        return Directory.EnumerateFiles(root, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => ReadDocument(path, sourceKind, readOnly))
            .Where(document => document is not null)
            .Cast<ShaderSpotDocument>()
            .ToArray();
    }

    private ShaderSpotDocument? ReadDocument(string path, string sourceKind, bool readOnly)
    {
        try
        {
            var data = JsonSerializer.Deserialize<ShaderSpotFileData>(File.ReadAllText(path), JsonDefaults.Options);
            if (data is null || string.IsNullOrWhiteSpace(data.Id) || string.IsNullOrWhiteSpace(data.Source))
            {
                return null;
            }

            var validation = ValidateSourceGuard(data.Source);
            return ToDocument(data, sourceKind, readOnly, path, validation);
        }
        catch
        {
            return null;
        }
    }

    private ShaderSpotDocument ToDocument(
        ShaderSpotFileData data,
        string sourceKind,
        bool readOnly,
        string path,
        ShaderSpotValidationResult validation)
    {
        // Only user documents without a stored timestamp fall back to the file's last write time,
        // so bundled ones keep a null timestamp.
        var updatedAt = data.UpdatedAt;
        if (string.IsNullOrWhiteSpace(updatedAt) && !readOnly && File.Exists(path))
        {
            updatedAt = File.GetLastWriteTimeUtc(path).ToString("o");
        }

        // The id comes from the JSON content and not from the file name, so a user file may be
        // listed under an id that differs from its name.
        return new ShaderSpotDocument(
            NormalizeExistingId(data.Id),
            string.IsNullOrWhiteSpace(data.Name) ? data.Id : data.Name.Trim(),
            string.IsNullOrWhiteSpace(data.Description) ? string.Empty : data.Description.Trim(),
            sourceKind,
            readOnly,
            validation.Valid,
            data.Source.Trim(),
            validation.Errors,
            updatedAt);
    }

    /// <summary>
    /// The whole bundled folder is read again on each call.
    /// </summary>
    private bool IsBundledId(string id)
    {
        return ReadDocuments(bundledRoot, "bundled", true)
            .Any(document => string.Equals(document.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeExistingId(string id)
    {
        var normalized = id.Trim().ToLowerInvariant();
        if (!ValidIdPattern.IsMatch(normalized))
        {
            throw new InvalidOperationException("Invalid shader spot id: " + id);
        }

        return normalized;
    }

    private static string NormalizeUserId(string? id, string? name)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            return NormalizeExistingId(id);
        }

        var source = string.IsNullOrWhiteSpace(name)
            ? $"custom-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"
            : name.Trim().ToLowerInvariant();
        // Every character that is not an ASCII letter or digit becomes '-', and leading or trailing
        // dashes are trimmed, so the name "My Glow!" gives "my-glow" and "Café Glow" "caf--glow".
        var slug = new string(source.Select(ch => char.IsAsciiLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        // A name made only of symbols, such as "!!!", becomes an empty slug and falls back to a
        // timestamp id.
        if (slug.Length == 0)
        {
            slug = $"custom-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        }

        // Long names are cut to the pattern's 64-character limit, and dashes exposed at the cut
        // are trimmed.
        if (slug.Length > 64)
        {
            slug = slug[..64].Trim('-');
        }

        return NormalizeExistingId(slug);
    }

    private string UserPathForId(string id)
    {
        // The id is checked again, so only pattern-conforming ids reach the file path.
        return Path.Combine(userRoot, NormalizeExistingId(id) + ".json");
    }

    /// <summary>
    /// Only brace counts are checked, and a closing brace before its opener fails at once: "}{"
    /// returns false even though the counts match.
    /// </summary>
    private static bool HasBalancedBraces(string source)
    {
        var depth = 0;
        foreach (var ch in source)
        {
            if (ch == '{') depth++;
            if (ch == '}') depth--;
            if (depth < 0) return false;
        }

        return depth == 0;
    }

    /// <summary>
    /// The placeholder is read-only, invalid, has an empty source and a null timestamp, and uses
    /// the kind "missing".
    /// </summary>
    private static ShaderSpotDocument MissingDocument(string id)
    {
        return new ShaderSpotDocument(
            id,
            id,
            "Shader spot document was not found.",
            "missing",
            true,
            false,
            string.Empty,
            new[] { "Shader spot was not found: " + id },
            null);
    }

    /// <summary>
    /// The shape of each JSON file. UpdatedAt may be absent and then defaults to null.
    /// </summary>
    private sealed record ShaderSpotFileData(string Id, string Name, string Description, string Source, string? UpdatedAt = null);
}
