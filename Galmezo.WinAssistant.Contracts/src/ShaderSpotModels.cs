namespace Galmezo.WinAssistant.Contracts;

/// <summary>
/// Errors may be null; record equality compares that list by reference.
/// </summary>
public sealed record ShaderSpotDocument(
    string Id,
    string Name,
    string Description,
    string SourceKind,
    bool ReadOnly,
    bool Valid,
    string Source,
    IReadOnlyList<string>? Errors = null,
    string? UpdatedAt = null);

public sealed record ShaderSpotValidationResult(
    bool Valid,
    IReadOnlyList<string> Errors);

/// <summary>
/// Same metadata as ShaderSpotDocument, but without the shader source, so lists stay small.
/// </summary>
public sealed record ShaderSpotDescriptor(
    string Id,
    string Name,
    string Description,
    string SourceKind,
    bool ReadOnly,
    bool Valid,
    IReadOnlyList<string>? Errors = null,
    string? UpdatedAt = null);
