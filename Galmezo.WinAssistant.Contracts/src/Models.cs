/*
 * Immutable records describe the assistant's overlay state, its avatar scene and open desktop
 * windows, nesting one another so an OverlayStatus can carry an AvatarSceneStatus.
 * DesktopWindowRecord adds a shorter constructor for callers that know only a window's identity
 * and focus.
 */
namespace Galmezo.WinAssistant.Contracts;

public sealed record AvatarEntityEffectStatus(
    string Name,
    int DurationMs,
    int Radius,
    bool Active);

public sealed record AvatarSceneStatus(
    string ActiveEntityId,
    IReadOnlyList<AvatarEntityStatus> Entities,
    IReadOnlyList<PetManifest> AvailablePets,
    IReadOnlyList<PetValidationError> ValidationErrors,
    string Renderer,
    AvatarSceneLighting Lighting);

/// <summary>
/// Scene is optional and stays null when the caller leaves it out, so readers must check it before
/// use.
/// </summary>
public sealed record OverlayStatus(
    bool Visible,
    string Pose,
    string Mood,
    string SpeechBubble,
    OverlayPosition Position,
    IReadOnlyList<InteractiveZone> InteractiveZones,
    string Renderer,
    string DxrStatus,
    OverlayMotionStatus Motion,
    AvatarStatus Avatar,
    AvatarSceneStatus? Scene = null);

public sealed record DesktopWindowRecord(
    string Id,
    string Title,
    string ProcessName,
    int? ProcessId,
    bool IsForeground,
    bool IsMinimized,
    string? Monitor,
    DesktopRect Bounds,
    DesktopRect ClientBounds)
{
    /// <summary>
    /// Fills the remaining fields with not minimized, no monitor, and all-zero DesktopRect values
    /// for both the window bounds and the client bounds.
    /// </summary>
    public DesktopWindowRecord(
        string id,
        string title,
        string processName,
        int? processId,
        bool isForeground)
        : this(
            id,
            title,
            processName,
            processId,
            isForeground,
            false,
            null,
            new DesktopRect(0, 0, 0, 0, 0, 0),
            new DesktopRect(0, 0, 0, 0, 0, 0))
    {
    }
}
