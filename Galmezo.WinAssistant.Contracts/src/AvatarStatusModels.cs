/*
 * Immutable records describing avatar status: AvatarStatus summarizes provider, state and
 * available pets, while AvatarEntityStatus describes one placed entity with position, visibility,
 * motion and optional rendering details. AvatarEntityStatus adds shorter constructors that leave
 * every trailing value null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galmezo.WinAssistant.Contracts;

public sealed record AvatarSurfaceAttachment(string SurfaceEntityId, double OffsetXPx);

/// <summary>
/// Record equality compares the pet and error lists by reference, so equal contents in distinct
/// lists do not make two statuses equal.
/// </summary>
public sealed record AvatarStatus(
    string Provider,
    string State,
    string TransitionStyle,
    string? SelectedPetId,
    IReadOnlyList<PetManifest> AvailablePets,
    string Renderer,
    IReadOnlyList<PetValidationError>? ValidationErrors = null,
    string? TransitionName = null,
    string? TransitionError = null);

public sealed record AvatarEntityStatus(
    string Id,
    string Name,
    string Provider,
    string State,
    string TransitionStyle,
    string? SelectedPetId,
    PetManifest? SelectedPet,
    OverlayPosition Position,
    bool Visible,
    OverlayMotionConfig Motion,
    string Renderer,
    string? PetError = null,
    DesktopRect? ClipBounds = null,
    string? ShaderSpotId = null,
    string? ShaderSpotName = null,
    string? ShaderSpotError = null,
    string? TransitionName = null,
    string? TransitionError = null,
    AvatarEntityMaterial? Material = null,
    AvatarPointLight? Light = null,
    AvatarPodiumSurface? PodiumSurface = null,
    AvatarSurfaceAttachment? SurfaceAttachment = null)
{
    /// <summary>
    /// The named argument clipBounds matches only the thirteen-argument constructor, because the
    /// primary constructor spells it ClipBounds, so the call routes there rather than to the
    /// primary one.
    /// </summary>
    public AvatarEntityStatus(
        string id,
        string name,
        string provider,
        string state,
        string transitionStyle,
        string? selectedPetId,
        PetManifest? selectedPet,
        OverlayPosition position,
        bool visible,
        OverlayMotionConfig motion,
        string renderer,
        string? petError)
        : this(id, name, provider, state, transitionStyle, selectedPetId, selectedPet, position, visible, motion, renderer, petError, clipBounds: null)
    {
    }

    /// <summary>
    /// Passing all twenty-two arguments is what selects the primary constructor; a
    /// thirteen-argument call would resolve back to this constructor. The nulls give the same
    /// values as the primary constructor's defaults.
    /// </summary>
    public AvatarEntityStatus(
        string id,
        string name,
        string provider,
        string state,
        string transitionStyle,
        string? selectedPetId,
        PetManifest? selectedPet,
        OverlayPosition position,
        bool visible,
        OverlayMotionConfig motion,
        string renderer,
        string? petError,
        DesktopRect? clipBounds)
        : this(id, name, provider, state, transitionStyle, selectedPetId, selectedPet, position, visible, motion, renderer, petError, clipBounds,
            null, null, null, null, null, null, null, null, null)
    {
    }
}
