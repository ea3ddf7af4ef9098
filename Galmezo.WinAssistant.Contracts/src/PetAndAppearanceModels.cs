/*
 * Immutable records with value equality that carry pet descriptions, per-pet validation errors and
 * the numeric and color settings for an avatar's material, lights and podium; none of them holds
 * behavior.
 */
using System.Collections.Generic;

namespace Galmezo.WinAssistant.Contracts;

public sealed record PetManifest(
    string Id,
    string DisplayName,
    string Description,
    string SpritesheetPath,
    string SourceKind,
    string SourceRoot);

public sealed record PetValidationError(
    string SourceRoot,
    string Id,
    string Error);

/// <summary>
/// Holds the pet manifests and the validation errors in two separate read-only lists, so one
/// snapshot can report both.
/// </summary>
public sealed record PetRegistrySnapshot(
    IReadOnlyList<PetManifest> Pets,
    IReadOnlyList<PetValidationError> Errors);

public sealed record AvatarEntityMaterial(
    string BaseColor,
    double Roughness,
    double Roundness,
    double Height,
    double ParallaxDepth);

public sealed record AvatarPointLight(
    string Color,
    double Intensity,
    double RadiusPx,
    double ZPx);

public sealed record AvatarSceneLighting(
    string AmbientColor,
    double AmbientIntensity);

public sealed record AvatarPodiumSurface(
    double TopRatio,
    double LeftInsetRatio,
    double RightInsetRatio);
