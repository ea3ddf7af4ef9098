using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// The core's side of the overlay pipe. Calls from clients are forwarded and answered with the
/// overlay's reply or error; what the core itself tells the overlay (the scene, poses, effects) is
/// sent in the background, latest value per subject, so neither the scene nor the script tick loop
/// ever waits on an overlay that is not running.
/// </summary>
public sealed class OverlayLink
{
    private readonly JsonRpcPipeClient client;
    private readonly Func<AvatarSceneStatus> getScene;
    private readonly object sync = new();
    private readonly Dictionary<string, Func<(string Method, object? Parameters)>> pending = new(StringComparer.Ordinal);
    private bool sending;

    public OverlayLink(string pipeName, Func<AvatarSceneStatus> getScene)
    {
        client = new JsonRpcPipeClient(pipeName, TimeSpan.FromSeconds(1));
        this.getScene = getScene;
    }

    /// <summary>
    /// overlay.show and overlay.scene.sync carry the core's scene first, so the overlay never shows
    /// a scene older than the core's; scene.sync sends nothing else.
    /// </summary>
    public async Task<object?> ForwardAsync(string method, JsonElement parameters, CancellationToken cancellationToken)
    {
        if (method is AssistantMethods.OverlayShow or AssistantMethods.OverlaySceneSync)
        {
            var synced = await client.CallAsync(AssistantMethods.OverlaySceneSync, getScene(), cancellationToken);
            if (method == AssistantMethods.OverlaySceneSync)
            {
                return synced;
            }
        }

        return await client.CallAsync(method, parameters, cancellationToken);
    }

    public void PushScene() => Post("scene", () => (AssistantMethods.OverlaySceneSync, getScene()));

    public Task SetPoseAsync(string entityId, string pose)
    {
        Post("pose:" + entityId, () => (AssistantMethods.OverlaySetPose, new { entityId, pose }));
        return Task.CompletedTask;
    }

    public Task PlayEffectAsync(string entityId, string name, int durationMs, int radius)
    {
        Post("effect:" + entityId, () => (AssistantMethods.OverlayEntityEffectPlay, new { entityId, name, durationMs, radius }));
        return Task.CompletedTask;
    }

    public void StopEffect(string entityId) =>
        Post("effect:" + entityId, () => (AssistantMethods.OverlayEntityEffectStop, new { entityId }));

    private void Post(string subject, Func<(string Method, object? Parameters)> message)
    {
        lock (sync)
        {
            pending[subject] = message;
            if (sending)
            {
                return;
            }

            sending = true;
        }

        _ = Task.Run(SendPendingAsync);
    }

    /// <summary>
    /// When the overlay does not answer, the rest of the batch is dropped: the next change sends
    /// the scene again, and overlay.show always does.
    /// </summary>
    private async Task SendPendingAsync()
    {
        while (true)
        {
            Func<(string Method, object? Parameters)>[] batch;
            lock (sync)
            {
                if (pending.Count == 0)
                {
                    sending = false;
                    return;
                }

                batch = pending.Values.ToArray();
                pending.Clear();
            }

            foreach (var message in batch)
            {
                try
                {
                    var (method, parameters) = message();
                    await client.CallAsync(method, parameters);
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    // The overlay refused this one message; the others still go.
                }
            }
        }
    }
}
