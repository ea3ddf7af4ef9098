/*
 * Runs JSON-defined behavior scripts against avatar entities and desktop windows, using a host
 * callback object for every scene read and every change. A script is loaded from the registry, its
 * parameters are bound and its targets are selected from the current scene. Its start actions then
 * run once. If it has tick entries, it becomes a running instance that one shared background loop
 * drives at the fastest declared tick rate. Each pass runs action lists either once against
 * instance-wide state or once per selected entity against that entity's state, and the actions
 * call the host to move, clip, animate, create or remove entities. Stopping removes the instance
 * under the lock and marks its stopping reason so a pass already in flight bails out, then runs
 * its stop actions and publishes events, while a single lock guards the loaded and running tables
 * and the bounded log queue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

public sealed class BehaviorEngine : IDisposable
{
    /// <summary>
    /// Upper bound on the log queue. LogLocked drops the oldest record once the count passes this,
    /// so at most 500 records are kept while sequence numbers keep rising.
    /// </summary>
    private const int MaxLogRecords = 500;

    /// <summary>
    /// Lock taken around reads and writes of the loaded and running tables and of the log queue and
    /// its counter, and whenever per-entity state entries are created or pruned.
    /// </summary>
    private readonly object sync = new();
    private readonly ScriptRegistry registry;
    private readonly ScriptHostCallbacks host;
    /// <summary>
    /// Scripts that have been loaded, keyed case-insensitively by script id. StartAsync fills this
    /// on demand when it starts a script that was never loaded.
    /// </summary>
    private readonly Dictionary<string, BehaviorScript> loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Live instances keyed by instance id, which defaults to the script id. One script runs as
    /// several instances only when distinct instance ids are given.
    /// </summary>
    private readonly Dictionary<string, RunningScript> running = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<ScriptLogRecord> logs = new();
    /// <summary>
    /// Incremented before each record, so the first record gets 1 and numbers stay unique even
    /// after old records are dropped.
    /// </summary>
    private long nextLogSequence;
    /// <summary>
    /// Replaced with a fresh source each time the tick loop is started again; Dispose cancels
    /// whichever source is current.
    /// </summary>
    private CancellationTokenSource loopCts = new();
    /// <summary>
    /// Handle of the background tick loop; null until the first instance with tick entries starts.
    /// </summary>
    private Task? loopTask;
    private bool disposed;

    public BehaviorEngine(ScriptRegistry registry, ScriptHostCallbacks host)
    {
        this.registry = registry;
        this.host = host;
    }

    /// <summary>
    /// The registry builds the descriptors from the loaded ids and the running script ids. Running
    /// ids are script ids, not instance ids, so several instances of one script count once.
    /// </summary>
    public IReadOnlyList<ScriptDescriptor> List()
    {
        lock (sync)
        {
            var runningIds = running.Values.Select(item => item.Script.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return registry.List(loaded.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase), runningIds);
        }
    }

    public ScriptValidationResult Validate(string? id, string? path, string? content) =>
        registry.ValidateByIdPathOrContent(id, path, content);

    /// <summary>
    /// The registry load happens outside the lock. Loading the same id again replaces the stored
    /// script, so later starts use the replacement, while running instances keep the script object
    /// they were built from.
    /// </summary>
    public ScriptDescriptor Load(string id, string? path)
    {
        var script = registry.LoadByIdOrPath(id, path);
        lock (sync)
        {
            loaded[script.Id] = script;
            LogLocked(script.Id, "info", "loaded");
            return DescriptorLocked(script);
        }
    }

    /// <summary>
    /// Public entry point: starts a top-level instance whose instance id is the script id.
    /// </summary>
    public Task<ScriptStatus> StartAsync(string id, JsonElement? parameters, CancellationToken cancellationToken) =>
        StartAsync(id, parameters, cancellationToken, null, null);

    /// <summary>
    /// Binding happens under the lock; target selection, start actions and any replacement of an
    /// existing instance run outside it. The instance joins the running table only after its start
    /// actions finish, so status queries do not see it during them.
    /// </summary>
    private async Task<ScriptStatus> StartAsync(
        string id,
        JsonElement? parameters,
        CancellationToken cancellationToken,
        string? instanceId,
        string? parentInstanceId)
    {
        BehaviorScript script;
        Dictionary<string, object?> boundParameters;
        lock (sync)
        {
            // A script that is not yet loaded is loaded by id on demand and cached, so starting
            // works without a prior Load call.
            if (!loaded.TryGetValue(id, out script!))
            {
                script = registry.LoadByIdOrPath(id, null);
                loaded[script.Id] = script;
            }

            if (script is null)
            {
                throw new InvalidOperationException($"Script was not found: {id}");
            }

            // Binding throws for a missing required parameter or an unresolvable pet parameter,
            // and then nothing has been started.
            boundParameters = BindParameters(script, parameters);
            loaded[script.Id] = script;
        }

        // A blank instance id falls back to the script id. For example, a child of script 'walker'
        // started without an instanceId runs as instance 'walker'.
        var resolvedInstanceId = string.IsNullOrWhiteSpace(instanceId) ? script.Id : instanceId;
        // IsRunning matches either the instance key or any instance's script id. So if the
        // instance id equals a running script's id, every instance of that script is stopped with
        // reason 'replaced', running its stop actions, before the new instance is built.
        if (IsRunning(resolvedInstanceId))
        {
            await StopAsync(resolvedInstanceId, "replaced", cancellationToken).ConfigureAwait(false);
        }

        // Takes a scene snapshot now, so targets and initial entity state reflect the entities
        // present at this moment.
        var instance = BuildRunningScript(script, boundParameters, resolvedInstanceId, parentInstanceId);
        // Start actions run with no entity id against the instance's global state, so only the
        // entity-free action kinds in ExecuteActionsAsync have any effect there.
        if (script.Start.ValueKind == JsonValueKind.Array)
        {
            await ExecuteLifecycleActionsAsync(instance, script.Start, 0, cancellationToken).ConfigureAwait(false);
        }

        // A script with an empty tick list is one-shot. Both the started and stopped events are
        // published, and a status with running false and reason 'completed' is returned, without
        // the instance ever entering the running table or the loop.
        if (script.Tick.GetArrayLength() == 0)
        {
            lock (sync)
            {
                LogLocked(script.Id, "info", "completed");
                host.PublishEvent("script.started", new
                {
                    scriptId = script.Id,
                    instanceId = resolvedInstanceId,
                    name = script.Name,
                    parameters = boundParameters
                });
                host.PublishEvent("script.stopped", new
                {
                    scriptId = script.Id,
                    instanceId = resolvedInstanceId,
                    natural = true,
                    reason = "completed"
                });
                return StatusLocked(instance, running: false, stoppingReason: "completed");
            }
        }

        lock (sync)
        {
            // Registering overwrites any entry with this key; the IsRunning check above has
            // already stopped and removed such an entry.
            running[resolvedInstanceId] = instance;
            LogLocked(script.Id, "info", "started");
            host.PublishEvent("script.started", new
            {
                scriptId = script.Id,
                instanceId = resolvedInstanceId,
                parentInstanceId,
                name = script.Name,
                parameters = boundParameters
            });
            // Starts the background loop only if none is running, so every start shares one loop.
            EnsureLoopLocked();
            return StatusLocked(instance);
        }
    }

    /// <summary>
    /// Stops by instance id or by script id; a script id stops every instance of that script.
    /// </summary>
    public Task<object> StopAsync(string id, CancellationToken cancellationToken) =>
        StopAsync(id, "manual", cancellationToken);

    /// <summary>
    /// Stopping has two phases. Matching instances are removed and marked under the lock, so the
    /// loop's IsRunning and StoppingReason checks see them as gone at once. Stop actions and events
    /// then run outside the lock. The returned value is the status for id after removal, usually
    /// the loaded-but-idle form.
    /// </summary>
    private async Task<object> StopAsync(string id, string reason, CancellationToken cancellationToken)
    {
        RunningScript[] stopped;
        lock (sync)
        {
            // ToArray materializes the lazy key search before any entry is removed, since removing
            // while the iterator walks the dictionary would throw.
            var keys = FindRunningKeysLocked(id).ToArray();
            stopped = keys.Select(key => running[key]).ToArray();
            foreach (var key in keys)
            {
                // The reason is set on the shared instance object, and that is what makes a tick
                // pass already running on it return at its next check.
                running[key].StoppingReason = reason;
                running.Remove(key);
            }
        }

        foreach (var script in stopped)
        {
            // Stop actions run after removal, with no entity id and against the instance's global
            // state.
            if (script.Script.Stop.ValueKind == JsonValueKind.Array)
            {
                await ExecuteLifecycleActionsAsync(script, script.Script.Stop, 0, cancellationToken).ConfigureAwait(false);
            }

            lock (sync)
            {
                LogLocked(script.Script.Id, "info", $"stopped: {reason}");
                host.PublishEvent("script.stopped", new
                {
                    scriptId = script.Script.Id,
                    instanceId = script.InstanceId,
                    reason
                });
            }
        }

        lock (sync)
        {
            return StatusesLocked(id);
        }
    }

    public object GetStatus(string? id)
    {
        lock (sync)
        {
            return StatusesLocked(id);
        }
    }

    public IReadOnlyList<ScriptLogRecord> TailLogs(string? id, int limit)
    {
        lock (sync)
        {
            // Non-positive limits become 50 and the rest are clamped to 1..200: a limit of 0 gives
            // 50 and 500 gives 200. TakeLast keeps the newest matching records in queue order.
            var safeLimit = Math.Clamp(limit <= 0 ? 50 : limit, 1, 200);
            return logs.Where(item => id is null || string.Equals(item.ScriptId, id, StringComparison.OrdinalIgnoreCase))
                .TakeLast(safeLimit)
                .ToArray();
        }
    }

    /// <summary>
    /// The outer dictionary is built fresh under the lock, but the per-entity state dictionaries
    /// inside it are the live ones that the tick loop keeps writing to.
    /// </summary>
    public object GetEntityState(string? id)
    {
        lock (sync)
        {
            if (id is null)
            {
                // One entry per entity, each holding what the one-entity form answers for it.
                return running.Values.SelectMany(script => script.EntityState.Keys)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(entityId => entityId, GetEntityState, StringComparer.OrdinalIgnoreCase);
            }

            // Keyed by instance id, the key SetEntityState takes, so two scripts or two instances
            // of one script holding this entity each get their own entry.
            return running.Values.Where(script => script.EntityState.ContainsKey(id))
                .ToDictionary(script => script.InstanceId, script => script.EntityState[id]);
        }
    }

    /// <summary>
    /// Looks up only by instance-id key, unlike StopAsync, so a script id finds an instance only
    /// when it was started without a distinct instance id. Missing entity state is created empty
    /// rather than from the script's initial state. The JSON value is reduced to a double, string,
    /// bool or null.
    /// </summary>
    public object SetEntityState(string scriptId, string entityId, string key, JsonElement value)
    {
        lock (sync)
        {
            if (!running.TryGetValue(scriptId, out var script))
            {
                throw new InvalidOperationException($"Script is not running: {scriptId}");
            }

            if (!script.EntityState.TryGetValue(entityId, out var state))
            {
                state = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                script.EntityState[entityId] = state;
            }

            state[key] = JsonToValue(value);
            return StatusLocked(script);
        }
    }

    /// <summary>
    /// Takes the lock itself, so callers must not already rely on holding it across this call.
    /// Either a key match or a script-id match counts.
    /// </summary>
    private bool IsRunning(string id)
    {
        lock (sync)
        {
            return FindRunningKeysLocked(id).Any();
        }
    }

    /// <summary>
    /// Lazy iterator over the running table. Callers must hold the lock while it is enumerated and
    /// must materialize it before changing the table.
    /// </summary>
    private IEnumerable<string> FindRunningKeysLocked(string id)
    {
        foreach (var (key, value) in running)
        {
            if (string.Equals(key, id, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value.Script.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                yield return key;
            }
        }
    }

    /// <summary>
    /// Resolves targets and materializes initial state for one new instance. Per-entity initial
    /// state is seeded from the script and entity ids, so two instances of one script that select
    /// the same entity start with equal random values within one process.
    /// </summary>
    private RunningScript BuildRunningScript(BehaviorScript script, IReadOnlyDictionary<string, object?> parameters, string instanceId, string? parentInstanceId)
    {
        var scene = host.GetScene();
        var targets = SelectTargets(script, scene, parameters);
        var selected = targets.Entities;
        var state = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        var scriptState = MaterializeScriptState(script, instanceId);
        foreach (var (alias, ids) in selected)
        {
            // The '$script' key of the state block is instance-level state, materialized
            // separately into ScriptState, so a select alias with that name gets no per-entity
            // entry.
            if (string.Equals(alias, "$script", StringComparison.Ordinal))
            {
                continue;
            }

            // Only aliases whose state entry is a JSON object get entries here; the rest are
            // filled in lazily by ExecuteTickAsync.
            if (script.State.TryGetProperty(alias, out var initialState) && initialState.ValueKind == JsonValueKind.Object)
            {
                foreach (var id in ids)
                {
                    state[id] = MaterializeState(initialState, script.Id, id);
                }
            }
        }

        // Parameters are copied into a new case-insensitive dictionary, so the instance holds its
        // own map rather than the one handed to the started event.
        return new RunningScript
        {
            Script = script,
            InstanceId = instanceId,
            ParentInstanceId = parentInstanceId,
            Selected = selected,
            SelectedWindows = targets.Windows,
            EntityState = state,
            GlobalState = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase),
            ScriptState = scriptState,
            StartedAt = DateTimeOffset.UtcNow,
            Parameters = parameters.ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// A select entry is a window selector when it is an object with an object-valued 'window'
    /// property; otherwise it is an entity filter run over every scene entity. Window aliases land
    /// only in the windows map, with a null id when nothing matched. Entity aliases land only in
    /// the entities map, possibly as an empty array, so a forEach over a window alias finds
    /// nothing.
    /// </summary>
    private ScriptTargets SelectTargets(BehaviorScript script, AvatarSceneStatus scene, IReadOnlyDictionary<string, object?> parameters)
    {
        var selected = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        var windows = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in script.Select.EnumerateObject())
        {
            var criteria = property.Value;
            if (criteria.ValueKind == JsonValueKind.Object &&
                criteria.TryGetProperty("window", out var windowCriteria) &&
                windowCriteria.ValueKind == JsonValueKind.Object)
            {
                var window = host.FindWindow(windowCriteria, parameters);
                windows[property.Name] = window?.Id;
                continue;
            }

            var ids = scene.Entities
                .Where(entity => Matches(criteria, entity, parameters))
                .Select(entity => entity.Id)
                .ToArray();
            selected[property.Name] = ids;
        }

        return new ScriptTargets(selected, windows);
    }

    /// <summary>
    /// Every criterion that is present must hold. A criterion is skipped when it is absent or not
    /// of the expected JSON kind. Values may be 'param.' references resolved against the bound
    /// parameters.
    /// </summary>
    private static bool Matches(JsonElement criteria, AvatarEntityStatus entity, IReadOnlyDictionary<string, object?> parameters)
    {
        // A blank resolved id, such as an unbound parameter, disables this filter instead of
        // rejecting every entity.
        if (criteria.TryGetProperty("id", out var idCriteria) && idCriteria.ValueKind == JsonValueKind.String)
        {
            var id = ResolveString(idCriteria, parameters);
            if (!string.IsNullOrWhiteSpace(id) && !string.Equals(entity.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // The same blank rule applies to the prefix, so a 'param.' prefix bound to nothing lets
        // every entity through.
        if (criteria.TryGetProperty("idStartsWith", out var idPrefixCriteria) && idPrefixCriteria.ValueKind == JsonValueKind.String)
        {
            var prefix = ResolveString(idPrefixCriteria, parameters) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(prefix) && !entity.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // An empty fragment matches every name, since Contains with an empty string is true.
        if (criteria.TryGetProperty("nameIncludes", out var nameCriteria) && nameCriteria.ValueKind == JsonValueKind.String)
        {
            var fragment = ResolveString(nameCriteria, parameters) ?? string.Empty;
            if (!entity.Name.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        if (criteria.TryGetProperty("selectedPetId", out var selectedPetCriteria) && selectedPetCriteria.ValueKind == JsonValueKind.String)
        {
            var selectedPetId = ResolveString(selectedPetCriteria, parameters);
            if (!string.IsNullOrWhiteSpace(selectedPetId) &&
                !string.Equals(entity.SelectedPetId, selectedPetId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // An entity with no selected pet fails this filter even when the fragment is empty.
        if (criteria.TryGetProperty("petDisplayNameIncludes", out var petNameCriteria) && petNameCriteria.ValueKind == JsonValueKind.String)
        {
            var fragment = ResolveString(petNameCriteria, parameters) ?? string.Empty;
            if (entity.SelectedPet is null || !entity.SelectedPet.DisplayName.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Provider and state compare case-sensitively, unlike the id filters. An unresolved
        // parameter yields null, which matches only an entity whose value is also null.
        if (criteria.TryGetProperty("provider", out var provider) &&
            provider.ValueKind == JsonValueKind.String &&
            !string.Equals(entity.Provider, ResolveString(provider, parameters), StringComparison.Ordinal))
        {
            return false;
        }

        if (criteria.TryGetProperty("state", out var state) &&
            state.ValueKind == JsonValueKind.String &&
            !string.Equals(entity.State, ResolveString(state, parameters), StringComparison.Ordinal))
        {
            return false;
        }

        // Only literal JSON booleans are honoured; a string 'true' is ignored.
        if (criteria.TryGetProperty("visible", out var visible) &&
            (visible.ValueKind == JsonValueKind.True || visible.ValueKind == JsonValueKind.False) &&
            entity.Visible != visible.GetBoolean())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Values are built only for parameters the script declares, and extra supplied properties are
    /// dropped. A supplied value that is not a JSON object counts as nothing supplied, so every
    /// default applies.
    /// </summary>
    private Dictionary<string, object?> BindParameters(BehaviorScript script, JsonElement? supplied)
    {
        // default(JsonElement) has kind Undefined, which the ValueKind check below treats as
        // absent.
        var source = supplied is { ValueKind: JsonValueKind.Object } suppliedValue ? suppliedValue : default;
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in script.Parameters)
        {
            // A supplied JSON null converts to null and wins over the default, so for a required
            // parameter it then fails the check below.
            object? value = source.ValueKind == JsonValueKind.Object && source.TryGetProperty(parameter.Id, out var item)
                ? JsonToValue(item)
                : parameter.Default;
            // The required check runs before type conversion. A required number given as
            // whitespace fails here, while one given as 'abc' passes and is converted by
            // ExpressionEvaluator.ToNumber.
            if (parameter.Required && IsMissingParameter(value))
            {
                throw new InvalidOperationException($"Missing script parameter: {parameter.Id}");
            }

            // Conversion follows the declared type. 'boolean' accepts a bool or the string 'true'
            // in any case, and anything else becomes false. Unknown types become strings.
            result[parameter.Id] = parameter.Type switch
            {
                "number" => ExpressionEvaluator.ToNumber(value),
                "boolean" => value is bool boolean ? boolean : string.Equals(value?.ToString(), "true", StringComparison.OrdinalIgnoreCase),
                "pet" => ResolvePetParameter(parameter, value),
                _ => value?.ToString()
            };
        }

        return result;
    }

    /// <summary>
    /// The host resolves pet values to a pet id. An optional missing pet yields null, while a
    /// supplied value the host cannot resolve throws.
    /// </summary>
    private string? ResolvePetParameter(ScriptParameterDescriptor parameter, object? value)
    {
        if (IsMissingParameter(value))
        {
            if (parameter.Required)
            {
                throw new InvalidOperationException($"Missing script pet parameter: {parameter.Id}");
            }

            return null;
        }

        return host.ResolvePetId(value?.ToString())
            ?? throw new InvalidOperationException($"Pet was not found for script parameter {parameter.Id}: {value}");
    }

    /// <summary>
    /// Null, empty and whitespace-only strings count as missing; 0 and false do not.
    /// </summary>
    private static bool IsMissingParameter(object? value) =>
        value is null || value is string text && string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// Lifecycle lists use the same global state dictionary as tick entries without forEach, so
    /// values set by start actions are visible to those tick entries.
    /// </summary>
    private async Task ExecuteLifecycleActionsAsync(RunningScript script, JsonElement actions, double dt, CancellationToken cancellationToken)
    {
        await ExecuteActionsAsync(script, null, script.GlobalState, actions, dt, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the host payload for createEntity, evaluating each listed string field through
    /// templates and expressions. For example, 'pet {state.i}' becomes 'pet 3' when state.i is 3.
    /// </summary>
    private Dictionary<string, object?> ResolveCreateEntityPayload(
        JsonElement createEntity,
        RunningScript script,
        Dictionary<string, object?> state,
        double dt)
    {
        var payload = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        AddString(payload, "id", createEntity, script, state, dt);
        AddString(payload, "name", createEntity, script, state, dt);
        AddString(payload, "provider", createEntity, script, state, dt);
        AddString(payload, "state", createEntity, script, state, dt);
        AddString(payload, "transitionStyle", createEntity, script, state, dt);
        AddString(payload, "selectedPetId", createEntity, script, state, dt);

        if (createEntity.TryGetProperty("visible", out var visible) &&
            (visible.ValueKind == JsonValueKind.True || visible.ValueKind == JsonValueKind.False))
        {
            payload["visible"] = visible.GetBoolean();
        }

        // Position is included only when given as an object, and missing coordinates are left out
        // rather than defaulted.
        if (createEntity.TryGetProperty("position", out var position) && position.ValueKind == JsonValueKind.Object)
        {
            var rect = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            AddNumber(rect, "x", position, script, state, dt);
            AddNumber(rect, "y", position, script, state, dt);
            AddNumber(rect, "width", position, script, state, dt);
            AddNumber(rect, "height", position, script, state, dt);
            payload["position"] = rect;
        }

        return payload;
    }

    /// <summary>
    /// Blank results are omitted, so a template that evaluates to empty text sends no empty id or
    /// name to the host.
    /// </summary>
    private void AddString(
        Dictionary<string, object?> payload,
        string name,
        JsonElement source,
        RunningScript script,
        Dictionary<string, object?> state,
        double dt)
    {
        if (!source.TryGetProperty(name, out var value))
        {
            return;
        }

        var resolved = ResolveString(value, script, state, dt);
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            payload[name] = resolved;
        }
    }

    /// <summary>
    /// Missing properties are omitted. A present one always produces a number, namely whatever
    /// ExpressionEvaluator.ToNumber gives for the resolved value.
    /// </summary>
    private void AddNumber(
        Dictionary<string, object?> payload,
        string name,
        JsonElement source,
        RunningScript script,
        Dictionary<string, object?> state,
        double dt)
    {
        if (!source.TryGetProperty(name, out var value))
        {
            return;
        }

        payload[name] = ResolveNumber(value, script, state, dt);
    }

    /// <summary>
    /// Parameter-only resolution used by the target filters. A 'param.' string returns the bound
    /// value as text, or null when unbound; other strings are literal. Non-strings go through
    /// JsonToValue, so objects and arrays give null.
    /// </summary>
    internal static string? ResolveString(JsonElement value, IReadOnlyDictionary<string, object?> parameters)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return JsonToValue(value)?.ToString();
        }

        var text = value.GetString();
        if (text is not null && text.StartsWith("param.", StringComparison.Ordinal))
        {
            return parameters.TryGetValue(text["param.".Length..], out var bound) ? bound?.ToString() : null;
        }

        return text;
    }

    /// <summary>
    /// Full action resolution followed by ToString: templates come back as formatted text, while a
    /// bare expression result uses its own ToString.
    /// </summary>
    private string? ResolveString(JsonElement value, RunningScript script, Dictionary<string, object?> state, double dt) =>
        ResolveActionValue(value, script, state, dt)?.ToString();

    private static double ResolveNumber(JsonElement value, IReadOnlyDictionary<string, object?> parameters)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            if (text is not null && text.StartsWith("param.", StringComparison.Ordinal))
            {
                return ExpressionEvaluator.ToNumber(parameters.TryGetValue(text["param.".Length..], out var bound) ? bound : null);
            }
        }

        return ExpressionEvaluator.ToNumber(JsonToValue(value));
    }

    private double ResolveNumber(JsonElement value, RunningScript script, Dictionary<string, object?> state, double dt) =>
        ExpressionEvaluator.ToNumber(ResolveActionValue(value, script, state, dt));

    /// <summary>
    /// Recursive resolution of an action value. Strings may be templates or expressions, numbers
    /// become doubles, objects and arrays resolve element by element, and null or undefined become
    /// null.
    /// </summary>
    private object? ResolveActionValue(JsonElement value, RunningScript script, Dictionary<string, object?> state, double dt) =>
        value.ValueKind switch
        {
            JsonValueKind.String => ResolveActionString(value.GetString() ?? string.Empty, script, state, dt),
            JsonValueKind.Number when value.TryGetDouble(out var number) => number,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Object => ResolveActionObject(value, script, state, dt),
            JsonValueKind.Array => value.EnumerateArray().Select(item => ResolveActionValue(item, script, state, dt)).ToArray(),
            _ => null
        };

    /// <summary>
    /// Templates take precedence: any '{...}' span makes the result a string with each span
    /// evaluated and formatted, so 'x={state.x}' with x 2.5 gives 'x=2.5'. Without braces,
    /// LooksLikeExpression decides whether the whole text is evaluated, which keeps the result's
    /// own type.
    /// </summary>
    private object? ResolveActionString(string text, RunningScript script, Dictionary<string, object?> state, double dt)
    {
        if (TemplateExpression.IsMatch(text))
        {
            return TemplateExpression.Replace(
                text,
                match => FormatValue(ExpressionEvaluator.Evaluate(
                    match.Groups[1].Value,
                    state,
                    script.ScriptState,
                    script.Parameters,
                    dt,
                    WorkAreaState())));
        }

        if (LooksLikeExpression(text))
        {
            return ExpressionEvaluator.Evaluate(text, state, script.ScriptState, script.Parameters, dt, WorkAreaState());
        }

        return text;
    }

    private Dictionary<string, object?> ResolveActionObject(JsonElement value, RunningScript script, Dictionary<string, object?> state, double dt)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in value.EnumerateObject())
        {
            result[property.Name] = ResolveActionValue(property.Value, script, state, dt);
        }

        return result;
    }

    /// <summary>
    /// A heuristic: arithmetic operators count only with surrounding spaces, so 'a-b' stays literal
    /// text while 'a - b' is evaluated. Any plain text containing ' - ' or '==' is evaluated as
    /// well.
    /// </summary>
    private static bool LooksLikeExpression(string text) =>
        text == "dt"
        || text.StartsWith("param.", StringComparison.Ordinal)
        || text.StartsWith("script.", StringComparison.Ordinal)
        || text.StartsWith("state.", StringComparison.Ordinal)
        || text.StartsWith("workarea.", StringComparison.Ordinal)
        || text.StartsWith("random(", StringComparison.Ordinal)
        || text.Contains(" + ", StringComparison.Ordinal)
        || text.Contains(" - ", StringComparison.Ordinal)
        || text.Contains(" * ", StringComparison.Ordinal)
        || text.Contains(" / ", StringComparison.Ordinal)
        || text.Contains(">=", StringComparison.Ordinal)
        || text.Contains("<=", StringComparison.Ordinal)
        || text.Contains("==", StringComparison.Ordinal)
        || text.Contains("!=", StringComparison.Ordinal)
        || text.Contains("&&", StringComparison.Ordinal)
        || text.Contains("||", StringComparison.Ordinal);

    /// <summary>
    /// Invariant formatting keeps template output independent of culture. Doubles and floats show
    /// at most three decimals, so 1/3 becomes '0.333' and 2.0 becomes '2'.
    /// </summary>
    private static string FormatValue(object? value) => value switch
    {
        double number => number.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        float number => number.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        decimal number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        null => string.Empty,
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Seeds the generator from the lowercased ids, so the same script and entity get the same
    /// random and choice values every time within one process. HashCode.Combine is seeded per
    /// process, so the values differ from one run to the next.
    /// </summary>
    private static Dictionary<string, object?> MaterializeState(JsonElement state, string scriptId, string entityId)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var random = new Random(HashCode.Combine(scriptId.ToLowerInvariant(), entityId.ToLowerInvariant()));
        foreach (var property in state.EnumerateObject())
        {
            result[property.Name] = MaterializeValue(property.Value, random);
        }

        return result;
    }

    /// <summary>
    /// The '$script' block is seeded from the instance id instead of an entity id. runId is always
    /// present, either as declared or generated.
    /// </summary>
    private static Dictionary<string, object?> MaterializeScriptState(BehaviorScript script, string instanceId)
    {
        if (script.State.TryGetProperty("$script", out var state) && state.ValueKind == JsonValueKind.Object)
        {
            var materialized = MaterializeState(state, script.Id, instanceId);
            if (!materialized.ContainsKey("runId"))
            {
                materialized["runId"] = GenerateRunId(instanceId);
            }

            return materialized;
        }

        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["runId"] = GenerateRunId(instanceId)
        };
    }

    /// <summary>
    /// Hash of instance id and start millisecond with the sign bit masked off, printed as hex;
    /// uniqueness is not guaranteed.
    /// </summary>
    private static string GenerateRunId(string instanceId)
    {
        var value = HashCode.Combine(instanceId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) & int.MaxValue;
        return value.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// There are two special object forms. {random:[a,b]} yields a + r*(b-a), so [10,20] with r
    /// 0.25 gives 12.5, and fewer than two numbers give 0. {choice:[...]} picks one element
    /// uniformly, or null for an empty list. All other values, including other objects, go through
    /// JsonToValue.
    /// </summary>
    private static object? MaterializeValue(JsonElement value, Random random)
    {
        if (value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty("random", out var range) &&
            range.ValueKind == JsonValueKind.Array)
        {
            // Non-numeric entries are dropped before indexing, so ["x", 5, 9] behaves like [5, 9].
            var values = range.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Number)
                .Select(item => item.GetDouble())
                .ToArray();
            return values.Length >= 2 ? values[0] + random.NextDouble() * (values[1] - values[0]) : 0d;
        }

        if (value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty("choice", out var choice) &&
            choice.ValueKind == JsonValueKind.Array)
        {
            var options = choice.EnumerateArray().Select(JsonToValue).ToArray();
            return options.Length == 0 ? null : options[random.Next(options.Length)];
        }

        return JsonToValue(value);
    }

    /// <summary>
    /// Flattens JSON to plain values. Objects, arrays and null all become null, so nested
    /// structures cannot be stored through this path.
    /// </summary>
    internal static object? JsonToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    /// <summary>
    /// The caller holds the lock. A loop that is still running is reused; a finished one, for
    /// example one that cancellation ended, is replaced by a new loop with a new token source.
    /// </summary>
    private void EnsureLoopLocked()
    {
        if (loopTask is { IsCompleted: false })
        {
            return;
        }

        loopCts = new CancellationTokenSource();
        // Task.Run keeps the loop off the caller's context. The token is taken from the source
        // created on the line above.
        loopTask = Task.Run(() => TickLoopAsync(loopCts.Token));
    }

    /// <summary>
    /// The single background driver for every instance. Each pass snapshots the running table and
    /// runs every instance's tick in script-id order with one shared dt. An exception is logged
    /// against that script and the pass carries on. The loop then sleeps for the period of the
    /// fastest tick rate.
    /// </summary>
    private async Task TickLoopAsync(CancellationToken cancellationToken)
    {
        var lastTick = DateTimeOffset.UtcNow;
        while (!cancellationToken.IsCancellationRequested)
        {
            RunningScript[] snapshot;
            lock (sync)
            {
                // The snapshot lets StartAsync and StopAsync change the table while a pass awaits
                // host calls; ExecuteTickAsync rechecks membership for each instance.
                snapshot = running.Values.ToArray();
            }

            // While nothing runs the loop polls every 100 ms and keeps lastTick current, so the
            // first pass after an idle stretch does not receive the idle time as dt.
            if (snapshot.Length == 0)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                lastTick = DateTimeOffset.UtcNow;
                continue;
            }

            var now = DateTimeOffset.UtcNow;
            // dt is the real number of seconds since the previous pass, floored at 1 ms: a pass 40
            // ms after the last gives 0.04. A slow pass therefore yields a larger step in the next
            // one.
            var dt = Math.Max(0.001, (now - lastTick).TotalSeconds);
            lastTick = now;

            // Ordering by script id keeps the run order of instances stable from pass to pass.
            foreach (var script in snapshot.OrderBy(item => item.Script.Id, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    await ExecuteTickAsync(script, dt, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // The message goes only into the log queue, with no script.log event, and the
                    // instance stays running.
                    lock (sync)
                    {
                        LogLocked(script.Script.Id, "error", exception.Message);
                    }
                }
            }

            // Every instance shares the fastest declared rate, clamped to 1..60 per second. Rates
            // 5 and 30 give a sleep of about 33 ms, and a rate of 0 gives one second. Slower
            // scripts are not throttled separately.
            var fastest = Math.Clamp(snapshot.Max(item => item.Script.TickRate), 1, 60);
            await Task.Delay(TimeSpan.FromSeconds(1d / fastest), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs one pass of an instance's tick list. The membership check catches instances stopped
    /// after the snapshot was taken.
    /// </summary>
    private async Task ExecuteTickAsync(RunningScript script, double dt, CancellationToken cancellationToken)
    {
        if (!IsRunning(script.InstanceId))
        {
            return;
        }

        // Dynamic selection reruns target selection against a fresh scene on every pass; otherwise
        // targets stay as they were chosen at start.
        if (string.Equals(script.Script.SelectionMode, "dynamic", StringComparison.Ordinal))
        {
            RefreshDynamicTargets(script);
        }

        foreach (var tick in script.Script.Tick.EnumerateArray())
        {
            // A stopWhen that came true earlier in this pass has stopped the instance and run its
            // stop actions, so nothing more of the pass runs.
            if (script.StoppingReason is not null)
            {
                return;
            }

            // An entry without a string forEach runs its 'do' list once per pass, against global
            // state and with no entity id.
            if (!tick.TryGetProperty("forEach", out var forEachValue) || forEachValue.ValueKind != JsonValueKind.String)
            {
                if (tick.TryGetProperty("do", out var globalActions) && globalActions.ValueKind == JsonValueKind.Array)
                {
                    await ExecuteActionsAsync(script, null, script.GlobalState, globalActions, dt, cancellationToken).ConfigureAwait(false);
                }

                continue;
            }

            var alias = forEachValue.GetString() ?? string.Empty;
            // Unknown aliases, including window aliases, and entries without a 'do' array are
            // skipped silently.
            if (!script.Selected.TryGetValue(alias, out var ids) ||
                !tick.TryGetProperty("do", out var actions) ||
                actions.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var id in ids)
            {
                if (script.StoppingReason is not null)
                {
                    return;
                }

                // Entities selected at start whose alias has no initial state object got no entry,
                // so one is created lazily here, under the lock that API calls read it under.
                Dictionary<string, object?>? state;
                lock (sync)
                {
                    if (!script.EntityState.TryGetValue(id, out state))
                    {
                        state = MaterializeEntityState(script, alias, id);
                        script.EntityState[id] = state;
                    }
                }

                await ExecuteActionsAsync(script, id, state, actions, dt, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Replaces the instance's targets and window ids, adds state for newly selected entities and
    /// deletes state for entities no longer selected. An entity that leaves and returns therefore
    /// starts over from its initial state.
    /// </summary>
    private void RefreshDynamicTargets(RunningScript script)
    {
        var targets = SelectTargets(script.Script, host.GetScene(), script.Parameters);
        script.Selected = targets.Entities;
        script.SelectedWindows = targets.Windows;
        // Ids are pooled across aliases, so an entity's state survives as long as any alias still
        // selects it.
        var activeIds = targets.Entities.Values.SelectMany(id => id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (sync)
        {
            foreach (var (alias, ids) in targets.Entities)
            {
                foreach (var id in ids)
                {
                    if (!script.EntityState.ContainsKey(id))
                    {
                        script.EntityState[id] = MaterializeEntityState(script, alias, id);
                    }
                }
            }

            foreach (var staleId in script.EntityState.Keys.Where(id => !activeIds.Contains(id)).ToArray())
            {
                script.EntityState.Remove(staleId);
            }
        }
    }

    /// <summary>
    /// Initial state for one entity under one alias; an alias without an object state block gives
    /// an empty dictionary.
    /// </summary>
    private static Dictionary<string, object?> MaterializeEntityState(RunningScript script, string alias, string entityId)
    {
        if (!script.Script.State.TryGetProperty(alias, out var state) || state.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }

        return MaterializeState(state, script.Script.Id, entityId);
    }

    /// <summary>
    /// Each action is dispatched on the first recognised property, in a fixed order. The kinds
    /// 'when', 'set', 'log', 'countEntities', 'runScript', 'stopScript', 'stopWhen', 'createEntity'
    /// and 'removeEntities' work with or without an entity. The later kinds need an entity id, so
    /// they are skipped in global and lifecycle lists.
    /// </summary>
    private async Task ExecuteActionsAsync(
        RunningScript script,
        string? entityId,
        Dictionary<string, object?> state,
        JsonElement actions,
        double dt,
        CancellationToken cancellationToken)
    {
        foreach (var action in actions.EnumerateArray())
        {
            // A 'when' action uses up the whole object: its nested 'do' list runs only when the
            // condition is a string that evaluates true, and any other properties on it are
            // ignored.
            if (action.TryGetProperty("when", out var whenValue))
            {
                if (whenValue.ValueKind == JsonValueKind.String &&
                    ExpressionEvaluator.EvaluateBool(whenValue.GetString(), state, script.ScriptState, script.Parameters, dt, WorkAreaState()) &&
                    action.TryGetProperty("do", out var nestedActions) &&
                    nestedActions.ValueKind == JsonValueKind.Array)
                {
                    await ExecuteActionsAsync(script, entityId, state, nestedActions, dt, cancellationToken).ConfigureAwait(false);
                }

                continue;
            }

            // 'set' writes 'script.' paths into instance-wide state and 'state.' paths into the
            // current state dictionary. Other prefixes are ignored, and a missing 'value' sets
            // nothing.
            if (action.TryGetProperty("set", out var pathValue))
            {
                var path = pathValue.GetString() ?? string.Empty;
                if (action.TryGetProperty("value", out var valueToken))
                {
                    SetValuePath(script, state, path, ResolveActionValue(valueToken, script, state, dt));
                }

                continue;
            }

            if (action.TryGetProperty("log", out var logValue))
            {
                Log(script.Script.Id, "info", ResolveString(logValue, script, state, dt) ?? string.Empty);
                continue;
            }

            // Counts scene entities that pass the same filters select uses and stores the count as
            // a double, by default in script.currentCount.
            if (action.TryGetProperty("countEntities", out var countValue) && countValue.ValueKind == JsonValueKind.Object)
            {
                var savePath = ReadString(countValue, "save") ?? "script.currentCount";
                var count = host.GetScene().Entities.Count(entity => Matches(countValue, entity, script.Parameters));
                SetValuePath(script, state, savePath, (double)count);
                continue;
            }

            if (action.TryGetProperty("runScript", out var runChild) && runChild.ValueKind == JsonValueKind.Object)
            {
                await RunChildScriptAsync(script, state, runChild, dt, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The object form reads literal 'instanceId' or 'id' strings; the string form is
            // resolved through templates and expressions. The id may match an instance key or a
            // script id, and every match is stopped.
            if (action.TryGetProperty("stopScript", out var stopChild))
            {
                var childInstanceId = stopChild.ValueKind == JsonValueKind.Object
                    ? ReadString(stopChild, "instanceId") ?? ReadString(stopChild, "id")
                    : ResolveString(stopChild, script, state, dt);
                if (!string.IsNullOrWhiteSpace(childInstanceId))
                {
                    await StopAsync(childInstanceId, "parent-stop", cancellationToken).ConfigureAwait(false);
                }

                continue;
            }

            // A true stopWhen stops this instance (its stop actions run first) and abandons the
            // rest of this action list; ExecuteTickAsync then skips the rest of the pass.
            if (action.TryGetProperty("stopWhen", out var stopWhen) && stopWhen.ValueKind == JsonValueKind.String)
            {
                if (!ExpressionEvaluator.EvaluateBool(stopWhen.GetString(), state, script.ScriptState, script.Parameters, dt, WorkAreaState()))
                {
                    continue;
                }

                await StopAsync(script.InstanceId, "condition", cancellationToken).ConfigureAwait(false);
                return;
            }

            if (action.TryGetProperty("createEntity", out var createEntity) && createEntity.ValueKind == JsonValueKind.Object)
            {
                // The owner passed to the host is 'script:' followed by the script id, for both
                // creation and removal.
                var payload = ResolveCreateEntityPayload(createEntity, script, state, dt);
                await host.CreateEntityAsync(
                    "script:" + script.Script.Id,
                    JsonSerializer.SerializeToElement(payload, JsonDefaults.Options),
                    cancellationToken).ConfigureAwait(false);
                // The log summary prefers the name, then selectedPetId, then the word 'pet'.
                var summaryName = payload.TryGetValue("name", out var name)
                    ? name?.ToString()
                    : payload.TryGetValue("selectedPetId", out var petId)
                        ? petId?.ToString()
                        : "pet";
                Log(script.Script.Id, "info", "created entity " + summaryName);
                continue;
            }

            // Matches come from one scene snapshot and are removed one at a time; only removals
            // the host reports as done are counted.
            if (action.TryGetProperty("removeEntities", out var remove) && remove.ValueKind == JsonValueKind.Object)
            {
                var removeIds = host.GetScene().Entities
                    .Where(entity => Matches(remove, entity, script.Parameters))
                    .Select(entity => entity.Id)
                    .ToArray();

                var removed = 0;
                foreach (var removeId in removeIds)
                {
                    if (await host.RemoveEntityAsync("script:" + script.Script.Id, removeId, cancellationToken).ConfigureAwait(false))
                    {
                        removed++;
                    }
                }

                Log(script.Script.Id, "info", $"removed {removed} entities");
                continue;
            }

            // Everything below acts on a single entity, so dispatch ends here for global and
            // lifecycle lists.
            if (entityId is null)
            {
                continue;
            }

            // moveX must be an expression string. Its result, rounded away from zero, is added to
            // X.
            if (action.TryGetProperty("moveX", out var moveValue) && moveValue.ValueKind == JsonValueKind.String)
            {
                await MoveEntityXAsync(
                    entityId,
                    ExpressionEvaluator.EvaluateNumber(moveValue.GetString(), state, script.ScriptState, script.Parameters, dt, WorkAreaState()),
                    cancellationToken).ConfigureAwait(false);
            }
            else if (action.TryGetProperty("bounceX", out var bounceValue) && bounceValue.ValueKind == JsonValueKind.Object)
            {
                var flipPath = bounceValue.TryGetProperty("flip", out var flip) && flip.ValueKind == JsonValueKind.String
                    ? flip.GetString()
                    : null;
                await BounceEntityXAsync(entityId, state, flipPath, cancellationToken).ConfigureAwait(false);
            }
            else if (action.TryGetProperty("bindWindow", out var bindWindow) && bindWindow.ValueKind == JsonValueKind.Object)
            {
                var window = ResolveWindowForAction(script, state, bindWindow);
                // The default save path 'state.windowId' is the key ResolveWindowForAction falls
                // back to, so later window actions without a 'window' property use the window
                // bound here.
                var savePath = bindWindow.TryGetProperty("save", out var save) && save.ValueKind == JsonValueKind.String
                    ? save.GetString()
                    : "state.windowId";
                SetStatePath(state, savePath, window?.Id);
            }
            else if (action.TryGetProperty("walkWindowTop", out var walkValue) && walkValue.ValueKind == JsonValueKind.Object)
            {
                await WalkWindowTopAsync(script, entityId, state, walkValue, dt, cancellationToken).ConfigureAwait(false);
            }
            else if (action.TryGetProperty("containInWindow", out var containValue) && containValue.ValueKind == JsonValueKind.Object)
            {
                await ContainInWindowAsync(script, entityId, state, containValue, cancellationToken).ConfigureAwait(false);
            }
            else if (action.TryGetProperty("bounceInWindow", out var bounceWindowValue) && bounceWindowValue.ValueKind == JsonValueKind.Object)
            {
                await BounceInWindowAsync(script, entityId, state, bounceWindowValue, cancellationToken).ConfigureAwait(false);
            }
            else if (action.TryGetProperty("findText", out var findValue) && findValue.ValueKind == JsonValueKind.Object)
            {
                await FindTextAsync(script, state, findValue, cancellationToken).ConfigureAwait(false);
            }
            else if (action.TryGetProperty("moveToward", out var moveTowardValue) && moveTowardValue.ValueKind == JsonValueKind.Object)
            {
                await MoveTowardAsync(script, entityId, state, moveTowardValue, dt, cancellationToken).ConfigureAwait(false);
            }
            else if (action.TryGetProperty("animation", out var animationValue) && animationValue.ValueKind == JsonValueKind.Object)
            {
                var directionPath = animationValue.TryGetProperty("direction", out var directionElement) && directionElement.ValueKind == JsonValueKind.String
                    ? directionElement.GetString()
                    : null;
                var leftAnimation = animationValue.TryGetProperty("left", out var left) && left.ValueKind == JsonValueKind.String
                    ? left.GetString()
                    : "running-left";
                var rightAnimation = animationValue.TryGetProperty("right", out var right) && right.ValueKind == JsonValueKind.String
                    ? right.GetString()
                    : "running-right";
                // Only 'state.' paths are read, and only one key deep. A missing key or path gives
                // direction 1, which picks the right animation; negative values pick the left one.
                var direction = directionPath is not null && directionPath.StartsWith("state.", StringComparison.Ordinal)
                    ? ExpressionEvaluator.ToNumber(state.TryGetValue(directionPath["state.".Length..], out var value) ? value : 1d)
                    : 1d;
                await host.SetEntityAnimationAsync(entityId, direction < 0 ? leftAnimation : rightAnimation, cancellationToken).ConfigureAwait(false);
            }
            else if (action.TryGetProperty("effect", out var effect) && effect.ValueKind == JsonValueKind.String)
            {
                // Duration and radius default to 650 and 280 and are rounded away from zero. The
                // effect is played, then audited as allowed, then logged.
                var duration = action.TryGetProperty("durationMs", out var durationElement)
                    ? RoundAway(ResolveNumber(durationElement, script, state, dt))
                    : 650;
                var radius = action.TryGetProperty("radius", out var radiusElement)
                    ? RoundAway(ResolveNumber(radiusElement, script, state, dt))
                    : 280;
                await host.PlayEntityEffectAsync(entityId, effect.GetString()!, duration, radius, cancellationToken).ConfigureAwait(false);
                await host.AuditAsync(
                    "script:" + script.Script.Id,
                    AssistantMethods.AvatarEntityEffectPlay,
                    entityId + " " + effect.GetString(),
                    "allowed",
                    "ok",
                    cancellationToken).ConfigureAwait(false);
                Log(script.Script.Id, "info", $"{entityId} effect {effect.GetString()}");
            }
            else if (action.TryGetProperty("hideAfter", out var hideValue))
            {
                // Fire-and-forget: the hide happens later on its own, after a delay clamped to
                // 1..60000 ms, and the action list continues at once.
                _ = HideAfterAsync(entityId, RoundAway(ResolveNumber(hideValue, script, state, dt)), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Reads the current position from a fresh scene, so moves within one pass compound: two moveX
    /// actions of 2.4 each add 2 and then 2.
    /// </summary>
    private async Task MoveEntityXAsync(string entityId, double delta, CancellationToken cancellationToken)
    {
        var entity = host.GetScene().Entities.FirstOrDefault(item => string.Equals(item.Id, entityId, StringComparison.OrdinalIgnoreCase));
        if (entity is null)
        {
            return;
        }

        var position = entity.Position with { X = entity.Position.X + RoundAway(delta) };
        await host.UpdateEntityRuntimeAsync(entityId, position, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clamps X into the work area of the screen that contains the entity's center, flips the
    /// stored direction on contact and writes a position only when it changed. With area left 0,
    /// right 1000 and width 100, maxX is 900, so an X of 950 becomes 900 and a direction of 1
    /// becomes -1.
    /// </summary>
    private async Task BounceEntityXAsync(
        string entityId,
        Dictionary<string, object?> state,
        string? flipPath,
        CancellationToken cancellationToken)
    {
        var entity = host.GetScene().Entities.FirstOrDefault(item => string.Equals(item.Id, entityId, StringComparison.OrdinalIgnoreCase));
        if (entity is null)
        {
            return;
        }

        var area = WorkAreaFor(entity.Position);
        var x = entity.Position.X;
        var flipped = false;
        if (x < area.Left)
        {
            x = area.Left;
            flipped = true;
        }

        // Math.Max keeps maxX at or above area.Left, so an entity wider than the area is pinned to
        // the left edge.
        var maxX = Math.Max(area.Left, area.Right - entity.Position.Width);
        if (x > maxX)
        {
            x = maxX;
            flipped = true;
        }

        // A missing direction key counts as 1 before flipping, so the first bounce stores -1.
        if (flipped && flipPath is not null && flipPath.StartsWith("state.", StringComparison.Ordinal))
        {
            var key = flipPath["state.".Length..];
            state[key] = -ExpressionEvaluator.ToNumber(state.TryGetValue(key, out var current) ? current : 1d);
        }

        if (flipped)
        {
            await host.UpdateEntityRuntimeAsync(entityId, entity.Position with { X = x }, null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps an entity standing on a window's top edge and walks it sideways. X advances by
    /// direction*speed*dt rounded away from zero, so 1*90*0.05 = 4.5 gives 5. Y is the bounds top
    /// minus the entity height plus footOffset, so top 200, height 64 and offset 12 give 148.
    /// Reaching either end points the direction back inward.
    /// </summary>
    private async Task WalkWindowTopAsync(
        RunningScript script,
        string entityId,
        Dictionary<string, object?> state,
        JsonElement options,
        double dt,
        CancellationToken cancellationToken)
    {
        var entity = EntityById(entityId);
        var window = ResolveWindowForAction(script, state, options);
        if (entity is null || window is null)
        {
            return;
        }

        // Walking defaults to the outer window bounds, while contain and bounce default to the
        // client bounds.
        var bounds = BoundsForWindow(window, ReadString(options, "area") ?? "window");
        var speed = ReadNumberExpression(options, "speed", script, state, dt, 90);
        var directionPath = ReadString(options, "direction") ?? "state.direction";
        var rawDirection = DirectionFromStatePath(state, directionPath);
        var footOffset = RoundAway(ReadNumberExpression(options, "footOffset", script, state, dt, 12));
        var x = entity.Position.X + RoundAway(rawDirection * speed * dt);
        var y = bounds.Top - entity.Position.Height + footOffset;
        var maxX = Math.Max(bounds.Left, bounds.Right - entity.Position.Width);
        // Because <= and >= are used, an entity resting exactly on an edge also has its direction
        // reset on each pass.
        if (x <= bounds.Left)
        {
            x = bounds.Left;
            SetStatePath(state, directionPath, 1d);
        }
        else if (x >= maxX)
        {
            x = maxX;
            SetStatePath(state, directionPath, -1d);
        }

        // Any existing clip is cleared, since the entity stands above the window's top edge and a
        // clip to the window would hide it.
        if (entity.ClipBounds is not null)
        {
            await host.SetEntityClipAsync(entityId, null, cancellationToken).ConfigureAwait(false);
        }

        await host.UpdateEntityRuntimeAsync(
            entityId,
            entity.Position with { X = x, Y = y },
            null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clamps the entity inside the window area and clips drawing to that area unless 'clip' is
    /// literally false. The clip is sent on every pass; the position is sent only when it changed.
    /// </summary>
    private async Task ContainInWindowAsync(
        RunningScript script,
        string entityId,
        Dictionary<string, object?> state,
        JsonElement options,
        CancellationToken cancellationToken)
    {
        var entity = EntityById(entityId);
        var window = ResolveWindowForAction(script, state, options);
        if (entity is null || window is null)
        {
            return;
        }

        var bounds = BoundsForWindow(window, ReadString(options, "area") ?? "client");
        // Math.Max keeps the upper limit at or above the lower one, so an entity larger than the
        // area is pinned to the left or top edge.
        var x = Clamp(entity.Position.X, bounds.Left, Math.Max(bounds.Left, bounds.Right - entity.Position.Width));
        var y = Clamp(entity.Position.Y, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - entity.Position.Height));
        var shouldClip = !options.TryGetProperty("clip", out var clip) || clip.ValueKind != JsonValueKind.False;
        await host.SetEntityClipAsync(entityId, shouldClip ? bounds : null, cancellationToken).ConfigureAwait(false);
        if (x != entity.Position.X || y != entity.Position.Y)
        {
            await host.UpdateEntityRuntimeAsync(entityId, entity.Position with { X = x, Y = y }, null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Works like ContainInWindow but also flips the stored direction number for each axis that hit
    /// an edge, with flipX falling back to 'flip'. Clipping is applied only when 'clip' is
    /// literally true and is never cleared here.
    /// </summary>
    private async Task BounceInWindowAsync(
        RunningScript script,
        string entityId,
        Dictionary<string, object?> state,
        JsonElement options,
        CancellationToken cancellationToken)
    {
        var entity = EntityById(entityId);
        var window = ResolveWindowForAction(script, state, options);
        if (entity is null || window is null)
        {
            return;
        }

        var bounds = BoundsForWindow(window, ReadString(options, "area") ?? "client");
        var x = entity.Position.X;
        var y = entity.Position.Y;
        var changedX = false;
        var changedY = false;
        var maxX = Math.Max(bounds.Left, bounds.Right - entity.Position.Width);
        var maxY = Math.Max(bounds.Top, bounds.Bottom - entity.Position.Height);
        if (x < bounds.Left)
        {
            x = bounds.Left;
            changedX = true;
        }
        else if (x > maxX)
        {
            x = maxX;
            changedX = true;
        }

        if (y < bounds.Top)
        {
            y = bounds.Top;
            changedY = true;
        }
        else if (y > maxY)
        {
            y = maxY;
            changedY = true;
        }

        var flipX = ReadString(options, "flipX") ?? ReadString(options, "flip");
        var flipY = ReadString(options, "flipY");
        if (changedX && flipX is not null)
        {
            FlipStateNumber(state, flipX);
        }

        if (changedY && flipY is not null)
        {
            FlipStateNumber(state, flipY);
        }

        if (options.TryGetProperty("clip", out var clip) && clip.ValueKind == JsonValueKind.True)
        {
            await host.SetEntityClipAsync(entityId, bounds, cancellationToken).ConfigureAwait(false);
        }

        if (changedX || changedY)
        {
            await host.UpdateEntityRuntimeAsync(entityId, entity.Position with { X = x, Y = y }, null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks the host to find text in the resolved window, if any, within an optional rectangle.
    /// Only the first match is stored, in the shape TextMatchToState builds, or null when nothing
    /// matched. Blank text skips the action and leaves the stored value unchanged.
    /// </summary>
    private async Task FindTextAsync(
        RunningScript script,
        Dictionary<string, object?> state,
        JsonElement options,
        CancellationToken cancellationToken)
    {
        var text = ReadString(options, "text");
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var window = ResolveWindowForAction(script, state, options);
        var rect = ReadDesktopRect(options, "rect");
        // minConfidence must be a JSON number; anything else gives 0.
        var confidence = ReadNumber(options, "minConfidence") ?? 0;
        var savePath = ReadString(options, "save") ?? "state.target";
        var matches = await host.FindTextAsync(window?.Id, rect, text, confidence, cancellationToken).ConfigureAwait(false);
        SetStatePath(state, savePath, matches.Count == 0 ? null : TextMatchToState(matches[0]));
    }

    /// <summary>
    /// Steps the entity's center toward a stored point by at most speed*dt pixels and never past
    /// it. With center (100,100) and target (130,140), the distance is 50; speed 90 and dt 0.1 give
    /// a step of 9, so the center moves to (105.4, 107.2) before the top-left corner is rounded.
    /// </summary>
    private async Task MoveTowardAsync(
        RunningScript script,
        string entityId,
        Dictionary<string, object?> state,
        JsonElement options,
        double dt,
        CancellationToken cancellationToken)
    {
        var entity = EntityById(entityId);
        if (entity is null)
        {
            return;
        }

        // The default path reads the center of a findText result saved at findText's default
        // 'state.target'.
        var targetPath = ReadString(options, "target") ?? "state.target.center";
        if (!TryReadPoint(ResolveStatePath(state, targetPath), out var target))
        {
            return;
        }

        var speed = ReadNumberExpression(options, "speed", script, state, dt, 90);
        var centerX = entity.Position.X + entity.Position.Width / 2d;
        var centerY = entity.Position.Y + entity.Position.Height / 2d;
        var dx = target.X - centerX;
        var dy = target.Y - centerY;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // Being within half a pixel counts as arrived, which avoids dividing by a near-zero
        // distance and jittering around the target.
        if (distance < 0.5)
        {
            return;
        }

        var moveDistance = Math.Min(distance, Math.Max(0, speed * dt));
        var nextCenterX = centerX + dx / distance * moveDistance;
        var nextCenterY = centerY + dy / distance * moveDistance;
        await host.UpdateEntityRuntimeAsync(
            entityId,
            entity.Position with
            {
                X = RoundAway(nextCenterX - entity.Position.Width / 2d),
                Y = RoundAway(nextCenterY - entity.Position.Height / 2d)
            },
            null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks the entity up case-insensitively in a fresh scene snapshot on each call.
    /// </summary>
    private AvatarEntityStatus? EntityById(string entityId) =>
        host.GetScene().Entities.FirstOrDefault(item => string.Equals(item.Id, entityId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolution order: an object 'window' selector is searched directly, and a string is treated
    /// as a reference. With neither, the current state's 'windowId' value is used as the reference.
    /// </summary>
    private DesktopWindowRecord? ResolveWindowForAction(RunningScript script, Dictionary<string, object?> state, JsonElement options)
    {
        if (options.TryGetProperty("window", out var criteria))
        {
            if (criteria.ValueKind == JsonValueKind.Object)
            {
                return host.FindWindow(criteria, script.Parameters);
            }

            if (criteria.ValueKind == JsonValueKind.String)
            {
                return ResolveWindowReference(script, state, criteria.GetString());
            }
        }

        return ResolveWindowReference(script, state, state.TryGetValue("windowId", out var windowId) ? windowId?.ToString() : null);
    }

    /// <summary>
    /// A blank reference gives null, and a 'state.' path is dereferenced and resolved again. A
    /// select alias uses its cached window id and is found again on failure, while an alias without
    /// a cached id runs its selector. Anything else is tried as a raw window id, and failure gives
    /// null.
    /// </summary>
    private DesktopWindowRecord? ResolveWindowReference(RunningScript script, Dictionary<string, object?> state, string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        if (reference.StartsWith("state.", StringComparison.Ordinal))
        {
            return ResolveWindowReference(script, state, ResolveStatePath(state, reference)?.ToString());
        }

        if (script.SelectedWindows.TryGetValue(reference, out var selectedId) && !string.IsNullOrWhiteSpace(selectedId))
        {
            try
            {
                // If GetWindow fails, for example because the window has closed, the alias's
                // selector searches again and the cached id is updated.
                return host.GetWindow(selectedId);
            }
            catch
            {
                return RefindSelectedWindow(script, reference);
            }
        }

        if (script.Script.Select.TryGetProperty(reference, out var selector) &&
            selector.ValueKind == JsonValueKind.Object &&
            selector.TryGetProperty("window", out var criteria) &&
            criteria.ValueKind == JsonValueKind.Object)
        {
            return host.FindWindow(criteria, script.Parameters);
        }

        try
        {
            return host.GetWindow(reference);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reruns an alias's window selector and caches the new id, which may be null.
    /// </summary>
    private DesktopWindowRecord? RefindSelectedWindow(RunningScript script, string alias)
    {
        if (script.Script.Select.TryGetProperty(alias, out var selector) &&
            selector.ValueKind == JsonValueKind.Object &&
            selector.TryGetProperty("window", out var criteria) &&
            criteria.ValueKind == JsonValueKind.Object)
        {
            var window = host.FindWindow(criteria, script.Parameters);
            script.SelectedWindows[alias] = window?.Id;
            return window;
        }

        return null;
    }

    /// <summary>
    /// Starts another script as a child of this instance. Its parameters are resolved in the
    /// parent's context and serialized back to JSON for binding. The child may replace an existing
    /// instance with the same id, and its instance id can be saved into the parent's state or
    /// script state.
    /// </summary>
    private async Task RunChildScriptAsync(
        RunningScript parent,
        Dictionary<string, object?> state,
        JsonElement options,
        double dt,
        CancellationToken cancellationToken)
    {
        var scriptId = ReadString(options, "id");
        if (string.IsNullOrWhiteSpace(scriptId))
        {
            return;
        }

        var instanceId = options.TryGetProperty("instanceId", out var instanceElement)
            ? ResolveString(instanceElement, parent, state, dt)
            : null;
        JsonElement? childParameters = null;
        if (options.TryGetProperty("parameters", out var parametersElement) && parametersElement.ValueKind == JsonValueKind.Object)
        {
            var values = ResolveActionObject(parametersElement, parent, state, dt);
            childParameters = JsonSerializer.SerializeToElement(values, JsonDefaults.Options);
        }

        // StartAsync runs the child's start actions before it returns, so they finish before the
        // parent's next action.
        var child = await StartAsync(scriptId, childParameters, cancellationToken, instanceId, parent.InstanceId).ConfigureAwait(false);
        Log(parent.Script.Id, "info", $"started child {child.Id} ({child.InstanceId ?? child.Id})");
        if (options.TryGetProperty("saveInstanceId", out var savePath) && savePath.ValueKind == JsonValueKind.String)
        {
            SetValuePath(parent, state, savePath.GetString(), child.InstanceId ?? child.Id);
        }
    }

    /// <summary>
    /// Only the top level is written: the rest of the path after the prefix, dots included, becomes
    /// one key. So 'state.a.b' sets the key 'a.b' rather than a nested value.
    /// </summary>
    private static void SetValuePath(RunningScript script, Dictionary<string, object?> state, string? path, object? value)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (path.StartsWith("script.", StringComparison.Ordinal))
        {
            script.ScriptState[path["script.".Length..]] = value;
            return;
        }

        if (path.StartsWith("state.", StringComparison.Ordinal))
        {
            state[path["state.".Length..]] = value;
        }
    }

    /// <summary>
    /// Any area other than 'window' (in any case) selects the client bounds.
    /// </summary>
    private static DesktopRect BoundsForWindow(DesktopWindowRecord window, string area) =>
        string.Equals(area, "window", StringComparison.OrdinalIgnoreCase)
            ? window.Bounds
            : window.ClientBounds;

    /// <summary>
    /// The state shape stored by findText; MoveTowardAsync reads its nested 'center' map through
    /// 'state.target.center'.
    /// </summary>
    private static Dictionary<string, object?> TextMatchToState(DesktopTextMatch match) =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["text"] = match.Text,
            ["confidence"] = match.Confidence,
            ["bounds"] = RectToState(match.Bounds),
            ["center"] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["x"] = match.Center.X,
                ["y"] = match.Center.Y
            }
        };

    private static Dictionary<string, object?> RectToState(DesktopRect rect) =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["left"] = rect.Left,
            ["top"] = rect.Top,
            ["right"] = rect.Right,
            ["bottom"] = rect.Bottom,
            ["width"] = rect.Width,
            ["height"] = rect.Height
        };

    /// <summary>
    /// Reads x and y from a dictionary and rounds them away from zero; a missing coordinate becomes
    /// whatever ToNumber gives for null. Values that are not dictionaries, such as a literal path
    /// string, report failure.
    /// </summary>
    private static bool TryReadPoint(object? value, out DesktopPoint point)
    {
        if (value is IReadOnlyDictionary<string, object?> readOnly)
        {
            point = new DesktopPoint(
                RoundAway(ExpressionEvaluator.ToNumber(readOnly.TryGetValue("x", out var x) ? x : null)),
                RoundAway(ExpressionEvaluator.ToNumber(readOnly.TryGetValue("y", out var y) ? y : null)));
            return true;
        }

        if (value is Dictionary<string, object?> dictionary)
        {
            point = new DesktopPoint(
                RoundAway(ExpressionEvaluator.ToNumber(dictionary.TryGetValue("x", out var x) ? x : null)),
                RoundAway(ExpressionEvaluator.ToNumber(dictionary.TryGetValue("y", out var y) ? y : null)));
            return true;
        }

        point = new DesktopPoint(0, 0);
        return false;
    }

    /// <summary>
    /// Walks dot-separated keys through nested dictionaries, so 'state.target.center' reaches the
    /// center map. A path without the 'state.' prefix is returned as the literal string, and any
    /// missing step gives null.
    /// </summary>
    private static object? ResolveStatePath(Dictionary<string, object?> state, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (!path.StartsWith("state.", StringComparison.Ordinal))
        {
            return path;
        }

        object? current = state;
        foreach (var part in path["state.".Length..].Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current is IReadOnlyDictionary<string, object?> readOnly && readOnly.TryGetValue(part, out var readOnlyValue))
            {
                current = readOnlyValue;
                continue;
            }

            if (current is Dictionary<string, object?> dictionary && dictionary.TryGetValue(part, out var value))
            {
                current = value;
                continue;
            }

            return null;
        }

        return current;
    }

    /// <summary>
    /// Writes a single top-level key, by the same rule as SetValuePath; paths without the 'state.'
    /// prefix are ignored.
    /// </summary>
    private static void SetStatePath(Dictionary<string, object?> state, string? path, object? value)
    {
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("state.", StringComparison.Ordinal))
        {
            return;
        }

        state[path["state.".Length..]] = value;
    }

    /// <summary>
    /// Negates a stored number, treating a missing key as 1, so the first flip stores -1.
    /// </summary>
    private static void FlipStateNumber(Dictionary<string, object?> state, string path)
    {
        if (!path.StartsWith("state.", StringComparison.Ordinal))
        {
            return;
        }

        var key = path["state.".Length..];
        var value = state.TryGetValue(key, out var current) ? current : 1d;
        state[key] = -ExpressionEvaluator.ToNumber(value);
    }

    /// <summary>
    /// Reduces a stored value to -1 or 1: -3 gives -1, and a missing key, zero or a path without
    /// 'state.' gives 1.
    /// </summary>
    private static double DirectionFromStatePath(Dictionary<string, object?> state, string path)
    {
        if (!path.StartsWith("state.", StringComparison.Ordinal))
        {
            return 1;
        }

        var key = path["state.".Length..];
        var value = state.TryGetValue(key, out var current) ? current : 1d;
        var number = ExpressionEvaluator.ToNumber(value);
        return Math.Sign(number) != 0 ? Math.Sign(number) : 1;
    }

    /// <summary>
    /// A string value is evaluated as an expression, and other JSON values are converted directly.
    /// A missing property gives the fallback, but a present null does not.
    /// </summary>
    private static double ReadNumberExpression(JsonElement source, string property, RunningScript script, IReadOnlyDictionary<string, object?> state, double dt, double fallback)
    {
        if (!source.TryGetProperty(property, out var value))
        {
            return fallback;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            return ExpressionEvaluator.EvaluateNumber(value.GetString(), state, script.ScriptState, script.Parameters, dt, WorkAreaState());
        }

        return ExpressionEvaluator.ToNumber(JsonToValue(value));
    }

    /// <summary>
    /// Accepts only JSON numbers; numeric strings give null.
    /// </summary>
    internal static double? ReadNumber(JsonElement source, string property)
    {
        if (!source.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number))
        {
            return null;
        }

        return number;
    }

    internal static string? ReadString(JsonElement source, string property)
    {
        if (!source.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// A missing left or top defaults to 0, and a missing right or bottom defaults to left or top.
    /// A given width or height overrides right or bottom, with negative sizes collapsing to zero.
    /// So {left:10, width:50} gives right 60.
    /// </summary>
    internal static DesktopRect? ReadDesktopRect(JsonElement source, string property)
    {
        if (!source.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var left = value.TryGetProperty("left", out var leftValue) && leftValue.TryGetInt32(out var leftNumber) ? leftNumber : 0;
        var top = value.TryGetProperty("top", out var topValue) && topValue.TryGetInt32(out var topNumber) ? topNumber : 0;
        var right = value.TryGetProperty("right", out var rightValue) && rightValue.TryGetInt32(out var rightNumber) ? rightNumber : left;
        var bottom = value.TryGetProperty("bottom", out var bottomValue) && bottomValue.TryGetInt32(out var bottomNumber) ? bottomNumber : top;
        if (value.TryGetProperty("width", out var widthValue) && widthValue.TryGetInt32(out var width))
        {
            right = left + Math.Max(0, width);
        }

        if (value.TryGetProperty("height", out var heightValue) && heightValue.TryGetInt32(out var height))
        {
            bottom = top + Math.Max(0, height);
        }

        return new DesktopRect(left, top, right, bottom, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    private static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);

    /// <summary>
    /// Midpoints round away from zero, 2.5 to 3 and -2.5 to -3, so motion rounds the same way in
    /// both directions.
    /// </summary>
    private static int RoundAway(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Picks the working area of the screen containing the entity's center; failing that, the
    /// primary screen's; failing that, a fixed fallback rectangle.
    /// </summary>
    private static System.Drawing.Rectangle WorkAreaFor(OverlayPosition position)
    {
        var center = new System.Drawing.Point(position.X + position.Width / 2, position.Y + position.Height / 2);
        var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(screen => screen.WorkingArea.Contains(center));
        return screen?.WorkingArea ?? System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
    }

    /// <summary>
    /// The primary screen's working area as doubles, handed to expression evaluation. Unlike
    /// WorkAreaFor, it does not follow the screen an entity is on.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> WorkAreaState()
    {
        var area = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["left"] = (double)area.Left,
            ["top"] = (double)area.Top,
            ["right"] = (double)area.Right,
            ["bottom"] = (double)area.Bottom,
            ["width"] = (double)area.Width,
            ["height"] = (double)area.Height
        };
    }

    /// <summary>
    /// Only cancellation is caught, and it ends the wait silently.
    /// </summary>
    private async Task HideAfterAsync(string entityId, int delayMs, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(Math.Clamp(delayMs, 1, 60_000), cancellationToken).ConfigureAwait(false);
            var entity = host.GetScene().Entities.FirstOrDefault(item => string.Equals(item.Id, entityId, StringComparison.OrdinalIgnoreCase));
            // The entity is read again after the delay, so its latest position is kept while
            // visible is set to false.
            if (entity is not null)
            {
                await host.UpdateEntityRuntimeAsync(entityId, entity.Position, false, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Descriptor for a script that was just loaded. The running flag checks for any instance with
    /// this script id.
    /// </summary>
    private ScriptDescriptor DescriptorLocked(BehaviorScript script) =>
        new(
            script.Id,
            script.Name,
            script.SourcePath,
            script.SourceKind,
            true,
            running.Values.Any(item => string.Equals(item.Script.Id, script.Id, StringComparison.OrdinalIgnoreCase)),
            true,
            Array.Empty<string>(),
            script.Parameters);

    /// <summary>
    /// With an id: an exact instance key wins, then the first instance of that script id, then a
    /// loaded-but-idle status, then an anonymous not-found object. Without an id: one status per
    /// loaded script, showing its first running instance if any, so further instances of the same
    /// script do not appear.
    /// </summary>
    private object StatusesLocked(string? id)
    {
        if (id is not null)
        {
            if (running.TryGetValue(id, out var exact))
            {
                return StatusLocked(exact);
            }

            var matchingInstance = running.Values.FirstOrDefault(script => string.Equals(script.Script.Id, id, StringComparison.OrdinalIgnoreCase));
            if (matchingInstance is not null)
            {
                return StatusLocked(matchingInstance);
            }

            if (loaded.TryGetValue(id, out var loadedScript))
            {
                return new ScriptStatus(
                    loadedScript.Id,
                    loadedScript.Name,
                    true,
                    false,
                    loadedScript.TickRate,
                    Array.Empty<string>(),
                    new Dictionary<string, IReadOnlyDictionary<string, object?>>(),
                    new Dictionary<string, object?>());
            }

            return new { scriptId = id, running = false, loaded = false };
        }

        return loaded.Values.Select(script =>
        {
            var matchingInstance = running.Values.FirstOrDefault(item => string.Equals(item.Script.Id, script.Id, StringComparison.OrdinalIgnoreCase));
            return matchingInstance is null
                ? new ScriptStatus(
                    script.Id,
                    script.Name,
                    true,
                    false,
                    script.TickRate,
                    Array.Empty<string>(),
                    new Dictionary<string, IReadOnlyDictionary<string, object?>>(),
                    new Dictionary<string, object?>())
                : StatusLocked(matchingInstance);
        }).ToArray();
    }

    /// <summary>
    /// Snapshots an instance. Targets are flattened and de-duplicated across aliases. Entity and
    /// script state are copied one level deep, so later writes to those dictionaries do not change
    /// the status, though nested values are still shared.
    /// </summary>
    private static ScriptStatus StatusLocked(RunningScript script, bool running = true, string? stoppingReason = null) =>
        new(
            script.Script.Id,
            script.Script.Name,
            true,
            running,
            script.Script.TickRate,
            script.Selected.SelectMany(item => item.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            script.EntityState.ToDictionary(
                item => item.Key,
                item => (IReadOnlyDictionary<string, object?>)item.Value.ToDictionary(value => value.Key, value => value.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase),
            script.Parameters,
            script.InstanceId,
            script.ParentInstanceId,
            script.ScriptState.ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase),
            script.StartedAt,
            stoppingReason ?? script.StoppingReason);

    /// <summary>
    /// Records the message under the lock, then publishes the script.log event after releasing it.
    /// </summary>
    private void Log(string scriptId, string level, string message)
    {
        lock (sync)
        {
            LogLocked(scriptId, level, message);
        }

        host.PublishEvent("script.log", new
        {
            scriptId,
            level,
            message
        });
    }

    /// <summary>
    /// The caller holds the lock. This publishes no event; Log adds the script.log event.
    /// </summary>
    private void LogLocked(string scriptId, string level, string message)
    {
        logs.Enqueue(new ScriptLogRecord(++nextLogSequence, DateTimeOffset.UtcNow, scriptId, level, message));
        while (logs.Count > MaxLogRecords)
        {
            logs.Dequeue();
        }
    }

    /// <summary>
    /// Cancels the tick loop, which ends at its next delay or cancellation check. A second call
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        loopCts.Cancel();
        loopCts.Dispose();
    }

    /// <summary>
    /// Mutable per-instance record, shared between the tick loop and the API calls.
    /// </summary>
    private sealed class RunningScript
    {
        public required BehaviorScript Script { get; init; }
        public required string InstanceId { get; init; }
        public string? ParentInstanceId { get; init; }
        /// <summary>
        /// Settable because dynamic selection replaces these maps on each pass.
        /// </summary>
        public required Dictionary<string, string[]> Selected { get; set; }
        public required Dictionary<string, string?> SelectedWindows { get; set; }
        /// <summary>
        /// Keyed by entity id; each value is that entity's 'state.' dictionary.
        /// </summary>
        public required Dictionary<string, Dictionary<string, object?>> EntityState { get; init; }
        /// <summary>
        /// The 'state.' dictionary used by lifecycle actions and by tick entries without forEach.
        /// </summary>
        public required Dictionary<string, object?> GlobalState { get; init; }
        /// <summary>
        /// The 'script.' values shared by every entity pass of this instance, runId included.
        /// </summary>
        public required Dictionary<string, object?> ScriptState { get; init; }
        public required DateTimeOffset StartedAt { get; init; }
        public required IReadOnlyDictionary<string, object?> Parameters { get; init; }
        /// <summary>
        /// Set by StopAsync; a non-null value tells an in-flight tick pass to stop.
        /// </summary>
        public string? StoppingReason { get; set; }
    }

    /// <summary>
    /// Result of SelectTargets: entity ids for each entity alias and a window id for each window
    /// alias.
    /// </summary>
    private sealed record ScriptTargets(
        Dictionary<string, string[]> Entities,
        Dictionary<string, string?> Windows);

    /// <summary>
    /// Matches innermost '{...}' spans that contain no nested braces, and group 1 is the expression
    /// inside, so '{state.x}' yields 'state.x'.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TemplateExpression =
        new(@"\{([^{}]+)\}", System.Text.RegularExpressions.RegexOptions.Compiled);
}
