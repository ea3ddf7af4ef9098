/*
 * Scans two pet roots into one snapshot of valid manifests plus per-folder errors. Read walks the
 * bundled root before the user root, each in sorted folder order, and hands every folder to
 * ReadPet, which returns either an error message or a manifest. Find and ResolveId only query the
 * current snapshot, and Reload swaps in a freshly built one.
 */
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// Pets are folders holding a pet.json: bundled ones beside the program, user ones under the data
/// folder. A folder that cannot be read as a pet is kept as an error, so the user sees why it is
/// missing. The snapshot is read once and again on Reload.
/// </summary>
public sealed class PetRegistry
{
    private readonly string bundledRoot;
    private readonly string userRoot;
    private PetRegistrySnapshot snapshot;

    public PetRegistry(string appDataRoot)
    {
        bundledRoot = Path.Combine(AppContext.BaseDirectory, "pets");
        userRoot = Path.Combine(appDataRoot, "pets");
        // The user root is created up front, but Read still skips any root that does not exist,
        // such as an absent bundled folder.
        Directory.CreateDirectory(userRoot);
        snapshot = Read();
    }

    public PetRegistrySnapshot Snapshot => snapshot;

    /// <summary>
    /// Each read builds new lists, so a snapshot handed out earlier is not changed by a reload.
    /// </summary>
    public PetRegistrySnapshot Reload() => snapshot = Read();

    public PetManifest? Find(string? id) => Find(snapshot.Pets, id);

    /// <summary>
    /// Scripts may name a pet by id or by display name; the id wins when both could match.
    /// </summary>
    public string? ResolveId(string? idOrName) =>
        (Find(idOrName) ?? snapshot.Pets.FirstOrDefault(pet => string.Equals(pet.DisplayName, idOrName, StringComparison.OrdinalIgnoreCase)))?.Id;

    private PetRegistrySnapshot Read()
    {
        var pets = new List<PetManifest>();
        var errors = new List<PetValidationError>();
        // Bundled pets are read first, so when a user folder reuses a bundled id, the bundled pet
        // is kept and the user folder is reported.
        foreach (var (root, sourceKind) in new[] { (bundledRoot, "bundled"), (userRoot, "user") })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            // Sorting makes duplicate handling repeatable: folders "b" and "A" are read as "A"
            // then "b", so "A" keeps a shared id.
            foreach (var folder in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
            {
                var error = ReadPet(folder, sourceKind, out var pet);
                if (error is not null)
                {
                    // No valid id is known here, so the folder name labels the error.
                    errors.Add(new PetValidationError(folder, Path.GetFileName(folder), error));
                }
                else if (Find(pets, pet!.Id) is not null)
                {
                    errors.Add(new PetValidationError(folder, pet.Id, "Another pet already uses this id."));
                }
                else
                {
                    pets.Add(pet);
                }
            }
        }

        return new PetRegistrySnapshot(pets, errors);
    }

    private static PetManifest? Find(IEnumerable<PetManifest> pets, string? id) =>
        pets.FirstOrDefault(pet => string.Equals(pet.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null and sets pet on success; otherwise pet stays null and the message says why.
    /// Only JSON parse failures become messages here.
    /// </summary>
    private static string? ReadPet(string folder, string sourceKind, out PetManifest? pet)
    {
        pet = null;
        var manifestPath = Path.Combine(folder, "pet.json");
        if (!File.Exists(manifestPath))
        {
            return "pet.json is missing.";
        }

        PetFileData? data;
        try
        {
            data = JsonSerializer.Deserialize<PetFileData>(File.ReadAllText(manifestPath), JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            return "pet.json is invalid: " + ex.Message;
        }

        // A file holding just JSON null leaves data null and fails this check.
        if (string.IsNullOrWhiteSpace(data?.Id) || string.IsNullOrWhiteSpace(data.DisplayName) || string.IsNullOrWhiteSpace(data.Spritesheet))
        {
            return "pet.json needs id, displayName and spritesheet.";
        }

        // The spritesheet path is taken relative to the pet folder and made absolute before the
        // existence check.
        var spritesheetPath = Path.GetFullPath(Path.Combine(folder, data.Spritesheet));
        if (!File.Exists(spritesheetPath))
        {
            return "Spritesheet was not found: " + data.Spritesheet;
        }

        // Values are trimmed, so " fox " becomes "fox", and a missing description becomes empty.
        pet = new PetManifest(data.Id.Trim(), data.DisplayName.Trim(), data.Description?.Trim() ?? string.Empty, spritesheetPath, sourceKind, folder);
        return null;
    }

    private sealed record PetFileData(string? Id, string? DisplayName, string? Description, string? Spritesheet);
}
