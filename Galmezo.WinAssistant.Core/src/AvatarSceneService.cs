/*
 * Holds the scene of avatar entities as two layers: saved settings loaded from and written through
 * SceneSettings, and an in-memory RuntimeEntity per entity for what scripts set (position,
 * visibility, clip, effect). Every read and write takes the one lock; saved changes go through
 * SaveLocked, which writes, reloads and raises Changed, while runtime changes go through
 * ChangeRuntime. Status objects are built by laying runtime values over the saved ones and adding
 * pet and shader lookups. Entity ids are matched ignoring case, and a blank id addresses the
 * active entity.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// The scene of avatar entities. Settings the user changes are saved through SceneSettings at
/// once; where a script moves, hides or clips an entity is kept in memory only, so a restart puts
/// every entity back where the user left it. Changed is raised after every change of either kind.
/// </summary>
public sealed class AvatarSceneService
{
    /// <summary>
    /// Reported in every scene and entity status.
    /// </summary>
    public const string Renderer = "overlay";

    /// <summary>
    /// Guards both scene and runtime; every public member takes it before touching either.
    /// </summary>
    private readonly object sync = new();
    private readonly SceneSettings settings;
    private readonly PetRegistry pets;
    private readonly ShaderSpotLibrary spots;
    private readonly ShaderTransitionLibrary transitions;
    /// <summary>
    /// Keyed ignoring case to match FindLocked; entries are created on the first runtime change and
    /// dropped when the entity is removed.
    /// </summary>
    private readonly Dictionary<string, RuntimeEntity> runtime = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced whole on each save via record copies; the records it holds are not changed in
    /// place.
    /// </summary>
    private SceneSettingsData scene;

    public AvatarSceneService(SceneSettings settings, PetRegistry pets, ShaderSpotLibrary spots, ShaderTransitionLibrary transitions)
    {
        this.settings = settings;
        this.pets = pets;
        this.spots = spots;
        this.transitions = transitions;
        scene = settings.Load();
    }

    /// <summary>
    /// Raised by SaveLocked while the lock is held and by ChangeRuntime after it is released; as C#
    /// lock is reentrant, a handler on the same thread may call back into this class.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// The stored spelling of an entity's id (a blank id names the active entity), so what goes to
    /// the overlay matches the scene it holds.
    /// </summary>
    public string EntityId(string? id)
    {
        lock (sync)
        {
            return EntityLocked(id).Id;
        }
    }

    public AvatarSceneStatus GetScene()
    {
        lock (sync)
        {
            // Read once, so the pet list and pet errors in one status come from the same snapshot.
            var snapshot = pets.Snapshot;
            return new AvatarSceneStatus(
                scene.ActiveEntityId ?? string.Empty,
                scene.Entities.Select(StatusLocked).ToArray(),
                snapshot.Pets,
                snapshot.Errors,
                Renderer,
                scene.Lighting ?? SceneSettings.DefaultLighting);
        }
    }

    public AvatarEntityStatus GetEntity(string? id)
    {
        lock (sync)
        {
            return StatusLocked(EntityLocked(id));
        }
    }

    /// <summary>
    /// The payload takes the entity's own member names; without an id the entity gets the first
    /// free "assistant-N". The scene holds at most AvatarSceneLimits.MaxEntities.
    /// </summary>
    public AvatarEntityStatus Create(JsonElement payload)
    {
        lock (sync)
        {
            // Checked first, so a full scene rejects even a payload whose id is a duplicate.
            if (scene.Entities.Count >= AvatarSceneLimits.MaxEntities)
            {
                throw new InvalidOperationException($"The scene already holds {AvatarSceneLimits.MaxEntities} entities.");
            }

            // An explicit id is trimmed, " bob " becomes "bob". Otherwise with assistant-1 and
            // assistant-3 present the new id is assistant-2; since the count is below MaxEntities
            // here, the MaxEntities + 1 candidates always include a free one.
            var id = payload.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(idElement.GetString())
                ? idElement.GetString()!.Trim()
                : Enumerable.Range(1, AvatarSceneLimits.MaxEntities + 1).Select(index => $"assistant-{index}").First(candidate => FindLocked(candidate) is null);
            // The lookup ignores case, so "Assistant-1" collides with an existing "assistant-1".
            if (FindLocked(id) is not null)
            {
                throw new InvalidOperationException("An entity with this id already exists: " + id);
            }

            // The payload is merged over the defaults with id and entityId skipped, so the id
            // chosen above is kept.
            var entity = Merge(SceneSettings.DefaultEntity(id), payload);
            SaveLocked(scene with { Entities = [.. scene.Entities, entity] });
            // Looked up again because SaveLocked replaced scene with the reloaded copy.
            return StatusLocked(EntityLocked(id));
        }
    }

    public bool Remove(string id)
    {
        lock (sync)
        {
            var entity = FindLocked(id);
            if (entity is null)
            {
                return false;
            }

            // Dropped so a later entity created with the same id starts without the old script
            // state.
            runtime.Remove(entity.Id);
            // ReferenceEquals works because entity was taken from the current scene instance.
            SaveLocked(scene with { Entities = scene.Entities.Where(item => !ReferenceEquals(item, entity)).ToArray() });
            return true;
        }
    }

    public AvatarEntityStatus Select(string id)
    {
        lock (sync)
        {
            var entity = EntityLocked(id);
            // Stores the stored spelling of the id, not the one the caller typed.
            SaveLocked(scene with { ActiveEntityId = entity.Id });
            return StatusLocked(EntityLocked(entity.Id));
        }
    }

    /// <summary>
    /// Merges the given members into the stored entity; nested objects merge member by member. A
    /// new position replaces where a script last put the entity.
    /// </summary>
    public AvatarEntityStatus Update(string? id, JsonElement changes)
    {
        lock (sync)
        {
            var entity = EntityLocked(id);
            // Only the runtime position is cleared; a script's visibility and clip stay in force.
            if (changes.TryGetProperty("position", out _) && runtime.TryGetValue(entity.Id, out var state))
            {
                state.Position = null;
            }

            // The id stays fixed whatever the changes contain.
            var updated = Merge(entity, changes) with { Id = entity.Id };
            SaveLocked(scene with { Entities = scene.Entities.Select(item => ReferenceEquals(item, entity) ? updated : item).ToArray() });
            return StatusLocked(EntityLocked(entity.Id));
        }
    }

    public AvatarEntityStatus Resize(string? id, int width, int height) =>
        Update(id, JsonSerializer.SerializeToElement(new { position = new { width, height } }, JsonDefaults.Options));

    public AvatarSceneStatus UpdateSettings(JsonElement changes)
    {
        lock (sync)
        {
            // Entities are emptied before the merge and "entities" is skipped, so this path cannot
            // change them; the saved list is put back on the result.
            var node = JsonSerializer.SerializeToNode(scene with { Entities = [] }, JsonDefaults.Options)!.AsObject();
            MergeInto(node, changes, "entities");
            var updated = node.Deserialize<SceneSettingsData>(JsonDefaults.Options)!;
            SaveLocked(updated with { Entities = scene.Entities });
        }

        // Called after the lock is released; GetScene takes it again itself.
        return GetScene();
    }

    public void UpdateRuntime(string id, OverlayPosition position, bool? visible)
    {
        ChangeRuntime(id, state =>
        {
            state.Position = position;
            // A null visible keeps the earlier runtime value, which may itself be null and so fall
            // back to the saved one.
            state.Visible = visible ?? state.Visible;
        });
    }

    public void SetClip(string id, DesktopRect? clip) => ChangeRuntime(id, state => state.Clip = clip);

    public AvatarEntityEffectStatus PlayEffect(string? id, string name, int durationMs, int radius)
    {
        var effect = new AvatarEntityEffectStatus(name, durationMs, radius, true);
        ChangeRuntime(id, state => state.Effect = effect);
        return effect;
    }

    public AvatarEntityEffectStatus? StopEffect(string? id)
    {
        AvatarEntityEffectStatus? stopped = null;
        // A playing effect is kept but marked inactive rather than cleared; with no effect played,
        // stopped stays null.
        ChangeRuntime(id, state => stopped = state.Effect = state.Effect is null ? null : state.Effect with { Active = false });
        return stopped;
    }

    private void ChangeRuntime(string? id, Action<RuntimeEntity> change)
    {
        lock (sync)
        {
            var entity = EntityLocked(id);
            if (!runtime.TryGetValue(entity.Id, out var state))
            {
                runtime[entity.Id] = state = new RuntimeEntity();
            }

            change(state);
        }

        // Raised after every call, even when the change left the values as they were.
        Changed?.Invoke();
    }

    private void SaveLocked(SceneSettingsData data)
    {
        settings.Save(data);
        // Reloaded so memory holds what Load returns, not the value passed to Save.
        scene = settings.Load();
        Changed?.Invoke();
    }

    private AvatarEntitySettingsData? FindLocked(string? id) =>
        scene.Entities.FirstOrDefault(entity => string.Equals(entity.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A blank id means the active entity, so callers that address "the avatar" need no id.
    /// </summary>
    private AvatarEntitySettingsData EntityLocked(string? id) =>
        FindLocked(string.IsNullOrWhiteSpace(id) ? scene.ActiveEntityId : id)
            ?? throw new InvalidOperationException("Entity was not found: " + (id ?? "(active)"));

    private AvatarEntityStatus StatusLocked(AvatarEntitySettingsData entity)
    {
        // state is null for an entity no script has touched, and the saved values are used.
        runtime.TryGetValue(entity.Id, out var state);
        var pet = pets.Find(entity.SelectedPetId);
        // An error only when a pet id is set but the registry does not know it.
        var petError = entity.SelectedPetId is not null && pet is null ? "Pet was not found: " + entity.SelectedPetId : null;
        var (spotName, spotError) = Describe(() =>
        {
            var spot = spots.Get(entity.ShaderSpotId);
            return (spot.Name, spot.Errors);
        });
        var (transitionName, transitionError) = Describe(() =>
        {
            var transition = transitions.Get(entity.TransitionStyle);
            return (transition.Name, transition.Errors);
        });
        return new AvatarEntityStatus(
            entity.Id,
            entity.Name,
            entity.Provider,
            entity.State,
            entity.TransitionStyle,
            entity.SelectedPetId,
            pet,
            state?.Position ?? entity.Position,
            state?.Visible ?? entity.Visible,
            entity.Motion,
            Renderer,
            petError,
            state?.Clip,
            entity.ShaderSpotId,
            spotName,
            spotError,
            transitionName,
            transitionError,
            entity.Material,
            entity.Light,
            entity.PodiumSurface,
            entity.SurfaceAttachment);
    }

    /// <summary>
    /// A shader that is missing, invalid or has an id the library refuses gives its errors instead
    /// of failing the whole status.
    /// </summary>
    private static (string? Name, string? Error) Describe(Func<(string Name, IReadOnlyList<string>? Errors)> read)
    {
        try
        {
            var (name, errors) = read();
            // Several errors are joined with "; ", so ["a", "b"] gives "a; b"; an empty or null
            // list gives no error.
            return (name, errors is { Count: > 0 } ? string.Join("; ", errors) : null);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into an error string; other exceptions fail
            // the status.
            return (null, ex.Message);
        }
    }

    private static AvatarEntitySettingsData Merge(AvatarEntitySettingsData entity, JsonElement changes)
    {
        // Goes through a JSON node so a partial change can be merged into the record and read back
        // as a new record.
        var node = JsonSerializer.SerializeToNode(entity, JsonDefaults.Options)!.AsObject();
        MergeInto(node, changes, "id", "entityId");
        return node.Deserialize<AvatarEntitySettingsData>(JsonDefaults.Options)!;
    }

    /// <summary>
    /// Only members the target already has are taken, matched ignoring case, so unknown names in a
    /// call change nothing.
    /// </summary>
    private static void MergeInto(JsonObject target, JsonElement changes, params string[] skipped)
    {
        if (changes.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in changes.EnumerateObject())
        {
            // The key is looked up ignoring case, so a change named "Position" updates "position".
            var key = target.Select(item => item.Key).FirstOrDefault(name => string.Equals(name, property.Name, StringComparison.OrdinalIgnoreCase));
            // Skipped names are compared with the stored key and apply only at this level; the
            // recursive call passes none.
            if (key is null || skipped.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Both sides must be objects to merge: {"position": {"width": 200}} changes width and
            // keeps x, y and height.
            if (target[key] is JsonObject nested && property.Value.ValueKind == JsonValueKind.Object)
            {
                MergeInto(nested, property.Value);
            }
            else
            {
                // Any other value replaces the member outright, so an array is replaced whole and
                // null overwrites a nested object.
                target[key] = JsonNode.Parse(property.Value.GetRawText());
            }
        }
    }

    /// <summary>
    /// A null member means no script has set it, and the saved value is shown instead.
    /// </summary>
    private sealed class RuntimeEntity
    {
        public OverlayPosition? Position { get; set; }
        public bool? Visible { get; set; }
        public DesktopRect? Clip { get; set; }
        public AvatarEntityEffectStatus? Effect { get; set; }
    }
}
