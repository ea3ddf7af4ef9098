using System.Text.Json;
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// Explicit callback boundary between the sandbox and real application services.
/// Script code never receives manager objects, file handles, process handles, or UIA automation objects.
/// </summary>
public sealed record ScriptHostCallbacks(
    Func<AvatarSceneStatus> GetScene,
    Func<string, JsonElement, CancellationToken, Task> CreateEntityAsync,
    Func<string, string, CancellationToken, Task<bool>> RemoveEntityAsync,
    Func<string, OverlayPosition, bool?, CancellationToken, Task> UpdateEntityRuntimeAsync,
    Func<string, DesktopRect, CancellationToken, Task> SetEntityClipAsync,
    Func<string, string, CancellationToken, Task> SetEntityAnimationAsync,
    Func<string, string, int, int, CancellationToken, Task> PlayEntityEffectAsync,
    Func<JsonElement, IReadOnlyDictionary<string, object?>, DesktopWindowRecord> FindWindow,
    Func<string, DesktopWindowRecord> GetWindow,
    Func<string, DesktopRect?, string, double, CancellationToken, Task<IReadOnlyList<DesktopTextMatch>>> FindTextAsync,
    Func<string, string> ResolvePetId,
    Func<string, string, string, string, string, CancellationToken, Task> AuditAsync,
    Action<string, object?> PublishEvent);

/// <summary>
/// Pairs a behavior script with the errors found while validating it. The script is carried whether
/// or not errors were found, so an empty Errors list is the only sign that validation reported
/// nothing.
/// </summary>
public sealed record ScriptValidationResult(BehaviorScript Script, IReadOnlyList<string> Errors);
