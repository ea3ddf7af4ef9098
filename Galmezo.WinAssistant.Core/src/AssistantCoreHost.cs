/*
 * Builds the whole core over one data folder and serves it on a named pipe. The constructor
 * creates the data-folder services first, then the scene service that reads them, then the overlay
 * link and behaviour engine that call into the scene, and last the pipe server over a table of
 * method names. Every RPC handler reads its members from the params object; a missing required
 * member throws ArgumentException, which the pipe server turns into an invalid-params error.
 * Methods whose names start with "overlay." are not handled here but passed to the overlay.
 * Changes that reach the scene are pushed to the overlay through the scene's Changed event or
 * through Pushed.
 */
using System.Text.Json;
using Galmezo.WinAssistant.Contracts;
using static Galmezo.WinAssistant.Core.BehaviorEngine;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// The core as one piece: every service over one data folder, the behaviour engine joined to them,
/// and the AssistantMethods served on a pipe. The pipe name is a parameter, so several cores (tests)
/// can run side by side.
/// </summary>
public sealed class AssistantCoreHost : IDisposable
{
    private readonly AvatarSceneService scene;
    private readonly PetRegistry pets;
    private readonly ShaderSpotLibrary spots;
    private readonly ShaderTransitionLibrary transitions;
    /// <summary>
    /// These services need no data folder, so they are built with the host; the ones over dataRoot
    /// are built in the constructor.
    /// </summary>
    private readonly EventQueue events = new();
    private readonly PermissionBroker permissions = new();
    private readonly DesktopCapability desktop = new(new DesktopHost());
    private readonly FileCapability files = new();
    private readonly ProcessCapability processes = new();
    private readonly OverlayLink overlay;
    private readonly BehaviorEngine engine;
    private readonly JsonRpcPipeServer server;

    /// <summary>
    /// The order below matters: scene takes pets, spots and transitions, the overlay reads
    /// scene.GetScene, and the engine calls into scene, overlay, desktop, pets, permissions and
    /// events.
    /// </summary>
    public AssistantCoreHost(string dataRoot, string pipeName = AssistantPipes.Core, string overlayPipeName = AssistantPipes.Overlay)
    {
        pets = new PetRegistry(dataRoot);
        spots = new ShaderSpotLibrary(AppContext.BaseDirectory, dataRoot);
        transitions = new ShaderTransitionLibrary(AppContext.BaseDirectory, dataRoot);
        scene = new AvatarSceneService(new SceneSettings(dataRoot), pets, spots, transitions);
        // The overlay gets the GetScene delegate rather than a scene value, so each call it makes
        // reads the scene as it is at that moment.
        overlay = new OverlayLink(overlayPipeName, scene.GetScene);
        // From here on, any saved or runtime change in the scene sends the whole scene to the
        // overlay.
        scene.Changed += overlay.PushScene;
        // Adapts the scene's synchronous operations to the engine's task-returning callbacks; Done
        // runs them at once, so a failure surfaces from the callback call itself instead of as a
        // faulted task.
        engine = new BehaviorEngine(new ScriptRegistry(dataRoot), new ScriptHostCallbacks(
            scene.GetScene,
            (_, payload, _) => Done(() => scene.Create(payload)),
            (_, id, _) => Task.FromResult(scene.Remove(id)),
            (id, position, visible, _) => Done(() => scene.UpdateRuntime(id, position, visible)),
            (id, clip, _) => Done(() => scene.SetClip(id, clip)),
            (id, animation, _) => overlay.SetPoseAsync(id, animation),
            (id, effect, durationMs, radius, _) => PlayEffectAsync(id, effect, durationMs, radius),
            desktop.Find!,
            desktop.Get,
            desktop.FindTextAsync,
            pets.ResolveId!,
            permissions.AuditAsync,
            events.Publish));
        // The overlay entries are added after the core table, so a name present in both ends up
        // forwarded to the overlay.
        var methods = Methods();
        // Reflects over the public fields of AssistantMethods and keeps the values starting with
        // "overlay."; the foreach variable is fresh per iteration, so each lambda forwards its own
        // method name.
        foreach (var method in typeof(AssistantMethods).GetFields().Select(field => (string)field.GetValue(null)!).Where(name => name.StartsWith("overlay.", StringComparison.Ordinal)))
        {
            methods[method] = (p, ct) => overlay.ForwardAsync(method, p, ct);
        }

        // Built last, over the finished table; nothing is added to the dictionary after this
        // point.
        server = new JsonRpcPipeServer(pipeName, methods);
    }

