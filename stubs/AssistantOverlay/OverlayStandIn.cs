// Stand-in for AssistantOverlay.exe, the overlay renderer. It serves the overlay pipe and keeps an
// OverlayStatus from the calls it gets (show and hide, pose, mood, speech bubble, position, zones,
// motion, the synced scene) and the playing effect of each entity apart from it, but it draws nothing
// and compiles no shader, so its shader validate calls answer valid.
using System.Text.Json;
using System.Text.Json.Nodes;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Overlay;

/// <summary>
/// The overlay's state as the calls leave it. Every call answers with what it changed.
/// </summary>
public sealed class OverlayStandIn
{
    public const string Renderer = "stand-in";

    private readonly object sync = new();
    private readonly Dictionary<string, AvatarEntityEffectStatus> effects = new(StringComparer.OrdinalIgnoreCase);
    private OverlayStatus status = new(
        false,
        "idle",
        "neutral",
        string.Empty,
        new OverlayPosition(0, 0, 1920, 1080),
        [],
        Renderer,
        "unavailable",
        new OverlayMotionStatus("manual", false, null, "right", 90),
        new AvatarStatus("shader-spot", "idle", ShaderTransitionDefaults.DefaultId, null, [], Renderer));
    private JsonElement? scene;

    public Task RunAsync(string pipeName, CancellationToken cancellationToken) =>
        new JsonRpcPipeServer(pipeName, Methods()).RunAsync(cancellationToken);

    private Dictionary<string, Func<JsonElement, CancellationToken, Task<object?>>> Methods() => new(StringComparer.Ordinal)
    {
        [AssistantMethods.OverlayShow] = Change(_ => status with { Visible = true }),
        [AssistantMethods.OverlayHide] = Change(_ => status with { Visible = false }),
        [AssistantMethods.OverlaySetPose] = Change(p => status with { Pose = Text(p, "pose") }),
        [AssistantMethods.OverlaySetMood] = Change(p => status with { Mood = Text(p, "mood") }),
        [AssistantMethods.OverlaySetSpeechBubble] = Change(p => status with { SpeechBubble = Optional(p, "text") ?? string.Empty }),
        [AssistantMethods.OverlaySetPosition] = Change(p => status with { Position = p.Deserialize<OverlayPosition>(JsonDefaults.Options)! }),
        [AssistantMethods.OverlaySetInteractiveZones] = Change(p => status with
        {
            InteractiveZones = p.TryGetProperty("zones", out var zones) ? zones.Deserialize<InteractiveZone[]>(JsonDefaults.Options)! : [],
        }),
        [AssistantMethods.OverlayMotionSetMode] = Change(p => status with
        {
            Motion = status.Motion with
            {
                Mode = Text(p, "mode"),
                WindowId = Optional(p, "windowId"),
                Direction = Optional(p, "direction") ?? status.Motion.Direction,
                VelocityPxPerSecond = p.TryGetProperty("velocityPxPerSecond", out var velocity) ? velocity.GetDouble() : status.Motion.VelocityPxPerSecond,
            },
        }),
        [AssistantMethods.OverlayMotionPause] = Change(_ => status with { Motion = status.Motion with { Paused = true } }),
        [AssistantMethods.OverlayMotionResume] = Change(_ => status with { Motion = status.Motion with { Paused = false } }),
        [AssistantMethods.OverlayMotionGetStatus] = Read(_ => status.Motion),
        [AssistantMethods.OverlaySceneSync] = Change(p =>
        {
            scene = p.Clone();
            return status with { Avatar = ActiveAvatar(p) ?? status.Avatar };
        }),
        [AssistantMethods.OverlaySceneGetStatus] = Read(_ => scene),
        [AssistantMethods.OverlayEntityEffectPlay] = Read(p => effects[Text(p, "entityId")] = new AvatarEntityEffectStatus(
            Text(p, "name"),
            p.TryGetProperty("durationMs", out var duration) ? duration.GetInt32() : 650,
            p.TryGetProperty("radius", out var radius) ? radius.GetInt32() : 280,
            true)),
        [AssistantMethods.OverlayEntityEffectStop] = Read(p => effects.Remove(Text(p, "entityId"), out var stopped)
            ? stopped with { Active = false }
            : null),
        [AssistantMethods.OverlayShaderSpotValidate] = Read(_ => new ShaderSpotValidationResult(true, [])),
        [AssistantMethods.OverlayShaderTransitionValidate] = Read(_ => new ShaderTransitionValidationResult(true, [])),
        [AssistantMethods.OverlayGetStatus] = Read(_ => Snapshot()),
    };

    private Func<JsonElement, CancellationToken, Task<object?>> Change(Func<JsonElement, OverlayStatus> change) =>
        (p, _) =>
        {
            lock (sync)
            {
                status = change(p);
                return Task.FromResult(Snapshot());
            }
        };

    private Func<JsonElement, CancellationToken, Task<object?>> Read(Func<JsonElement, object?> read) =>
        (p, _) =>
        {
            lock (sync)
            {
                return Task.FromResult(read(p));
            }
        };

    /// <summary>
    /// The scene is kept as the JSON it came in: AvatarEntityStatus has three public constructors,
    /// so System.Text.Json cannot read it back into the record, and the status carries it as sent.
    /// </summary>
    private object? Snapshot()
    {
        var node = JsonSerializer.SerializeToNode(status, JsonDefaults.Options)!;
        node["scene"] = scene is { } synced ? JsonNode.Parse(synced.GetRawText()) : null;
        return node;
    }

    private static AvatarStatus? ActiveAvatar(JsonElement scene)
    {
        var activeId = Optional(scene, "activeEntityId");
        if (!scene.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var active = entities.EnumerateArray().FirstOrDefault(entity => Optional(entity, "id") == activeId);
        return active.ValueKind != JsonValueKind.Object
            ? null
            : new AvatarStatus(
                Optional(active, "provider") ?? "shader-spot",
                Optional(active, "state") ?? "idle",
                Optional(active, "transitionStyle") ?? ShaderTransitionDefaults.DefaultId,
                Optional(active, "selectedPetId"),
                [],
                Renderer);
    }

    private static string Text(JsonElement p, string name) =>
        Optional(p, name) ?? throw new ArgumentException("Missing parameter: " + name);

    private static string? Optional(JsonElement p, string name) =>
        p.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

internal static class Program
{
    private static async Task Main()
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };

        Console.WriteLine($"AssistantOverlay stand-in serves pipe {AssistantPipes.Overlay}; it renders nothing.");
        await new OverlayStandIn().RunAsync(AssistantPipes.Overlay, stop.Token);
    }
}
