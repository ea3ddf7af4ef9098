namespace Galmezo.WinAssistant.Contracts;

/// <summary>
/// Screen rectangle in desktop pixels; Width and Height travel with the edges so callers need not
/// derive them.
/// </summary>
public sealed record DesktopRect(int Left, int Top, int Right, int Bottom, int Width, int Height);

public sealed record DesktopPoint(int X, int Y);

/// <summary>
/// Where an entity stands on the desktop: its top-left corner and its size, in pixels.
/// </summary>
public sealed record OverlayPosition(int X, int Y, int Width, int Height);

/// <summary>
/// Stored per entity, so a paused walk resumes in the same direction and speed after a restart.
/// </summary>
public sealed record OverlayMotionConfig(
    string Mode,
    bool Paused,
    string? WindowId,
    string Direction,
    double VelocityPxPerSecond);

/// <summary>
/// What the overlay reports of its own motion; it mirrors the config it was last given.
/// </summary>
public sealed record OverlayMotionStatus(
    string Mode,
    bool Paused,
    string? WindowId,
    string Direction,
    double VelocityPxPerSecond);

/// <summary>
/// A region of the overlay that takes the mouse; the rest of the overlay lets clicks through.
/// </summary>
public sealed record InteractiveZone(string Id, int X, int Y, int Width, int Height);
