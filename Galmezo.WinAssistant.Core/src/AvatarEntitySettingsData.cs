/*
 * Holds one avatar entity's settings as an immutable positional record whose last five parameters
 * are optional.
 */
using Galmezo.WinAssistant.Contracts;

namespace Galmezo.WinAssistant.Core;

/// <summary>
/// Record equality compares members field by field; omitted trailing arguments take
/// ShaderSpotDefaults.DefaultId or null.
/// </summary>
public sealed record AvatarEntitySettingsData(
    string Id,
    string Name,
    string Provider,
    string State,
    string TransitionStyle,
    string SelectedPetId,
    OverlayPosition Position,
    bool Visible,
    OverlayMotionConfig Motion,
    string ShaderSpotId = ShaderSpotDefaults.DefaultId,
    AvatarEntityMaterial? Material = null,
    AvatarPointLight? Light = null,
    AvatarPodiumSurface? PodiumSurface = null,
    AvatarSurfaceAttachment? SurfaceAttachment = null);
