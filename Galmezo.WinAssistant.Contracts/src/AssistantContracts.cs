namespace Galmezo.WinAssistant.Contracts;

/// <summary>
/// Pipe names; the ".v1" suffix is part of the name, so both ends must agree on it exactly.
/// </summary>
public static class AssistantPipes
{
    public const string Core = "galmezo.winassistant.core.v1";
    public const string Overlay = "galmezo.winassistant.overlay.v1";
    public const string Elevated = "galmezo.winassistant.elevated.v1";
}

/// <summary>
/// Entity sizes stay between MinEntitySize and MaxEntitySize; the default of 600 lies inside that
/// range.
/// </summary>
public static class AvatarSceneLimits
{
    public const int MaxEntities = 32;
    public const int MinEntitySize = 128;
    public const int MaxEntitySize = 1200;
    public const int DefaultEntitySize = 600;
}

public static class ShaderSpotDefaults
{
    public const string DefaultId = "classic-cyan";
}

public static class ShaderTransitionDefaults
{
    public const string DefaultId = "energy-bloom";
}

/// <summary>
/// Motion modes an entity may take; SceneSettings falls back to "manual" for any other value.
/// </summary>
public static class OverlayMotionModes
{
    public static readonly IReadOnlyList<string> All = ["manual", "walk", "window-top"];
}

/// <summary>
/// Renderers an entity may use; SceneSettings maps unknown values to "shader-spot".
/// </summary>
public static class AvatarProviders
{
    public static readonly IReadOnlyList<string> All = ["shader-spot", "3d-shaded", "pet-shaded", "podium", "point-light"];
}

public static class AvatarStates
{
    public static readonly IReadOnlyList<string> All = ["idle", "listening", "thinking", "speaking"];
}

/// <summary>
/// One set of JSON options for the pipe, the settings files and the libraries, so property names
/// are camelCase everywhere and read back ignoring case.
/// </summary>
public static class JsonDefaults
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web);
}