    /// <summary>
    /// Serves until cancelled.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken) => server.RunAsync(cancellationToken);

    /// <summary>
    /// Only the engine is disposed; the pipe server stops when the token given to RunAsync is
    /// cancelled.
    /// </summary>
    public void Dispose() => engine.Dispose();

    /// <summary>
    /// Names are matched ordinally, so "script.list" and "Script.List" are different methods.
    /// Entries wrapped in Sync run on the server's task; the async ones pass the request's token
    /// on. Number defaults are filled in here, for example an effect with no durationMs or radius
    /// plays for 650 ms with radius 280, and an absent limit or after is sent on as 0.
    /// </summary>
    private Dictionary<string, Func<JsonElement, CancellationToken, Task<object?>>> Methods() => new(StringComparer.Ordinal)
    {
        [AssistantMethods.ScriptList] = Sync(_ => engine.List()),
        [AssistantMethods.ScriptLoad] = Sync(p => engine.Load(ReadString(p, "id")!, ReadString(p, "path"))),
        [AssistantMethods.ScriptValidate] = Sync(p => engine.Validate(ReadString(p, "id"), ReadString(p, "path"), ReadString(p, "content"))),
        [AssistantMethods.ScriptStart] = async (p, ct) => await engine.StartAsync(Required(p, "id"), p.TryGetProperty("parameters", out var parameters) ? parameters : null, ct),
        [AssistantMethods.ScriptStop] = async (p, ct) => await engine.StopAsync(Required(p, "id"), ct),
        [AssistantMethods.ScriptGetStatus] = Sync(p => engine.GetStatus(ReadString(p, "id"))),
        [AssistantMethods.ScriptLogTail] = Sync(p => engine.TailLogs(ReadString(p, "id"), (int)(ReadNumber(p, "limit") ?? 0))),

        [AssistantMethods.AvatarEntitiesList] = Sync(_ => scene.GetScene().Entities),
        [AssistantMethods.AvatarEntityCreate] = Sync(p => scene.Create(p)),
        [AssistantMethods.AvatarEntityRemove] = Sync(p => new { removed = scene.Remove(Required(p, "entityId")) }),
        [AssistantMethods.AvatarEntitySelect] = Sync(p => scene.Select(Required(p, "entityId"))),
        [AssistantMethods.AvatarEntityUpdate] = Sync(p => scene.Update(ReadString(p, "entityId"), p)),
        [AssistantMethods.AvatarEntityResize] = Sync(p => scene.Resize(ReadString(p, "entityId"), (int)RequiredNumber(p, "width"), (int)RequiredNumber(p, "height"))),
        [AssistantMethods.AvatarEntityMotionSetMode] = Sync(p => SetMotionMode(p)),
        [AssistantMethods.AvatarEntityMotionPause] = Sync(p => scene.Update(ReadString(p, "entityId"), Json(new { motion = new { paused = true } }))),
        [AssistantMethods.AvatarEntityMotionResume] = Sync(p => scene.Update(ReadString(p, "entityId"), Json(new { motion = new { paused = false } }))),
        [AssistantMethods.AvatarEntityEffectPlay] = async (p, _) => await PlayEffectAsync(ReadString(p, "entityId"), Required(p, "name"), (int)(ReadNumber(p, "durationMs") ?? 650), (int)(ReadNumber(p, "radius") ?? 280)),
        [AssistantMethods.AvatarEntityEffectStop] = Sync(p => StopEffect(ReadString(p, "entityId"))),
        [AssistantMethods.AvatarEntityStateGet] = Sync(p => engine.GetEntityState(ReadString(p, "entityId"))),
        [AssistantMethods.AvatarEntityStateSet] = Sync(p => engine.SetEntityState(Required(p, "scriptId"), Required(p, "entityId"), Required(p, "key"), p.TryGetProperty("value", out var value) ? value : throw new ArgumentException("Missing parameter: value"))),
        [AssistantMethods.AvatarSceneGetStatus] = Sync(_ => scene.GetScene()),
        [AssistantMethods.AvatarSceneUpdateSettings] = Sync(p => scene.UpdateSettings(p)),
        [AssistantMethods.AvatarGetStatus] = Sync(p => AvatarStatusOf(scene.GetEntity(ReadString(p, "entityId")))),
        [AssistantMethods.AvatarSetProvider] = Sync(p => AvatarStatusOf(scene.Update(ReadString(p, "entityId"), Json(new { provider = Required(p, "provider") })))),
        [AssistantMethods.AvatarSetState] = Sync(p => AvatarStatusOf(scene.Update(ReadString(p, "entityId"), Json(new { state = Required(p, "state") })))),
        [AssistantMethods.AvatarSetTransitionStyle] = Sync(p => AvatarStatusOf(scene.Update(ReadString(p, "entityId"), Json(new { transitionStyle = Required(p, "transitionStyle") })))),

        [AssistantMethods.ShaderSpotList] = Sync(_ => spots.List()),
        [AssistantMethods.ShaderSpotGet] = Sync(p => spots.Get(ReadString(p, "id")!)),
        [AssistantMethods.ShaderSpotValidate] = Sync(p => spots.ValidateSourceGuard(Required(p, "source"))),
        [AssistantMethods.ShaderSpotSave] = Sync(p => Pushed(spots.Save(ReadString(p, "id")!, ReadString(p, "name")!, ReadString(p, "description")!, Required(p, "source"), spots.ValidateSourceGuard(Required(p, "source"))))),
        [AssistantMethods.ShaderSpotDelete] = Sync(p => Deleted(() => spots.Delete(Required(p, "id")))),
        [AssistantMethods.ShaderTransitionList] = Sync(_ => transitions.List()),
        [AssistantMethods.ShaderTransitionGet] = Sync(p => transitions.Get(ReadString(p, "id")!)),
        [AssistantMethods.ShaderTransitionValidate] = Sync(p => transitions.ValidateSourceGuard(Required(p, "maskSource"), Required(p, "tintSource"))),
        [AssistantMethods.ShaderTransitionSave] = Sync(p => Pushed(transitions.Save(
            ReadString(p, "id")!,
            ReadString(p, "name")!,
            ReadString(p, "description")!,
            Required(p, "maskSource"),
            Required(p, "tintSource"),
            transitions.ValidateSourceGuard(Required(p, "maskSource"), Required(p, "tintSource"))))),
        [AssistantMethods.ShaderTransitionDelete] = Sync(p => Deleted(() => transitions.Delete(Required(p, "id")))),

        [AssistantMethods.PetList] = Sync(_ => pets.Snapshot),
        [AssistantMethods.PetSelect] = Sync(p => scene.Update(ReadString(p, "entityId"), Json(new
        {
            selectedPetId = pets.ResolveId(Required(p, "petId")) ?? throw new InvalidOperationException("Pet was not found: " + Required(p, "petId")),
        }))),
        [AssistantMethods.PetReload] = Sync(_ => Pushed(pets.Reload())),

        [AssistantMethods.EventPoll] = Sync(p => events.Poll((long)(ReadNumber(p, "after") ?? 0), (int)(ReadNumber(p, "limit") ?? 0))),

        [AssistantMethods.DesktopWindowsList] = Sync(p => desktop.List(ReadString(p, "query"))),
        [AssistantMethods.DesktopWindowFocus] = Sync(p => desktop.Focus(Required(p, "id"))),
        [AssistantMethods.DesktopWindowGetGeometry] = Sync(p => desktop.GetGeometry(Required(p, "id"))),
        [AssistantMethods.DesktopWindowFind] = Sync(p => desktop.Find(p, new Dictionary<string, object?>())),
        [AssistantMethods.DesktopCaptureScreen] = Sync(_ => new { pngBase64 = Convert.ToBase64String(desktop.CaptureScreen()) }),
        [AssistantMethods.DesktopCaptureWindow] = Sync(p => new { id = Required(p, "id"), pngBase64 = Convert.ToBase64String(desktop.CaptureWindow(Required(p, "id"))) }),
        [AssistantMethods.DesktopVisionFindText] = async (p, ct) => await desktop.FindTextAsync(
            ReadString(p, "windowId"),
            ReadDesktopRect(p, "rect"),
            Required(p, "text"),
            ReadNumber(p, "minConfidence") ?? 0,
            ct),

        [AssistantMethods.FileRead] = async (p, ct) => await files.ReadAsync(Required(p, "path"), ct),
        [AssistantMethods.FileSearch] = async (p, ct) => await files.SearchAsync(Required(p, "root"), Required(p, "query"), ReadString(p, "pattern") ?? "*", ct),
        [AssistantMethods.ProcessList] = Sync(p => processes.List(ReadString(p, "query")!)),
        [AssistantMethods.FileWriteRequest] = Sync(p => RequestFileWrite(p)),
        [AssistantMethods.ProcessKillRequest] = Sync(p => RequestProcessKill(p)),
        [AssistantMethods.CommandRunRequest] = Sync(p => RequestCommandRun(p)),
        [AssistantMethods.PermissionPending] = Sync(_ => permissions.Pending()),
        [AssistantMethods.PermissionResolve] = async (p, ct) => await permissions.ResolveAsync(
            Required(p, "id"),
            p.TryGetProperty("approved", out var approved) && approved.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? approved.GetBoolean()
                : throw new ArgumentException("Missing parameter: approved"),
            ct),
        [AssistantMethods.AuditTail] = Sync(p => permissions.Tail((int)(ReadNumber(p, "limit") ?? 0))),
    };

