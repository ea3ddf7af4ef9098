/*
 * Immutable records for shader transitions: a descriptor holding metadata only, a document that
 * also carries mask and tint shader sources, and a validation result.
 */
namespace Galmezo.WinAssistant.Contracts;

public sealed record ShaderTransitionDescriptor(
    string Id,
    string Name,
    string Description,
    string SourceKind,
    bool ReadOnly,
    bool Valid,
    IReadOnlyList<string>? Errors = null,
    string? UpdatedAt = null);

/// <summary>
/// Errors and UpdatedAt are optional and default to null when omitted.
/// </summary>
public sealed record ShaderTransitionDocument(
    string Id,
    string Name,
    string Description,
    string SourceKind,
    bool ReadOnly,
    bool Valid,
    string MaskSource,
    string TintSource,
    IReadOnlyList<string>? Errors = null,
    string? UpdatedAt = null);

/// <summary>
/// Errors here is non-nullable, unlike the optional Errors on the descriptor and document.
/// </summary>
public sealed record ShaderTransitionValidationResult(
    bool Valid,
    IReadOnlyList<string> Errors);
