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