    /// <summary>
    /// The scene records the effect first, so an unknown entity throws before the overlay is
    /// contacted; the overlay then gets the stored spelling of the id, with a blank id resolved to
    /// the active entity.
    /// </summary>
    private async Task<AvatarEntityEffectStatus> PlayEffectAsync(string? entityId, string name, int durationMs, int radius)
    {
        // This raises the scene's Changed event, so the overlay also receives a scene that shows
        // the new effect.
        var effect = scene.PlayEffect(entityId, name, durationMs, radius);
        await overlay.PlayEffectAsync(scene.EntityId(entityId), name, durationMs, radius);
        return effect;
    }

    /// <summary>
    /// Returns null when no effect had been played on the entity; the overlay is told to stop
    /// either way.
    /// </summary>
    private AvatarEntityEffectStatus? StopEffect(string? entityId)
    {
        var stopped = scene.StopEffect(entityId);
        overlay.StopEffect(scene.EntityId(entityId));
        return stopped;
    }

    /// <summary>
    /// The call's own members merge into the entity's motion, so mode, windowId, direction and
    /// velocityPxPerSecond change together; members motion does not have are ignored.
    /// </summary>
    private AvatarEntityStatus SetMotionMode(JsonElement p)
    {
        // Called only for its check, so a missing or empty mode fails before anything is saved;
        // the value itself travels in p.
        Required(p, "mode");
        // The whole params object becomes the motion change, entityId included.
        return scene.Update(ReadString(p, "entityId"), Json(new { motion = p }));
    }

    /// <summary>
    /// Nothing is written here: the write runs inside the callback handed to the broker, and the
    /// caller gets back the pending request.
    /// </summary>
    private PermissionRequest RequestFileWrite(JsonElement p)
    {
        var path = Required(p, "path");
        // Unlike Required, this accepts an empty string, so writing an empty file is a valid
        // request.
        var content = ReadString(p, "content") ?? throw new ArgumentException("Missing parameter: content");
        // The description counts characters, not bytes; 12 characters to a path p reads "write 12
        // characters to p".
        return permissions.Request("file.write", Actor(p), $"write {content.Length} characters to {path}", async ct =>
        {
            await files.WriteAsync(path, content, ct);
            return new { path, characters = content.Length };
        });
    }

    private PermissionRequest RequestProcessKill(JsonElement p)
    {
        // The cast truncates toward zero, so a pid sent as 42.9 becomes 42.
        var pid = (int)RequiredNumber(p, "pid");
        return permissions.Request("process.kill", Actor(p), $"kill process {pid} and its children", _ =>
        {
            processes.Kill(pid);
            return Task.FromResult<object?>(new { pid });
        });
    }

    private PermissionRequest RequestCommandRun(JsonElement p)
    {
        var command = Required(p, "command");
        // A missing or non-array arguments member gives no arguments, and a non-string item that
        // GetString returns null for becomes an empty string.
        var arguments = p.TryGetProperty("arguments", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToArray()
            : [];
        var workingDirectory = ReadString(p, "workingDirectory");
        // The description is the command line joined by spaces, for example "git" with ["status",
        // "-s"] gives "git status -s".
        return permissions.Request("command.run", Actor(p), string.Join(' ', [command, .. arguments]), ct =>
            PermissionBroker.RunCommandAsync(command, arguments, workingDirectory, ct));
    }

    /// <summary>
    /// Mixes one entity's settings with the registry's pet list and errors, so single-avatar calls
    /// report the same shape whichever entity they address.
    /// </summary>
    private AvatarStatus AvatarStatusOf(AvatarEntityStatus entity) => new(
        entity.Provider,
        entity.State,
        entity.TransitionStyle,
        entity.SelectedPetId,
        pets.Snapshot.Pets,
        entity.Renderer,
        pets.Snapshot.Errors,
        entity.TransitionName,
        entity.TransitionError);

    /// <summary>
    /// The handler runs inside the delegate call, so a synchronous throw still lands in the
    /// server's try around the handler call and becomes an error reply.
    /// </summary>
    private static Func<JsonElement, CancellationToken, Task<object?>> Sync(Func<JsonElement, object?> handler) =>
        (parameters, _) => Task.FromResult(handler(parameters));

    /// <summary>
    /// Runs the action before returning; an exception propagates to the caller rather than into the
    /// returned task.
    /// </summary>
    private static Task Done(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    /// <summary>
    /// If delete throws, nothing is pushed and the exception becomes the error reply.
    /// </summary>
    private object Deleted(Action delete)
    {
        delete();
        return Pushed(new { deleted = true });
    }

    /// <summary>
    /// Pets and shaders are not part of the saved scene, yet the scene reports their names and
    /// errors, so a change to them sends the scene again.
    /// </summary>
    private T Pushed<T>(T result)
    {
        // Runs after the change has been made, so the scene sent reflects it.
        overlay.PushScene();
        return result;
    }

    /// <summary>
    /// Lets a handler express an entity change as an anonymous object and send it through the same
    /// merge path as client params.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, JsonDefaults.Options);

    /// <summary>
    /// Requests that name no actor are recorded as coming from "client".
    /// </summary>
    private static string Actor(JsonElement p) => ReadString(p, "actor") ?? "client";

    /// <summary>
    /// An empty string counts as missing: {"id": ""} throws "Missing parameter: id", which the
    /// server reports as invalid params.
    /// </summary>
    private static string Required(JsonElement p, string name) =>
        ReadString(p, name) is { Length: > 0 } value ? value : throw new ArgumentException("Missing parameter: " + name);

    /// <summary>
    /// Only presence is checked; zero and negative numbers pass through to the callee.
    /// </summary>
    private static double RequiredNumber(JsonElement p, string name) =>
        ReadNumber(p, name) ?? throw new ArgumentException("Missing parameter: " + name);
}
